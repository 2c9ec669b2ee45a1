/*
 * Event argument types that carry a login request's email and password, and a requested UI
 * language, as read-only values.
 */
namespace NorbeVio.Tray;

internal sealed class LoginRequestedEventArgs(string email, string password) : EventArgs
{
    public string Email { get; } = email;

    public string Password { get; } = password;
}

internal sealed class LanguageRequestedEventArgs(string language) : EventArgs
{
    public string Language { get; } = language;
}
