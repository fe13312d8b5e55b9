/*
 * Shows an empty-state panel with open buttons until a model is loaded, then hides that panel and
 * shows a PreviewView in its place. Local files come in through OpenFile (from the dialog, the
 * recent menu or outside callers) and downloaded bytes through OpenBytes. Both hand Show a loader
 * function and a key under which per-layer material choices are stored in NorderoSettings. Show
 * runs the loader on a worker thread, and each material change in the preview runs it again with
 * the saved choices. A version counter lets only the newest load's result reach the preview and
 * the status line.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelroTia.Loading;
using BelroTia.Rendering;
using BelroTia.Shell;
using BelroTia.UI;
using Microsoft.Win32;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfDockPanel = System.Windows.Controls.DockPanel;
using WpfGrid = System.Windows.Controls.Grid;
using WpfMenu = System.Windows.Controls.ContextMenu;
using WpfMenuItem = System.Windows.Controls.MenuItem;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfTextBlock = System.Windows.Controls.TextBlock;

namespace ZenveNia;

/// <summary>
/// Blank at first ("Open a 3D file…" front and centre), then the material-editing viewer once
/// a file is open. Jobs sent from the Portal open into this control too.
/// </summary>
public sealed class RenderPage : WpfDockPanel
{
    static readonly System.Windows.Media.Brush Bar = new System.Windows.Media.SolidColorBrush(WpfColor.FromRgb(42, 43, 49));
    static readonly System.Windows.Media.Brush Muted = new System.Windows.Media.SolidColorBrush(WpfColor.FromRgb(0x9A, 0xA6, 0xBF));

    readonly PreviewView _preview;
    readonly WpfTextBlock _fileName;
    readonly WpfTextBlock _status;
    readonly System.Windows.Controls.Border _empty;
    readonly WpfButton _recentButton;
    readonly NorderoSettings _settings = NorderoSettings.Shared;
    /// <summary>
    /// Incremented at the start of every load. A finished load applies its result only if the
    /// counter still holds the value it took. For example, if loads 1 and 2 start and load 1
    /// finishes last, 1 != 2, so its model is dropped.
    /// </summary>
    int _loadVersion;

    public RenderPage()
    {
        Background = new System.Windows.Media.SolidColorBrush(WpfColor.FromRgb(32, 32, 36));

        // --- the bar along the top -------------------------------------------------------
        var bar = new WpfDockPanel { Background = Bar, LastChildFill = true };
        // Open and Recent dock left in that order, followed by the file name. The status block is
        // added last with no dock set, so LastChildFill gives it the remaining width and it trims
        // with an ellipsis.
        var open = SmallButton("Open file…", BrowseForFile, "Open a .3dm or .stl from this computer (or drag one onto the window)");
        _recentButton = SmallButton("Recent ▾", ShowRecent, "Files you opened before");
        WpfDockPanel.SetDock(open, System.Windows.Controls.Dock.Left);
        WpfDockPanel.SetDock(_recentButton, System.Windows.Controls.Dock.Left);
        bar.Children.Add(open);
        bar.Children.Add(_recentButton);

        _fileName = new WpfTextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            FontWeight = System.Windows.FontWeights.SemiBold,
            FontSize = 13,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new System.Windows.Thickness(14, 0, 10, 0)
        };
        WpfDockPanel.SetDock(_fileName, System.Windows.Controls.Dock.Left);
        bar.Children.Add(_fileName);

        _status = new WpfTextBlock
        {
            Foreground = Muted,
            FontSize = 12,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Margin = new System.Windows.Thickness(0, 0, 12, 0)
        };
        bar.Children.Add(_status);
        WpfDockPanel.SetDock(bar, System.Windows.Controls.Dock.Top);
        Children.Add(bar);

        // --- the viewer, with the empty state over it -------------------------------------
        _preview = new PreviewView(
            materialsHint: "Materials are set per layer. Your choices are remembered for this file on this computer.",
            recenterTooltip: "Frame the whole piece");
        var openBig = SmallButton("Open a 3D file…", BrowseForFile);
        openBig.Padding = new System.Windows.Thickness(18, 8, 18, 8);
        openBig.FontSize = 14;
        var empty = new WpfStackPanel
        {
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        empty.Children.Add(new WpfTextBlock
        {
            Text = "BelroTia",
            Foreground = new System.Windows.Media.SolidColorBrush(WpfColor.FromRgb(30, 44, 82)),
            FontSize = 26, FontWeight = System.Windows.FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        empty.Children.Add(new WpfTextBlock
        {
            Text = "Open a .3dm or .stl from this computer, or drag one here.\nJobs people send you open here too: click \"Open in BelroTia\" on a job in the Portal.",
            Foreground = new System.Windows.Media.SolidColorBrush(WpfColor.FromRgb(0x5B, 0x68, 0x84)),
            FontSize = 13,
            TextAlignment = System.Windows.TextAlignment.Center,
            Margin = new System.Windows.Thickness(0, 10, 0, 18)
        });
        openBig.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        empty.Children.Add(openBig);
        _empty = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(WpfColor.FromRgb(247, 246, 242)),
            Child = empty
        };

        // A Grid puts both children in the same cell. The empty-state border is added second, so
        // it draws over the preview until Show collapses it.
        var stack = new WpfGrid();
        stack.Children.Add(_preview);
        stack.Children.Add(_empty);
        Children.Add(stack);
        // The preview starts hidden, not collapsed, so it still takes part in layout before the
        // first file opens.
        _preview.Visibility = System.Windows.Visibility.Hidden;
    }

    /// <summary>
    /// Forwards to the preview; the host calls this when the page goes away.
    /// </summary>
    public void Shutdown() => _preview.Shutdown();

    static WpfButton SmallButton(string text, System.Action onClick, string tip = null)
    {
        var b = new WpfButton
        {
            Content = text,
            ToolTip = tip,
            Padding = new System.Windows.Thickness(12, 4, 12, 4),
            Margin = new System.Windows.Thickness(8, 6, 0, 6),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        // The click's sender and event args are dropped; the action takes no arguments.
        b.Click += (_, _) => onClick();
        return b;
    }

    void BrowseForFile()
    {
        var d = new OpenFileDialog
        {
            Title = "Open a 3D file",
            Filter = "3D models (*.3dm;*.stl)|*.3dm;*.stl|Rhino files (*.3dm)|*.3dm|STL files (*.stl)|*.stl"
        };
        // ShowDialog returns bool?, so comparing with true treats a cancel (false) and null alike
        // as no file chosen.
        if (d.ShowDialog(System.Windows.Window.GetWindow(this)) == true)
            OpenFile(d.FileName);
    }

    void ShowRecent()
    {
        var menu = new WpfMenu { PlacementTarget = _recentButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Copied to a list so the empty check and the loop see the same entries. The menu is
        // rebuilt on every click, so the existence checks below are current.
        var recent = _settings.RecentFiles.ToList();
        if (recent.Count == 0)
            menu.Items.Add(new WpfMenuItem { Header = "Nothing opened yet", IsEnabled = false });
        foreach (var path in recent)
        {
            // Missing files stay in the list but are disabled and marked "(not found)", so they
            // can't be opened from here.
            var exists = File.Exists(path);
            var item = new WpfMenuItem
            {
                Header = Path.GetFileName(path) + (exists ? "" : "  (not found)"),
                ToolTip = path,
                IsEnabled = exists
            };
            // Each foreach iteration has its own path variable, so each item opens its own file.
            item.Click += (_, _) => OpenFile(path);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    public void OpenFile(string path)
    {
        // The extension check comes first, then the existence check. Either failure shows a
        // message and returns before the recent list or the view changes.
        if (!MainWindow.IsModelFile(path))
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "BelroTia opens .3dm and .stl files.", "Nordero");
            return;
        }
        if (!File.Exists(path))
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), $"Couldn't find {path}", "Nordero");
            return;
        }
        // The full path is also the choices key, so saved materials follow the file's path on this
        // computer.
        _settings.AddRecent(path);
        Show(Path.GetFileName(path), path, choices => FileModelLoader.Load(path, choices));
    }

    /// <summary>A .3dm that arrived another way (a downloaded Portal job): write it to a temp
    /// file first -- Rhino reads from disk.</summary>
    public void OpenBytes(byte[] bytes, string title)
    {
        // The key is "job:" plus the title, so jobs with the same title share saved choices, kept
        // apart from file paths.
        Show(title, "job:" + title, choices =>
        {
            // The loader runs on every refresh. Each material change therefore writes a fresh,
            // uniquely named temp file and deletes it afterwards.
            var temp = Path.Combine(Path.GetTempPath(), "nordero-" + System.Guid.NewGuid().ToString("N") + ".3dm");
            try
            {
                File.WriteAllBytes(temp, bytes);
                return FileModelLoader.Load(temp, choices);
            }
            finally
            {
                // Deletion runs even if Load throws, and a failed delete is swallowed so it can't
                // replace the load's result or exception.
                try { File.Delete(temp); } catch { }
            }
        });
    }

    void Show(string name, string choicesKey, System.Func<IReadOnlyDictionary<string, MaterialSpec>, LoadedModel> load)
    {
        _fileName.Text = name;
        _empty.Visibility = System.Windows.Visibility.Collapsed;
        _preview.Visibility = System.Windows.Visibility.Visible;
        // Show can run again for a new file, so the previous selection bounds provider and
        // material callback are replaced. The new callback is bound to this file's key.
        _preview.ClearSelectionBoundsProvider();
        // Material changes reload without framing, so the camera stays where the user left it;
        // only the first load frames the model.
        _preview.SetMaterialChangeCallback(() => Refresh(frame: false));
        Refresh(frame: true);

        // This async void local function catches the loader's exceptions itself. It reads choices
        // on the UI thread before the await and resumes on the UI thread afterwards, so it can
        // update the controls.
        async void Refresh(bool frame)
        {
            var version = ++_loadVersion;
            _status.Text = "Loading…";
            var choices = _settings.ChoicesFor(choicesKey);
            LoadedModel model;
            try
            {
                model = await System.Threading.Tasks.Task.Run(() => load(choices));
            }
            catch (System.Exception ex)
            {
                // An error is shown only if no newer load has started, so a stale failure can't
                // overwrite a newer status.
                if (version == _loadVersion) _status.Text = "Couldn't open this file: " + ex.Message;
                return;
            }
            if (version != _loadVersion) return; // a newer load has started since

            // Each layer gets a callback that saves a chosen spec under this file's key and the
            // layer's Key, not its display Name. This is what the next ChoicesFor call reads back.
            var layers = model.Layers.Select(l => new MaterialLayer(l.Name, l.ShownAs,
                spec => _settings.SetChoice(choicesKey, l.Key, spec))).ToList();
            _preview.LoadGeometry(model.Groups, layers);
            if (frame) _preview.FrameWholeModel();
            _status.Text = model.StatusText();
        }
    }
}
