/*
 * Code-behind for the license window: it focuses the key box once opened, and Activate passes the
 * typed key to the view model's TryActivateLicense, closing on success or showing the returned
 * message on failure.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using CardStudio.App.ViewModels;

namespace CardStudio.App.Views;

/// <summary>Modal window prompting the user to enter and activate a CardStudio license key.</summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        Opened += (_, _) => KeyBox.Focus();
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e) => Close();

    private void OnActivateClick(object? sender, RoutedEventArgs e)
    {
        // Without a MainWindowViewModel as DataContext, Activate does nothing and the window stays
        // open.
        if (DataContext is not MainWindowViewModel viewModel)
        {
            return;
        }

        if (viewModel.TryActivateLicense(KeyBox.Text, out var message))
        {
            Close();
        }
        else
        {
            ActivationMessage.Text = message;
        }
    }
}
