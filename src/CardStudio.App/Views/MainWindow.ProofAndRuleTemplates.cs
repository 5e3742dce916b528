/*
 * Builds in code the item templates for the proof card grid, the frame name list and the rule
 * list. Each template property returns a FuncDataTemplate whose factory calls a Build method, so
 * every item gets its own freshly built controls, bound against that item as data context. The
 * proof card and the rule row put the item itself into Tag and hook a click handler on this
 * window, so the handler can tell from the sender which item was clicked.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CardStudio.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// These are expression-bodied, so each read creates a new template object rather than
    /// returning a cached one.
    /// </summary>
    internal IDataTemplate ProofCardTemplate => new FuncDataTemplate<object>((_, _) => BuildProofCard());
    internal IDataTemplate FrameNameTemplate => new FuncDataTemplate<object>((_, _) => BuildFrameName());
    internal IDataTemplate RuleRowTemplate => new FuncDataTemplate<object>((_, _) => BuildRuleRow());

    /// <summary>
    /// Builds the item template for one proof card. Its data context is a DeckProofCard, whose
    /// Thumbnail, Title and HasProblem it shows.
    /// </summary>
    private Control BuildProofCard()
    {
        var button = new Button
        {
            Margin = new Thickness(8),
            Padding = new Thickness(8),
            CornerRadius = new CornerRadius(12)
        };
        button.Classes.Add("ghost");
        button.Click += OnProofCardClick;
        // An empty Binding has no path, so Tag receives the whole data context rather than one of
        // its properties.
        button.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(button, "Click to edit this card");

        var image = new Image { Width = 190 };
        image.Bind(Image.SourceProperty, new Binding("Thumbnail"));

        var frame = new Border
        {
            BoxShadow = BoxShadows.Parse("0 8 24 0 #90000000"),
            CornerRadius = new CornerRadius(9),
            ClipToBounds = true,
            Child = image
        };

        // MaxWidth matches the 190-pixel thumbnail, so long titles end in an ellipsis instead of
        // widening the card. The brush resource is looked up once, when the control is built, and
        // the cast yields null if the resource isn't an IBrush.
        var caption = new TextBlock
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = this.FindResource("TextMutedBrush") as IBrush,
            MaxWidth = 190,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        caption.Bind(TextBlock.TextProperty, new Binding("Title"));

        // The round "!" badge overhangs the thumbnail's corner on cards whose text doesn't fit.
        var badge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -6, -6, 0),
            Width = 26,
            Height = 26,
            CornerRadius = new CornerRadius(13),
            Background = new SolidColorBrush(Color.Parse("#F59E0B")),
            Child = new TextBlock
            {
                Text = "!",
                FontWeight = FontWeight.Bold,
                Foreground = new SolidColorBrush(Color.Parse("#1B1304")),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        badge.Bind(Visual.IsVisibleProperty, new Binding("HasProblem"));
        ToolTip.SetTip(badge, "Some text on this card doesn’t fit");
        // Frame and badge share the grid's single cell, so the badge lies over the thumbnail.
        // Being added last, it draws on top, and its negative top and right margins push it 6
        // pixels past the corner.
        var thumbnail = new Grid { Children = { frame, badge } };

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(thumbnail);
        panel.Children.Add(caption);
        button.Content = panel;

        return button;
    }

    private Control BuildFrameName()
    {
        var text = new TextBlock();
        // With no path, the converter receives the whole item and decides the text shown.
        text.Bind(TextBlock.TextProperty, new Binding { Converter = Converters.FrameName });
        return text;
    }

    private Control BuildRuleRow()
    {
        var row = new Border
        {
            Background = this.FindResource("InputBgBrush") as IBrush,
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(9, 3, 3, 3),
            Margin = new Thickness(0, 0, 0, 5)
        };

        // The columns are Auto, star, Auto. The swatch and the remove button take their natural
        // width, and the name gets the rest, trimming with an ellipsis when space runs short.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };

        var swatch = new Border
        {
            Width = 12,
            Height = 12,
            CornerRadius = new CornerRadius(6),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(swatch, 0);
        // The path reaches into the rule's Apply object for TintHex, and HexBrush turns that
        // string into the swatch's fill.
        swatch.Bind(Border.BackgroundProperty, new Binding("Apply.TintHex") { Converter = Converters.HexBrush });
        grid.Children.Add(swatch);

        var key = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(key, 1);
        key.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(key);

        var remove = new Button
        {
            Content = "✕",
            FontSize = 11,
            Padding = new Thickness(7, 3, 7, 3)
        };
        Grid.SetColumn(remove, 2);
        remove.Classes.Add("ghost");
        // As on the proof card, Tag holds the rule item so the remove handler can tell which row's
        // button was clicked.
        remove.Bind(Control.TagProperty, new Binding());
        remove.Click += OnRemoveRuleClick;
        ToolTip.SetTip(remove, "Remove this rule");
        grid.Children.Add(remove);

        row.Child = grid;
        return row;
    }
}
