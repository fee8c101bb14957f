/*
 * Builds the shared frame for back-office admin windows: a maximised borderless window with a dark
 * header, a white toolbar strip, a status line and a scrolling card list. Subclasses receive the
 * Api and fill the protected Toolbar, List and Status panels using the button, row and card
 * builders defined here. Brushes and styles are looked up in the application resources by key, so
 * every key used here must exist in the app's resources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VelveNia;

// Back Office — desktop admin panel.
public abstract class BackOfficeBase : Window
{
    protected readonly Api Api;
    protected readonly StackPanel Toolbar = new() { Margin = new(12) };
    protected readonly StackPanel List = new();
    protected readonly TextBlock Status = new() { Margin = new(12, 0, 12, 6), TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// The title a subclass passes appears both in the window title and in large type in the
    /// header.
    /// </summary>
    protected BackOfficeBase(Api api, string title)
    {
        Api = api;
        Title = "Jalvizo · " + title;
        Width = 1000; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI"); FontSize = 14;
        Background = (Brush)Application.Current.FindResource("Slate50");
        // Full screen — fills the monitor with no title bar.
        // Esc / the Close button still dismiss it.
        WindowStyle = WindowStyle.None; WindowState = WindowState.Maximized; ShowInTaskbar = false;
        // Esc closes the window unless a focused control handles the key first.
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        var root = new DockPanel();
        // Header with the logo and "BACK OFFICE" beside it.
        var header = new DockPanel { Background = (Brush)Application.Current.FindResource("Ink") };
        var close = new Button { Content = "Close (Esc)", Style = (Style)Application.Current.FindResource("Dark"),
                                 FontSize = 13, Margin = new(8, 12, 16, 12) };
        close.Click += (_, _) => Close();
        // The Close button is docked right and added before the brand, so the brand takes the
        // remaining header width.
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        var brand = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(16, 10, 8, 10) };
        var logoWell = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.FromArgb(31, 220, 189, 106)),    // gold 12%
            Child = new Image
            {
                Source = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")),
                Width = 32, Height = 32
            }
        };
        brand.Children.Add(logoWell);
        var titles = new StackPanel { Margin = new(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        titles.Children.Add(new TextBlock
        {
            Text = "BACK OFFICE", Foreground = (Brush)Application.Current.FindResource("Gold"),
            FontSize = 11, FontWeight = FontWeights.SemiBold
        });
        titles.Children.Add(new TextBlock
        {
            Text = title, Foreground = Brushes.White, FontSize = 18, FontWeight = FontWeights.Bold
        });
        brand.Children.Add(titles);
        header.Children.Add(brand);
        // hairline gold rule under the header
        var head = new Border
        {
            Child = header,
            BorderBrush = new SolidColorBrush(Color.FromArgb(51, 220, 189, 106)),   // gold 20%
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        // This constructor only places Toolbar, Status and List; subclasses fill them.
        var tb = new Border { Child = Toolbar, Background = Brushes.White,
            BorderBrush = (Brush)Application.Current.FindResource("Slate200"),
            BorderThickness = new Thickness(0, 0, 0, 1), Padding = new(8, 2, 8, 2) };
        var scroll = new Border { Background = Brushes.White, BorderBrush = (Brush)Application.Current.FindResource("Slate200"),
            BorderThickness = new(1), CornerRadius = new(12), Margin = new(16, 4, 16, 16), Padding = new(4),
            Child = new ScrollViewer { Content = List, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        // This margin replaces the one given where Status is declared.
        Status.Margin = new(18, 10, 18, 4);
        // Top-docked children stack in the order they are added, and the scroll area, added last
        // without a dock, fills the remaining space.
        DockPanel.SetDock(head, Dock.Top); DockPanel.SetDock(tb, Dock.Top); DockPanel.SetDock(Status, Dock.Top);
        root.Children.Add(head); root.Children.Add(tb); root.Children.Add(Status); root.Children.Add(scroll);
        Content = root;
    }

    /// <summary>
    /// Each call replaces the previous message and shows it in red for an error or green otherwise.
    /// </summary>
    protected void Info(string text, bool error = false)
    { Status.Text = text; Status.Foreground = error ? Brushes.Firebrick : Brushes.SeaGreen; }

    /// <summary>
    /// The trailing right margin keeps buttons placed next to each other in a Row apart.
    /// </summary>
    protected static Button Quiet(string text, RoutedEventHandler onClick)
    {
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("Quiet"), Margin = new(0, 0, 6, 0) };
        b.Click += onClick;
        return b;
    }

    /// <summary>
    /// When brush is given, it names an application resource that replaces the style's background.
    /// </summary>
    protected static Button Primary(string text, RoutedEventHandler onClick, string? brush = null)
    {
        var b = new Button { Content = text, Style = (Style)Application.Current.FindResource("Primary"), Padding = new(14, 8, 14, 8), Margin = new(0, 0, 6, 0) };
        if (brush != null) b.Background = (Brush)Application.Current.FindResource(brush);
        b.Click += onClick;
        return b;
    }

    /// <summary>
    /// Lays out toolbar or form controls left to right with a small vertical gap.
    /// </summary>
    protected static StackPanel Row(params UIElement[] children)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 4, 0, 4) };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    /// <summary>A list row: white card, hairline, title + semibold value,
    /// clickable when onClick is given.</summary>
    protected Border Item(string title, string detail, string value, Brush? valueBrush = null, Action? onClick = null)
    {
        // The value is docked right and added first, so the title and detail take the rest of the
        // width and a long detail is cut off with an ellipsis.
        var row = new DockPanel();
        var val = new TextBlock { Text = value, FontWeight = FontWeights.SemiBold, FontSize = 15,
                                  VerticalAlignment = VerticalAlignment.Center,
                                  Foreground = valueBrush ?? Brushes.Black };
        DockPanel.SetDock(val, Dock.Right);
        row.Children.Add(val);
        var info = new StackPanel();
        info.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Medium });
        info.Children.Add(new TextBlock { Text = detail, FontSize = 12, Foreground = Brushes.SlateGray, TextTrimming = TextTrimming.CharacterEllipsis });
        row.Children.Add(info);
        var card = new Border { Child = row, Background = Brushes.White,
                                BorderBrush = (Brush)Application.Current.FindResource("Slate200"),
                                BorderThickness = new(0, 0, 0, 1), Padding = new(14, 11, 14, 11) };
        // Without onClick the card stays static, with no hand cursor and no hover colour.
        if (onClick != null)
        {
            card.Cursor = Cursors.Hand;
            var hover = new SolidColorBrush(Color.FromRgb(251, 247, 236));   // gold-50
            card.MouseEnter += (_, _) => card.Background = hover;
            card.MouseLeave += (_, _) => card.Background = Brushes.White;
            // The action fires when the left button is released over the card, not when it is
            // pressed.
            card.MouseLeftButtonUp += (_, _) => onClick();
        }
        return card;
    }

    /// <summary>
    /// Only reorders the text and checks nothing, so any hyphen-separated string has its parts
    /// reversed and a string without hyphens comes back unchanged.
    /// </summary>
    protected static string DateLabel(string d) => string.Join("/", d.Split('-').Reverse());   // YYYY-MM-DD -> DD/MM/YYYY
    /// <summary>
    /// Shows day, month and time in local time without a year, and returns an empty string for text
    /// that does not parse.
    /// </summary>
    protected static string When(string iso) => DateTime.TryParse(iso, out var dt)
        ? dt.ToLocalTime().ToString("dd/MM HH:mm") : "";

    /// <summary>
    /// Maps the server's payment method codes to display labels; the lookup has only these seven
    /// entries, so a caller must handle any other code.
    /// </summary>
    protected static readonly Dictionary<string, string> MethodLabel = new()
    { ["CASH"] = "Cash", ["CARD"] = "Card", ["DUITNOW_QR"] = "DuitNow QR", ["EWALLET"] = "E-wallet",
      ["FPX"] = "FPX", ["POINTS"] = "Points", ["OTHER"] = "Other" };
}
