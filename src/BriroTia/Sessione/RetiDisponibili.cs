namespace BriroTia;

using System;
using System.Collections.Generic;
using System.Text.Json;

/// <summary>
/// Rete rilevata e disponibile.
/// </summary>
internal sealed class ReteScoperta
{
    /// <summary>Identificativo della rete.</summary>
    internal string Id { get; set; } = "";

    /// <summary>Nome della rete.</summary>
    internal string Nome { get; set; } = "";

    /// <summary>
    /// Nome scelto dall'utente per la rete, solo da mostrare.
    /// </summary>
    internal string NomeVisualizzato { get; set; } = "";

    internal string IpServer { get; set; } = "";
    internal bool RichiedePasswordIngresso { get; set; }
    internal DateTime UltimoVisto { get; set; }
}

/// <summary>
/// Nome visualizzato associato all'identificativo di una rete.
/// </summary>
internal sealed class NomeVisualizzatoRete
{
    [System.Text.Json.Serialization.JsonPropertyName("idrete")]
    public string IdRete { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("nomevisualizzato")]
    public string NomeVisualizzato { get; set; } = "";
}

internal sealed class ContenutoNomiVisualizzatiRetiCfg
{
    [System.Text.Json.Serialization.JsonPropertyName("nomi")]
    public List<NomeVisualizzatoRete> Elenco { get; set; } = new();
}

/// <summary>
/// Membro noto di una rete, conservato tra una sessione e l'altra.
/// </summary>
internal sealed class VoceRoster
{
    /// <summary>Nome della rete a cui appartiene il membro.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("nomerete")]
    public string NomeRete { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("nome")]
    public string Nome { get; set; } = "";
}

internal sealed class ContenutoRosterCfg
{
    [System.Text.Json.Serialization.JsonPropertyName("membri")]
    public List<VoceRoster> Elenco { get; set; } = new();
}

/// <summary>
/// Dispositivo non piu' presente sulla rete.
/// </summary>
internal sealed class DispositivoFuoriRete
{
    internal string Id { get; set; } = "";
    internal string Nome { get; set; } = "";
    internal string Ip { get; set; } = "";
    internal DateTime UltimoVisto { get; set; }
    internal string NomeRete { get; set; } = "";
    internal string NomeVisualizzatoRete { get; set; } = "";
}
