/*
 * Provides shared frozen brushes for the dark theme and small factories that build styled WPF
 * controls with their handlers already attached. The factories that take a callback subscribe it
 * only after setting the initial value, so the callback fires for later changes and not for the
 * starting state. Stack and Row add the given children in argument order, vertically or
 * horizontally.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BelroTia.UI;

/// <summary>Generic WPF construction helpers for the side panel.</summary>
internal static class Ui
{
    public static readonly Brush PanelBackground = Frozen(Color.FromRgb(32, 32, 36));
    public static readonly Brush ToolbarBackground = Frozen(Color.FromRgb(24, 24, 27)); // near-black strip above the render
    public static readonly Brush TextBrush = Frozen(Colors.White);
    public static readonly Brush SubtleTextBrush = Frozen(Color.FromRgb(168, 168, 176));
    public static readonly Brush SectionBorderBrush = Frozen(Color.FromRgb(68, 68, 76));
    public static readonly Brush AccentBrush = Frozen(Color.FromRgb(76, 154, 255));
    public static readonly Brush RecordingBrush = Frozen(Color.FromRgb(255, 76, 76));

    /// <summary>
    /// Freezing makes each brush immutable, so one static instance can be shared by every control
    /// and across threads.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The header is its own TextBlock, so only the title is bold and the content keeps normal
    /// weight.
    /// </summary>
    public static GroupBox Section(string title, UIElement content) => new()
    {
        Header = new TextBlock { Text = title, FontWeight = FontWeights.Bold, Foreground = TextBrush },
        Content = content,
        Foreground = TextBrush,
        BorderBrush = SectionBorderBrush,
        Padding = new Thickness(6),
        Margin = new Thickness(0, 0, 0, 10),
    };

    public static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static TextBlock Label(string text) => new()
    {
        Text = text,
        Foreground = TextBrush,
        Margin = new Thickness(0, 2, 0, 2),
        VerticalAlignment = VerticalAlignment.Center,
    };

    public static TextBlock Hint(string text) => new()
    {
        Text = text,
        Foreground = SubtleTextBrush,
        FontSize = 11,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 6),
    };

    public static Button Button(string text, Action onClick, string? tooltip = null)
    {
        var button = new Button { Content = text, Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 2, 6, 2), ToolTip = tooltip };
        button.Click += (_, _) => onClick();
        return button;
    }

    public static CheckBox CheckBox(string text, bool isChecked, Action<bool> onChanged)
    {
        var box = new CheckBox { Content = text, IsChecked = isChecked, Foreground = TextBrush, Margin = new Thickness(0, 3, 0, 3) };
        // Checked and Unchecked map to true and false; the indeterminate state raises neither
        // event, so onChanged is not called for it.
        box.Checked += (_, _) => onChanged(true);
        box.Unchecked += (_, _) => onChanged(false);
        return box;
    }

    /// <summary>
    /// Returns the label row and slider stacked as one element; the slider itself also comes back
    /// through the out parameter, so the caller can set its value later.
    /// </summary>
    public static FrameworkElement Slider(string label, double min, double max, double value, Func<double, string> format, Action<double> onChanged, out Slider slider)
    {
        // The readout starts from format(value) because ValueChanged is subscribed only after
        // Value is set, so no event fills it in.
        var valueText = new TextBlock { Foreground = SubtleTextBrush, HorizontalAlignment = HorizontalAlignment.Right, Text = format(value) };
        var row = new DockPanel { LastChildFill = true };
        // The value text must be added before the label: with LastChildFill, the label, as the
        // last child, takes the leftover width while the docked value stays at the right edge.
        DockPanel.SetDock(valueText, Dock.Right);
        row.Children.Add(valueText);
        row.Children.Add(Label(label));

        slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            Value = value,
            Margin = new Thickness(0, 0, 0, 4),
        };
        slider.ValueChanged += (_, e) =>
        {
            // The readout is refreshed before the caller's callback runs; both receive the same
            // new value.
            valueText.Text = format(e.NewValue);
            onChanged(e.NewValue);
        };
        return Stack(row, slider);
    }
}
