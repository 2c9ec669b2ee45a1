/*
 * Startup registration states; EnabledCorrect is first, so it is the default value.
 */
namespace NorbeVio.Tray;

internal enum StartupRegistrationStateKind
{
    EnabledCorrect,
    Missing,
    Stale,
    Failed
}
