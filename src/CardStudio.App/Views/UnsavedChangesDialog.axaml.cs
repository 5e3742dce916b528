/*
 * Asks whether to save before leaving a project and records the answer in Choice, which the caller
 * reads once the window has closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace CardStudio.App.Views;

/// <summary>"Unsaved changes" prompt: Save · Don't save · Cancel.</summary>
public sealed class UnsavedChangesDialog : Window
{
    /// <summary>
    /// This starts as Cancel, so closing the window by any means other than the three buttons, such
    /// as from the title bar, reports Cancel.
    /// </summary>
    public UnsavedChoice Choice { get; private set; } = UnsavedChoice.Cancel;

    public UnsavedChangesDialog(string projectName)
    {
        Title = "Unsaved changes";
        Width = 460;
        // Width is fixed at 460 and height follows the content, so the wrapped messages set how
        // tall the dialog becomes.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // IsDefault lets Enter trigger Save, and IsCancel on the Cancel button below lets Escape
        // trigger Cancel.
        var save = new Button { Content = "Save", IsDefault = true };
        save.Classes.Add("primary");
        save.Click += (_, _) => Finish(UnsavedChoice.Save);

        var discard = new Button { Content = "Don’t save" };
        discard.Click += (_, _) => Finish(UnsavedChoice.Discard);

        var cancel = new Button { Content = "Cancel", IsCancel = true };
        cancel.Classes.Add("ghost");
        cancel.Click += (_, _) => Finish(UnsavedChoice.Cancel);

        var panel = new StackPanel { Margin = new Thickness(26), Spacing = 12 };
        panel.Children.Add(new TextBlock
        {
            Text = $"Save your changes to “{projectName}”?",
            FontSize = 18, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new TextBlock
        {
            Text = "If you don’t save, the changes you made since the last save are lost.",
            TextWrapping = TextWrapping.Wrap,
            Opacity = 0.75
        });
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { cancel, discard, save }
        });

        Content = panel;
    }

    private void Finish(UnsavedChoice choice)
    {
        // Choice is set before Close, so it already holds the answer when the caller resumes after
        // the window closes.
        Choice = choice;
        Close();
    }
}
