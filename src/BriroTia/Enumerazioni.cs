namespace BriroTia;

// Valori delle scelte delle impostazioni e delle reti: l'ordine segue quello delle
// combobox (indice = valore) ed e' salvato come numero nei file cfg.

// Se il nome del file ricevuto esiste gia' nella cartella di destinazione.
internal enum PolicyDuplicati
{
    Rinomina,
    Sovrascrivi,
    Chiedi
}

// Cosa accade al file di origine dopo un invio riuscito.
internal enum PolicyOrigineFile
{
    Copia,
    Taglia
}

// Policy d'origine della singola rete: Eredita usa l'impostazione base.
internal enum PolicyOrigineFileRete
{
    Eredita,
    Copia,
    Taglia
}

// Conferma chiesta al ricevente prima di accettare i file in arrivo.
internal enum ModalitaConfermaRicezione
{
    RichiedePassword,
    Semplice,
    Automatica
}

// Scelta per un file in arrivo che esiste gia' nella destinazione.
internal enum ScelteConflittoFile
{
    Rinomina,
    Sovrascrivi,
    Salta
}

// Provider DDNS riconosciuto dallo hostname.
internal enum TipoProviderDdns
{
    Sconosciuto,
    DuckDns,
    Dyndns2
}
