/*
 * Describes one network filter as immutable data: the caller supplies the key, Permit chooses
 * allow or block, and the nullable conditions may be left unset.
 */
using System.Net;
using System.Net.Sockets;

namespace NorbeVio.Service.Vpn;

/// <summary>
/// A backend-neutral immutable filter definition with an externally assigned key.
/// </summary>
public sealed record WfpFilterDefinition
{
    /// <summary>
    /// The required members make the compiler reject any initializer that omits Key, Purpose,
    /// Family or Permit.
    /// </summary>
    public required Guid Key { get; init; }
    public required string Purpose { get; init; }
    public required AddressFamily Family { get; init; }
    public required bool Permit { get; init; }
    public bool Inbound { get; init; }
    public string? ApplicationPath { get; init; }
    public IPAddress? LocalAddress { get; init; }
    /// <summary>
    /// Nothing here checks a prefix length against its address or Family.
    /// </summary>
    public byte? LocalAddressPrefixLength { get; init; }
    public IPAddress? RemoteAddress { get; init; }
    public byte? RemoteAddressPrefixLength { get; init; }
    public byte? Protocol { get; init; }
    public ushort? RemotePort { get; init; }
    public ushort? LocalPort { get; init; }
    public uint? InterfaceIndex { get; init; }
    public bool LoopbackOnly { get; init; }
}
