/*
 * Shows a print dialog: printer choice, a copy count and a preview of the given text on a white
 * sheet sized to the chosen printer. The constructor builds the layout, then LoadPrinters fills
 * `_queues` and the combo box in the same order, so a combo index is also a queue index.
 * RenderPrinter runs on every selection change and sets the status line, the Print button and the
 * preview width. DoPrint and SystemDialog both pass the text and title to Receipts.PrintWith, set
 * Printed and close, and every listed queue is disposed when the window closes.
 */
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Key = System.Windows.Input.Key;

namespace VelveNia;

/// <summary>
/// Print dialog rendered in the same visual language as the rest of the till.
/// </summary>
public sealed class PrintWindow : DialogBase
{
    /// <summary>
    /// Becomes true only after a print call returns without throwing, so the caller can read it
    /// once the dialog has closed.
    /// </summary>
    public bool Printed { get; private set; }

    private readonly string _text;
    private readonly string _title;
    /// <summary>
    /// Filled in the same order as the combo box items, which is what lets Queue turn SelectedIndex
    /// straight into a queue.
    /// </summary>
    private readonly List<PrintQueue> _queues = new();
    /// <summary>
    /// Set only when listing the printers throws, and RenderPrinter uses it to choose between the
    /// "none installed" text and this error message.
    /// </summary>
    private string? _printersError; // why the printers could not be listed

    private readonly ComboBox _printer = new()
    {
        Margin = new Thickness(0, 0, 0, 4),
        FontSize = 14,
        Padding = new Thickness(8, 7, 8, 7)
    };

