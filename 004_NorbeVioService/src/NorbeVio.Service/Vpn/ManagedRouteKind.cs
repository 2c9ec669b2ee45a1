/*
 * Names three kinds of managed route: control plane, WireGuard endpoint and tunnel default.
 */
using NorbeVio.Service.Api;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json.Serialization;

namespace NorbeVio.Service.Vpn;

public enum ManagedRouteKind
{
    ControlPlane,
    WireGuardEndpoint,
    TunnelDefault
}
