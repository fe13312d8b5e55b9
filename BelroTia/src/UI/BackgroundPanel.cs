using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelroTia.Rendering;
using Microsoft.Win32;

namespace BelroTia.UI;

/// <summary>Side panel tab: what is drawn behind the model (solid colour, gradient or sky).</summary>
public sealed class BackgroundPanel : StackPanel
{
    private readonly D3D11HostControl _view;
    private readonly ComboBox _mode = new() { Margin = new Thickness(0, 2, 0, 4) };
    private readonly ComboBox _sky = new() { Margin = new Thickness(0, 2, 0, 4) };
    private readonly TextBlock _skyStatus = Ui.Hint(string.Empty);

    public BackgroundPanel(D3D11HostControl view)
    {
        _view = view;
        BackgroundSettings settings = view.Background;

        foreach (BackgroundMode mode in Enum.GetValues(typeof(BackgroundMode))) _mode.Items.Add(mode);
        _mode.SelectedItem = settings.Mode;
        _mode.SelectionChanged += (_, _) => { if (_mode.SelectedItem is BackgroundMode mode) settings.Mode = mode; };

        foreach (SkyPreset sky in Enum.GetValues(typeof(SkyPreset))) _sky.Items.Add(sky);
        _sky.SelectedItem = settings.Sky;
        _sky.SelectionChanged += (_, _) =>
        {
            if (_sky.SelectedItem is SkyPreset sky)
            {
                settings.Sky = sky;
                Show(BackgroundMode.Sky);
            }
        };

        // Colours are typed as #RRGGBB or a colour name. Changing a section's setting also shows
        // that section's kind of background, so the change is seen.
        var solid = ColorBox(Hex(settings.SolidColor), 1, 1,
            colors => { settings.SolidColor = colors[0]; Show(BackgroundMode.Solid); });
        var stops = ColorBox(string.Join(" ", settings.GradientStops.Select(Hex)), 2, 4,
            colors => { settings.GradientStops = colors; Show(BackgroundMode.Gradient); });

        Children.Add(Ui.Section("Background", Ui.Stack(_mode)));
        Children.Add(Ui.Section("Solid colour", Ui.Stack(solid, Ui.Hint("For example #F7F6F2 or White."))));
        Children.Add(Ui.Section("Gradient", Ui.Stack(
            stops,
            Ui.Hint("Two to four colours, first at the top, e.g. #FFFFFF #8C8F94."),
            Ui.Slider("Angle", 0, 360, settings.GradientAngleDegrees, v => $"{v:0}°",
                v => { settings.GradientAngleDegrees = (float)v; Show(BackgroundMode.Gradient); }, out _))));
        Children.Add(Ui.Section("Sky", Ui.Stack(
            _sky,
            Ui.Button("Load picture…", LoadSkyPicture, "Use your own panorama (equirectangular) as the sky"),
            _skyStatus,
            Ui.Slider("Rotation", -180, 180, settings.SkyRotationDegrees, v => $"{v:0}°",
                v => { settings.SkyRotationDegrees = (float)v; Show(BackgroundMode.Sky); }, out _))));
    }

    private void LoadSkyPicture()
    {
        var dialog = new OpenFileDialog { Title = "Load a sky picture", Filter = "Pictures|*.jpg;*.jpeg;*.png;*.bmp;*.tif;*.tiff" };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        string? error = _view.LoadSkyImage(dialog.FileName);
        _skyStatus.Text = error ?? "Using " + Path.GetFileName(dialog.FileName);
        if (error != null) return;
        // The combo's handler passes Custom on to the surface only when the choice changes, so a
        // second picture while Custom is chosen raises nothing: the sky is shown here either way.
        _sky.SelectedItem = SkyPreset.Custom;
        Show(BackgroundMode.Sky);
    }

    // The mode combo's handler sets the surface's mode.
    private void Show(BackgroundMode mode) => _mode.SelectedItem = mode;

    /// <summary>A text box that applies its colours whenever they all parse and there are min to max of them.</summary>
    private static TextBox ColorBox(string text, int min, int max, Action<Vector3[]> apply)
    {
        var box = new TextBox { Text = text, Margin = new Thickness(0, 2, 0, 2) };
        box.TextChanged += (_, _) =>
        {
            var colors = new List<Vector3>();
            foreach (string part in box.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            {
                Color c;
                // Half-typed text doesn't parse yet: the last good colours stay.
                try { c = (Color)ColorConverter.ConvertFromString(part); }
                catch (FormatException) { return; }
                colors.Add(new Vector3(c.R, c.G, c.B) / 255f);
            }
            if (colors.Count >= min && colors.Count <= max) apply(colors.ToArray());
        };
        return box;
    }

    private static string Hex(Vector3 color)
    {
        byte Channel(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255);
        return $"#{Channel(color.X):X2}{Channel(color.Y):X2}{Channel(color.Z):X2}";
    }
}