    private readonly TextBlock _printerInfo = new()
    {
        FontSize = 12,
        Foreground = MutedBrush,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 0)
    };

    private readonly TextBlock _copiesText = new()
    {
        FontSize = 18,
        FontWeight = FontWeights.SemiBold,
        Width = 44,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    private readonly Border _paper;

    private readonly TextBlock _status = new()
    {
        FontSize = 12.5,
        Foreground = Brushes.Firebrick,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 12, 0, 0),
        Visibility = Visibility.Collapsed
    };

    private readonly Button _printButton;
    /// <summary>
    /// The stepper keeps this between 1 and 9, and DoPrint copies it into the print ticket's
    /// CopyCount.
    /// </summary>
    private int _copies = 1;

    /// <summary>Where the last-used printer is remembered, so next time it is already selected.</summary>
    private static readonly string LastPrinterFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelveNia", "printer.txt");

    private static readonly Brush LineBrush = new SolidColorBrush(Color.FromRgb(232, 227, 216));
    private static readonly Brush Soft = new SolidColorBrush(Color.FromRgb(247, 245, 240));

    public PrintWindow(string text, string title) : base("Print", 860)
    {
        _text = text;
        _title = title;

        Heading("Print");
        Subtitle(title);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // ---- settings -------------------------------------------------------
        var settings = new StackPanel();

        settings.Children.Add(FieldLabel("Printer"));
        settings.Children.Add(_printer);
        settings.Children.Add(_printerInfo);

        settings.Children.Add(FieldLabel("Copies"));
        var copyRow = new StackPanel { Orientation = Orientation.Horizontal };
        // The first stepper lowers the count by one and the second raises it by one.
        copyRow.Children.Add(Stepper("\uE738", -1));
        copyRow.Children.Add(_copiesText);
        copyRow.Children.Add(Stepper("\uE710", 1));
        settings.Children.Add(copyRow);

        settings.Children.Add(new Border
        {
            Background = Soft,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 18, 0, 0),
            Child = new TextBlock
            {
                Text = "Receipt printers (58 / 80 mm) print the receipt at full width. " +
                       "Other printers print it on the left of the page.",
                FontSize = 12,
                Foreground = MutedBrush,
                TextWrapping = TextWrapping.Wrap
            }
        });

        settings.Children.Add(_status); // error messages

        Grid.SetColumn(settings, 0);
        grid.Children.Add(settings);

        // ---- preview --------------------------------------------------------
        var previewLabel = FieldLabel("Preview");

        var preview = Loc.Keep(new TextBlock
        {
            Text = text,
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.NoWrap,
            Foreground = Brushes.Black
        });
        // Assigned here, not in its initializer, because it wraps the preview built from the
        // constructor's text; RenderPrinter later changes only its Width.
        _paper = new Border
        {
            Background = Brushes.White,
            BorderBrush = LineBrush,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 16, 14, 22),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = preview,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.18 }
        };

        var stage = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(236, 232, 223)),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(20),
            Child = new ScrollViewer
            {
                Content = _paper,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Height = 440,
                PanningMode = PanningMode.VerticalOnly
            }
        };

        var right = new DockPanel();
        DockPanel.SetDock(previewLabel, Dock.Top);
        right.Children.Add(previewLabel);
        right.Children.Add(stage);

        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        Add(grid);

        // ---- footer ---------------------------------------------------------
        _printButton = Btn("Print", true, (_, _) => DoPrint());

        FooterStart(Btn("Windows print settings…", false, (_, _) => SystemDialog()));
        Row(Btn("Cancel", false, (_, _) => Close()), _printButton);

        // ---- wire up --------------------------------------------------------
        LoadPrinters();
        // Disposes every queue that was listed, whether or not it was ever selected.
        Closed += (_, _) => _queues.ForEach(q => q.Dispose());
        // The handler is attached after LoadPrinters has already set SelectedIndex, so the first
        // selection raises no event; that is why RenderPrinter is then called directly.
        _printer.SelectionChanged += (_, _) => RenderPrinter();
        RenderPrinter();
        RenderCopies();

        PreviewKeyDown += (_, e) =>
        {
            // Enter prints only while the Print button is enabled, which means a printer is
            // selected. Marking it handled stops the focused control from also acting on the key.
            if (e.Key == Key.Enter && _printButton.IsEnabled) { e.Handled = true; DoPrint(); }
        };
    }

    // -------------------------------------------------------------------------
    // widgets
    // -------------------------------------------------------------------------

    private TextBlock FieldLabel(string text) => new()
    {
        Text = text,
        FontSize = 12,
        FontWeight = FontWeights.SemiBold,
        Foreground = MutedBrush,
        Margin = new Thickness(0, 6, 0, 6)
    };

    private Button Stepper(string glyph, int delta)
    {
        var button = new Button
        {
            Content = new TextBlock
            {
                Text = glyph,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 14
            },
            Style = (Style)Application.Current.FindResource("Quiet"),
            Width = 44,
            Height = 40,
            Padding = new Thickness(0)
        };
        button.Click += (_, _) =>
        {
            // The count saturates: pressing minus at 1 stays 1, and pressing plus at 9 stays 9.
            _copies = Math.Clamp(_copies + delta, 1, 9);
            RenderCopies();
        };
        return button;
    }

    private void RenderCopies() => _copiesText.Text = _copies.ToString();

    // -------------------------------------------------------------------------
    // printers
    // -------------------------------------------------------------------------

    private void LoadPrinters()
    {
        string? defaultName = null;
        try
        {
            using var server = new LocalPrintServer();
            try
            {
                // Reading the default queue throws PrintServerException when no default is set.
                // Catching it keeps the listing going, with defaultName left null.
                using var defaultQueue = server.DefaultPrintQueue;
                defaultName = defaultQueue?.FullName;
            }
            catch (PrintServerException) { /* no default printer is set */ }
            // Local and connected queues are sorted by FullName. Any failure here lands in the
            // outer catch, which keeps the message and may leave the list empty.
            _queues.AddRange(server.GetPrintQueues(new[]
            {
                EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections
            }).OrderBy(q => q.FullName));
        }
        catch (Exception ex) { _printersError = ex.Message; }

        // The default printer's label gets a suffix, so the item text cannot be matched against
        // FullName; all lookups go through `_queues`.
        foreach (var queue in _queues)
            _printer.Items.Add(queue.FullName == defaultName ? queue.FullName + "  (default)" : queue.FullName);

        string? last = null;
        // If the remembered name cannot be read, `last` stays null and the selection falls back to
        // the default printer.
        try { last = File.Exists(LastPrinterFile) ? File.ReadAllText(LastPrinterFile).Trim() : null; }
        catch { }

        // Selection order is remembered printer, then the Windows default, then the first entry.
        // If neither name is found, `select` is -1 and Math.Max makes it 0; an empty list gives
        // -1.
        int select = _queues.FindIndex(q => q.FullName == last);
        if (select < 0) select = _queues.FindIndex(q => q.FullName == defaultName);
        _printer.SelectedIndex = _queues.Count == 0 ? -1 : Math.Max(0, select);
    }

    /// <summary>
    /// Returns null when nothing is selected (-1) or when the index falls outside the list.
    /// </summary>
    private PrintQueue? Queue =>
        _printer.SelectedIndex >= 0 && _printer.SelectedIndex < _queues.Count
            ? _queues[_printer.SelectedIndex]
            : null;

    /// <summary>
    /// Width of the page's imageable area in 1/96-inch units, from the user ticket or else the
    /// default ticket; null if the area is unknown or any call fails.
    /// </summary>
    private static double? PrintableWidth(PrintQueue q)
    {
        try
        {
            return q.GetPrintCapabilities(q.UserPrintTicket ?? q.DefaultPrintTicket)
                    .PageImageableArea?.ExtentWidth;
        }
        catch { return null; }
    }

    private void RenderPrinter()
    {
        var queue = Queue;
        // Cleared on every selection change, so an error from an earlier print attempt does not
        // stay on screen for another printer.
        _status.Visibility = Visibility.Collapsed;

        if (queue is null)
        {
            _printerInfo.Text = _printersError is null
                ? "No printer is installed. Add one in Windows Settings › Bluetooth & devices › Printers & scanners."
                : "The printers could not be listed: " + _printersError;
            _printButton.IsEnabled = false;
            // With no printer, the preview falls back to a fixed 300-unit sheet.
            _paper.Width = 300;
            return;
        }

        _printButton.IsEnabled = true;

        // This width drives both the millimetre text and the preview. Below 380 units the sheet
        // takes the printer width but no less than 220, otherwise 300: 200 gives 220, 272 gives
        // 272, 600 gives 300.
        double? widthDip = PrintableWidth(queue);
        // 96 units per inch, 25.4 mm per inch: 272 / 96 × 25.4 = 71.97, shown as 72 mm.
        double? widthMm = widthDip is { } d ? Math.Round(d / 96.0 * 25.4) : null;

        string state = "Ready";
        try
        {
            // Refresh fetches the current queue state. Checks are in priority order (offline, then
            // fault or paper, then paused, then waiting jobs), and any failure leaves "Ready".
            queue.Refresh();
            state = queue.IsOffline ? "Offline"
                  : queue.IsInError || queue.HasPaperProblem ? "Needs attention"
                  : queue.IsPaused ? "Paused"
                  : queue.NumberOfJobs > 0 ? $"Ready · {queue.NumberOfJobs} job(s) waiting"
                  : "Ready";
        }
        catch { }

        _printerInfo.Text = widthMm is null ? state : $"{state} · printable width {widthMm} mm";

        // The preview should look like the paper that will come out.
        _paper.Width = widthDip is { } width && width < 380 ? Math.Max(width, 220) : 300;
    }

    // -------------------------------------------------------------------------
    // printing
    // -------------------------------------------------------------------------

    private void DoPrint()
    {
        var queue = Queue;
        if (queue is null) return;
        try
        {
            var dialog = new PrintDialog { PrintQueue = queue };
            // The ticket is cloned so that setting CopyCount here does not change the queue's own
            // ticket.
            var ticket = (queue.UserPrintTicket ?? queue.DefaultPrintTicket).Clone();
            ticket.CopyCount = _copies;
            dialog.PrintTicket = ticket;

            // The printer is remembered only after this call returns. A failure to write the file
            // is ignored and does not stop the dialog from closing.
            Receipts.PrintWith(dialog, _text, _title);

            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LastPrinterFile)!);
                File.WriteAllText(LastPrinterFile, queue.FullName);
            }
            catch { }

            Printed = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any print failure keeps the window open and shows the printer name and the error
            // message in the status area.
            _status.Text = "Could not print to " + queue.FullName + ": " + ex.Message;
            _status.Visibility = Visibility.Visible;
        }
    }

    private void SystemDialog()
    {
        var dialog = new PrintDialog();
        if (Queue is { } queue) dialog.PrintQueue = queue;
        // Cancelling the Windows dialog leaves this window open with Printed unchanged; otherwise
        // printing uses whatever was chosen there.
        if (dialog.ShowDialog() != true) return;

        Receipts.PrintWith(dialog, _text, _title);
        Printed = true;
        Close();
    }
}
