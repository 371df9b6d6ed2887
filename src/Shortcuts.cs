using System.IO;

namespace TorlaRo;

/// <summary>
/// Creates/removes desktop + start-menu .lnk shortcuts by driving the Windows
/// shell scripting engine (IWshShell) over COM — same approach as the other
/// LORVAREL Studios apps, so the links behave as real shortcuts (icon in LORVAREL Studios folder).
/// </summary>
internal static class Shortcuts
{
    private const string StudioFolder = "LORVAREL Studios";
    private const string AppName = "LORVAREL Vitals";

    /// <summary>
    /// The process path is preferred. The fallback covers a null result.
    /// </summary>
    private static string ExePath =>
        Environment.ProcessPath ?? Application.ExecutablePath;

    public static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"{AppName}.lnk");

    public static string StartMenuFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), StudioFolder);

    public static string StartMenuLink => Path.Combine(StartMenuFolder, $"{AppName}.lnk");

    public static bool DesktopExists => File.Exists(DesktopLink);
    public static bool StartMenuExists => File.Exists(StartMenuLink);

    public static void CreateDesktop() => Create(DesktopLink);

    public static void CreateStartMenu()
    {
        // The folder must exist before the shortcut can be saved into it.
        Directory.CreateDirectory(StartMenuFolder);
        Create(StartMenuLink);
    }

    /// <summary>Removes both shortcuts; returns how many existed.</summary>
    public static int RemoveAll()
    {
        var n = 0;
        foreach (var link in new[] { DesktopLink, StartMenuLink })
        {
            // Only links that actually existed are counted.
            if (File.Exists(link)) { File.Delete(link); n++; }
        }

        // Leave the LORVAREL Studios folder in place if other apps still put links there.
        try
        {
            // The folder is removed only when it is empty.
            if (Directory.Exists(StartMenuFolder) && !Directory.EnumerateFileSystemEntries(StartMenuFolder).Any())
                Directory.Delete(StartMenuFolder);
        }
        catch { /* non-critical */ }
        return n;
    }

    private static void Create(string linkPath)
    {
        // The ProgID lookup returns null when Windows Script Host is not registered.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
                        ?? throw new InvalidOperationException("Windows Script Host is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(linkPath);
        shortcut.TargetPath = ExePath;
        shortcut.WorkingDirectory = Path.GetDirectoryName(ExePath);
        // ",0" selects the first icon resource in the executable.
        shortcut.IconLocation = ExePath + ",0";
        shortcut.Description = $"{AppName} - live CPU / GPU / RAM / fan / power overlay";
        // Save writes the link and replaces an existing one at the same path.
        shortcut.Save();
    }
}
