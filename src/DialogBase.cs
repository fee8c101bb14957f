/*
 * Builds a borderless popup whose width is fixed and whose height follows its content up to the
 * work area. It has a dark header band with the title, an optional subtitle and a close button,
 * then a scrollable body, then a footer bar that stays hidden until buttons are put in it. Derived
 * dialogs fill the body through Add, Label and Line, set texts with Heading and Subtitle, and
 * place buttons made by Btn with Row or FooterStart. Esc and the close button both close the
 * window, and the header band drags it.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace VelveNia;

/// <summary>Shared chrome for every popup: rounded border, drag, Esc to close. Content goes
/// in <see cref="Body"/>; buttons can sit in the footer bar.</summary>
public abstract class DialogBase : Window
{
    /// <summary>
    /// These live in the header band; Heading and Subtitle change their text after construction.
    /// </summary>
    private readonly TextBlock _title, _subtitle;
    /// <summary>
    /// The left and right footer button groups are filled only through FooterStart and Row, which
    /// replace their children and reveal the footer.
    /// </summary>
    private readonly StackPanel _footerStart = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Children added here sit inside the scroll viewer, so long content scrolls instead of growing
    /// the window past MaxHeight.
    /// </summary>
    protected readonly StackPanel Body;
    private readonly StackPanel _footerEnd = new() { Orientation = Orientation.Horizontal };
    private readonly Border _footer;

    protected DialogBase(string title, double width)
    {
        Title = title;
        Width = width;
        // Height follows the content, and together with MaxHeight below the window grows until it
        // reaches the work-area limit; after that the body scrolls.
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        // With no system chrome, the header band drag, the close button and the Esc handler are
        // the only ways to move or close the window.
        WindowStyle = WindowStyle.None;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); FontSize = 14;
        Foreground = TextBrush; Background = System.Windows.Media.Brushes.White;
        // Subtle ash border.
        BorderBrush = new SolidColorBrush(Color.FromRgb(0x3A, 0x32, 0x22));
        BorderThickness = new Thickness(1);
        // Never overflow the work area.
        MaxHeight = SystemParameters.WorkArea.Height - 32;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

        _title = new TextBlock { FontSize = 19, FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,   // brushes don't inherit
            TextTrimming = TextTrimming.CharacterEllipsis };
        // The subtitle starts collapsed, so it takes no space until Subtitle is given non-empty
        // text.
        _subtitle = new TextBlock { FontSize = 12.5, Foreground = new SolidColorBrush(Color.FromRgb(0xCF, 0xC8, 0xB8)),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), Visibility = Visibility.Collapsed };
        // Heading only sets the text, so derived dialogs can call it again to show a heading that
        // differs from the window title.
        Heading(title);

        // Close X in the header band. Segoe Fluent Icons (Win11), Segoe MDL2 fallback.
        var close = new Button
        {
            Content = new TextBlock { Text = "\uE8BB", FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 12 },
            Style = (Style)Application.Current.FindResource("Dark"),
            Padding = new Thickness(10, 8, 10, 8), VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "Close (Esc)", IsTabStop = false
        };
        close.Click += (_, _) => Close();
        // A gold tick above the title — quiet brand tell.
        var eyebrow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        eyebrow.Children.Add(new Border { Width = 3, Height = 12, Background = new SolidColorBrush(Color.FromRgb(0xDC, 0xBD, 0x6A)),
            CornerRadius = new CornerRadius(1.5), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        eyebrow.Children.Add(new TextBlock { Text = "JALVIZO", FontSize = 11, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(0xDC, 0xBD, 0x6A)) });
        var titleStack = new StackPanel();
        titleStack.Children.Add(eyebrow);
        titleStack.Children.Add(_title);
        titleStack.Children.Add(_subtitle);

        var header = new DockPanel();
        // The close button is docked right before the title stack is added, so the title stack, as
        // the DockPanel's last child, takes the remaining width and trims long titles with an
        // ellipsis.
        DockPanel.SetDock(close, Dock.Right); header.Children.Add(close);
        header.Children.Add(titleStack);

        // Darker band with a gold hairline under it — gives the popup an instant hierarchy.
        var goldLine = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        goldLine.GradientStops.Add(new GradientStop(Color.FromRgb(0x8F, 0x6C, 0x22), 0));
        goldLine.GradientStops.Add(new GradientStop(Color.FromRgb(0xDC, 0xBD, 0x6A), 0.5));
        goldLine.GradientStops.Add(new GradientStop(Color.FromRgb(0x8F, 0x6C, 0x22), 1));
        var headerBand = new Border
        {
            Background = new LinearGradientBrush(Color.FromRgb(0x11, 0x10, 0x0D), Color.FromRgb(0x23, 0x1C, 0x10), 0),
            BorderBrush = goldLine, BorderThickness = new Thickness(0, 0, 0, 3), Padding = new Thickness(26, 16, 14, 16), Child = header
        };
        // Drag from anywhere on the header band.
        headerBand.MouseLeftButtonDown += (_, e) => { if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed) { try { DragMove(); } catch { } } };

        // With LastChildFill off, _footerEnd stays docked right instead of stretching across the
        // gap between the two groups.
        var fp = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(_footerStart, Dock.Left);
        DockPanel.SetDock(_footerEnd, Dock.Right);
        fp.Children.Add(_footerStart);
        fp.Children.Add(_footerEnd);
        // The footer starts collapsed, so dialogs that never call Row or FooterStart show no empty
        // bar.
        _footer = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF5, 0xF0)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xE8, 0xE3, 0xD8)), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(20, 14, 20, 14), Child = fp, Visibility = Visibility.Collapsed
        };

        Body = new StackPanel { Margin = new Thickness(26, 22, 26, 22) };

        var shell = new DockPanel();
        DockPanel.SetDock(headerBand, Dock.Top);
        DockPanel.SetDock(_footer, Dock.Bottom);
        shell.Children.Add(headerBand);
        shell.Children.Add(_footer);
        // The scroll viewer is the LAST child so DockPanel gives it the remaining space
        // (without this it collapsed to zero height).
        shell.Children.Add(new ScrollViewer
        {
            Content = Body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            PanningMode = PanningMode.VerticalOnly
        });
        Content = shell;

        // PreviewKeyDown tunnels from the window down to the focused control, so Esc closes the
        // dialog even while a text box has focus, and marking it handled keeps the control from
        // also acting on the key.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape) { e.Handled = true; Close(); }
        };

        // The native handle is zero until SourceInitialized, so the corner preference can only be
        // applied from here on.
        SourceInitialized += (_, _) => RoundCorners(this);
    }

    /// <summary>Win11 rounded corners for a popup window.</summary>
    public static void RoundCorners(Window w)
    {
        // Any exception from the handle lookup or the native call is swallowed and the returned
        // status is not checked, so a failed request leaves the window unchanged.
        try
        {
            var hwnd = new WindowInteropHelper(w).Handle;
            var pref = 2; // DWMWCP_ROUND
            DwmSetWindowAttribute(hwnd, 33, ref pref, 4); // DWMWA_WINDOW_CORNER_PREFERENCE
        }
        catch { }
    }

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

    protected static readonly System.Windows.Media.Brush TextBrush = new SolidColorBrush(Color.FromRgb(0x1A, 0x17, 0x12));
    protected static readonly System.Windows.Media.Brush MutedBrush = new SolidColorBrush(Color.FromRgb(0x6B, 0x65, 0x59));

    protected TextBlock Heading(string text)
    {
        _title.Text = text;
        return _title;
    }

    protected void Subtitle(string text)
    {
        _subtitle.Text = text;
        _subtitle.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Adds a control to the body and returns it (for fluent setup).</summary>
    protected T Add<T>(T el) where T : UIElement
    {
        Body.Children.Add(el);
        return el;
    }

    protected TextBlock Label(string text) => Add(new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = MutedBrush, Margin = new Thickness(0, 10, 0, 4) });

    protected Button Btn(string text, bool primary, RoutedEventHandler onClick)
    {
        // The style is looked up in application resources at call time, and FindResource throws if
        // the key is missing. The left margin spaces buttons in the right-hand footer group;
        // FooterStart overwrites it with a right margin.
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource(primary ? "Primary" : "Quiet"), Margin = new Thickness(8, 0, 0, 0), MinWidth = 112, Padding = new Thickness(18, 10, 18, 10), FontSize = 14 };
        b.Click += onClick;
        return b;
    }

    /// <summary>Puts buttons in the footer bar (right aligned) and reveals it.</summary>
    protected void Row(params Button[] buttons)
    {
        // Clearing first means a later call replaces the earlier buttons instead of appending to
        // them.
        _footerEnd.Children.Clear();
        foreach (var b in buttons) _footerEnd.Children.Add(b);
        _footer.Visibility = Visibility.Visible;
    }

    /// <summary>Buttons on the left side of the footer bar.</summary>
    protected void FooterStart(params Button[] buttons)
    {
        _footerStart.Children.Clear();
        foreach (var b in buttons) { b.Margin = new Thickness(0, 0, 8, 0); _footerStart.Children.Add(b); }
        _footer.Visibility = Visibility.Visible;
    }

    protected void Line(string label, string value, bool bold = false, System.Windows.Media.Brush? brush = null)
    {
        // Bold lines get more space above them and a divider added before the row, which sets them
        // apart from the lines above.
        var dp = new DockPanel { Margin = new Thickness(0, bold ? 8 : 3, 0, 3) };
        var l = new TextBlock { Text = label, FontSize = bold ? 15 : 14, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, Foreground = bold ? TextBrush : MutedBrush, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(l, Dock.Left);
        var v = new TextBlock { Text = value, FontSize = bold ? 17 : 14, FontWeight = bold ? FontWeights.Bold : FontWeights.SemiBold, Foreground = brush ?? TextBrush };
        DockPanel.SetDock(v, Dock.Right);
        // The value is added first and docked right, so the label, as last child, fills the
        // remaining width and the value stays flush right.
        dp.Children.Add(v);
        dp.Children.Add(l);
        if (bold) Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromRgb(0xE8, 0xE3, 0xD8)), Margin = new Thickness(0, 6, 0, 0) });
        Add(dp);
    }
}
