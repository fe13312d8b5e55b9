/*
 * Builds a 3D preview: a toolbar above a D3D11 render surface, and a tabbed side panel whose
 * material, lighting, background and animation panels all drive that same surface. Toolbar
 * controls write directly to surface properties such as AutoOrbit, RayTracing and Quality. Public
 * methods let a host load geometry, restyle the look, set the start camera, and frame the model or
 * a selection. Fullscreen saves the window's state, style and resize mode and restores them on
 * exit. CaptureAsync hooks the surface's per-frame callback until a settled frame arrives, and
 * Shutdown disposes the surface and ends any capture still waiting.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelroTia.Rendering;

namespace BelroTia.UI;

/// <summary>
/// Reusable 3D preview UI: the render view with a toolbar (fullscreen, auto-orbit, recenter, quality) and a side panel
/// for materials, lighting, background and animation.
/// </summary>
public sealed class PreviewView : Grid
{
    private readonly D3D11HostControl _renderSurface;
    private readonly MaterialPanel _materialPanel;
    private readonly AnimationPanel _animationPanel;
    private readonly FrameworkElement _sidePanel;
    private readonly Button _fullscreenButton;
    private readonly ToggleButton _orbitButton;
    private readonly TextBlock _recordingMarker;
    /// <summary>
    /// Supplies the selection's bounding sphere to Recenter; when it returns Active false, Recenter
    /// frames the whole model instead.
    /// </summary>
    private Func<(bool Active, Vector3 Center, float Radius)>? _selectionBoundsProvider;
    private bool _isFullscreen;
    /// <summary>
    /// Window settings saved on entering fullscreen and written back on leaving it.
    /// </summary>
    private WindowState _savedWindowState;
    private WindowStyle _savedWindowStyle;
    private ResizeMode _savedResizeMode;
    /// <summary>
    /// Set by the first Shutdown call; after that, CaptureAsync answers null at once.
    /// </summary>
    private bool _shutDown;
    private TaskCompletionSource<BitmapSource?>? _pendingCapture; // so Shutdown can end a waiting capture
    /// <summary>
    /// Kept so that leaving fullscreen in compact mode leaves the side panel hidden instead of
    /// showing it.
    /// </summary>
    private readonly bool _compact;

    public event Action<bool>? FullscreenChanged;

    public PreviewView(string materialsHint, string recenterTooltip, bool compact = false, RenderQuality? quality = null)
    {
        Background = Ui.PanelBackground;

        _renderSurface = new D3D11HostControl();
        // A null quality leaves the surface's own default in place.
        if (quality is { } initialQuality)
            _renderSurface.Quality = initialQuality;
        _materialPanel = new MaterialPanel(materialsHint);
        var bgPanel = new BackgroundPanel(_renderSurface);
        var lightingPanel = new LightingPanel(_renderSurface);
        _animationPanel = new AnimationPanel(_renderSurface);

        _fullscreenButton = ToolbarButton("Fullscreen", ToggleFullscreen, "Fill the screen with the 3D view (Esc or F11 to exit)");
        _orbitButton = new ToggleButton
        {
            Content = "Auto-orbit",
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Slowly circle the model, starting from the current view (speed in the Animation tab)",
        };
        // The toggle never reads AutoOrbit back from the surface; it only writes the property on
        // each check or uncheck.
        _orbitButton.Checked += (_, _) => _renderSurface.AutoOrbit = true;
        _orbitButton.Unchecked += (_, _) => _renderSurface.AutoOrbit = false;
        var recenterButton = ToolbarButton("Recenter", Recenter, recenterTooltip);
        var rayTracingToggle = new ToggleButton
        {
            Content = "Ray-traced metal",
            IsChecked = _renderSurface.RayTracing,
            Padding = new Thickness(10, 4, 10, 4),
            Margin = new Thickness(0, 0, 6, 0),
            ToolTip = "Metal reflects the rest of the piece, darkens in crevices and catches shadows (turn off if the view gets slow on a very heavy model; stones are always ray traced)",
        };
        rayTracingToggle.Checked += (_, _) => _renderSurface.RayTracing = true;
        rayTracingToggle.Unchecked += (_, _) => _renderSurface.RayTracing = false;

        var qualityCombo = new ComboBox
        {
            Margin = new Thickness(0, 0, 6, 0),
            MinWidth = 90,
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Lower = faster (for heavy models or slower graphics cards); higher = cleaner, crisper image. Ultra renders above screen resolution.",
        };
        foreach (var q in new[]
                 {
                     RenderQuality.UltraLow, RenderQuality.Low, RenderQuality.Medium, RenderQuality.High, RenderQuality.Ultra,
                 })
            qualityCombo.Items.Add(new ComboBoxItem { Content = RenderQualitySettings.DisplayName(q), Tag = q });
        // Selecting by index only works because the items were added in enum order; it relies on
        // UltraLow through Ultra having the numeric values 0 to 4.
        qualityCombo.SelectedIndex = (int)_renderSurface.Quality;
        qualityCombo.SelectionChanged += (_, _) =>
        {
            if (qualityCombo.SelectedItem is ComboBoxItem { Tag: RenderQuality selectedQuality })
                _renderSurface.Quality = selectedQuality;
        };
        var qualityLabel = new TextBlock
        {
            Text = "Quality:",
            Foreground = Ui.TextBrush,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 4, 0),
        };
        _qualityLabel = qualityLabel;

        _recordingMarker = new TextBlock
        {
            Text = "● REC",
            Foreground = Ui.RecordingBrush,
            FontWeight = FontWeights.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        // The REC marker shows while the animation panel reports recording and is hidden when
        // recording stops.
        _animationPanel.RecordingChanged += recording =>
            _recordingMarker.Visibility = recording ? Visibility.Visible : Visibility.Collapsed;

        var toolbar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Background = Ui.ToolbarBackground,
        };
        toolbar.Children.Add(new Border { Width = 6 });
        toolbar.Children.Add(_fullscreenButton);
        toolbar.Children.Add(_orbitButton);
        toolbar.Children.Add(recenterButton);
        // Compact mode leaves out the ray-tracing toggle; the surface keeps whatever RayTracing
        // value it already has.
        if (!compact)
            toolbar.Children.Add(rayTracingToggle);
        toolbar.Children.Add(qualityLabel);
        toolbar.Children.Add(qualityCombo);
        toolbar.Children.Add(_recordingMarker);

        var toolbarHost = new Border { Background = Ui.ToolbarBackground, Padding = new Thickness(0, 5, 0, 5), Child = toolbar };
        _toolbar = toolbar;
        _toolbarHost = toolbarHost;

        var viewArea = new Grid();
        viewArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        viewArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(toolbarHost, 0);
        Grid.SetRow(_renderSurface, 1);
        viewArea.Children.Add(toolbarHost);
        viewArea.Children.Add(_renderSurface);

        var tabs = new TabControl { Background = Ui.PanelBackground, BorderBrush = Ui.SectionBorderBrush, Padding = new Thickness(0) };
        tabs.Items.Add(Tab("Materials", _materialPanel));
        tabs.Items.Add(Tab("Lighting", lightingPanel));
        tabs.Items.Add(Tab("Background", bgPanel));
        tabs.Items.Add(Tab("Animation", _animationPanel));
        _sidePanel = new Border { Width = 330, Background = Ui.PanelBackground, Child = tabs };

        // Compact use: the side panel stays hidden.
        if (compact)
            _sidePanel.Visibility = Visibility.Collapsed;
        _compact = compact;

        // The view column takes all free width, and the side panel column sizes to the panel's
        // 330-pixel width, or to nothing while the panel is collapsed.
        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(viewArea, 0);
        Grid.SetColumn(_sidePanel, 1);
        Children.Add(viewArea);
        Children.Add(_sidePanel);

        // PreviewKeyDown tunnels, so F11 and Escape reach this handler before any focused child
        // control handles them.
        PreviewKeyDown += OnPreviewKeyDown;
    }

    public void Shutdown()
    {
        // Guarded so that a second call does not shut down the animation panel or dispose the
        // surface again.
        if (_shutDown) return;
        _shutDown = true;
        _animationPanel.Shutdown();
        _renderSurface.Dispose();
        // No frame comes after this, so a capture still waiting gets null.
        _pendingCapture?.TrySetResult(null);
    }

    public void SetMaterialChangeCallback(Action callback) => _materialPanel.SetOnMaterialChanged(callback);

    /// <summary>Lets "Recenter" frame the current selection instead of the whole model.</summary>
    public void SetSelectionBoundsProvider(Func<(bool Active, Vector3 Center, float Radius)> provider) =>
        _selectionBoundsProvider = provider;

    public void LoadGeometry(IReadOnlyList<MaterialGeometry> materialGroups, IReadOnlyList<MaterialLayer> contributingLayers)
    {
        // The geometry goes to the surface first; the material rows are then rebuilt from the
        // layers that contribute to it.
        _renderSurface.LoadGeometry(materialGroups);
        _materialPanel.UpdateLayers(contributingLayers);
    }

    public void SetMaterialsHint(string hint) => _materialPanel.SetHint(hint);

    /// <summary>Switches to a solid background color and recolors the panel, the toolbar and the toolbar text.</summary>
    public void SetLightLook(Vector3 backgroundColor, Brush toolbarBackground, Brush toolbarText)
    {
        // Forcing Solid mode makes the color apply even if another mode was chosen in the
        // Background tab.
        _renderSurface.Background.Mode = BackgroundMode.Solid;
        _renderSurface.Background.SolidColor = backgroundColor;
        Background = toolbarBackground;
        if (_toolbarHost is not null && _toolbar is not null)
        {
            _toolbarHost.Background = toolbarBackground;
            _toolbar.Background = toolbarBackground;
        }

        // Only the quality label takes the new text brush; the toolbar buttons keep their own
        // styling.
        if (_qualityLabel is not null)
            _qualityLabel.Foreground = toolbarText;
    }

    /// <summary>The camera angles and framing distance a new model starts at.</summary>
    public void SetStartView(float yaw, float pitch, float distanceFactor)
    {
        _renderSurface.StartYaw = yaw;
        _renderSurface.StartPitch = pitch;
        _renderSurface.FramingDistanceFactor = distanceFactor;
    }

    /// <summary>Makes "Recenter" frame the whole model again instead of the selection.</summary>
    public void ClearSelectionBoundsProvider() => _selectionBoundsProvider = null;

    public bool HasModel => _renderSurface.HasGeometry;

    /// <summary>Frames the whole loaded model in this viewport. No-op while nothing is loaded.</summary>
    public void FrameWholeModel()
    {
        if (_renderSurface.HasGeometry)
            _renderSurface.FrameSphere(_renderSurface.ModelCenter, _renderSurface.ModelRadius);
    }

    /// <summary>Returns the next settled frame of the current model, or any frame once about 4 seconds have passed.
    /// Null if nothing is loaded or the view is shut down.</summary>
    public Task<BitmapSource?> CaptureAsync()
    {
        var done = new TaskCompletionSource<BitmapSource?>();
        // Returns an already completed task instead of hooking the surface, because no frame will
        // arrive.
        if (!_renderSurface.HasGeometry || _shutDown)
        {
            done.SetResult(null);
            return done.Task;
        }

        var started = DateTime.UtcNow;
        // Stored so that Shutdown can complete this capture with null if the surface goes away
        // first.
        _pendingCapture = done;
        _renderSurface.FrameCaptured = (pixels, stride, width, height) =>
        {
            // Capture the first settled frame; if that takes longer than ~4 s, take the next one anyway.
            if (!_renderSurface.IsSettled && (DateTime.UtcNow - started).TotalSeconds < 4) return;
            // The buffer size is stride times height. For example, a 1920-pixel row at 4 bytes per
            // pixel gives a stride of 7680, and 1080 rows give 8,294,400 bytes.
            var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgr32, null, pixels, stride * height, stride);
            // Freezing makes the bitmap immutable, so it can be handed to code on another thread.
            bitmap.Freeze();
            // Unhooking here stops later frames from building more bitmaps once the result is set.
            _renderSurface.FrameCaptured = null;
            // TrySetResult is used because Shutdown may already have completed this task with
            // null.
            done.TrySetResult(bitmap);
        };
        return done.Task;
    }

    /// <summary>
    /// Each tab scrolls vertically; horizontal scrolling is off, so content is laid out to the side
    /// panel's width instead of growing sideways.
    /// </summary>
    private static TabItem Tab(string header, UIElement content) => new()
    {
        Header = header,
        Content = new ScrollViewer
        {
            Content = new Border { Padding = new Thickness(8), Child = content },
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = Ui.PanelBackground,
        },
    };

    /// <summary>
    /// These three are assigned once in the constructor; SetLightLook recolors them.
    /// </summary>
    private readonly Border? _toolbarHost;
    private readonly StackPanel? _toolbar;
    private readonly TextBlock? _qualityLabel;

    private static Button ToolbarButton(string text, Action onClick, string tooltip)
    {
        var button = new Button { Content = text, Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(0, 0, 6, 0), ToolTip = tooltip };
        button.Click += (_, _) => onClick();
        return button;
    }

    private void Recenter()
    {
        if (_selectionBoundsProvider is not null)
        {
            // The provider is asked on every click, so the framing follows whatever is selected at
            // that moment.
            var (active, center, radius) = _selectionBoundsProvider();
            if (active)
            {
                _renderSurface.FrameSphere(center, radius);
                return;
            }
        }

        // With no active selection and no geometry, the click does nothing.
        if (_renderSurface.HasGeometry)
            _renderSurface.FrameSphere(_renderSurface.ModelCenter, _renderSurface.ModelRadius);
    }

    private void OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // F11 toggles either way; Escape only leaves fullscreen and otherwise passes through
        // untouched.
        if (e.Key == System.Windows.Input.Key.F11 || (e.Key == System.Windows.Input.Key.Escape && _isFullscreen))
        {
            ToggleFullscreen();
            e.Handled = true;
        }
    }

    public void ToggleFullscreen()
    {
        var window = Window.GetWindow(this);
        // Does nothing while the view is not hosted in a window.
        if (window is null) return;

        if (!_isFullscreen)
        {
            _savedWindowState = window.WindowState;
            _savedWindowStyle = window.WindowStyle;
            _savedResizeMode = window.ResizeMode;

            // The side panel is hidden so the render surface fills the whole width.
            _sidePanel.Visibility = Visibility.Collapsed;
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.NoResize;
            // Going through Normal first makes the Maximized assignment take effect even when the
            // window was already maximized, so it re-maximizes without a border.
            window.WindowState = WindowState.Normal;
            window.WindowState = WindowState.Maximized;

            _fullscreenButton.Content = "Exit fullscreen";
            _isFullscreen = true;
        }
        else
        {
            window.WindowStyle = _savedWindowStyle;
            window.ResizeMode = _savedResizeMode;
            // The state is restored after the style and resize mode, so a saved Maximized state
            // re-maximizes with the restored frame.
            window.WindowState = _savedWindowState;

            _sidePanel.Visibility = _compact ? Visibility.Collapsed : Visibility.Visible;

            _fullscreenButton.Content = "Fullscreen";
            _isFullscreen = false;
        }

        // Raised after either branch with the new state: true on entering fullscreen, false on
        // leaving.
        FullscreenChanged?.Invoke(_isFullscreen);
        window.Activate();
    }
}
