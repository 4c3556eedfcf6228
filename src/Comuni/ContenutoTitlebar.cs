/*
 * JSON settings under lowercase keys; absent keys leave empty strings.
 */
using System.Text.Json.Serialization;

namespace BriroTia;

internal sealed class ContenutoTitlebarCfg
{
    [JsonPropertyName("percorsologo")] public string PercorsoLogo { get; set; } = "";
    [JsonPropertyName("urlsito")] public string UrlSito { get; set; } = "";
}
