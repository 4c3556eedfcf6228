/*
 * Holds the identity, address, presence, candidacy and version data of one device detected on the
 * network.
 */
namespace BriroTia;

using System;

/// <summary>Dispositivo rilevato sulla rete.</summary>
internal sealed class DispositivoCatalogo
{
    internal string Id { get; set; } = "";
    internal string Nome { get; set; } = "";
    internal string Ip { get; set; } = "";
    /// <summary>
    /// A newly created entry starts out as present.
    /// </summary>
    internal bool Presente { get; set; } = true;
    /// <summary>
    /// Stays at int.MaxValue until a priority is assigned.
    /// </summary>
    internal int PrioritaCandidatura { get; set; } = int.MaxValue;
    internal DateTime UltimoVisto { get; set; }
    internal bool CandidatoServer { get; set; }
    internal string VersioneApp { get; set; } = "";
    internal int VersioneProtocollo { get; set; } = 1;
}
