/*
 * Defines the JSON messages of a catalog exchange: a request carrying the sender's identity, its
 * network and its own catalog and relay lists, and a response returning device, relay and roster
 * lists. System.Text.Json maps each property to the key named in its JsonPropertyName attribute,
 * so renaming a C# property leaves the wire format unchanged.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriroTia;

// =========================================================
// Wire protocol: messaggio di richiesta/risposta catalogo
// =========================================================
internal sealed class RichiestaCatalogo
{
    /// <summary>
    /// The default tags every new instance as a catalog request on the wire unless the caller
    /// overwrites it.
    /// </summary>
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "richiestaCatalogo";

    [JsonPropertyName("iddispositivo")]
    public string IdDispositivo { get; set; } = "";

    [JsonPropertyName("nomedispositivo")]
    public string NomeDispositivo { get; set; } = "";

    [JsonPropertyName("nomerete")]
    public string NomeRete { get; set; } = "";

    [JsonPropertyName("idrete")]
    public string IdRete { get; set; } = "";

    /// <summary>
    /// Lists start empty rather than null, so serializing a fresh request emits empty arrays.
    /// </summary>
    [JsonPropertyName("catalogomittente")]
    public List<VoceCatalogoRemoto> CatalogoMittente { get; set; } = new();

    [JsonPropertyName("relayattivimittente")]
    public List<VoceRelayAttivo> RelayAttiviMittente { get; set; } = new();
}

internal sealed class VoceCatalogoRemoto
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("nome")]
    public string Nome { get; set; } = "";

    [JsonPropertyName("ip")]
    public string Ip { get; set; } = "";

    /// <summary>
    /// This key is camelCase, unlike the all-lowercase keys elsewhere; if the key is absent,
    /// deserialization leaves the value at 0.
    /// </summary>
    [JsonPropertyName("protocolloVersione")]
    public int ProtocolloVersione { get; set; }
}

internal sealed class RispostaCatalogo
{
    [JsonPropertyName("dispositivi")]
    public List<VoceCatalogoRemoto> Dispositivi { get; set; } = new();

    [JsonPropertyName("relayattivi")]
    public List<VoceRelayAttivo> RelayAttivi { get; set; } = new();

    /// <summary>
    /// Roster uses the same entry type as Dispositivi, so each roster entry also carries an id, a
    /// name, an IP and a protocol version.
    /// </summary>
    [JsonPropertyName("roster")]
    public List<VoceCatalogoRemoto> Roster { get; set; } = new();
}
