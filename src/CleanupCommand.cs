namespace Valnovik.Common;

/// <summary>The cmd.exe command that removes an install folder once the program running from it has exited.</summary>
public static class CleanupCommand
{
    /// <summary>
    /// Arguments for cmd.exe, with no prompt: wait about <paramref name="seconds"/> seconds (ping sends one
    /// a second), remove %VALNOVIK_REMOVE_FOLDER% with all it holds, then %VALNOVIK_REMOVE_PARENT% only if
    /// it is empty (rd without /s removes only an empty folder).
    /// </summary>
    public static string Arguments(int seconds) =>
        $"/d /q /c ping -n {seconds + 1} localhost >nul & rd /s /q \"%VALNOVIK_REMOVE_FOLDER%\" & rd \"%VALNOVIK_REMOVE_PARENT%\" 2>nul";
}
