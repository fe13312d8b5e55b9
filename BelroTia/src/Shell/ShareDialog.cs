/*
 * Builds and shows a modal share window entirely in code. Local functions capture its controls and
 * share them. Every server call goes through Run, which disables the whole form while the call is
 * pending and writes any failure into the error line. Sharing with a person or a company calls
 * ShowShares with the list that ShareAsync returns, while removing a share fetches the list again.
 * The window's own load event fetches the first list, and ShowDialog blocks the owner until the
 * window is closed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BelroTia.Cloud;

namespace BelroTia.Shell
{
    /// <summary>
    /// The modal share window of a file or a job bag: who has it now, and adding a person by
    /// e-mail or a company found by name.
    /// </summary>
    internal static class ShareDialog
    {
        public static void Show(Window owner, ShareTarget target, string title)
        {
            var client = NorderoClient.Shared;
            var body = new StackPanel { Margin = new Thickness(20) };
            var shares = new StackPanel();
            var companies = new StackPanel();
            var recipient = new TextBox { Padding = new Thickness(6, 4, 6, 4), VerticalContentAlignment = VerticalAlignment.Center };
            var allowDownload = new CheckBox { Content = "Allow download", Foreground = NorderoTheme.Text, Margin = new Thickness(0, 8, 0, 0) };
            var error = new TextBlock { Foreground = NorderoTheme.Danger, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

            // One call at a time: the form is disabled while it runs, and a failure is shown
            // under it. False tells the caller to undo what the click changed.
            async Task<bool> Run(Func<Task> call)
            {
                // A new call clears the previous error first, so a message left on screen always
                // belongs to the most recent call.
                error.Text = "";
                // Disabling body disables every button and box inside it, so a second call can't
                // start until this one has finished.
                body.IsEnabled = false;
                try { await call(); return true; }
                catch (Exception ex)
                {
                    // NorderoException messages are shown as they come; any other exception gets a
                    // generic prefix.
                    error.Text = ex is NorderoException ? ex.Message : "Something went wrong: " + ex.Message;
                    return false;
                }
                finally { body.IsEnabled = true; }
            }

            void ShowShares(List<ShareRow> rows)
            {
                // The list is rebuilt from scratch on each call; rows are never edited in place.
                shares.Children.Clear();
                if (rows.Count == 0)
                    shares.Children.Add(new TextBlock { Text = "Not shared with anyone yet.", Foreground = NorderoTheme.TextMuted, Margin = new Thickness(14, 10, 14, 10) });
                for (int i = 0; i < rows.Count; i++)
                {
                    var share = rows[i];
                    var download = new CheckBox { Content = "Allow download", IsChecked = share.AllowDownload, Foreground = NorderoTheme.Text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0) };
                    download.Click += async (_, _) =>
                    {
                        // When Click fires, the CheckBox has already toggled, so IsChecked is the
                        // new value being requested. If the call fails, the box is flipped back to
                        // match the server.
                        if (!await Run(() => client.SetShareDownloadAsync(share.Id, download.IsChecked == true)))
                            download.IsChecked = !download.IsChecked;
                    };
                    var remove = NorderoTheme.SecondaryButton("Remove", async (_, _) => await Run(async () =>
                    {
                        // After a removal the whole list is fetched again, which also drops the
                        // row that holds this button.
                        await client.RemoveShareAsync(share.Id);
                        ShowShares(await client.GetSharesAsync(target));
                    }));
                    remove.Padding = new Thickness(10, 3, 10, 3);

                    var label = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
                    label.Children.Add(new TextBlock { Text = share.Label, Foreground = NorderoTheme.Text, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center });
                    if (share.IsCompany) label.Children.Add(NorderoTheme.Pill("Company", NorderoTheme.BrandTint, NorderoTheme.BrandDarker));

                    var row = new DockPanel { Margin = new Thickness(14, 8, 14, 8) };
                    // Remove is docked first, so it sits at the far right, with the download box
                    // to its left. The label is added last and fills the rest of the row.
                    DockPanel.SetDock(remove, Dock.Right);
                    DockPanel.SetDock(download, Dock.Right);
                    row.Children.Add(remove);
                    row.Children.Add(download);
                    row.Children.Add(label);
                    // As in ListRow, rows after the first draw a top divider.
                    shares.Children.Add(new Border { BorderBrush = NorderoTheme.Border, BorderThickness = new Thickness(0, i == 0 ? 0 : 1, 0, 0), Child = row });
                }
            }

            void ShowCompanies(List<CompanyRef> found)
            {
                companies.Children.Clear();
                if (found.Count == 0)
                    companies.Children.Add(new TextBlock { Text = "No company found by that name.", Foreground = NorderoTheme.TextMuted, Margin = new Thickness(0, 8, 0, 0) });
                foreach (var company in found)
                {
                    var pick = NorderoTheme.SecondaryButton("Share with " + company.Name, async (_, _) =>
                    {
                        // Shares with the company's id and no e-mail. Only on success are the
                        // search results and the typed name cleared; a failure leaves both in
                        // place so the user can try again.
                        if (await Run(async () => ShowShares(await client.ShareAsync(target, null, company.Id, allowDownload.IsChecked == true))))
                        {
                            companies.Children.Clear();
                            recipient.Text = "";
                        }
                    });
                    pick.HorizontalAlignment = HorizontalAlignment.Left;
                    pick.Margin = new Thickness(0, 8, 0, 0);
                    companies.Children.Add(pick);
                }
            }

            var shareByEmail = NorderoTheme.PrimaryButton("Share", async (_, _) =>
            {
                // The trimmed text is sent as the e-mail, with no company. It is cleared only on
                // success, so a rejected address stays in the box for correcting.
                if (await Run(async () => ShowShares(await client.ShareAsync(target, recipient.Text.Trim(), null, allowDownload.IsChecked == true))))
                    recipient.Text = "";
            });
            var findCompany = NorderoTheme.SecondaryButton("Find company", async (_, _) =>
                await Run(async () => ShowCompanies(await client.SearchCompaniesAsync(recipient.Text.Trim()))));
            shareByEmail.Margin = findCompany.Margin = new Thickness(8, 0, 0, 0);

            var add = new DockPanel();
            DockPanel.SetDock(findCompany, Dock.Right);
            DockPanel.SetDock(shareByEmail, Dock.Right);
            // Find company is docked first, so it sits at the far right, with Share to its left;
            // the text box fills what remains.
            add.Children.Add(findCompany);
            add.Children.Add(shareByEmail);
            add.Children.Add(recipient);

            body.Children.Add(NorderoTheme.Title(title));
            // The card has no padding because the rows carry their own margins. At 280 pixels the
            // list stops growing and scrolls instead.
            var listCard = NorderoTheme.CardBox(new ScrollViewer { Content = shares, MaxHeight = 280, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, default);
            listCard.Margin = new Thickness(0, 14, 0, 18);
            body.Children.Add(listCard);
            var hint = NorderoTheme.Subtitle("Add a person by e-mail, or find a company by name:");
            hint.Margin = new Thickness(0, 0, 0, 6);
            body.Children.Add(hint);
            body.Children.Add(add);
            body.Children.Add(allowDownload);
            body.Children.Add(companies);
            body.Children.Add(error);

            // The width is fixed while SizeToContent sets the height, so the window grows as
            // company results or an error line appear.
            var window = new Window
            {
                Title = "Share",
                Owner = owner,
                Width = 560,
                SizeToContent = SizeToContent.Height,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = NorderoTheme.Page,
                Content = body,
            };
            // The first fetch runs once the window is shown, so a failure can appear in the error
            // line, which is already on screen.
            window.Loaded += async (_, _) => await Run(async () => ShowShares(await client.GetSharesAsync(target)));
            window.ShowDialog();
        }
    }
}
