/*
 * Dialog code-behind that hands the entered key to the main view model, then either closes the
 * window or shows the returned message.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using CardStudio.App.ViewModels;

namespace CardStudio.App.Views;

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
        // Without the expected view model, clicking Activate does nothing and the window stays
        // open.
        if (DataContext is not MainWindowViewModel vm)
        {
            return;
        }

        if (vm.TryActivateLicense(KeyBox.Text, out var message))
        {
            Close();
        }
        else
        {
            ActivationMessage.Text = message;
        }
    }
}
