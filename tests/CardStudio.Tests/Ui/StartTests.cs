/*
 * Opens the app over a temp folder and checks its starting state: preview rendered, first row
 * selected, trial mode, and grid column headers equal to the dataset's columns, in order.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CardStudio.Tests.Data;

namespace CardStudio.Tests.Ui;

public class StartTests
{
    [AvaloniaFact]
    public void WindowOpensOnTheFirstSampleWithItsFirstCardRendered()
    {
        using var temp = new TempFolder();
        var (window, vm) = TestApp.Open(temp);

        Assert.NotNull(vm.PreviewBitmap);
        Assert.Equal(vm.Rows[0], vm.SelectedRow);
        Assert.Contains("Trial", window.Title);
        Assert.True(vm.IsTrialMode);
        var grid = window.FindControl<DataGrid>("CardDataGrid")!;
        Assert.Equal(vm.ActiveDataset.Columns, grid.Columns.Select(c => (string)c.Header!));
        window.Close();
    }
}
