/*
 * Defines the shell's fixed palette as frozen brushes and builds every button, heading, card,
 * header, list row and badge that pages use, so they share one look. All buttons get one shared
 * flat template, which draws only the background, border and foreground each factory method sets,
 * plus a faded disabled state. The layout helpers put actions or badges on the right of a
 * DockPanel and let the text fill what is left. Size and Date turn portal values into short
 * display text, and when a value can't be shown they return an empty string or hand the text back
 * unchanged.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfBorder = System.Windows.Controls.Border;

namespace BelroTia.Shell
{
    /// <summary>
    /// The shell's look: the program's navy top-bar colours on a warm light page, and the few
    /// building blocks its pages are made of.
    /// </summary>
    internal static class NorderoTheme
    {
        /// <summary>
        /// Brushes are frozen, which makes them read-only in WPF, so one static instance can be
        /// shared by every element and thread that draws with it.
        /// </summary>
        public static readonly Brush Page = Frozen(247, 246, 242);
        public static readonly Brush Card = Frozen(255, 255, 255);
        public static readonly Brush Border = Frozen(225, 223, 216);
        public static readonly Brush Text = Frozen(33, 38, 51);
        public static readonly Brush TextMuted = Frozen(91, 104, 132);
        public static readonly Brush Muted = Frozen(236, 235, 230);
        public static readonly Brush Danger = Frozen(180, 35, 24);
        public static readonly Brush Brand = Frozen(68, 89, 139);
        public static readonly Brush BrandDark = Frozen(30, 44, 82);
        public static readonly Brush BrandDarker = Frozen(20, 30, 58);
        public static readonly Brush BrandTint = Frozen(225, 230, 242);
        public static readonly Brush SidebarFg = Frozen(215, 222, 236);

        private static Brush Frozen(byte r, byte g, byte b)
        {
            // Colours are opaque; FromRgb gives alpha 255.
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        // The stock button template paints its own light-blue hover over Background, which would
        // leave white text on the primary button unreadable; this one draws only the set colours.
        private static readonly ControlTemplate FlatButton = CreateFlatButton();

        /// <summary>
        /// Builds a Border that takes Background, BorderBrush, BorderThickness and Padding from the
        /// button, with a ContentPresenter inside, and adds no hover or pressed visuals.
        /// </summary>
        private static ControlTemplate CreateFlatButton()
        {
            var border = new FrameworkElementFactory(typeof(WpfBorder));
            border.SetValue(WpfBorder.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(WpfBorder.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(WpfBorder.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(WpfBorder.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.SetValue(WpfBorder.CornerRadiusProperty, new CornerRadius(4));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            // Binding the content's horizontal alignment to HorizontalContentAlignment lets
            // ListRow stretch its row across the button, so its badges reach the right edge.
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            // A disabled button (a sign-in in progress) has to look it.
            template.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.5) } });
            // Sealing makes the template immutable, which lets the single FlatButton instance be
            // assigned to every button these methods create.
            template.Seal();
            return template;
        }

        /// <summary>
        /// Every button created here shares the FlatButton template, a one-pixel border, 14 by 6
        /// padding and a hand cursor; callers override thickness or padding afterwards where they
        /// need to.
        /// </summary>
        private static Button FlatButtonOf(object content, Brush background, Brush foreground, Brush border)
        {
            return new Button
            {
                Content = content,
                Template = FlatButton,
                Background = background,
                Foreground = foreground,
                BorderBrush = border,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 6, 14, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
        }

        public static Button PrimaryButton(string text, RoutedEventHandler click)
        {
            // Border and background are both Brand, so the one-pixel border blends in and the
            // primary button looks like a solid block the same size as a secondary one.
            var button = FlatButtonOf(text, Brand, Brushes.White, Brand);
            button.Click += click;
            return button;
        }

        public static Button SecondaryButton(string text, RoutedEventHandler click)
        {
            var button = FlatButtonOf(text, Card, Text, Border);
            button.Click += click;
            return button;
        }

        public static TextBlock Title(string text) => new TextBlock
        {
            Text = text,
            FontSize = 22,
            FontWeight = FontWeights.SemiBold,
            Foreground = Text,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        public static TextBlock Subtitle(string text) => new TextBlock
        {
            Text = text,
            Foreground = TextMuted,
            TextWrapping = TextWrapping.Wrap,
        };

        public static WpfBorder CardBox(UIElement child, Thickness padding) => new WpfBorder
        {
            Background = Card,
            BorderBrush = Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = padding,
            Child = child,
        };

        /// <summary>The page's title and subtitle, with its actions on the right.</summary>
        public static UIElement PageHeader(string title, string subtitle, params UIElement[] actions)
        {
            // Each action gets an 8-pixel left margin, which spaces the actions apart and keeps
            // the first one clear of the text. An action that isn't a FrameworkElement is added
            // without a margin.
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var action in actions)
            {
                if (action is FrameworkElement f) f.Margin = new Thickness(8, 0, 0, 0);
                buttons.Children.Add(action);
            }
            var text = new StackPanel();
            text.Children.Add(Title(title));
            var sub = Subtitle(subtitle);
            sub.Margin = new Thickness(0, 4, 0, 0);
            text.Children.Add(sub);

            // The buttons are added first and docked right, and the text goes in last so that it
            // fills the remaining width. If the order is swapped, the text would be docked and the
            // buttons would fill the space instead.
            var header = new DockPanel { Margin = new Thickness(0, 0, 0, 20) };
            DockPanel.SetDock(buttons, Dock.Right);
            header.Children.Add(buttons);
            header.Children.Add(text);
            return header;
        }

        public static TextBlock EmptyState(string text) => new TextBlock
        {
            Text = text,
            Foreground = TextMuted,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 24, 0, 24),
        };

        public static WpfBorder Pill(string text, Brush background, Brush foreground) => new WpfBorder
        {
            Background = background,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 11, Foreground = foreground },
        };

        /// <summary>The access the portal reports for a share, as a pill.</summary>
        public static WpfBorder AccessBadge(string access) => Pill(
            access == "view" ? "View only" : access == "owner" ? "Owner" : access,
            Muted, TextMuted);

        /// <summary>
        /// One clickable row of a list inside a card. Rows after the first draw a divider above
        /// themselves, so the list needs no separators of its own.
        /// </summary>
        public static Button ListRow(string title, string subtitle, int index, Action open, params UIElement[] badges)
        {
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var badge in badges) right.Children.Add(badge);

            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = title, Foreground = Text, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            text.Children.Add(new TextBlock { Text = subtitle, Foreground = TextMuted, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 2, 0, 0) });

            var row = new DockPanel();
            DockPanel.SetDock(right, Dock.Right);
            row.Children.Add(right);
            row.Children.Add(text);

            // The background is transparent so the card shows through. The Border brush, shown
            // only as a top edge, is the divider between rows.
            var button = FlatButtonOf(row, Brushes.Transparent, Text, Border);
            // Only the top edge gets a border, and only for index above 0: row 0 sits flush with
            // the card's edge, and row 1 and later each draw the line that separates them from the
            // row above.
            button.BorderThickness = new Thickness(0, index == 0 ? 0 : 1, 0, 0);
            button.Padding = new Thickness(16, 10, 16, 10);
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // The click arguments are dropped, so open only needs to know which row it belongs to.
            button.Click += (_, _) => open();
            return button;
        }

        /// <summary>A file size such as "12.3 MB"; empty when the size is unknown.</summary>
        public static string Size(long? bytes)
        {
            if (bytes == null) return "";
            double value = bytes.Value;
            // Below 1024 the exact integer is kept, with no decimal: 512 gives "512 B".
            if (value < 1024) return $"{bytes} B";
            string[] units = { "KB", "MB", "GB" };
            int unit = -1;
            // Divides by 1024 until the value is under 1024 or the units run out. For 1536 the
            // loop runs once and gives 1.5 with unit 0, so the result is "1.5 KB". GB is the
            // largest unit: 2^41 bytes stops at 2048 with unit 2 and shows "2048.0 GB".
            while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
            // The decimal separator follows the user's culture, so some cultures show "1,5 KB".
            return value.ToString("0.0", CultureInfo.CurrentCulture) + " " + units[unit];
        }

        /// <summary>The portal's ISO timestamp as a short local date; text that doesn't parse is
        /// shown as it came.</summary>
        public static string Date(string iso)
        {
            if (iso == null) return "";
            // AssumeUniversal reads a timestamp that has no offset as UTC before it is converted
            // to local time. The output is the day number, the culture's short month name and a
            // four-digit year.
            return DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)
                ? when.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture)
                : iso;
        }
    }
}
