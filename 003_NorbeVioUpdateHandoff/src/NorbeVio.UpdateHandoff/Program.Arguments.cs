/*
 * Checks the handoff command line: exactly two flag-value pairs in either order, each flag given
 * once, then a 32-character hex id and a fully qualified installer path.
 */
namespace NorbeVio.UpdateHandoff;

internal static partial class Program
{
    /// <summary>
    /// The arguments the Tray's elevated launcher passes:
    /// <c>--authorization-id &lt;32-hex id&gt; --setup-path &lt;full path of the staged installer&gt;</c>.
    /// </summary>
    internal static (string AuthorizationId, string SetupPath) ParseArguments(string[] args)
    {
        const string usage = "Usage: NorbeVio.UpdateHandoff --authorization-id <32-hex id> --setup-path <full installer path>";
        string? authorizationId = null;
        string? setupPath = null;
        // Exactly four items and a loop over pairs mean both flags must appear once each. That
        // makes the null-forgiving uses below hold.
        if (args.Length != 4)
        {
            throw new ArgumentException(usage);
        }

        for (var index = 0; index < args.Length; index += 2)
        {
            switch (args[index])
            {
                // The when guard sends a repeated flag to the default branch, so a duplicate flag
                // throws instead of overwriting the first value.
                case "--authorization-id" when authorizationId is null:
                    authorizationId = args[index + 1];
                    break;
                case "--setup-path" when setupPath is null:
                    setupPath = args[index + 1];
                    break;
                default:
                    throw new ArgumentException(usage);
            }
        }

        // Uri.IsHexDigit accepts both upper and lower case.
        if (authorizationId!.Length != 32 || !authorizationId.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("The authorization id must be 32 hexadecimal characters.");
        }

        // Relative paths such as "setup.exe" are rejected here.
        if (!Path.IsPathFullyQualified(setupPath!))
        {
            throw new ArgumentException("The setup path must be a full path.");
        }

        return (authorizationId, setupPath!);
    }
}
