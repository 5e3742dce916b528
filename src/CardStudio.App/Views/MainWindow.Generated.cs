/*
 * Builds in code the visual trees for three per-item templates of the main window. The first is a
 * clickable card proof with a thumbnail, an overflow warning badge and a name, the second a plain
 * text line naming a frame, and the third a rule row with a colour dot, label and remove button.
 * Where a builder needs event handlers or theme brushes, it gets the window as root from the
 * service provider. Each builder returns its outermost control, and all data arrives through
 * bindings against the item the template is applied to.
 */
#pragma warning disable 1591, CS0612
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CardStudio.App.Views
{
    public partial class MainWindow : Window
    {
        private partial class XamlClosure_2
        {
            /// <summary>
            /// Lays out one card proof as a button holding a vertical stack, with an overlay grid
            /// (thumbnail plus badge) and the frame name below it.
            /// </summary>
            public static object Build_5(IServiceProvider services)
            {
                var root = CreateContext(services).RootObject;

                var button = new Button();
                button.Classes.Add("ghost");
                button.Click += root.OnProofCardClick;
                // A Binding with no path binds to the item itself, so Tag holds the whole bound
                // card on the button that raises Click.
                button.Bind(Control.TagProperty, new Binding());
                button.Margin = new Thickness(8, 8, 8, 8);
                button.Padding = new Thickness(8, 8, 8, 8);
                button.CornerRadius = new CornerRadius(12, 12, 12, 12);
                ToolTip.SetTip(button, "Click to edit this card");

                var stack = new StackPanel();
                button.Content = stack;
                stack.Spacing = 8;

                // The grid has no row or column definitions, so the thumbnail border and the badge
                // share one cell, and the badge, added later, draws over the thumbnail.
                var grid = new Grid();
                stack.Children.Add(grid);

                var shadowBorder = new Border();
                grid.Children.Add(shadowBorder);
                shadowBorder.BoxShadow = BoxShadows.Parse("0 8 24 0 #90000000");
                shadowBorder.CornerRadius = new CornerRadius(9, 9, 9, 9);
                // ClipToBounds together with the 9 corner radius trims the image's corners to the
                // rounded border.
                shadowBorder.ClipToBounds = true;

                var image = new Image();
                shadowBorder.Child = image;
                image.Bind(Image.SourceProperty, new Binding("Id"));
                // Only the width is fixed; under the default Uniform stretch the height follows
                // the image's aspect ratio.
                image.Width = 190;

                var overflowBadge = new Border();
                grid.Children.Add(overflowBadge);
                // The badge is shown only while the item's HasOverflow is true.
                overflowBadge.Bind(Visual.IsVisibleProperty, new Binding("HasOverflow"));
                overflowBadge.HorizontalAlignment = HorizontalAlignment.Right;
                overflowBadge.VerticalAlignment = VerticalAlignment.Top;
                // Negative top and right margins push the badge 6 units past the thumbnail's
                // corner, and a 26 by 26 size with radius 13 makes it a circle.
                overflowBadge.Margin = new Thickness(0, -6, -6, 0);
                overflowBadge.Width = 26;
                overflowBadge.Height = 26;
                overflowBadge.CornerRadius = new CornerRadius(13, 13, 13, 13);
                overflowBadge.Background = new ImmutableSolidColorBrush(0xFFF59E0Bu);
                ToolTip.SetTip(overflowBadge, "Some text on this card doesn’t fit");

                var badgeText = new TextBlock();
                overflowBadge.Child = badgeText;
                badgeText.Text = "!";
                badgeText.FontWeight = FontWeight.Bold;
                badgeText.Foreground = new ImmutableSolidColorBrush(0xFF1B1304u);
                badgeText.HorizontalAlignment = HorizontalAlignment.Center;
                badgeText.VerticalAlignment = VerticalAlignment.Center;

                var nameText = new TextBlock();
                stack.Children.Add(nameText);
                nameText.Bind(TextBlock.TextProperty, new Binding("FrameName"));
                nameText.FontSize = 12;
                nameText.HorizontalAlignment = HorizontalAlignment.Center;
                // FindResource runs once, at build time, so a later change to TextMuted does not
                // reach this text, and if the lookup fails the cast leaves Foreground null.
                nameText.Foreground = root.FindResource("TextMuted") as IBrush;
                // Matches the image width of 190, so a long name ends in an ellipsis instead of
                // widening the card.
                nameText.MaxWidth = 190;
                nameText.TextTrimming = TextTrimming.CharacterEllipsis;

                return button;
            }

            /// <summary>
            /// With no path, Converters.FrameName receives the whole item and supplies the
            /// displayed string.
            /// </summary>
            public static object Build_6(IServiceProvider services)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.TextProperty, new Binding { Converter = Converters.FrameName });
                return textBlock;
            }

            /// <summary>
            /// Builds one rule row as a rounded strip with the input background, divided into three
            /// columns.
            /// </summary>
            public static object Build_7(IServiceProvider services)
            {
                var root = CreateContext(services).RootObject;

                var border = new Border();
                border.Background = root.FindResource("InputBg") as IBrush;
                border.CornerRadius = new CornerRadius(7, 7, 7, 7);
                border.Padding = new Thickness(9, 3, 3, 3);
                border.Margin = new Thickness(0, 0, 0, 5);

                var grid = new Grid();
                border.Child = grid;
                // With Auto, Star, Auto, the dot and the remove button keep their natural widths
                // and the label takes the space left between them, so only the label trims when
                // the row is narrow.
                grid.ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
                };

                var accentDot = new Border();
                grid.Children.Add(accentDot);
                Grid.SetColumn(accentDot, 0);
                accentDot.Width = 12;
                accentDot.Height = 12;
                accentDot.CornerRadius = new CornerRadius(6, 6, 6, 6);
                accentDot.Margin = new Thickness(0, 0, 8, 0);
                accentDot.VerticalAlignment = VerticalAlignment.Center;
                // The dot's fill comes from Rule.AccentArgb passed through Converters.HexBrush.
                accentDot.Bind(Border.BackgroundProperty, new Binding("Rule.AccentArgb") { Converter = Converters.HexBrush });

                var label = new TextBlock();
                grid.Children.Add(label);
                Grid.SetColumn(label, 1);
                label.Bind(TextBlock.TextProperty, new Binding("Rule.FrameName"));
                label.FontSize = 12;
                label.VerticalAlignment = VerticalAlignment.Center;
                label.TextTrimming = TextTrimming.CharacterEllipsis;

                var removeButton = new Button();
                grid.Children.Add(removeButton);
                Grid.SetColumn(removeButton, 2);
                removeButton.Classes.Add("ghost");
                removeButton.Content = "✕";
                removeButton.FontSize = 11;
                removeButton.Padding = new Thickness(7, 3, 7, 3);
                // Tag gets the whole row item, the same as on the card button, so the sender of
                // OnRemoveRuleClick carries it.
                removeButton.Bind(Control.TagProperty, new Binding());
                removeButton.Click += root.OnRemoveRuleClick;
                ToolTip.SetTip(removeButton, "Remove this rule");

                return border;
            }
        }
    }
}
#pragma warning restore 1591, CS0612
