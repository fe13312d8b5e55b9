using System;
using System.IO;
using System.Linq;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;
using BelroTia.Cloud;

namespace ZenveNia;

/// <summary>`Nordero` with no arguments opens the portal. `Nordero File.3dm` opens that file on the
/// BelroTia tab. `--uninstall` removes the per-user install.</summary>
public static class Program
{
    /// <summary>
    /// WPF and the WScript.Shell COM object both need a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // Uninstall runs before any Application or window exists, then exits.
        if (args.Contains("--uninstall"))
        {
            if (MessageBox.Show("Remove Nordero from this computer?\n\nYour jobs stay safe in your merlynportal.example account.",
                "Uninstall Nordero", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            {
                // This is the running exe's own folder. Uninstall deletes it only if it is the
                // default install folder.
                var dir = Path.GetDirectoryName(typeof(Program).Assembly.Location)!;
                Install.Uninstall(dir);
                MessageBox.Show("Nordero was removed.", "Uninstall Nordero");
            }
            return;
        }

        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.DispatcherUnhandledException += (_, e) =>
        {
            NorderoLog.Write("app crash: " + e.Exception, null);
            MessageBox.Show("Something went wrong in Nordero:\n\n" + e.Exception.Message, "Nordero", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Marking the error handled keeps Nordero running after the message.
            e.Handled = true;
        };

        var window = new MainWindow();

        // off-screen start for MCP-driven smoke tests only (no window on the taskbar)
        if (args.Contains("--offscreen"))
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // -15000 puts the window far outside any monitor while it still loads normally.
            window.Left = -15000;
            window.Top = -15000;
            window.ShowInTaskbar = false;
        }

        // Takes the first argument that is not a switch and names an existing file. Missing paths
        // are skipped.
        var file = args.FirstOrDefault(a => !a.StartsWith("-", StringComparison.Ordinal) && File.Exists(a));
        // The file is opened on Loaded, once the window and render page are in place.
        if (file != null) window.Loaded += (_, _) => window.OpenFileInRender(file);

        app.Run(window);
    }
}
