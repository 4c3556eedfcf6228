/*
 * Describes how one local network and the list of networks are stored as JSON. The
 * JsonPropertyName attributes fix the key names in the file, so renaming a C# property does not
 * change the format. Fields absent from the file keep the initial values given here.
 */
using System.Text.Json.Serialization;

namespace BriroTia;

// Una rete locale, come salvata nella configurazione delle reti.
internal sealed class Rete
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("nome")] public string Nome { get; set; } = "";
    /// <summary>
    /// The entry password is kept as a salt plus a hash, alongside an encrypted copy.
    /// </summary>
    [JsonPropertyName("richiedepasswordingresso")] public bool RichiedePasswordIngresso { get; set; }
    [JsonPropertyName("saltpasswordingresso")] public string SaltPasswordIngresso { get; set; } = "";
    [JsonPropertyName("hashpasswordingresso")] public string HashPasswordIngresso { get; set; } = "";
    // Copia cifrata della password d'ingresso.
    [JsonPropertyName("passwordingressocifrata")] public string PasswordIngressoCifrata { get; set; } = "";
    [JsonPropertyName("proprietaria")] public bool Proprietaria { get; set; }
    [JsonPropertyName("predefinita")] public bool Predefinita { get; set; }
    [JsonPropertyName("contatoreuso")] public int ContatoreUso { get; set; }
    [JsonPropertyName("ultimouso")] public string UltimoUso { get; set; } = "";
    /// <summary>
    /// Starts as an empty list, so code reading it need not test for null when the key is absent.
    /// </summary>
    [JsonPropertyName("dispositivibloccati")] public System.Collections.Generic.List<string> DispositiviBloccati { get; set; } = new System.Collections.Generic.List<string>();
    [JsonPropertyName("richiedepasswordtrasferimento")] public bool RichiedePasswordTrasferimento { get; set; }
    [JsonPropertyName("versioneblocchi")] public int VersioneBlocchi { get; set; }
    [JsonPropertyName("policyoriginefilerete")] public PolicyOrigineFileRete PolicyOrigineFileRete { get; set; }
    // Contatore di versione per la policy d'origine.
    [JsonPropertyName("versionepolicyorigine")] public int VersionePolicyOrigine { get; set; }

}

internal sealed class ContenutoRetiCfg
{
    /// <summary>
    /// The C# name differs from the JSON key, which stays "reti".
    /// </summary>
    [JsonPropertyName("reti")] public System.Collections.Generic.List<Rete> Elenco { get; set; } = new System.Collections.Generic.List<Rete>();
}
