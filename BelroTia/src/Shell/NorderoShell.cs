/*
 * Builds and drives a WPF shell laid out as a two-column grid: a fixed-width sidebar with
 * navigation and account controls, and a content cell where a scrolling page host and a viewer
 * area are stacked so that only one is visible at a time. Cloud pages are fetched through the
 * shared client and built as element trees, and a page counter discards any page load that
 * finishes after a newer page was requested. Previews reuse one lazily created view. ShowViewer
 * and CloseViewer bump a second counter so that a download or model load outliving its preview
 * drops its result, and each viewer content can hand in a detach action that runs before the next
 * content is attached. Sign-in changes from the client are queued onto the dispatcher before the
 * sidebar and page are rebuilt, and Shutdown unhooks that event because the client outlives the
 * shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BelroTia.Cloud;
using BelroTia.Rendering;
using BelroTia.UI;
using WpfThickness = System.Windows.Thickness;
using WpfVisibility = System.Windows.Visibility;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;
using WpfWindow = System.Windows.Window;
using WpfUIElement = System.Windows.UIElement;
using WpfRun = System.Windows.Documents.Run;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace BelroTia.Shell
{
    /// <summary>
    /// Nordero's own WPF shell: a navigation sidebar, a content area (either a normal
    /// page or the live model preview), and a header bar while a preview is open.
    /// </summary>
    public sealed class NorderoShell : Grid
    {
        /// <summary>
        /// The host supplies the local page and its title, the file loader, the sign-in client id
        /// and the optional open-in-host action; the shell calls into it but never creates it.
        /// </summary>
        private readonly IShellHost _host;
        /// <summary>
        /// Client and settings come from the types' Shared instances rather than being passed in;
        /// the client's SignedInChanged event is subscribed in the constructor and removed again in
        /// Shutdown.
        /// </summary>
        private readonly NorderoClient _client = NorderoClient.Shared;
        private readonly NorderoSettings _settings = NorderoSettings.Shared;

        // Layout: sidebar (nav, never hidden) | content (page host | viewer area).
        // The viewer area lives inside the content panel, to the right of the
        // sidebar.
        private readonly Border _sidebar;
        /// <summary>
        /// Emptied and refilled by BuildNav on every rebuild, so no button here outlives a refresh.
        /// </summary>
        private readonly StackPanel _nav = new StackPanel();
        /// <summary>
        /// Emptied and refilled by BuildAccount; stays empty while signed out.
        /// </summary>
        private readonly StackPanel _account = new StackPanel { Margin = new WpfThickness(16) };
        /// <summary>
        /// Wraps _pageHost. It shares one grid cell with _viewerArea, and the methods that switch
        /// between page and preview set both visibilities together.
        /// </summary>
        private readonly ScrollViewer _pageScroll;
        private readonly ContentControl _pageHost = new ContentControl();
        /// <summary>
        /// Starts collapsed. Its Visibility doubles as the "a preview is open" flag that Refresh
        /// and CloseViewer test.
        /// </summary>
        private readonly Grid _viewerArea = new Grid { Visibility = WpfVisibility.Collapsed };
        private readonly Border _viewerHeader;
        /// <summary>
        /// Title and status are reused across previews: ShowViewer sets their text, and
        /// OpenCloudFile later replaces the title's inlines.
        /// </summary>
        private readonly TextBlock _viewerTitle = NorderoTheme.Title("");
        private readonly TextBlock _viewerStatus = NorderoTheme.Subtitle("");
        /// <summary>
        /// Holds the current preview's buttons; ShowViewer clears and refills it each time.
        /// </summary>
        private readonly StackPanel _viewerActions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        /// <summary>
        /// Hidden when ShowViewer is called with showBack false.
        /// </summary>
        private readonly Button _backButton;

        /// <summary>
        /// Builds the whole element tree once; nav, account and page content stay empty until the
        /// Loaded handler runs Refresh. startOnLocalPage only picks which page that first Refresh
        /// shows.
        /// </summary>
        public NorderoShell(IShellHost host, bool startOnLocalPage)
        {
            _host = host;
            // Only records the page; nothing is shown here.
            _page = startOnLocalPage ? PageKind.Local : PageKind.MyFiles; Background = NorderoTheme.Page;

            // --- Sidebar ---
            var brand = new StackPanel { Margin = new WpfThickness(20, 20, 20, 16) };
            brand.Children.Add(new TextBlock
            {
                Text = "Nordero",
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                Foreground = WpfBrushes.White,
            });
            brand.Children.Add(new TextBlock
            {
                Text = "Files, sharing & viewing",
                FontSize = 11,
                Foreground = NorderoTheme.SidebarFg,
            });

            // DockPanel fills its last child with the remaining space, so brand and account are
            // docked top and bottom and added first, and the nav scroller added last takes the
            // middle.
            var sidebarBody = new DockPanel();
            DockPanel.SetDock(brand, Dock.Top);
            DockPanel.SetDock(_account, Dock.Bottom);
            sidebarBody.Children.Add(brand);
            sidebarBody.Children.Add(_account);
            sidebarBody.Children.Add(new ScrollViewer { Content = _nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            _nav.Margin = new WpfThickness(10, 0, 10, 0);

            // Column 0 is Auto, so the shell's sidebar column takes this fixed width and shrinks
            // to nothing when fullscreen collapses the sidebar.
            _sidebar = new Border
            {
                Width = 230,
                Background = NorderoTheme.BrandDark,
                Child = sidebarBody,
            };

            // --- Content area ---

            // The viewer's header: Back, the file's title and status, and its actions.
            _backButton = NorderoTheme.SecondaryButton("← Back", (_, _) => CloseViewer());
            // Right margin separates Back from the title column.
            _backButton.Margin = new WpfThickness(0, 0, 14, 0);

            var viewerTitleCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _viewerTitle.FontSize = 16;
            _viewerStatus.Margin = new WpfThickness(0, 2, 0, 0);
            viewerTitleCol.Children.Add(_viewerTitle);
            viewerTitleCol.Children.Add(_viewerStatus);

            // Same docking rule as the sidebar: Back docks left, actions dock right, and the title
            // column, added last, fills the space between them.
            var viewerToolbar = new DockPanel();
            DockPanel.SetDock(_backButton, Dock.Left);
            DockPanel.SetDock(_viewerActions, Dock.Right);
            viewerToolbar.Children.Add(_backButton);
            viewerToolbar.Children.Add(_viewerActions);
            viewerToolbar.Children.Add(viewerTitleCol);

            // Only a bottom border is drawn, a one-pixel line between header and preview.
            _viewerHeader = new Border
            {
                Background = NorderoTheme.Card,
                BorderBrush = NorderoTheme.Border,
                BorderThickness = new WpfThickness(0, 0, 0, 1),
                Padding = new WpfThickness(14, 10, 14, 10),
                Child = viewerToolbar,
            };

            // Row 0 sizes to the header and row 1 takes the rest; the preview view is placed in
            // row 1 when View first creates it.
            _viewerArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _viewerArea.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            // The header stays in the default row 0.
            _viewerArea.Children.Add(_viewerHeader);

            // With horizontal scrolling disabled, page content is measured against the available
            // width, so wrapping text wraps instead of growing sideways.
            _pageScroll = new ScrollViewer
            {
                Content = new Border { Padding = new WpfThickness(32, 28, 32, 28), Child = _pageHost },
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            };

            // Both children sit in the same single cell; visibility decides which one is seen.
            var content = new Grid();
            content.Children.Add(_pageScroll);
            content.Children.Add(_viewerArea);

            // Auto column for the sidebar, star column for the content cell, which gets all the
            // remaining width.
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(content, 1);
            Children.Add(_sidebar);
            Children.Add(content);

            // BeginInvoke queues the handler on this element's dispatcher, so the rebuild runs on
            // the UI thread. The delegate is kept in a field so that Shutdown removes exactly the
            // instance added here.
            _onSignedInChanged = () => Dispatcher.BeginInvoke(new Action(OnSignedInChanged));
            _client.SignedInChanged += _onSignedInChanged;

            // Runs each time Loaded fires. Account details are awaited before Refresh so the first
            // nav already knows whether to offer job bags.
            Loaded += async (_, _) =>
            {
                await LoadMeAsync();
                Refresh();
            };
        }

        /// <summary>
        /// The page the content area shows, and returns to after a preview closes. _bagId only
        /// matters while _page is Bag.
        /// </summary>
        private PageKind _page;
        private string _bagId;

        /// <summary>The signed-in account, or null until loading finishes (or when
        /// signed out). Job bags are only offered when the account has them.</summary>
        private Me _me;
        /// <summary>
        /// False while _me is null, so job bags stay hidden until account details load, after
        /// sign-out and after a failed load.
        /// </summary>
        private bool ShowBags => _me?.ShowJobBags == true;
        /// <summary>
        /// Incremented by every ShowPage call. An async page build installs its result only if the
        /// counter still holds the value it started with.
        /// </summary>
        private int _pageVersion;
        /// <summary>
        /// Bumped by ShowViewer, CloseViewer and every ShowModel load; each download or load
        /// compares its captured value before touching the viewer.
        /// </summary>
        private int _loadVersion; // so a slow file load doesn't clobber the one opened after it
        /// <summary>
        /// A new source is made for each sign-in attempt; the Cancel button and Shutdown cancel
        /// whichever one is current.
        /// </summary>
        private CancellationTokenSource _signInCancel;
        // Kept so Shutdown can unhook it: the client outlives the shell.
        private readonly Action _onSignedInChanged;

        public IShellHost Host => _host;
        public NorderoClient Client => _client;
        public NorderoSettings Settings => _settings;

        /// <summary>Stops the viewer and any sign-in still in progress, and unhooks the client's
        /// sign-in event, so no event can reach the page once the host has removed it.</summary>
        public void Shutdown()
        {
            // The detach is cleared after it runs, so a later CloseViewer or ShowViewer cannot run
            // it a second time.
            _detachViewer?.Invoke();
            _detachViewer = null;
            // _view is null if no preview was ever opened, in which case there is nothing to stop.
            _view?.Shutdown();
            _signInCancel?.Cancel();
            _client.SignedInChanged -= _onSignedInChanged;
        }

        // --- Sidebar ---

        private void OnSignedInChanged()
        {
            // On sign-out, account data is dropped and any preview is closed without rebuilding,
            // because the Refresh that follows shows the sign-in page instead.
            if (!_client.IsSignedIn)
            {
                _me = null;
                CloseViewer(rebuild: false);
            }
            Refresh();
        }

        private async Task LoadMeAsync()
        {
            // Nothing is fetched while signed out, and _me is left as it was.
            if (!_client.IsSignedIn) return;
            // ConfigureAwait(true) resumes on the UI thread, so _me is written on the thread that
            // builds the nav. A failure is only logged and leaves _me null, which hides job bags
            // rather than blocking the shell.
            try { _me = await _client.GetMeAsync().ConfigureAwait(true); }
            catch (Exception ex) { _me = null; NorderoLog.Write("Loading account details failed", ex); }
        }

        /// <summary>The host calls this when sign-in or sync state changes elsewhere.</summary>
        public void Refresh()
        {
            // The sidebar is rebuilt on every call, even when an open preview leaves the content
            // area untouched.
            BuildNav();
            BuildAccount();

            // When signed out, the sign-in page always replaces whatever was shown, whatever _page
            // holds.
            if (!_client.IsSignedIn)
            {
                _viewerArea.Visibility = WpfVisibility.Collapsed;
                _pageScroll.Visibility = WpfVisibility.Visible;
                _pageHost.Content = SignInPage();
                return;
            }

            if (_viewerArea.Visibility == WpfVisibility.Visible) return; // don't yank a preview
            // Re-shows the remembered page, which fetches its data again.
            ShowPage(_page, _bagId);
        }

        private void BuildNav()
        {
            // Rebuilt from scratch so the highlighted entry follows the current _page.
            _nav.Children.Clear();
            if (!_client.IsSignedIn) return;

            AddNav("My Files", PageKind.MyFiles);
            AddNav("Shared With Me", PageKind.Shared);

            if (ShowBags)
            {
                // A plain text heading above the two bag entries, not clickable.
                _nav.Children.Add(new TextBlock
                {
                    Text = "JOB BAGS",
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(WpfColor.FromArgb(0x99, 0xD7, 0xDE, 0xEC)),
                    Margin = new WpfThickness(12, 14, 0, 4),
                });
                AddNav("Active job bags", PageKind.ActiveBags);
                AddNav("Finished job bags", PageKind.FinishedBags);
            }

            // A one-pixel divider between the cloud pages and the host's own page.
            _nav.Children.Add(new Border
            {
                Height = 1,
                Background = new SolidColorBrush(WpfColor.FromArgb(0x22, 255, 255, 255)),
                Margin = new WpfThickness(0, 12, 0, 12),
            });

            // The label comes from the host, so the shell does not name its local page itself.
            AddNav(_host.LocalPageTitle, PageKind.Local);
        }

        private void AddNav(string label, PageKind page)
        {
            // A single bag's detail page highlights "Active job bags", including when the bag was
            // opened from Shared With Me or from the finished list.
            bool selected = page == _page
                || (page == PageKind.ActiveBags && _page == PageKind.Bag);
            var button = new Button
            {
                Content = label,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new WpfThickness(12, 8, 12, 8),
                Margin = new WpfThickness(0, 0, 0, 2),
                Background = selected ? NorderoTheme.Brand : WpfBrushes.Transparent,
                Foreground = selected ? WpfBrushes.White : NorderoTheme.SidebarFg,
                BorderThickness = new WpfThickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            button.Click += (_, _) =>
            {
                // The chosen page is shown right after, so closing the viewer
                // needn't rebuild the previous one.
                CloseViewer(rebuild: false);
                // The page value is a parameter of AddNav, so each button's click reopens its own
                // page.
                ShowPage(page, null);
            };
            _nav.Children.Add(button);
        }

        private void BuildAccount()
        {
            // Rebuilt on each Refresh so the shown email follows sign-in. While signed out the
            // area is left empty.
            _account.Children.Clear();
            if (!_client.IsSignedIn) return;

            // A null email shows as empty text. The tooltip carries the full address when the
            // trimmed text ends in an ellipsis.
            _account.Children.Add(new TextBlock
            {
                Text = _client.Email ?? "",
                FontSize = 11,
                Foreground = NorderoTheme.SidebarFg,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new WpfThickness(0, 0, 0, 6),
                ToolTip = _client.Email,
            });

            var signOut = new Button
            {
                Content = "Sign out",
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = WpfBrushes.Transparent,
                Foreground = NorderoTheme.SidebarFg,
                BorderThickness = new WpfThickness(0),
                Padding = new WpfThickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                FontSize = 11,
            };
            // Only starts the sign-out; the UI is not touched here.
            signOut.Click += async (_, _) =>
            {
                await _client.SignOutAsync();
                // SignedInChanged drives cleanup and rebuilds the page.
            };
            _account.Children.Add(signOut);
        }

        // --- Pages ---

        /// <summary>Shows the host's own local page.</summary>
        public void ShowLocalPage() => ShowPage(PageKind.Local, null);

        /// <summary>
        /// Async void so click handlers and lambdas can call it without awaiting. Every await sits
        /// inside the try below, so errors from the page builders are handled here.
        /// </summary>
        private async void ShowPage(PageKind page, string bagId)
        {
            // Stored before loading so that Refresh and CloseViewer's rebuild come back to this
            // page.
            _page = page;
            _bagId = bagId;
            // The nav is rebuilt right away, so the highlight moves before the page data arrives.
            BuildNav();

            // An open preview is closed properly, so a download still in flight can't reopen it.
            CloseViewer(rebuild: false);
            // Set here as well, because CloseViewer returns early when no preview was open.
            _viewerArea.Visibility = WpfVisibility.Collapsed;
            _pageScroll.Visibility = WpfVisibility.Visible;

            // For example, clicking My Files and then Shared quickly gives versions 1 and 2. If My
            // Files finishes last, its check finds 1 ≠ 2 and its result is dropped.
            int version = ++_pageVersion;

            // The local page comes straight from the host with no await. A null result leaves the
            // page host's current content in place.
            if (page == PageKind.Local)
            {
                var local = _host.BuildLocalPage(this);
                if (local != null) _pageHost.Content = local;
                return;
            }

            // Say something while a cloud page loads. A page that spent seconds
            // loading and showed nothing is indistinguishable from a broken
            // button.
            _pageHost.Content = Loading();
            try
            {
                // Any other kind falls through to an empty TextBlock; Local never gets here
                // because it returned above.
                var content = page switch
                {
                    PageKind.MyFiles => await MyFilesPage(),
                    PageKind.Shared => await SharedPage(),
                    PageKind.ActiveBags => await BagsPage(false),
                    PageKind.FinishedBags => await BagsPage(true),
                    PageKind.Bag => await BagPage(bagId),
                    _ => new TextBlock(),
                };
                if (version == _pageVersion) _pageHost.Content = content; // ignore stale loads
            }
            catch (Exception ex)
            {
                // Stale failures are still logged; only the screen update is skipped.
                NorderoLog.Write($"Page {page} failed", ex);
                if (version != _pageVersion) return;
                var stack = new StackPanel();
                // A NorderoException already carries a message meant for the user. Any other
                // exception gets a generic prefix.
                stack.Children.Add(NorderoTheme.EmptyState(ex is NorderoException
                    ? ex.Message
                    : $"Something went wrong: {ex.Message}"));
                // Retry calls ShowPage again with the same page and bag id, which takes a new
                // version number.
                var retry = NorderoTheme.SecondaryButton("Try again", (_, _) => ShowPage(page, bagId));
                retry.HorizontalAlignment = HorizontalAlignment.Center;
                retry.Margin = new WpfThickness(0, 12, 0, 0);
                stack.Children.Add(retry);
                _pageHost.Content = stack;
            }
        }

        /// <summary>
        /// A fresh element is made on each call, since a WPF element can have only one parent.
        /// </summary>
        private static WpfUIElement Loading() => new TextBlock
        {
            Text = "Loading…",
            Foreground = NorderoTheme.TextMuted,
            Margin = new WpfThickness(0, 8, 0, 0),
        };

        /// <summary>
        /// Builds the signed-out page. Its Sign in button runs the browser-based sign-in through
        /// the client, and a Cancel button appears while that runs.
        /// </summary>
        private WpfUIElement SignInPage()
        {
            var stack = new StackPanel
            {
                MaxWidth = 440,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new WpfThickness(0, 60, 0, 0),
            };
            stack.Children.Add(new TextBlock
            {
                Text = "Sign in to Nordero",
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Foreground = NorderoTheme.Text,
            });
            stack.Children.Add(new TextBlock
            {
                Text = "Use your accounts.example account. Your browser opens so you can sign in there with your email " +
                    "and password, then you come straight back here.",
                Foreground = NorderoTheme.TextMuted,
                TextWrapping = TextWrapping.Wrap,
                Margin = new WpfThickness(0, 8, 0, 18),
            });

            var status = new TextBlock { Foreground = NorderoTheme.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new WpfThickness(0, 12, 0, 0) };
            var cancel = NorderoTheme.SecondaryButton("Cancel", (_, _) => _signInCancel?.Cancel());
            cancel.Visibility = WpfVisibility.Collapsed;
            cancel.Margin = new WpfThickness(8, 0, 0, 0);
            // Declared before it is assigned because the click lambda disables and re-enables the
            // very button it belongs to.
            Button signIn = null;
            signIn = NorderoTheme.PrimaryButton("Sign in", async (_, _) =>
            {
                // Disabled for the duration, so a second click cannot start a parallel sign-in.
                signIn.IsEnabled = false;
                cancel.Visibility = WpfVisibility.Visible;
                status.Foreground = NorderoTheme.TextMuted;
                status.Text = "Finish signing in in your browser, then come back here…";
                _signInCancel = new CancellationTokenSource();
                try
                {
                    // After the client's sign-in returns, account details load and Refresh
                    // rebuilds the shell; once the client reports signed in, the remembered page
                    // replaces this one.
                    await _client.SignInAsync(_host.ClientId, _signInCancel.Token);
                    await LoadMeAsync();
                    Refresh();
                }
                catch (Exception ex)
                {
                    status.Foreground = NorderoTheme.Danger;
                    // Cancellation gets its own wording, and any other error shows its message
                    // unchanged. The buttons are reset so the user can try again.
                    status.Text = ex is OperationCanceledException ? "Sign-in cancelled." : ex.Message;
                    signIn.IsEnabled = true;
                    cancel.Visibility = WpfVisibility.Collapsed;
                }
            });

            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(signIn);
            actions.Children.Add(cancel);
            stack.Children.Add(actions);
            stack.Children.Add(status);

            var link = new TextBlock { Margin = new WpfThickness(0, 20, 0, 0), Foreground = NorderoTheme.TextMuted };
            link.Inlines.Add("No account yet? ");
            var anchor = new System.Windows.Documents.Hyperlink(new WpfRun("Create one on accounts.example")) { Foreground = NorderoTheme.Brand };
            // Opens the signup page under the client's BaseUrl in the default browser.
            anchor.Click += (_, _) => OpenInBrowser(NorderoClient.BaseUrl + "/signup");
            link.Inlines.Add(anchor);
            stack.Children.Add(link);

            return NorderoTheme.CardBox(stack, new WpfThickness(32));
        }

        /// <summary>Opens a URL in the default browser; a failure is ignored.</summary>
        public static void OpenInBrowser(string url)
        {
            // UseShellExecute lets the shell hand the URL to the default browser instead of trying
            // to run it as a program. Any exception is swallowed, so a failed launch does nothing.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }

        private async Task<WpfUIElement> MyFilesPage()
        {
            // Errors are not caught here; they reach ShowPage's catch, which shows the message and
            // a retry button.
            var files = await _client.GetMyFilesAsync();
            var stack = new StackPanel();
            stack.Children.Add(NorderoTheme.PageHeader("My Files",
                "Your 3D models in your Nordero account (.3dm and .stl). Open one to view it or share it.",
                NorderoTheme.PrimaryButton("Upload", async (_, _) => await UploadFromDiskAsync())));

            // With no files, the page has only the header with its Upload button and an
            // empty-state message.
            if (files.Count == 0)
            {
                stack.Children.Add(NorderoTheme.EmptyState("No files yet. Upload a .3dm or .stl, or share one from Rhino."));
                return stack;
            }

            // A flat, scannable list rather than a stack of one bordered card per file.
            var list = new StackPanel();
            for (int i = 0; i < files.Count; i++)
            {
                // Declared inside the loop, so each row's click captures its own file rather than
                // the last one.
                var file = files[i];
                var badges = new System.Collections.Generic.List<WpfUIElement>();
                // Pills are optional: a file in a job bag and shared twice shows both, the second
                // reading "Shared ×2". A file in neither case gets none.
                if (file.JobBag != null) badges.Add(NorderoTheme.Pill($"Job bag {file.JobBag}", NorderoTheme.BrandTint, NorderoTheme.BrandDarker));
                if (file.ShareCount > 0) badges.Add(NorderoTheme.Pill($"Shared ×{file.ShareCount}", NorderoTheme.Muted, NorderoTheme.TextMuted));
                // The subtitle is size then creation date. The loop index goes to ListRow with the
                // badges, and a click opens the file in the viewer.
                list.Children.Add(NorderoTheme.ListRow(file.Filename, $"{NorderoTheme.Size(file.Size)}  ·  {NorderoTheme.Date(file.CreatedAt)}", i,
                    () => OpenCloudFile(file.Id, file.Filename), badges.ToArray()));
            }
            stack.Children.Add(NorderoTheme.CardBox(list, default));
            return stack;
        }

        /// <summary>Picks a .3dm or .stl file from disk and uploads it to My Files.</summary>
        private async Task UploadFromDiskAsync()
        {
            // One filter entry covers both extensions, so both show at once in the dialog.
            var dialog = new OpenFileDialog
            {
                Title = "Upload to My Files",
                Filter = "3D models (*.3dm;*.stl)|*.3dm;*.stl",
            };
            // ShowDialog returns a nullable bool; cancelling or closing the dialog gives something
            // other than true and ends here.
            if (dialog.ShowDialog(WpfWindow.GetWindow(this)) != true) return;
            await UploadAsync(dialog.FileName, null);
        }

        /// <summary>Uploads a file to My Files and shows that page. Files over 50 MB
        /// are refused up front. Returns the upload's result, or null on failure.</summary>
        public async Task<string> UploadAsync(string path, string displayName)
        {
            var info = new FileInfo(path);
            // The limit is 50 × 1024 × 1024 = 52,428,800 bytes, computed as a long to compare with
            // Length. A 60 MB file is refused with an alert, and nothing is sent.
            if (info.Length > 50L * 1024 * 1024)
            {
                Alert($"{info.Name} is {NorderoTheme.Size(info.Length)} — the current limit is 50 MB per file.");
                return null;
            }

            // Shows the loading text in the page host while the upload runs.
            _pageHost.Content = Loading();
            try
            {
                var result = await _client.UploadAsync(path, displayName);
                // On success the My Files page is shown, so the new upload appears in the list.
                ShowPage(PageKind.MyFiles, null);
                return result;
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                // On failure, the page that was showing is reloaded to replace the loading text.
                ShowPage(_page, _bagId);
                return null;
            }
        }

        private async Task<WpfUIElement> SharedPage()
        {
            // Shared files and shared bags come back from one call.
            var (files, bags) = await _client.GetSharedWithMeAsync();
            var stack = new StackPanel();
            stack.Children.Add(NorderoTheme.PageHeader("Shared With Me",
                "Things other people and companies have shared with you."));

            // Bags are a job-bag feature: never offer them to an account without it.
            if (ShowBags)
            {
                stack.Children.Add(Section("Job Bags"));
                // With bags enabled, files get their own "Files" heading below the bags section.
                // Without bags, files sit directly under the page header.
                if (bags.Count == 0)
                {
                    stack.Children.Add(NorderoTheme.EmptyState("No job bags shared with you yet."));
                }
                else
                {
                    var list = new StackPanel();
                    for (int i = 0; i < bags.Count; i++)
                    {
                        var bag = bags[i];
                        // Status "finished" shows a Finished pill, and any other value shows
                        // Active. Clicking opens the bag's detail page.
                        list.Children.Add(NorderoTheme.ListRow(bag.Bag.Title,
                            Join(bag.SharedBy, bag.ViaCompany), i,
                            () => ShowPage(PageKind.Bag, bag.Bag.Id),
                            NorderoTheme.Pill(bag.Bag.Status == "finished" ? "Finished" : "Active", NorderoTheme.BrandTint, NorderoTheme.BrandDarker),
                            NorderoTheme.AccessBadge(bag.Access)));
                    }
                    stack.Children.Add(NorderoTheme.CardBox(list, default));
                }
                stack.Children.Add(Section("Files"));
            }

            if (files.Count == 0)
            {
                stack.Children.Add(NorderoTheme.EmptyState("No files shared with you yet."));
            }
            else
            {
                var list = new StackPanel();
                for (int i = 0; i < files.Count; i++)
                {
                    var file = files[i];
                    // The subtitle reads sharer, optional company, then share date, joined by "  ·
                    // ".
                    list.Children.Add(NorderoTheme.ListRow(file.Filename, Join(file.SharedBy, file.ViaCompany) + "  ·  " + NorderoTheme.Date(file.SharedAt), i,
                        () => OpenCloudFile(file.Id, file.Filename),
                        NorderoTheme.AccessBadge(file.Access)));
                }
                stack.Children.Add(NorderoTheme.CardBox(list, default));
            }
            return stack;
        }

        /// <summary>Who shared it, with the company it came through when there is one.</summary>
        internal static string Join(string by, string via) => via == null ? by : $"{by} · via {via}";

        private static TextBlock Section(string text) => new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Foreground = NorderoTheme.Text,
            Margin = new WpfThickness(0, 14, 0, 8),
        };

        private async Task<WpfUIElement> BagsPage(bool finished)
        {
            // The finished flag picks which of the two lists the client fetches.
            var bags = await _client.GetMyBagsAsync(finished);
            var stack = new StackPanel();
            // For an empty list the subtitle is a fixed tagline; otherwise 1 gives "1 bag." and 3
            // gives "3 bags.".
            stack.Children.Add(NorderoTheme.PageHeader(finished ? "Finished job bags" : "Active job bags",
                bags.Count == 0 ? "Bags moving through manufacturing." : $"{bags.Count} bag{(bags.Count == 1 ? "" : "s")}.",
                NorderoTheme.PrimaryButton("New job bag",
                    (_, _) => OpenInBrowser(NorderoClient.BaseUrl + "/bags/new"))));

            if (bags.Count == 0)
            {
                stack.Children.Add(NorderoTheme.EmptyState(finished
                    ? "No finished job bags."
                    : "No job bags yet. Create one with New job bag."));
                return stack;
            }

            var list = new StackPanel();
            for (int i = 0; i < bags.Count; i++)
            {
                var bag = bags[i];
                // The separator is added only when there is a subtitle: an empty one gives
                // "Updated <date>", any other gives "<subtitle>  ·  Updated <date>".
                list.Children.Add(NorderoTheme.ListRow(bag.Title,
                    bag.Subtitle + (bag.Subtitle.Length > 0 ? "  ·  " : "") + "Updated " + NorderoTheme.Date(bag.UpdatedAt),
                    i, () => ShowPage(PageKind.Bag, bag.Id)));
            }
            stack.Children.Add(NorderoTheme.CardBox(list, default));
            return stack;
        }

        private async Task<WpfUIElement> BagPage(string bagId)
        {
            var detail = await _client.GetBagAsync(bagId);
            // Only "owner" access gets the Share button; everyone gets "Open on website".
            bool owner = detail.Access == "owner";

            var actions = new List<WpfUIElement>();
            if (owner) actions.Add(NorderoTheme.PrimaryButton("Share", (_, _) => ShareDialog.Show(WpfWindow.GetWindow(this), ShareTarget.Bag(bagId), detail.Bag.Title)));
            actions.Add(NorderoTheme.SecondaryButton("Open on website", (_, _) => OpenInBrowser(NorderoClient.BaseUrl + "/bags/" + bagId)));

            var stack = new StackPanel();
            // An owner's finished bag reads "Finished". A view-only bag shared with the user reads
            // "Active · shared with you · view only".
            string meta = (detail.Bag.Status == "finished" ? "Finished" : "Active")
                + (owner ? "" : " · shared with you" + (detail.Access == "view" ? " · view only" : ""));
            stack.Children.Add(NorderoTheme.PageHeader(detail.Bag.Title, meta, actions.ToArray()));

            // Left column: label/value fields, then description.
            var left = new StackPanel();
            left.Children.Add(CardTitle("Label"));
            if (detail.Bag.Fields.Count > 0)
            {
                // A 150-pixel key column and a star value column, with one auto-height row per
                // field. Each key and value pair is pinned to row i, and the value goes into
                // column 1.
                var fieldGrid = new Grid();
                fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                fieldGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (int i = 0; i < detail.Bag.Fields.Count; i++)
                {
                    fieldGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                    var k = new TextBlock { Text = detail.Bag.Fields[i].Key, Foreground = NorderoTheme.TextMuted, Margin = new WpfThickness(0, 3, 8, 3) };
                    var v = new TextBlock { Text = detail.Bag.Fields[i].Value, Foreground = NorderoTheme.Text, TextWrapping = TextWrapping.Wrap, Margin = new WpfThickness(0, 3, 0, 3) };
                    Grid.SetRow(k, i); Grid.SetRow(v, i); Grid.SetColumn(v, 1);
                    fieldGrid.Children.Add(k); fieldGrid.Children.Add(v);
                }
                left.Children.Add(fieldGrid);
            }
            else
            {
                left.Children.Add(new TextBlock { Text = "No details yet.", Foreground = NorderoTheme.TextMuted });
            }
            // The description heading and text are added only when there is non-whitespace text,
            // with a 12-pixel gap above.
            if (!string.IsNullOrWhiteSpace(detail.Bag.Description))
            {
                left.Children.Add(CardTitle("Description", 12));
                left.Children.Add(new TextBlock { Text = detail.Bag.Description, TextWrapping = TextWrapping.Wrap, Foreground = NorderoTheme.Text });
            }

            // Manufacturing steps.
            var steps = new StackPanel();
            steps.Children.Add(CardTitle("Manufacturing"));
            foreach (var step in detail.Steps)
            {
                var check = new CheckBox
                {
                    Content = step.Label + (step.Optional ? " · optional" : "")
                        + (step.Done && step.DoneAt != null ? "   " + NorderoTheme.Date(step.DoneAt) : ""),
                    IsChecked = step.Done,
                    Foreground = step.Done ? NorderoTheme.Text : NorderoTheme.TextMuted,
                    Margin = new WpfThickness(0, 4, 0, 4),
                };
                // WPF toggles IsChecked before raising Click, so IsChecked already holds the state
                // the user asked for.
                check.Click += async (_, _) =>
                {
                    // Disabled while the request runs, so the step cannot be toggled twice in
                    // flight.
                    check.IsEnabled = false;
                    try
                    {
                        await _client.SetBagStepAsync(bagId, step.Step, check.IsChecked == true);
                        // On success the whole bag page reloads, so step states and dates come
                        // from the server.
                        ShowPage(PageKind.Bag, bagId);
                    }
                    catch (Exception ex)
                    {
                        Alert(ex.Message);
                        // On failure the box goes back to the state from the loaded detail, not to
                        // whatever the user clicked.
                        check.IsChecked = step.Done;
                        check.IsEnabled = true;
                    }
                };
                steps.Children.Add(check);
            }

            // Files (3D models only).
            var files = new StackPanel();
            files.Children.Add(CardTitle("Files"));
            // Only the model3dm and stl kinds are listed; the bag's other files are left out of
            // this card.
            var models = detail.Files.Where(f => f.Kind is "model3dm" or "stl").ToList();
            if (models.Count == 0)
                files.Children.Add(new TextBlock { Text = "No 3D files yet.", Foreground = NorderoTheme.TextMuted });
            foreach (var f in models)
            {
                var row = new DockPanel { Margin = new WpfThickness(0, 4, 0, 4) };
                // Each View button opens that file in the shell's own viewer, through
                // OpenCloudFile.
                var view = NorderoTheme.SecondaryButton("View", (_, _) => OpenCloudFile(f.Id, f.Filename));
                view.Padding = new WpfThickness(10, 3, 10, 3);
                DockPanel.SetDock(view, Dock.Right);
                row.Children.Add(view);
                row.Children.Add(new TextBlock { Text = f.Filename + (f.InUse ? "  (in use)" : ""), Foreground = NorderoTheme.Text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                files.Children.Add(row);
            }

            // Two columns: label and description on the left; manufacturing with
            // the files below it on the right.
            var columns = new Grid();
            // Star columns split the width left after the 16-pixel gutter 3:2. At 816 pixels wide,
            // the left column gets 480 and the right 320.
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

            var leftCard = NorderoTheme.CardBox(left, new WpfThickness(16));
            var right = new StackPanel();
            right.Children.Add(NorderoTheme.CardBox(steps, new WpfThickness(16)));
            var filesCard = NorderoTheme.CardBox(files, new WpfThickness(16));
            filesCard.Margin = new WpfThickness(0, 16, 0, 0);
            right.Children.Add(filesCard);
            // The left card stays in the default column 0; column 1 is the empty gutter.
            Grid.SetColumn(right, 2);
            columns.Children.Add(leftCard);
            columns.Children.Add(right);
            stack.Children.Add(columns);

            return stack;
        }

        /// <summary>
        /// The top margin defaults to 0; Description passes 12 to separate itself from the field
        /// grid.
        /// </summary>
        private static TextBlock CardTitle(string text, double top = 0) => new TextBlock
        {
            Text = text,
            FontWeight = FontWeights.SemiBold,
            Foreground = NorderoTheme.Text,
            Margin = new WpfThickness(0, top, 0, 8),
        };

        // --- Viewer ---

        private PreviewView _view;

        /// <summary>
        /// ShowViewer replaces it after running the old one; CloseViewer and Shutdown run it and
        /// clear it.
        /// </summary>
        private Action _detachViewer; // undoes the current content's attach, run on close

        /// <summary>The shell's own viewer, created the first time it is needed.</summary>
        public PreviewView View
        {
            get
            {
                // Created once and reused for every preview, so the FullscreenChanged handler is
                // also attached only once.
                if (_view == null)
                {
                    _view = new PreviewView(
                        "Materials are set per layer. Your choices are remembered for this file on this computer.",
                        "Center the view on the whole model",
                        false,
                        null);
                    // Fullscreen hides the sidebar and the header so the preview
                    // fills the shell.
                    _view.FullscreenChanged += fullscreen =>
                    {
                        // Collapsing the sidebar leaves the Auto column zero-wide, so the content
                        // column spans the shell.
                        _sidebar.Visibility = fullscreen ? WpfVisibility.Collapsed : WpfVisibility.Visible;
                        _viewerHeader.Visibility = fullscreen ? WpfVisibility.Collapsed : WpfVisibility.Visible;
                    };
                    // Row 1, below the header's row 0.
                    Grid.SetRow(_view, 1);
                    _viewerArea.Children.Add(_view);
                }
                return _view;
            }
        }

        /// <summary>Swaps the content area to the viewer. Passing the title and actions
        /// in, plus an attach/detach pair for whatever drives it - the shell doesn't
        /// care which, it just offers a canvas and a Back button.</summary>
        public void ShowViewer(
            string title,
            string status,
            IEnumerable<WpfUIElement> actions,
            bool showBack,
            Action<PreviewView> attach,
            Action detach)
        {
            // The previous content's detach runs before the new pair is stored, so the old driver
            // is released before the new attach gets the view.
            _detachViewer?.Invoke();
            _detachViewer = detach;

            // Bumping here makes any download or load started for the previous preview stale.
            _loadVersion++;
            _viewerTitle.Text = title;
            _viewerStatus.Text = status;
            // Actions are replaced wholesale. Each FrameworkElement gets an 8-pixel left margin
            // for spacing, and other elements are added as they are.
            _viewerActions.Children.Clear();
            foreach (var action in actions)
            {
                if (action is FrameworkElement f) f.Margin = new WpfThickness(8, 0, 0, 0);
                _viewerActions.Children.Add(action);
            }

            _backButton.Visibility = showBack ? WpfVisibility.Visible : WpfVisibility.Collapsed;
            _pageScroll.Visibility = WpfVisibility.Collapsed;
            _viewerArea.Visibility = WpfVisibility.Visible;
            // Rebuilds the nav; _page is not changed.
            BuildNav();

            // Attach runs last, once the viewer area is visible, and receives the lazily created
            // view.
            attach(View);
        }

        /// <summary>
        /// Touches only the status line; ShowViewer sets the title.
        /// </summary>
        public void SetViewerStatus(string text) => _viewerStatus.Text = text;

        private void CloseViewer(bool rebuild = true)
        {
            // Does nothing unless a preview is open, so calling it twice, or with no preview, is
            // harmless.
            if (_viewerArea.Visibility != WpfVisibility.Visible) return;

            // Invalidates downloads and model loads still in flight for the preview being closed.
            _loadVersion++;
            _detachViewer?.Invoke();
            _detachViewer = null;

            _viewerArea.Visibility = WpfVisibility.Collapsed;
            _pageScroll.Visibility = WpfVisibility.Visible;
            if (rebuild) ShowPage(_page, _bagId); // pop back to the page the preview came from
        }

        /// <summary>
        /// choicesKey picks whose remembered materials apply: the path for a local file, "cloud:"
        /// plus the id for a cloud file. load turns those choices into a model and is run off the
        /// UI thread.
        /// </summary>
        private void ShowModel(string choicesKey, Func<IReadOnlyDictionary<string, MaterialSpec>, LoadedModel> load)
        {
            View.SetMaterialsHint("Materials are set per layer. Your choices are remembered for this file on this computer.");
            View.ClearSelectionBoundsProvider();
            // A material change reloads with the new choices but passes false, so the camera stays
            // where it is.
            View.SetMaterialChangeCallback(() => Load(false));
            Load(true);

            // A local function, so the material callback can re-run it with the same key and
            // loader. Being async void, it handles its own errors.
            async void Load(bool frame)
            {
                // Each load takes a fresh version. A newer load, ShowViewer or CloseViewer makes
                // this one drop its result.
                int version = ++_loadVersion;
                SetViewerStatus("Loading…");
                // Choices are read on the UI thread before being handed to the background task.
                var choices = _settings.ChoicesFor(choicesKey);

                LoadedModel model;
                try
                {
                    // Parsing a model can take a while, which is why this runs off
                    // the UI thread.
                    model = await Task.Run(() => load(choices));
                }
                catch (Exception ex)
                {
                    // The error is shown only if no newer load or preview has taken over.
                    if (version == _loadVersion) SetViewerStatus("Couldn't open this file: " + ex.Message);
                    return;
                }
                // A stale successful load is discarded without touching the view.
                if (version != _loadVersion) return;

                // Each layer's callback saves the user's pick under this file's key and that
                // layer's Key, so the next load of the file reads it back.
                var layers = model.Layers.Select(l => new MaterialLayer(l.Name, l.ShownAs,
                    spec => _settings.SetChoice(choicesKey, l.Key, spec))).ToList();
                View.LoadGeometry(model.Groups, layers);
                // Framed only on the first load, so material changes keep the current camera.
                if (frame) View.FrameWholeModel();
                SetViewerStatus(model.StatusText());
            }
        }

        /// <summary>Opens a local 3dm or stl in the viewer and remembers it as recent.</summary>
        public void OpenLocalFile(string path)
        {
            // Added to recents before opening, so the file is recorded even if loading then fails.
            _settings.AddRecent(path);
            // The attach ignores its argument because ShowModel goes through the View property.
            // Detach is null because ShowModel needs no teardown.
            ShowViewer(Path.GetFileName(path), status: "Loading…", actions: Array.Empty<WpfUIElement>(), showBack: true,
                attach: _ => ShowModel(path, choices => _host.LoadFile(path, choices)),
                detach: null);
        }

        /// <summary>
        /// Works in two phases: it shows the viewer at once with an empty attach, then fetches
        /// details and bytes and calls ShowViewer again with the real actions and loader.
        /// </summary>
        public async void OpenCloudFile(string fileId, string filename)
        {
            // The header has to carry "Loading…" from the instant a file is picked,
            // not from the moment its detail arrives: between those two the viewer
            // header shows whatever the last preview said, so a second file looks
            // like a slow open of the first one.
            ShowViewer(filename, "Loading…",
                Array.Empty<WpfUIElement>(), showBack: true,
                attach: _ => { }, detach: null);
            // Captured after the first ShowViewer bumped the counter; any later ShowViewer,
            // CloseViewer or model load changes it.
            int version = _loadVersion;

            FileDetail detail;
            byte[] bytes;
            try
            {
                // The detail supplies the view URL, and the whole file is downloaded into memory.
                // The bytes are kept for Download, Open in Rhino and every reload.
                detail = await _client.GetFileAsync(fileId);
                bytes = await _client.DownloadBytesAsync(detail.ViewUrl);
            }
            catch (Exception ex)
            {
                // A download error is shown only if this open is still the current one.
                if (version == _loadVersion) SetViewerStatus(ex.Message);
                return;
            }
            // A viewer that moved on while this downloaded must not learn about it.
            if (version != _loadVersion) return;

            var actions = new List<WpfUIElement>();
            // Share is offered only to the owner. Download and Open in Rhino need CanDownload, and
            // Open in Rhino also needs the host to support it.
            if (detail.IsOwner)
                actions.Add(NorderoTheme.PrimaryButton("Share", (_, _) => ShareDialog.Show(WpfWindow.GetWindow(this), ShareTarget.File(fileId), detail.Filename)));
            if (detail.CanDownload)
            {
                actions.Add(NorderoTheme.SecondaryButton("Download", (_, _) => SaveCopy(detail.Filename, bytes)));
                if (_host.CanOpenInHost)
                    actions.Add(NorderoTheme.SecondaryButton("Open in Rhino",
                        (_, _) =>
                        {
                            // Writes a copy into the Nordero folder and hands it to the host; a
                            // failed save has already alerted and returns null.
                            var path = SaveToNorderoFolder(detail.Filename, bytes);
                            if (path != null) _host.OpenInHost(path);
                        }));
            }

            // An owner sees the file size. Others see "Shared by " plus the sharer, or "someone"
            // when none is given.
            string sizeOrOwner = detail.IsOwner ? NorderoTheme.Size(detail.Size) : "Shared by " + (detail.SharedBy ?? "someone");
            string viewOnly = detail.Access == "view" ? " · View only" : "";
            // The extension tells the loader which format to read: .stl is the
            // triangle mesh, anything else is read as a 3dm.
            string ext = Path.GetExtension(detail.Filename).ToLowerInvariant() == ".stl" ? ".stl" : ".3dm";

            // This second ShowViewer bumps the counter again and runs attach, which starts the
            // first ShowModel load.
            ShowViewer(detail.Filename, "Loading…", actions, showBack: true,
                attach: _ => ShowModel("cloud:" + fileId, choices =>
                {
                    // A fresh name each load, so two loads never share a temp file.
                    var tempPath = Path.Combine(Path.GetTempPath(), "nordero-" + Guid.NewGuid().ToString("N") + ext);
                    try
                    {
                        // Written, loaded and then deleted in the finally, whether the load
                        // succeeded or threw. A failed delete is ignored.
                        File.WriteAllBytes(tempPath, bytes);
                        return _host.LoadFile(tempPath, choices);
                    }
                    finally { try { File.Delete(tempPath); } catch { } }
                }),
                detach: null);

            // The title carries the file's name, then its size or owner, muted.
            _viewerTitle.Inlines.Clear();
            _viewerTitle.Inlines.Add(new WpfRun(detail.Filename));
            _viewerTitle.Inlines.Add(new WpfRun("   " + sizeOrOwner + viewOnly) { FontSize = 12, FontWeight = FontWeights.Normal, Foreground = NorderoTheme.TextMuted });
        }

        /// <summary>
        /// Lets the user save the in-memory bytes anywhere through a standard save dialog.
        /// </summary>
        private void SaveCopy(string filename, byte[] bytes)
        {
            var dialog = new SaveFileDialog
            {
                FileName = filename,
                Filter = "3D model|*" + Path.GetExtension(filename),
            };
            if (dialog.ShowDialog(WpfWindow.GetWindow(this)) == true)
            {
                // A read-only folder, a locked file or a full disk is reported, not thrown.
                try { File.WriteAllBytes(dialog.FileName, bytes); }
                catch (Exception ex) { Alert("Couldn't save the file: " + ex.Message); }
            }
        }

        /// <summary>Saves a downloaded model into the user's Documents\Nordero folder so the
        /// host can open it natively. Returns null on failure.</summary>
        private string SaveToNorderoFolder(string filename, byte[] bytes)
        {
            try
            {
                // Personal is the user's Documents folder on Windows. GetFullPath normalises the
                // folder so the prefix check below compares like with like.
                var folder = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Nordero"));
                Directory.CreateDirectory(folder);
                // A filename of "..\x.3dm" resolves to Documents\x.3dm, which fails the prefix
                // check; the IOException is caught below and reported.
                var path = Path.GetFullPath(Path.Combine(folder, filename));
                // The trailing separator stops a sibling such as "Nordero2" from passing as
                // inside the folder. A name containing ".." or a rooted path lands outside the
                // folder and is refused.
                var folderPrefix = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!path.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
                    throw new IOException($"\"{filename}\" is not a valid file name.");
                // WriteAllBytes overwrites an existing file of the same name.
                File.WriteAllBytes(path, bytes);
                return path;
            }
            catch (Exception ex)
            {
                Alert("Couldn't save the file: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A modal OK box owned by the shell's window; the calling code waits until it is
        /// dismissed.
        /// </summary>
        public void Alert(string message) => WpfMessageBox.Show(
            WpfWindow.GetWindow(this), message, "Nordero", WpfMessageBoxButton.OK, WpfMessageBoxImage.Information);

        /// <summary>
        /// Bag is the detail page of one job bag, named by _bagId; Local is the host's own page.
        /// </summary>
        private enum PageKind
        {
            MyFiles,
            Shared,
            ActiveBags,
            FinishedBags,
            Bag,
            Local,
        }
    }
}
