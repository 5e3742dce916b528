/*
 * Drives the main window headlessly with simulated pointer and key input, and checks how canvas
 * edits change the active blueprint's layers. At converts a point in card pixels to window
 * coordinates, and Drag sends a press, two moves and a release along a straight line. Both are
 * also used by the layout tests. Open comes from TestApp and returns the window and view model
 * that every test drives.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using CardStudio.App.ViewModels;
using CardStudio.App.Views;
using CardStudio.Tests.Data;
using static CardStudio.Tests.Ui.TestApp;

namespace CardStudio.Tests.Ui;

/// <summary>Editing layers on the canvas with the pointer and the keyboard.</summary>
public class CanvasJobTests
{
    /// <summary>Where the card point (x, y) shows in the window.</summary>
    internal static Point At(MainWindow window, MainWindowViewModel vm, float x, float y)
    {
        var image = window.FindControl<Image>("PreviewImage")!;
        // Scales each axis by the image's laid-out size over the blueprint's bleed size, then
        // translates from the image to the window. For example, an image 411 px wide over an 822
        // px card maps card x 400 to image x 200.
        return image.TranslatePoint(new Point(x * image.Bounds.Width / vm.ActiveBlueprint.BleedWidthPx, y * image.Bounds.Height / vm.ActiveBlueprint.BleedHeightPx), window)!.Value;
    }

    internal static void Drag(MainWindow window, Point from, Point to)
    {
        window.MouseDown(from, MouseButton.Left, RawInputModifiers.None);
        window.MouseMove(new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2), RawInputModifiers.LeftMouseButton);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        window.MouseUp(to, MouseButton.Left, RawInputModifiers.None);
    }

    /// <summary>
    /// Sends a key press with no text symbol; the physical key defaults to None unless a test
    /// passes one.
    /// </summary>
    private static void Key(MainWindow window, Key key, RawInputModifiers modifiers = RawInputModifiers.None, PhysicalKey physical = PhysicalKey.None)
        => window.KeyPress(key, modifiers, physical, null);

    [AvaloniaFact]
    public void ClickSelectsDragMovesAndResizesKeysNudgeDeleteAndDuplicate()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        var layers = vm.ActiveBlueprint.Layers;
        var rules = layers.Single(l => l.Name == "Rules Text");
        var box = layers.Single(l => l.Name == "Text Box");
        var title = layers.Single(l => l.Name == "Title");

        // The topmost visible, unlocked layer under the pointer is selected.
        window.MouseDown(At(window, vm, 400, 800), MouseButton.Left, RawInputModifiers.None);
        window.MouseUp(At(window, vm, 400, 800), MouseButton.Left, RawInputModifiers.None);
        // Rules Text is the topmost layer at card point (400, 800).
        Assert.Same(rules, vm.SelectedLayer);
        // Locking Rules Text makes the same click fall through to Text Box beneath it.
        rules.IsLocked = true;
        window.MouseDown(At(window, vm, 400, 800), MouseButton.Left, RawInputModifiers.None);
        window.MouseUp(At(window, vm, 400, 800), MouseButton.Left, RawInputModifiers.None);
        Assert.Same(box, vm.SelectedLayer);

        // Dragging the title 58 px right puts its centre near the card's centre line, where it snaps.
        Drag(window, At(window, vm, 200, 100), At(window, vm, 258, 100));
        Assert.Same(title, vm.SelectedLayer);
        // The title starts at X 80 and is 540 wide. Moving it 58 px puts its centre at 80 + 58 +
        // 270 = 408, which snaps to 411, so X becomes 411 − 270 = 141. Y stays 78 because the drag
        // was horizontal.
        Assert.Equal(411 - 270, title.X);
        Assert.Equal(78, title.Y);

        // The bottom-right corner resizes.
        Drag(window, At(window, vm, title.X + 538, 136), At(window, vm, title.X + 578, 156));
        Assert.InRange(title.Width, 575, 585);
        Assert.InRange(title.Height, 75, 85);
        // Resizing from the bottom-right corner leaves X unchanged.
        Assert.Equal(141, title.X);

        // One Ctrl+Z undoes a whole drag (undo brings back copies of the layers).
        Key(window, Avalonia.Input.Key.Z, RawInputModifiers.Control, PhysicalKey.Z);
        // The first undo reverts only the resize, keeping the snapped move at X 141.
        title = vm.ActiveBlueprint.Layers.Single(l => l.Name == "Title");
        Assert.Equal((141f, 540f, 60f), (title.X, title.Width, title.Height));
        Key(window, Avalonia.Input.Key.Z, RawInputModifiers.Control, PhysicalKey.Z);
        title = vm.ActiveBlueprint.Layers.Single(l => l.Name == "Title");
        // The second undo reverts the move, back to the original X of 80.
        Assert.Equal(80, title.X);

        vm.SelectedLayer = title;
        window.FindControl<Border>("CanvasHost")!.Focus();
        // A plain arrow moves 1 px and Shift+arrow moves 10 px, so (80, 78) becomes (81, 88).
        Key(window, Avalonia.Input.Key.Right, physical: PhysicalKey.ArrowRight);
        Key(window, Avalonia.Input.Key.Down, RawInputModifiers.Shift, PhysicalKey.ArrowDown);
        Assert.Equal((81f, 88f), (title.X, title.Y));

        var count = vm.ActiveBlueprint.Layers.Count;
        // Ctrl+D adds a copy and selects it, so the following Delete removes the copy, not the
        // original.
        Key(window, Avalonia.Input.Key.D, RawInputModifiers.Control, PhysicalKey.D);
        Assert.Equal(count + 1, vm.ActiveBlueprint.Layers.Count);
        Assert.NotSame(title, vm.SelectedLayer);
        Key(window, Avalonia.Input.Key.Delete, physical: PhysicalKey.Delete);
        Assert.Equal(count, vm.ActiveBlueprint.Layers.Count);

        vm.SelectedLayer = vm.ActiveBlueprint.Layers.Single(l => l.Name == "Rules Text");
        // Rules Text is still locked from earlier, so Delete must leave the layer count unchanged.
        Assert.True(vm.SelectedLayer.IsLocked);
        Key(window, Avalonia.Input.Key.Delete, physical: PhysicalKey.Delete);
        Assert.Equal(count, vm.ActiveBlueprint.Layers.Count);
    }
}
