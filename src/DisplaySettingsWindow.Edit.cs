/*
 * Builds the dialog's cards and rows in code and turns control edits into a live settings change.
 * Each combo box made by Choice stores its option values in item tags and calls Changed on any
 * selection change. Changed reads every tag back through Value, copies them into the edited
 * settings, publishes them as current, calls the preview callback and refreshes the summary line.
 * Select is the reverse path used while loading, and the _loading flag set around it keeps those
 * programmatic selections from reaching _edit. The other helpers only build visual elements and
 * append them to a host panel or, through Add, to the dialog body.
 */
using System.Windows;
using System.Windows.Controls;

namespace VelveNia;

/// <summary>Display settings: edits, labels and small builders.</summary>
partial class DisplaySettingsWindow
{
    /// <summary>
    /// Copies every control into _edit, not just the one that changed, so _edit always mirrors the
    /// whole form; each cast must match the tag type that Choice stored for that box.
    /// </summary>
    private void Changed()
    {
        // Returns while the constructor or Load is selecting items, so a half-filled form is never
        // copied into _edit or previewed.
        if (_loading) return;
        _edit.FollowSystem = (bool)Value(_mode);
        _edit.Shape = (ScreenShape)Value(_shape);
        _edit.ScalePercent = (int)Value(_scale);
        _edit.ProductColumns = (int)Value(_columns);
        _edit.Render = (RenderChoice)Value(_render);
        _edit.Effects = (EffectsChoice)Value(_effects);
        _edit.Gpu = (GpuPreference)Value(_gpu);
        // IsChecked is nullable; comparing it to true treats a null or indeterminate state as
        // false.
        _edit.StartFullScreen = _full.IsChecked == true;
        // Publishing the unsaved edit as current lets other code see it while the dialog is open;
        // the Closed handler puts the original back if Save is not used.
        DisplaySettings.Current = _edit;
        _preview(_edit);
        UpdateEffective();
    }

    /// <summary>
    /// Builds one summary line from _edit and the detected device, so it shows the outcome of Auto
    /// choices, such as whether Auto rendering ends up on the CPU, rather than the raw selections.
    /// </summary>
    private void UpdateEffective()
    {
        _effective.Text = $"Now: {(_edit.UseSoftware(_device) ? "drawing on the CPU" : "drawing on the GPU")} · " +
                          $"{(_edit.ReducedEffects(_device) ? "reduced effects" : "full effects")} · " +
                          $"{(_edit.FollowSystem ? "follows Windows resolution and scale" : "fit to screen")} · " +
                          $"zoom {_edit.ScalePercent}% · shape {_edit.ShapeLabel}";
    }

