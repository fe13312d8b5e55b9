using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BelroTia.Loading;
using BelroTia.Rendering;
using BelroTia.Shell;
using Microsoft.Win32;

namespace ShellHost;

/// <summary>
/// The smallest host of NorderoShell: the cloud pages, plus a local page that opens a model
/// from disk. It has no program of its own to hand saved files to.
/// </summary>
internal sealed class Program : IShellHost
{
    [STAThread]
    private static void Main()
    {
        var shell = new NorderoShell(new Program(), startOnLocalPage: true);
        var window = new Window { Title = "Nordero shell example", Width = 1200, Height = 800, Content = shell };
        window.Closed += (_, _) => shell.Shutdown();
        new Application().Run(window);
    }

    public string ClientId => "shellhost";

    public string LocalPageTitle => "This computer";

    public UIElement BuildLocalPage(NorderoShell shell)
    {
        var open = new Button { Content = "Open a 3D file…", Padding = new Thickness(14, 6, 14, 6), HorizontalAlignment = HorizontalAlignment.Left };
        open.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = "3D models (*.3dm;*.stl)|*.3dm;*.stl" };
            if (dialog.ShowDialog() == true) shell.OpenLocalFile(dialog.FileName);
        };
        return open;
    }

    public LoadedModel LoadFile(string path, IReadOnlyDictionary<string, MaterialSpec> choices) =>
        FileModelLoader.Load(path, choices);

    public bool CanOpenInHost => false;

    public void OpenInHost(string savedPath) { }
}
