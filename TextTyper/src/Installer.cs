/*
 * Facts the app shares with its setup (SetupCore in ElreZo); keep both equal.
 */
namespace TextTyper;

internal static class Installer
{
    /// <summary>Herausgeber wie SetupCore.Publisher – erscheint in App.Copyright.</summary>
    public const string Publisher = "Example Software";
}