    /// <summary>
    /// Appends a horizontal heading of icon glyph plus title to the dialog body through Add; the
    /// glyph uses the Brand brush, which must exist in application resources.
    /// </summary>
    private void Section(string title, string glyph)
    {
        var heading = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 8) };
        heading.Children.Add(new TextBlock
        {
            Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16, Foreground = (System.Windows.Media.Brush)Application.Current.FindResource("Brand"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0)
        });
        heading.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold });
        Add(heading);
    }

    /// <summary>
    /// Adds a rounded, bordered card to the dialog body and returns its inner panel, so callers
    /// fill the card after it is already placed; Canvas and Line brushes must exist in application
    /// resources.
    /// </summary>
    private StackPanel Card()
    {
        var panel = new StackPanel();
        Add(new Border
        {
            Background = (System.Windows.Media.Brush)Application.Current.FindResource("Canvas"),
            BorderBrush = (System.Windows.Media.Brush)Application.Current.FindResource("Line"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12), Margin = new Thickness(0, 0, 0, 6),
            Child = panel
        });
        return panel;
    }

    /// <summary>
    /// Maps a vendor string to a background and text colour pair; matching is exact and
    /// case-sensitive, so an unlisted or differently cased name gets the neutral default pair.
    /// </summary>
    private static Border Badge(string vendor)
    {
        var (background, foreground) = vendor switch
        {
            "Intel" => (System.Windows.Media.Color.FromRgb(230, 240, 251), System.Windows.Media.Color.FromRgb(0, 86, 166)),
            "AMD" => (System.Windows.Media.Color.FromRgb(253, 232, 232), System.Windows.Media.Color.FromRgb(185, 28, 28)),
            "NVIDIA" => (System.Windows.Media.Color.FromRgb(234, 246, 224), System.Windows.Media.Color.FromRgb(63, 122, 12)),
            "Qualcomm" or "ARM" => (System.Windows.Media.Color.FromRgb(238, 235, 251), System.Windows.Media.Color.FromRgb(67, 56, 202)),
            "Microsoft" => (System.Windows.Media.Color.FromRgb(254, 243, 199), System.Windows.Media.Color.FromRgb(146, 64, 14)),
            _ => (System.Windows.Media.Color.FromRgb(241, 245, 249), System.Windows.Media.Color.FromRgb(71, 85, 105))
        };
        // The Microsoft case is labelled No driver instead of its name; every other vendor string
        // is shown as given.
        return new Border
        {
            Background = new System.Windows.Media.SolidColorBrush(background),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 1, 8, 2),
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = vendor == "Microsoft" ? "No driver" : vendor, FontSize = 11,
                FontWeight = FontWeights.SemiBold, Foreground = new System.Windows.Media.SolidColorBrush(foreground)
            }
        };
    }

    /// <summary>
    /// Lays out a row with the label docked left at a fixed width of 120, an optional badge docked
    /// right, and the value between them.
    /// </summary>
    private static void InfoRow(Panel host, string label, string value, Border badge)
    {
        var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
        var left = new TextBlock { Text = label, Width = 120, Foreground = MutedBrush };
        DockPanel.SetDock(left, Dock.Left);
        row.Children.Add(left);
        // A null badge leaves the row with no right-hand element.
        if (badge != null)
        {
            DockPanel.SetDock(badge, Dock.Right);
            row.Children.Add(badge);
        }
        // Added last because a DockPanel gives its final child the leftover space by default, so
        // the value wraps between label and badge.
        row.Children.Add(new TextBlock { Text = value, TextWrapping = TextWrapping.Wrap });
        host.Children.Add(row);
    }

    /// <summary>
    /// Turns one requirement result into a row; levels 0 and 1 get their own glyph, colour and
    /// message, and any other level, negative ones included, is shown as below minimum.
    /// </summary>
    private static void CheckRow(Panel host, RequirementCheck c)
    {
        var (glyph, colour, message) = c.Level switch
        {
            0 => ("\uE73E", System.Windows.Media.Color.FromRgb(21, 128, 61), "OK"),
            1 => ("\uE7BA", System.Windows.Media.Color.FromRgb(180, 83, 9), "Below recommended"),
            _ => ("\uE711", System.Windows.Media.Color.FromRgb(185, 28, 28), "Below minimum")
        };
        var row = new DockPanel { Margin = new Thickness(0, 4, 0, 6) };
        var mark = new TextBlock
        {
            Text = glyph, FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 16, Width = 28, Margin = new Thickness(0, 2, 0, 0), VerticalAlignment = VerticalAlignment.Top,
            Foreground = new System.Windows.Media.SolidColorBrush(colour)
        };
        DockPanel.SetDock(mark, Dock.Left);
        row.Children.Add(mark);
        var tag = new TextBlock
        {
            Text = message, FontSize = 12, FontWeight = FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush(colour),
            Margin = new Thickness(10, 2, 0, 0), VerticalAlignment = VerticalAlignment.Top
        };
        DockPanel.SetDock(tag, Dock.Right);
        row.Children.Add(tag);
        // Holds the found value, minimum, recommended value and optional advice; added after both
        // docked elements so it fills the space between them.
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = c.Item + ": " + c.Found, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = "Minimum: " + c.Minimum, FontSize = 12, Foreground = MutedBrush, TextWrapping = TextWrapping.Wrap });
        text.Children.Add(new TextBlock { Text = "Recommended: " + c.Recommended, FontSize = 12, Foreground = MutedBrush, TextWrapping = TextWrapping.Wrap });
        // Advice appears only when present, drawn in the level's colour.
        if (c.Advice != null)
        {
            text.Children.Add(new TextBlock
            {
                Text = c.Advice, FontSize = 12, Margin = new Thickness(0, 2, 0, 0),
                Foreground = new System.Windows.Media.SolidColorBrush(colour), TextWrapping = TextWrapping.Wrap
            });
        }
        row.Children.Add(text);
        host.Children.Add(row);
    }

    /// <summary>
    /// Stores each option's value in the item's Tag so Value and Select work on values rather than
    /// display text.
    /// </summary>
    private ComboBox Choice<T>(Panel host, string label, string hint, params (T Value, string Text)[] options)
    {
        // The label drops its top margin only when it is the first element in the host, so the
        // first choice in a card sits flush with the card padding.
        host.Children.Add(new TextBlock
        {
            Text = label, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, host.Children.Count == 0 ? 0 : 12, 0, 2)
        });
        host.Children.Add(new TextBlock
        {
            Text = hint, FontSize = 12, Foreground = MutedBrush, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
        var box = new ComboBox
        {
            FontSize = 14, Padding = new Thickness(10, 7, 10, 7), MaxWidth = 560, HorizontalAlignment = HorizontalAlignment.Left,
            MinWidth = 420
        };
        foreach (var (value, text) in options)
        {
            box.Items.Add(new ComboBoxItem { Content = text, Tag = value, Padding = new Thickness(10, 7, 10, 7) });
        }
        // Selections made by Select raise this too; the _loading check in Changed is what silences
        // them.
        box.SelectionChanged += (_, _) => Changed();
        host.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Compares with object Equals, so a boxed int 100 matches an option tagged with int 100, and a
    /// bool or enum matches only the same type and value.
    /// </summary>
    private static void Select(ComboBox box, object value)
    {
        foreach (ComboBoxItem item in box.Items)
        {
            if (Equals(item.Tag, value)) { box.SelectedItem = item; return; }
        }
        // With no match the first item wins; for example a saved column count of 7 selects the
        // Auto (0) option.
        box.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns the selected item's tag, or boxed int 0 when nothing is selected or the item has no
    /// tag.
    /// </summary>
    private static object Value(ComboBox box) =>
        (box.SelectedItem as ComboBoxItem)?.Tag ?? 0;

    /// <summary>
    /// Builds a quiet-styled button that passes target to DisplayEngine.Open on click; targets
    /// include Windows settings URIs as well as web pages.
    /// </summary>
    private Button Link(string text, string target)
    {
        var b = new Button
        {
            Content = text, Style = (Style)Application.Current.FindResource("Quiet"),
            Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(12, 6, 12, 6), FontSize = 13
        };
        b.Click += (_, _) => DisplayEngine.Open(target);
        return b;
    }
}
