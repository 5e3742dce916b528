/*
 * Builds a fixed-width modal window with a title, a wrapped message and a right-aligned row of
 * buttons, one per label given. Clicking a button stores its index in Choice and closes the
 * window. When lastIsCancel is set, the last button stores -1 instead, the same value Choice keeps
 * if the window closes without any click.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace CardStudio.App.Views;

/// <summary>A small modal dialog offering several labelled choices. Returns the zero-based index of the chosen button.</summary>
public sealed class ChoiceDialog : Window
{
    public int Choice { get; private set; } = -1;

    public ChoiceDialog(string title, string message, IReadOnlyList<string> buttons, bool lastIsCancel = false)
    {
        Title = title;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var buttonsHost = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
        for (var i = 0; i < buttons.Count; i++)
        {
            // Copies the loop counter so each click handler keeps its own index; capturing i
            // itself would give every handler the final value, buttons.Count.
            var index = i;
            var button = new Button { Content = buttons[i] };
            // The cancel case is checked first, so with lastIsCancel and a single button, that
            // button is the cancel one and no button is primary.
            if (lastIsCancel && i == buttons.Count - 1)
            {
                button.Classes.Add("ghost");
                button.IsCancel = true;
            }
            else if (i == 0)
            {
                button.Classes.Add("primary");
                button.IsDefault = true;
            }
            // For labels ["Save", "Discard", "Cancel"] with lastIsCancel, Discard sets Choice to 1
            // and Cancel sets it to -1.
            button.Click += (_, _) => { Choice = lastIsCancel && index == buttons.Count - 1 ? -1 : index; Close(); };
            buttonsHost.Children.Add(button);
        }

        Content = new StackPanel
        {
            Margin = new Thickness(26),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Opacity = 0.8 },
                buttonsHost,
            },
        };
    }
}
