/*
 * Asks whether to save changes to the named project before leaving it, offering Save, Don't save
 * and Cancel. Each button stores its answer in Choice and then closes the window. The caller reads
 * Choice once the window has closed. Because Choice starts as Cancel, closing the window any other
 * way also reports Cancel.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace CardStudio.App.Views;

/// <summary>
/// Three-way "leave this deck?" prompt: save, don't save, or cancel.
/// </summary>
public sealed class UnsavedChangesDialog : Window
{
    /// <summary>What the user picked; <see cref="UnsavedChoice.Cancel"/> if they closed the window without picking.</summary>
    public UnsavedChoice Choice { get; private set; } = UnsavedChoice.Cancel;

    public UnsavedChangesDialog(string projectName)
    {
        Title = "Unsaved changes";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // IsDefault lets Enter choose Save.
        var save = new Button { Content = "Save", IsDefault = true };
        save.Classes.Add("primary");
        save.Click += (_, _) => Finish(UnsavedChoice.Save);

        var discard = new Button { Content = "Don’t save" };
        discard.Click += (_, _) => Finish(UnsavedChoice.Discard);

        var cancel = new Button { Content = "Cancel" };
        cancel.Classes.Add("ghost");
        // IsCancel makes Escape click this button, so Escape reports Cancel exactly like a click.
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Finish(UnsavedChoice.Cancel);

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(26),
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    // The project name goes into the heading as given, and wrapping keeps a long
                    // name inside the fixed 460-pixel width.
                    Text = $"Save your changes to “{projectName}”?",
                    FontSize = 18,
                    FontWeight = Avalonia.Media.FontWeight.SemiBold,
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
                new TextBlock
                {
                    Text = "If you don’t save, the changes you made since the last save are lost.",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    Opacity = 0.75,
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 8,
                    Margin = new Avalonia.Thickness(0, 10, 0, 0),
                    Children = { cancel, discard, save },
                },
            },
        };
    }

    /// <summary>
    /// Choice is set before Close, so it is already final when anything that waits on or handles
    /// the window closing reads it.
    /// </summary>
    private void Finish(UnsavedChoice choice)
    {
        Choice = choice;
        Close();
    }
}

/// <summary>The answer to the unsaved-changes prompt.</summary>
public enum UnsavedChoice
{
    /// <summary>
    /// Save is the first member and therefore default(UnsavedChoice), which is why Choice is
    /// explicitly initialised to Cancel: an unanswered dialog never reads as Save.
    /// </summary>
    Save,
    Discard,
    Cancel,
}
