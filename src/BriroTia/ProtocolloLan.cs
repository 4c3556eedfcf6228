using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using NSec.Cryptography;

namespace BriroTia;

internal sealed class DescrittoreFile
{
    [JsonPropertyName("percorsoRelativo")]
    public string Nome { get; set; } = "";

    [JsonPropertyName("dimensione")]
    public long Dimensione { get; set; }

    [JsonPropertyName("hashAtteso")]
    public string Hash { get; set; } = "";
}

//  Il saluto del mittente: identita', nome e chiave pubblica.
internal sealed class MessaggioSaluto
{
    [JsonPropertyName("idMittente")]
    public string IdMittente { get; set; } = "";
    [JsonPropertyName("nomeMittente")]
    public string NomeMittente { get; set; } = "";
    [JsonPropertyName("chiavePubblica")]
    public string ChiavePubblica { get; set; } = "";

    [JsonPropertyName("idRete")]
    public string IdRete { get; set; } = "";

    //  Policy dichiarata del mittente. L'assenza del campo vale zero.
    [JsonPropertyName("policyOrigine")]
    public int PolicyOrigine { get; set; }
    [JsonPropertyName("versionePolicyOrigine")]
    public int VersionePolicyOrigine { get; set; }

    //  --------------------------------------------------------------------------------
    //  Versionamento del protocollo: il mittente dichiara il protocollo piu' alto che parla e il
    //  piu' basso con cui continuerebbe. L'assenza dei campi vale protocollo zero.
    //  --------------------------------------------------------------------------------
    [JsonPropertyName("protocolloVersione")]
    public int ProtocolloVersione { get; set; }
    [JsonPropertyName("versioneMinimaProtocollo")]
    public int VersioneMinimaProtocollo { get; set; }
}

internal sealed class MessaggioChiaveRisposta
{
    [JsonPropertyName("idDestinatario")]
    public string IdDestinatario { get; set; } = "";
    [JsonPropertyName("chiavePubblica")]
    public string ChiavePubblica { get; set; } = "";
    [JsonPropertyName("passo")]
    public string? Passo { get; set; }
    [JsonPropertyName("motivo")]
    public string? Motivo { get; set; }

    //  La risposta chiave porta anch'essa la sua policy.
    [JsonPropertyName("policyOrigine")]
    public int PolicyOrigine { get; set; }
    [JsonPropertyName("versionePolicyOrigine")]
    public int VersionePolicyOrigine { get; set; }

    //  Il ricevente dichiara il protocollo che parla. L'assenza vale protocollo zero.
    [JsonPropertyName("protocolloVersione")]
    public int ProtocolloVersione { get; set; }
    [JsonPropertyName("versioneMinimaProtocollo")]
    public int VersioneMinimaProtocollo { get; set; }
}

internal sealed class MessaggioConferma
{
    [JsonPropertyName("conferma")]
    public string Conferma { get; set; } = "";
    [JsonPropertyName("passo")]
    public string? Passo { get; set; }
    [JsonPropertyName("motivo")]
    public string? Motivo { get; set; }
}

//  Un passo del protocollo senza dati propri.
internal sealed class MessaggioPasso
{
    [JsonPropertyName("passo")]
    public string Passo { get; set; } = "";
    [JsonPropertyName("motivo")]
    public string? Motivo { get; set; }
}

internal sealed class MessaggioMetadatiSessione
{
    //  Il batch comune a tutti i file della sessione (vuoto se l'iniziatore non supporta il batch).
    [JsonPropertyName("idBatch")]
    public string IdBatch { get; set; } = "";

    [JsonPropertyName("idSessione")]
    public string IdSessione { get; set; } = "";
    [JsonPropertyName("file")]
    public List<DescrittoreFile> File { get; set; } = new();
}

//  L'esito di un file dal ricevente: "ricevuto" e "pubblicato"; "pubblicato" null vale "non dichiarato".
internal sealed class MessaggioEsitoFile
{
    [JsonPropertyName("percorsoRelativo")]
    public string Nome { get; set; } = "";

    [JsonPropertyName("ricevuto")]
    public bool Ricevuto { get; set; }
    [JsonPropertyName("pubblicato")]
    public bool? Pubblicato { get; set; }
}

//  L'esito della consegna di un file: mittente, ricevente, percorso, hash ed esito.
internal sealed class ConsegnaEsito
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "consegnaEsito";
    [JsonPropertyName("idMittente")]
    public string IdMittente { get; set; } = "";
    [JsonPropertyName("idRicevente")]
    public string IdRicevente { get; set; } = "";
    [JsonPropertyName("percorsoRelativo")]
    public string Nome { get; set; } = "";
    [JsonPropertyName("hashAtteso")]
    public string Hash { get; set; } = "";
    [JsonPropertyName("esito")]
    public string Esito { get; set; } = "";
}

//  La richiesta di ingresso in una rete: identificativo della rete, password e dispositivo.
internal sealed class RichiestaIngressoRete
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "verificaIngressoRete";
    [JsonPropertyName("idRete")]
    public string IdRete { get; set; } = "";
    [JsonPropertyName("password")]
    public string Password { get; set; } = "";

    [JsonPropertyName("idDispositivo")]
    public string IdDispositivo { get; set; } = "";
}

