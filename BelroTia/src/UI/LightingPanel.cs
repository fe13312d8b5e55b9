using System.IO;
using System.Windows;
using System.Windows.Controls;
using BelroTia.Rendering;
using Microsoft.Win32;

namespace BelroTia.UI;

/// <summary>Side panel tab: the environment that lights the model, its turn, exposure and bloom.</summary>
public sealed class LightingPanel : StackPanel
{
    private readonly D3D11HostControl _view;
    private readonly ComboBox _environments = new() { Margin = new Thickness(0, 2, 0, 4) };
    private readonly TextBlock _status = Ui.Hint(string.Empty);

    public LightingPanel(D3D11HostControl view)
    {
        _view = view;

        foreach (var builtIn in EnvironmentMap.BuiltIns)
            _environments.Items.Add(builtIn.DisplayName);
        // The surface starts with the first built-in, so it is selected before the handler is wired.
        _environments.SelectedIndex = 0;
        _environments.SelectionChanged += (_, _) =>
        {
            if (_environments.SelectedIndex >= 0)
                _status.Text = view.SetBuiltInEnvironment(_environments.SelectedIndex) ?? string.Empty;
        };

        Children.Add(Ui.Section("Environment", Ui.Stack(
            _environments,
            Ui.Button("Load .hdr file…", LoadFile, "Light the model with your own Radiance .hdr panorama"),
            _status,
            Ui.Slider("Rotation", -180, 180, view.EnvironmentRotationDegrees,
                v => $"{v:0}°", v => view.EnvironmentRotationDegrees = (float)v, out _))));

        Children.Add(Ui.Section("Camera", Ui.Stack(
            Ui.Slider("Exposure", 0.25, 4, view.Exposure, v => $"{v:0.00}", v => view.Exposure = (float)v, out _),
            Ui.Slider("Bloom", 0, 0.5, view.BloomStrength, v => $"{v:0.00}", v => view.BloomStrength = (float)v, out _))));
    }

    private void LoadFile()
    {
        var dialog = new OpenFileDialog { Title = "Load an environment", Filter = "Radiance HDR (*.hdr)|*.hdr" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        string? error = _view.LoadEnvironmentFile(dialog.FileName);
        _status.Text = error ?? "Using " + Path.GetFileName(dialog.FileName);
        // No built-in is shown any more, so picking one again counts as a change.
        if (error == null) _environments.SelectedIndex = -1;
    }
}
