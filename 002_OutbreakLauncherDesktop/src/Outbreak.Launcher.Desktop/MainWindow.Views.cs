/*
 * Builds the main window's controls in code: item-list templates, a two-column item panel,
 * width-by-height resolution text and the memory card rows, plus the step that stops hosting. The
 * list template's presenter takes its panel from the owning ItemsControl, so a list given
 * TwoColumnPanelTemplate lays its items out in two columns. Card rows register their parts in the
 * template's name scope so they can be found by name later.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Outbreak.Launcher.Desktop.Compatibility;
using TextBlock = Avalonia.Controls.TextBlock;
using Path = Avalonia.Controls.Shapes.Path;

namespace Outbreak.Launcher.Desktop
{
    public partial class MainWindow : Window
    {
        private enum NextAction
        {
            None,
            Releases,
            Setup,
            ChooseIso,
            Build,
            Driver,
        }

        /// <summary>
        /// Tears down hosting: the LAN responder is disposed if present, the hosted server is
        /// disposed, the status texts are cleared and server copying is disabled. The router
        /// forwarding update is awaited only after all of that.
        /// </summary>
        private async Task StopHosting()
        {
            lanResponder?.Dispose();
            // Clearing the field makes a later call skip the responder's disposal through the
            // null-conditional.
            lanResponder = null;
            hostedServer.Dispose();
            HostStatus.Text = "";
            HostDetail.Text = "";
            CopyServerButton.IsEnabled = false;
            await UpdateRouterForwarding();
        }

        /// <summary>
        /// Each of these getters builds a new template object on every access.
        /// </summary>
        private static IControlTemplate ItemsListTemplate =>
            new FuncControlTemplate<ItemsControl>((_, _) => CreateItemsPresenter());

        private static ITemplate<Panel?> TwoColumnPanelTemplate =>
            new FuncTemplate<Panel?>(CreateTwoColumnPanel);

        private static IDataTemplate ResolutionTemplate =>
            new FuncDataTemplate<object>((_, _) => CreateResolutionText());

        private IDataTemplate CardTemplate =>
            new FuncDataTemplate<object>((_, scope) => CreateCardRow(scope));

        private static Control CreateItemsPresenter()
        {
            var presenter = new ItemsPresenter();
            // The template binding ties this presenter's panel to the owning ItemsControl's
            // ItemsPanel, so whatever panel template that control is given is the one used.
            presenter.Bind(ItemsPresenter.ItemsPanelProperty, new TemplateBinding(ItemsControl.ItemsPanelProperty));
            return presenter;
        }

        private static Panel CreateTwoColumnPanel()
        {
            // Items fill left to right and wrap every two, so five items take three rows.
            return new UniformGrid { Columns = 2 };
        }

        private static Control CreateResolutionText()
        {
            var text = new Rc1TextBlock();

            var width = new Run();
            width.Bind(Run.TextProperty, new Binding("Width"));
            // The inlines join as Width, a space, " × ", a space and Height, so 640 and 480
            // display as "640  ×  480" with two spaces on each side.
            text.Inlines!.Add(width);
            text.Inlines.Add(" ");
            text.Inlines.Add(new Run { Text = " × " });
            text.Inlines.Add(" ");

            var height = new Run();
            height.Bind(Run.TextProperty, new Binding("Height"));
            text.Inlines.Add(height);

            return text;
        }

        /// <summary>
        /// Every part that needs later lookup is registered under the same name it is given, in the
        /// scope the data template supplies.
        /// </summary>
        private Control CreateCardRow(INameScope scope)
        {
            // Alpha is zero in 0x00FFFFFF, so the background paints nothing visible, and only the
            // one-pixel bottom border shows the row's edge.
            var cardRow = new Border
            {
                Name = "CardRow",
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderBrush = this.FindResource("Line") as IBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                MinHeight = 68,
                Margin = new Thickness(0, 0, 0, 5),
            };
            scope.Register("CardRow", cardRow);

            // Columns hold, in order, the 4-pixel mark, the 48-pixel icon, the stretching name and
            // the auto-sized "IN USE" label.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("4,48,*,Auto") };
            cardRow.Child = grid;

            var cardMark = new Border
            {
                Name = "CardMark",
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            };
            scope.Register("CardMark", cardMark);
            grid.Children.Add(cardMark);

            // The card shape is drawn on an 86 by 110 canvas, then scaled down by the Viewbox to
            // 28 by 36.
            var icon = new Grid { Width = 86, Height = 110 };
            icon.Children.Add(new Path
            {
                Data = this.FindResource("Ps2CardShell") as Geometry,
                Stroke = this.FindResource("Muted") as IBrush,
                StrokeThickness = 2.5,
            });
            icon.Children.Add(new Path
            {
                Data = this.FindResource("Ps2CardFace") as Geometry,
                Stroke = this.FindResource("Muted") as IBrush,
                StrokeThickness = 2,
            });

            var iconBox = new Viewbox
            {
                Width = 28,
                Height = 36,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = icon,
            };
            Grid.SetColumn(iconBox, 1);
            grid.Children.Add(iconBox);

            var cardName = new Rc1TextBlock
            {
                FontSize = 17,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 10, 12, 10),
            };
            // The label's text comes from the bound item's Name property.
            cardName.Bind(TextBlock.TextProperty, new Binding("Name"));
            Grid.SetColumn(cardName, 2);
            grid.Children.Add(cardName);

            // This label starts hidden, and its registered name is the way to reach it.
            var cardInUse = new Rc1TextBlock
            {
                Name = "CardInUse",
                Text = "IN USE",
                Foreground = this.FindResource("Muted") as IBrush,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
                IsVisible = false,
            };
            scope.Register("CardInUse", cardInUse);
            Grid.SetColumn(cardInUse, 3);
            grid.Children.Add(cardInUse);

            return cardRow;
        }
    }
}
