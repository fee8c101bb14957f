/*
 * Lists a product group's variants as buttons in a wrapping panel. Clicking one stores it in
 * Picked and closes the dialog with a true result, while Close leaves Picked null.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace VelveNia;

/// <summary>One tap picks the right item from a product group.</summary>
public sealed class VariantWindow : DialogBase
{
    public Product? Picked { get; private set; }

    public VariantWindow(Product parent, List<Product> variants) : base(parent.Name, 520)
    {
        Heading(parent.Name);
        var wrap = Add(new WrapPanel());
        foreach (var v in variants)
        {
            var card = new StackPanel { Width = 130 };
            // Falls back to the variant's own Name when VariantName is null.
            card.Children.Add(new TextBlock { Text = v.VariantName ?? v.Name, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            // The stock count appears only for variants that track stock.
            card.Children.Add(new TextBlock { Text = Pos.Money(v.PriceCents) + (v.TrackStock ? $"   · {v.Stock} in stock" : ""), FontSize = 12, Foreground = System.Windows.Media.Brushes.SlateGray });
            var pick = new Button { Content = card, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10), Background = System.Windows.Media.Brushes.White, Cursor = System.Windows.Input.Cursors.Hand };
            // Picked is set before DialogResult, because assigning a true result closes the modal
            // window and returns control to the caller.
            pick.Click += (_, _) => { Picked = v; DialogResult = true; };
            wrap.Children.Add(pick);
        }
        Row(Btn("Close", false, (_, _) => DialogResult = false));
    }
}
