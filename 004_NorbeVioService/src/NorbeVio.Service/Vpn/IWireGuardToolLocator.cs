/*
 * Returns the path of the WireGuard executable synchronously, with no arguments.
 */
namespace NorbeVio.Service.Vpn;

public interface IWireGuardToolLocator
{
    string GetWireGuardExecutablePath();
}
