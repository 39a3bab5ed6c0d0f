/*
 * An exception with a message for the user and a flag for rejected credentials.
 */
namespace AAEmuLauncher;

public sealed class LauncherException : Exception
{
    public LauncherException(string message, bool authFailed = false) : base(message)
    {
        AuthFailed = authFailed;
    }

    public bool AuthFailed { get; }
}
