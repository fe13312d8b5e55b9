/*
 * Builds the Nordero window: a top bar holding the brand and two tab buttons, over one Grid that
 * stacks the portal page and the render page. Show is the single switch that decides which page is
 * visible, which tab is highlighted and what the title says. Model files reach the render page in
 * three ways: a drop on the window, OpenFileInRender, or OpenBytesInRender, which the portal page
 * calls through the window reference it is given. Both pages must exist before the tabs are wired
 * and Show runs, because Show reads them all, and closing the window shuts the render page down.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BelroTia.Cloud;
using BelroTia.RhinoPlugin.UI;

namespace ZenveNia;

/// <summary>The Nordero window: a thin top bar over two pages, the Portal and BelroTia (full render of
/// a .3dm/.stl). The tabs switch which of the two pages is visible.</summary>
public sealed class MainWindow : Window
{
    internal static readonly Brush TopBar = new SolidColorBrush(Color.FromRgb(30, 44, 82));
    internal static readonly Brush TabOn = new SolidColorBrush(Color.FromRgb(68, 89, 139));
    internal static readonly Brush TabText = new SolidColorBrush(Color.FromRgb(215, 222, 236));

    private readonly PortalPage _portal;
    private readonly RenderPage _render;
    private readonly Button _portalTab;
    private readonly Button _renderTab;
    private readonly Grid _pages = new();

    public MainWindow()
    {
        Title = "Nordero";
        Icon = NorderoLogo.Icon(64);
        var area = SystemParameters.WorkArea;
        // The size is 92% of the work area, capped at 1440 x 920; for example, a 1366 x 728 work
        // area gives 1256.72 x 669.76, while a larger screen hits the caps.
        Width = Math.Min(1440, area.Width * 0.92);
        Height = Math.Min(920, area.Height * 0.92);
        MinWidth = 900;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;

        // The portal page gets this window so it can call OpenBytesInRender when a job model is
        // opened from the web page.
        _portal = new PortalPage(this);
        _render = new RenderPage();

        // LastChildFill off keeps the last tab sized to its text instead of stretching across the
        // rest of the bar.
        var bar = new DockPanel { Background = TopBar, Height = 46, LastChildFill = false };

        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(14, 0, 22, 0), VerticalAlignment = VerticalAlignment.Center };
        brand.Children.Add(NorderoLogo.Create(28));
        brand.Children.Add(new TextBlock { Text = "Nordero", Foreground = Brushes.White, FontSize = 17, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        bar.Children.Add(brand);

        // A click while the portal is already showing sends it back to its start page; otherwise
        // the click only switches pages.
        _portalTab = Tab("Portal", "Jobs received and sent, sending a file, credits", () => { if (_portal.Visibility == Visibility.Visible) _portal.GoHome(); else Show(portal: true); });
        _renderTab = Tab("BelroTia", "The full Nordero render for a 3D file", () => Show(portal: false));
        bar.Children.Add(_portalTab);
        bar.Children.Add(_renderTab);

        // Both pages sit in the same Grid cell and overlap, so only their Visibility decides which
        // one is seen.
        _pages.Children.Add(_portal);
        _pages.Children.Add(_render);

        var root = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        root.Children.Add(bar);
        root.Children.Add(_pages);
        Content = root;

        // Starts on the portal with its tab highlighted; Show also needs the tab fields, which are
        // assigned above.
        Show(portal: true);
        Closed += (_, _) => _render.Shutdown();

        // Drop a .3dm or .stl on the window: accept the first model, go to the render and open it there.
        AllowDrop = true;
        // The effect is Copy only when the drop holds an existing model file, so other drags show
        // the no-drop cursor.
        DragOver += (_, e) => { e.Effects = DroppedModel(e) != null ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        Drop += (_, e) => { var path = DroppedModel(e); if (path != null) OpenFileInRender(path); };
    }

    private Button Tab(string text, string tip, Action onClick)
    {
        var b = new Button
        {
            Content = text, ToolTip = tip, Foreground = TabText, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), Padding = new Thickness(16, 0, 16, 0), Margin = new Thickness(0, 7, 4, 7),
            FontSize = 14, Cursor = Cursors.Hand, Template = FlatTemplate(),
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// A bare rounded Border replaces the default button chrome; binding its Background to the
    /// button means the highlight Show sets is actually drawn.
    /// </summary>
    private static ControlTemplate FlatTemplate()
    {
        var tpl = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        tpl.VisualTree = border;
        return tpl;
    }

    /// <summary>
    /// Visibility, tab colours and title are always set together here, so they cannot disagree
    /// about the active page.
    /// </summary>
    private void Show(bool portal)
    {
        _portal.Visibility = portal ? Visibility.Visible : Visibility.Collapsed;
        _render.Visibility = portal ? Visibility.Collapsed : Visibility.Visible;
        _portalTab.Background = portal ? TabOn : Brushes.Transparent;
        _renderTab.Background = portal ? Brushes.Transparent : TabOn;
        _portalTab.Foreground = portal ? Brushes.White : TabText;
        _renderTab.Foreground = portal ? TabText : Brushes.White;
        Title = portal ? "Nordero" : "Nordero — BelroTia";
    }

    /// <summary>Open a downloaded job model in the render page and switch to it.</summary>
    public void OpenBytesInRender(byte[] bytes, string title)
    {
        Show(portal: false);
        _render.OpenBytes(bytes, title);
    }

    /// <summary>Open a file on disk in the render page and switch to it.</summary>
    public void OpenFileInRender(string path)
    {
        Show(portal: false);
        _render.OpenFile(path);
    }

    /// <summary>.3dm or .stl, the two things Nordero renders.</summary>
    internal static bool IsModelFile(string path)
        => path.EndsWith(".3dm", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".stl", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first dropped path that ends in .3dm or .stl (any case) and exists; for
    /// [notes.txt, Part.STL, a.3dm] that is Part.STL.
    /// </summary>
    private static string? DroppedModel(DragEventArgs e)
    {
        // A drop of something other than files, such as text, yields null.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return null;
        return paths.FirstOrDefault(f => IsModelFile(f) && File.Exists(f));
    }
}
