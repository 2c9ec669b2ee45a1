/*
 * Separates string registration values from all other kinds; String is the default.
 */
namespace NorbeVio.Tray;

internal enum StartupRegistrationValueKind
{
    String,
    Other
}
