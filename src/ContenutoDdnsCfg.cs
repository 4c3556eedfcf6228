/*
 * Holds settings that map to JSON through explicit lowercase keys: an enabled flag, host name,
 * user name, a password string, a last-update success flag and a custom server. String properties
 * start empty, so a key absent from the JSON leaves "" rather than null.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriroTia
{
    internal sealed class ContenutoDdnsCfg
    {
        [JsonPropertyName("abilitato")]
        public bool Abilitato { get; set; }

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; } = "";

        [JsonPropertyName("nomeutente")]
        public string NomeUtente { get; set; } = "";

        /// <summary>
        /// Kept exactly as read; this class itself performs no encryption or decryption.
        /// </summary>
        [JsonPropertyName("passwordcifrata")]
        public string PasswordCifrata { get; set; } = "";

        [JsonPropertyName("ultimoaggiornamentoriuscito")]
        public bool UltimoAggiornamentoRiuscito { get; set; }

        [JsonPropertyName("serverpersonalizzato")]
        public string ServerPersonalizzato { get; set; } = "";
    }
}
