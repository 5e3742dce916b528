/*
 * Builds the window's item templates in code: plain text rows bound to each item's Name, a layer
 * row and a horizontal wrap panel for laying out items. Each template function creates fresh
 * controls for every item, and their bindings resolve against the DataContext the items control
 * assigns. A layer row puts a converter-driven badge, a trimmed name and two icon toggles bound to
 * Visible and IsLocked into one grid. Both toggles send their clicks to OnLayerFlagClick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Path = Avalonia.Controls.Shapes.Path;

namespace CardStudio.App.Views;

/// <summary>
/// The main window's item templates: name rows, the layer row (badge, name,
/// Show and Lock toggles) and a horizontal wrap panel for items.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// These are expression-bodied properties, so each read returns a new template object. The
    /// callbacks ignore both the item and the name scope and rely only on DataContext.
    /// </summary>
    internal IDataTemplate NameItemTemplate => new FuncDataTemplate<object>((_, _) => BoundText("Name"));
    internal IDataTemplate LayerRowTemplate => new FuncDataTemplate<object>((_, _) => BuildLayerRow());
    internal IDataTemplate LabelItemTemplate => new FuncDataTemplate<object>((_, _) => BoundText("Name"));
    internal ITemplate<Panel?> WrapItemsPanel => new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    private static TextBlock BoundText(string path)
        => new TextBlock { [!TextBlock.TextProperty] = new Binding(path) };

    private Control BuildLayerRow()
    {
        // The Auto,*,Auto,Auto columns give the badge and the two toggles their natural width. The
        // name gets whatever is left, which is what lets its ellipsis trimming take effect.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };

        var badge = new Border
        {
            Width = 30,
            Height = 22,
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(0, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!Border.BackgroundProperty] = new Binding { Converter = Converters.LayerBadgeBrush },
            Child = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeight.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding { Converter = Converters.LayerBadge },
            },
        };
        Grid.SetColumn(badge, 0);
        grid.Children.Add(badge);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            [!TextBlock.TextProperty] = new Binding("Name"),
        };
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        // The stroke argument is a resource key, not a colour, and it is resolved when the toggle
        // is built.
        grid.Children.Add(LayerFlagToggle(2, "Visible", "Show or hide",
            "M1,8 C4,3 12,3 15,8 C12,13 4,13 1,8 Z M8,5.6 A2.4,2.4 0 1 0 8,10.4 A2.4,2.4 0 1 0 8,5.6 Z",
            "TextPrimaryBrush", 1.3));
        grid.Children.Add(LayerFlagToggle(3, "IsLocked", "Lock so it can’t be moved or deleted",
            "M5,7 V5 A3,3 0 0 1 11,5 V7 M3.5,7 H12.5 V14 H3.5 Z",
            "AccentBrush", 1.4));

        return grid;
    }

    // ----- Layer flags (Show / Lock) -----

    private ToggleButton LayerFlagToggle(int column, string flag, string tip, string geometry, string stroke, double thickness)
    {
        var toggle = new ToggleButton
        {
            [!ToggleButton.IsCheckedProperty] = new Binding(flag),
            Content = new Path
            {
                Data = Geometry.Parse(geometry),
                Stroke = this.FindResource(stroke) as IBrush,
                StrokeThickness = thickness,
                Stretch = Stretch.Uniform,
            },
        };
        Grid.SetColumn(toggle, column);
        // The "icon" class gives styles a selector for these toggles.
        toggle.Classes.Add("icon");
        toggle.Click += OnLayerFlagClick;
        ToolTip.SetTip(toggle, tip);
        return toggle;
    }
}
