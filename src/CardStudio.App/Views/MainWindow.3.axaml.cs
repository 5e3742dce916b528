/*
 * Builds, in code, the templates that items controls in the main window use to show their entries.
 * Simple lists show each entry's Name or Title in a text block, and a wrap-panel template lays
 * items out horizontally. Layer rows are built as a grid holding a badge, a trimmed name and two
 * icon toggles for the IsVisible and IsLocked flags. Every toggle's click goes to
 * OnLayerFlagClick.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace CardStudio.App.Views;

public partial class MainWindow : Window
{
    private static IDataTemplate CreateNameItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreateBoundTextBlock("Name"));

    private static IDataTemplate CreateTitleItemTemplate() =>
        new FuncDataTemplate<object>((_, _) => CreateBoundTextBlock("Title"));

    private static ITemplate<Panel?> CreateWrapItemsPanel() =>
        new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Unlike the other factories this is an instance method, because BuildLayerRow looks up
    /// brushes from this window's resources. The lambda runs for each realized item, so every row
    /// gets its own controls.
    /// </summary>
    private IDataTemplate CreateLayerRowTemplate() =>
        new FuncDataTemplate<object>((_, _) => BuildLayerRow());

    private static TextBlock CreateBoundTextBlock(string path)
    {
        var text = new TextBlock();
        // The path is resolved against whatever data context the items control gives the generated
        // text block, normally the item itself.
        text.Bind(TextBlock.TextProperty, new Binding(path));
        return text;
    }

    private Control BuildLayerRow()
    {
        // The star column gives the name all width left after the badge and both toggles, which is
        // what lets its ellipsis trimming take effect.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };

        var badgeText = new TextBlock
        {
            FontSize = 10.5,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A binding with no path targets the data context itself, so the converter receives the
        // whole layer item rather than one property.
        badgeText.Bind(TextBlock.TextProperty, new Binding { Converter = Converters.LayerBadge });

        var badge = new Border
        {
            Width = 30,
            Height = 22,
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(0, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Child = badgeText
        };
        badge.Bind(Border.BackgroundProperty, new Binding { Converter = Converters.LayerBadgeBrush });
        Grid.SetColumn(badge, 0);
        grid.Children.Add(badge);

        var name = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        grid.Children.Add(CreateLayerFlagToggle(
            2,
            "IsVisible",
            "Show or hide",
            "M1,8 C4,3 12,3 15,8 C12,13 4,13 1,8 Z M8,5.6 A2.4,2.4 0 1 0 8,10.4 A2.4,2.4 0 1 0 8,5.6 Z",
            "TextStrong",
            1.3));

        grid.Children.Add(CreateLayerFlagToggle(
            3,
            "IsLocked",
            "Lock so it can’t be moved or deleted",
            "M5,7 V5 A3,3 0 0 1 11,5 V7 M3.5,7 H12.5 V14 H3.5 Z",
            "Accent",
            1.4));

        return grid;
    }

    private ToggleButton CreateLayerFlagToggle(int column, string flagPath, string tip, string iconData, string strokeKey, double strokeThickness)
    {
        // If the key is missing or the resource is not a brush, the as-cast yields null and the
        // icon draws no stroke.
        var icon = new Path
        {
            Data = Geometry.Parse(iconData),
            Stroke = this.FindResource(strokeKey) as IBrush,
            StrokeThickness = strokeThickness,
            Stretch = Stretch.Uniform
        };

        var toggle = new ToggleButton { Content = icon };
        toggle.Classes.Add("icon");
        // The flag name is used as the binding path, so the checked state follows that property of
        // the row's layer.
        toggle.Bind(ToggleButton.IsCheckedProperty, new Binding(flagPath));
        toggle.Click += OnLayerFlagClick;
        ToolTip.SetTip(toggle, tip);
        Grid.SetColumn(toggle, column);
        return toggle;
    }
}
