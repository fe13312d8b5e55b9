using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace ZenveNia;

// Self-install / uninstall, per user (no administrator rights needed): Start menu and Desktop
// shortcuts, an entry in "Apps & features" and file associations for .3dm / .stl, all under HKCU
// and the user's own folders.
public static class Install
{
    public const string AppName = "Nordero";
    public const string ExeName = "Nordero.exe";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Nordero";
    private const string ProgId = "Nordero.Model";

    /// <summary>
    /// The per-user install folder, %LOCALAPPDATA%\Programs\Nordero. Uninstall deletes a folder
    /// only when it matches this path.
    /// </summary>
    public static string DefaultDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Nordero.lnk");

    static string DesktopShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Nordero.lnk");

    /// <summary>
    /// Start menu and Desktop shortcuts through WScript.Shell (late-bound, so no COM interop
    /// reference is needed).
    /// </summary>
    public static void CreateShortcuts(string exe)
    {
        // A new WScript.Shell object is made for each link. Save writes the .lnk at that path and
        // replaces one already there.
        foreach (var link in new[] { StartMenuShortcut, DesktopShortcut })
        {
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shortcut = shell.CreateShortcut(link);
            shortcut.TargetPath = exe;
            shortcut.WorkingDirectory = Path.GetDirectoryName(exe);
            // ",0" selects the first icon resource inside the exe.
            shortcut.IconLocation = exe + ",0";
            shortcut.Description = "Nordero: your jobs, credits and BelroTia";
            shortcut.Save();
        }
    }

    /// <summary>
    /// Every write is under HKCU, so no administrator rights are needed. sizeKb is in kilobytes.
    /// </summary>
    public static void Register(string dir, string version, long sizeKb)
    {
        var exe = Path.Combine(dir, ExeName);

        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", version);
            key.SetValue("Publisher", AppName);
            key.SetValue("DisplayIcon", exe + ",0");
            key.SetValue("InstallLocation", dir);
            key.SetValue("URLInfoAbout", "https://www.merlynportal.example");
            // The exe path is quoted so an install path with spaces stays one token. Program.Main
            // acts on the --uninstall switch.
            key.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
            // These hide the Modify and Repair buttons in Apps & features, leaving only Uninstall.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is a DWORD, so the value is clamped before the cast. For example,
            // 3,000,000,000 KB is stored as int.MaxValue.
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
        }

        // Open .3dm / .stl in Nordero (right-click > Open with and double-click once chosen).
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ProgId))
        {
            key.SetValue("", "3D model");
            using (var icon = key.CreateSubKey("DefaultIcon"))
                icon.SetValue("", exe + ",0");
            using (var cmd = key.CreateSubKey(@"shell\open\command"))
                cmd.SetValue("", "\"" + exe + "\" \"%1\"");
        }
        foreach (var ext in new[] { ".3dm", ".stl" })
        {
            using var owp = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + ext + @"\OpenWithProgids");
            // Only the value name counts here; it takes empty data of type None. This adds
            // Nordero to "Open with" without taking over the extension's default handler.
            owp.SetValue(ProgId, Array.Empty<byte>(), RegistryValueKind.None);
        }
    }

    public static void Uninstall(string dir)
    {
        // Each removal step has its own try, so one failure never stops the rest. Items already
        // gone are skipped silently.
        foreach (var link in new[] { StartMenuShortcut, DesktopShortcut })
            try { if (File.Exists(link)) File.Delete(link); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }
        try { Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + ProgId, false); } catch { }
        foreach (var ext in new[] { ".3dm", ".stl" })
            try
            {
                // The key is opened writable. It is null when the extension key does not exist.
                using var owp = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + ext + @"\OpenWithProgids", true);
                owp?.DeleteValue(ProgId, throwOnMissingValue: false);
            }
            catch { }

        // this exe is running from dir: delete the folder once it has exited
        if (string.Equals(Path.GetFullPath(dir).TrimEnd('\\'),
                          Path.GetFullPath(DefaultDir).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
            && File.Exists(Path.Combine(dir, ExeName)))
        {
            // rmdir cannot remove the exe while this process still holds it, hence the two-second
            // wait first. This only runs for the default folder that still contains the exe.
            var psi = new ProcessStartInfo("cmd.exe", "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + dir + "\"")
            {
                CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden,
            };
            Process.Start(psi);
        }
    }
}