//  La richiesta della lista dei dispositivi bloccati di una rete.
internal sealed class RichiestaListaBlocchi
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "richiestaListaBlocchi";
    [JsonPropertyName("idRete")]
    public string IdRete { get; set; } = "";
}

internal sealed class RispostaListaBlocchi
{
    [JsonPropertyName("autorevole")]
    public bool Autorevole { get; set; }
    [JsonPropertyName("versioneBlocchi")]
    public int VersioneBlocchi { get; set; }
    [JsonPropertyName("dispositiviBloccati")]
    public List<string> DispositiviBloccati { get; set; } = new();
}

internal sealed class RispostaIngressoRete
{
    [JsonPropertyName("esito")]
    public bool Esito { get; set; }
    [JsonPropertyName("nome")]
    public string? Nome { get; set; }

    //  Policy dichiarata del ricevente. L'assenza dei campi vale zero.
    [JsonPropertyName("policyOrigine")]
    public int PolicyOrigine { get; set; }
    [JsonPropertyName("versionePolicyOrigine")]
    public int VersionePolicyOrigine { get; set; }
}

//  La richiesta delle informazioni sulla rete del ricevente.
internal sealed class RichiestaInfoRete
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "richiestaInfoRete";
}

internal sealed class RispostaInfoRete
{
    [JsonPropertyName("nessunaRete")]
    public bool NessunaRete { get; set; }
    [JsonPropertyName("idRete")]
    public string? IdRete { get; set; }
    [JsonPropertyName("nome")]
    public string? Nome { get; set; }
    [JsonPropertyName("richiedePasswordIngresso")]
    public bool RichiedePasswordIngresso { get; set; }

    //  Policy dichiarata del ricevente. L'assenza dei campi vale zero.
    [JsonPropertyName("policyOrigine")]
    public int PolicyOrigine { get; set; }
    [JsonPropertyName("versionePolicyOrigine")]
    public int VersionePolicyOrigine { get; set; }
}

//  La richiesta di inoltro tramite relay: destinatario, mittente, nome della rete e prova.
internal sealed class RichiestaRelay
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "richiestaRelay";
    [JsonPropertyName("idDestinatario")]
    public string IdDestinatario { get; set; } = "";
    [JsonPropertyName("idMittente")]
    public string IdMittente { get; set; } = "";
    [JsonPropertyName("nomeRete")]
    public string? NomeRete { get; set; }
    [JsonPropertyName("provaRelay")]
    public string? ProvaRelay { get; set; }
}

//  La risposta alla richiesta di relay.
internal sealed class RispostaRelay
{
    [JsonPropertyName("esito")]
    public bool Esito { get; set; }
}

//  Offerta di aggiornamento: versione, hash SHA-256 e indirizzo del pacchetto.
internal sealed class OffertaAggiornamento
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "offertaAggiornamento";
    [JsonPropertyName("versione")]
    public string Versione { get; set; } = "";

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = "";

    [JsonPropertyName("url")]
    public string Url { get; set; } = "";

    //  L'assenza vale falso.
    [JsonPropertyName("haibyte")]
    public bool HaiByte { get; set; }
}

//  Un relay in corso: mittente, destinatario e momento di avvio.
internal sealed class VoceRelayAttivo
{
    [JsonPropertyName("idmittente")]
    public string IdMittente { get; set; } = "";
    [JsonPropertyName("iddestinatario")]
    public string IdDestinatario { get; set; } = "";
    [JsonPropertyName("avviato")]
    public DateTime Avviato { get; set; }
}

//  I messaggi del ponte: saluto con chiave pubblica, benvenuto, conferma della chiave, biglietto e file.
internal sealed class MessaggioPonteSalve
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "ponteSalve";
    [JsonPropertyName("chiavePubblica")]
    public string ChiavePubblica { get; set; } = "";
}

internal sealed class MessaggioPonteBenvenuto
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "ponteBenvenuto";
    [JsonPropertyName("chiavePubblica")]
    public string ChiavePubblica { get; set; } = "";
    [JsonPropertyName("confermaChiave")]
    public string ConfermaChiave { get; set; } = "";
}

internal sealed class MessaggioPonteConferma
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "ponteConferma";
    [JsonPropertyName("confermaChiave")]
    public string ConfermaChiave { get; set; } = "";
}

internal sealed class MessaggioPonteBiglietto
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "ponteBiglietto";
    [JsonPropertyName("pacchetto")]
    public string Pacchetto { get; set; } = "";
    [JsonPropertyName("token")]
    public string Token { get; set; } = "";
}

internal sealed class MessaggioPonteFile
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "ponteFile";
    [JsonPropertyName("nomeFile")]
    public string NomeFile { get; set; } = "";
    [JsonPropertyName("dimensione")]
    public long Dimensione { get; set; }
    [JsonPropertyName("dimblocco")]
    public int DimBlocco { get; set; }
}

//  Un file da inviare: percorso di origine, nome relativo, dimensione (-1 se ignota) e provenienza da cartella.
internal sealed class VoceFileInvio
{
    internal string PercorsoOrigine { get; init; } = "";
    internal string NomeRelativo { get; init; } = "";
    internal long Dimensione { get; init; } = -1;
    internal bool DaCartella { get; init; }
}
