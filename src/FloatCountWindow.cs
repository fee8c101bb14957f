/*
 * Shows one count box per denomination in a two-column grid and keeps a running float total below
 * it. On Open counter it copies every count into Counts and closes with a true dialog result.
 * Cancel closes with a false result and leaves Counts empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VelveNia;

/// <summary>Count the physical float at shift start.</summary>
public sealed class FloatCountWindow : DialogBase
{
    /// <summary>
    /// Each value is multiplied by its typed count and passed to Pos.Money. The same order sets the
    /// grid layout and decides which box gets focus first.
    /// </summary>
    private static readonly long[] Denoms = { 10000, 5000, 2000, 1000, 500, 100, 50, 20, 10, 5 };
    public JsonObject Counts { get; } = new();

    public FloatCountWindow() : base("Float count", 460)
    {
        Heading("Float count");
        var note = Add(new TextBlock { Text = "Count every note and coin in the drawer. The counter opens with this amount.", Foreground = System.Windows.Media.Brushes.SlateGray, TextWrapping = TextWrapping.Wrap });
        note.Margin = new Thickness(0, 0, 0, 10);

        var grid = Add(new UniformGrid { Columns = 2 });
        var boxes = new Dictionary<long, TextBox>();
        // The TextChanged handlers capture this variable rather than this first object, so once it
        // is reassigned below they update the total block that is actually shown.
        TextBlock total = new();
        foreach (var d in Denoms)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 10, 6) };
            var count = new TextBox { Width = 70, MaxLength = 4, TextAlignment = TextAlignment.Center };
            count.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsAsciiDigit);
            count.TextChanged += (_, _) => total.Text = "Float total " + Pos.Money(Sum());
            DockPanel.SetDock(count, Dock.Right);
            row.Children.Add(count);
            row.Children.Add(new TextBlock { Text = Pos.Money(d), VerticalAlignment = VerticalAlignment.Center });
            boxes[d] = count;
            grid.Children.Add(row);
        }
        total = Add(new TextBlock { FontSize = 20, FontWeight = FontWeights.Bold });
        total.Margin = new Thickness(0, 12, 0, 0);
        total.Text = "Float total " + Pos.Money(0);

        // Blank or unparseable boxes count as zero; for example, 3 in the 500 box and 2 in the 20
        // box give 1500 + 40 = 1540.
        long Sum() => Denoms.Sum(d => d * (long.TryParse(boxes[d].Text, out var c) ? c : 0));

        Row(Btn("Cancel", false, (_, _) => DialogResult = false),
            Btn("Open counter", true, (_, _) =>
            {
                // Every denomination gets a key, written as text, with zero for boxes that are
                // empty or do not parse.
                foreach (var d in Denoms) Counts[d.ToString()] = long.TryParse(boxes[d].Text, out var c) ? c : 0L;
                DialogResult = true;
            }));
        Loaded += (_, _) => boxes[Denoms[0]].Focus();
    }
}
