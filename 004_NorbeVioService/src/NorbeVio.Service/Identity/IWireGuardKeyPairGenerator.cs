/*
 * Synchronous contract whose Generate call returns a WireGuard key pair.
 */
namespace NorbeVio.Service.Identity;

public interface IWireGuardKeyPairGenerator
{
    WireGuardKeyPair Generate();
}
