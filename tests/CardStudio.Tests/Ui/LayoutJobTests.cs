/*
 * Checks the main window's editing panels through the headless UI: the layers list, inspector
 * fields, conditional rules, undo and redo, print size presets, layouts, view options, text-fit
 * checks and custom icons. Png saves the view model's preview bitmap as PNG bytes so two renders
 * can be compared for any change. Pixels decodes those bytes into a Skia bitmap so single pixels
 * can be read. Controls are found by name, by ItemsSource or by caption, and some tests click on
 * the card through CanvasJobTests.At and Drag.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using CardStudio.Core.Models;
using CardStudio.Tests.Data;
using SkiaSharp;
using static CardStudio.Tests.Ui.TestApp;

namespace CardStudio.Tests.Ui;

/// <summary>The main window's layers, inspector, rules, undo, sizes, layouts, view, fit and icons.</summary>
public class LayoutJobTests
{
    /// <summary>The preview as a Skia bitmap, to read its pixels.</summary>
    internal static SKBitmap Pixels(Avalonia.Media.Imaging.Bitmap? bitmap) => SKBitmap.Decode(Png(bitmap));

    /// <summary>
    /// Calls Save on the bitmap, which throws if it is null.
    /// </summary>
    internal static byte[] Png(Avalonia.Media.Imaging.Bitmap? bitmap)
    {
        using var stream = new MemoryStream();
        bitmap!.Save(stream);
        return stream.ToArray();
    }

    [AvaloniaFact]
    public void LayersPanelAddsReordersShowsAndLocksLayers()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        // Maps each add button's caption to the layer type it is expected to create.
        var kinds = new Dictionary<string, Type>
        {
            ["+ Text"] = typeof(DynamicTextLayer), ["+ Image"] = typeof(ImageLayer), ["+ Frame"] = typeof(NineSliceFrameLayer),
            ["+ Pips"] = typeof(PipRepeaterLayer), ["+ QR"] = typeof(BarcodeQrLayer), ["+ Shape"] = typeof(ShapeBadgeLayer),
        };
        foreach (var (button, type) in kinds)
        {
            var before = Png(vm.PreviewBitmap);
            Click(window, button);
            // Each new layer is selected and listed first, and its ZIndex is count − 1, the
            // highest, so the panel lists layers topmost first.
            Assert.IsType(type, vm.SelectedLayer);
            Assert.Same(vm.SelectedLayer, vm.Layers[0]);
            Assert.Equal(vm.ActiveBlueprint.Layers.Count - 1, vm.SelectedLayer!.ZIndex);
            Assert.NotEqual(before, Png(vm.PreviewBitmap));
        }

        // After the loop, the selected layer is the last one added, the shape.
        var shape = vm.SelectedLayer!;
        // Down moves the layer one place lower in the list, and Up moves it back.
        Click(window, "Down");
        Assert.Same(shape, vm.Layers[1]);
        Click(window, "Up");
        Assert.Same(shape, vm.Layers[0]);

        var list = window.GetLogicalDescendants().OfType<ListBox>().Single(l => l.ItemsSource == vm.Layers);
        var row = list.ContainerFromItem(shape)!;
        // In a layer row, the first toggle is visibility and the second is lock.
        var toggles = row.GetVisualDescendants().OfType<ToggleButton>().ToList();
        var shown = Png(vm.PreviewBitmap);
        // The test sets IsChecked itself and then raises Click, so the handler sees the new state.
        toggles[0].IsChecked = false;
        toggles[0].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(shape.Visible);
        Assert.NotEqual(shown, Png(vm.PreviewBitmap));
        Assert.True(vm.IsDirty);

        toggles[0].IsChecked = true;
        toggles[1].IsChecked = true;
        toggles[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(shape.IsLocked);
        var count = vm.ActiveBlueprint.Layers.Count;
        window.FindControl<Border>("CanvasHost")!.Focus();
        // Delete leaves a locked layer in place.
        window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Assert.Equal(count, vm.ActiveBlueprint.Layers.Count);
        var corner = CanvasJobTests.At(window, vm, shape.X + 10, shape.Y + 10);
        CanvasJobTests.Drag(window, corner, new Avalonia.Point(corner.X + 40, corner.Y + 40));
        // A drag that starts inside the locked shape leaves it where it was, at X 100.
        Assert.Equal(100, shape.X);
    }

    [AvaloniaFact]
    public void InspectorFieldsEditTheSelectedLayerAndFollowItsKind()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        var title = vm.ActiveBlueprint.Layers.Single(l => l.Name == "Title");
        vm.SelectedLayer = title;
        // Selecting a text layer shows the template and colour fields and hides the source field.
        Assert.True(vm.IsTextSelected && vm.ShowTemplateField && vm.ShowColorField && !vm.ShowSourceField && !vm.IsImageSelected);

        var before = Png(vm.PreviewBitmap);
        vm.InspectorName = "Heading";
        vm.InspectorX = 90; vm.InspectorY = 70; vm.InspectorWidth = 500; vm.InspectorHeight = 70;
        // Opacity is entered as a percent: 50 becomes 0.5.
        vm.InspectorRotation = 5; vm.InspectorOpacityPercent = 50;
        vm.InspectorTextTemplate = "{Name}!"; vm.InspectorFontSize = 40; vm.InspectorBold = false;
        // Align index 2 maps to HorizontalAlign.Right.
        vm.InspectorAlignIndex = 2; vm.InspectorColorHex = "#FF0000"; vm.InspectorOutlineHex = "#000000";
        // The colour column is stored as a TintHex binding, as the assertion below shows.
        vm.InspectorBindColorColumn = "Faction";
        var text = (DynamicTextLayer)title;
        Assert.Equal(("Heading", 90f, 70f, 500f, 70f, 5f, 0.5f), (text.Name, text.X, text.Y, text.Width, text.Height, text.RotationDegrees, text.Opacity));
        Assert.Equal(("{Name}!", 40f, false, HorizontalAlign.Right, "#FF0000", "#000000"), (text.TextTemplate, text.FontSize, text.Bold, text.HorizontalAlign, text.TextColorHex, text.OutlineHex));
        Assert.Equal("Faction", text.DataBindings["TintHex"]);
        Assert.NotEqual(before, Png(vm.PreviewBitmap));
        // Refilling the column list (new cards) leaves the bound column alone.
        vm.ApplyPastedCards(vm.ReadPastedCards("Extra")!, false);
        Assert.Equal("Faction", text.DataBindings["TintHex"]);

        var picture = (ImageLayer)vm.ActiveBlueprint.Layers.Single(l => l.Name == "Card Art");
        vm.SelectedLayer = picture;
        Assert.True(vm.IsImageSelected && vm.ShowSourceField && !vm.ShowTemplateField);
        // For a picture layer, the source field edits SourceTemplate.
        vm.InspectorSourceTemplate = "/art/{Name}.png";
        vm.InspectorShowPlaceholder = false;
        Assert.Equal(("/art/{Name}.png", false), (picture.SourceTemplate, picture.ShowPlaceholder));

        var frame = (NineSliceFrameLayer)vm.ActiveBlueprint.Layers.Single(l => l.Name == "Card Frame");
        vm.SelectedLayer = frame;
        Assert.True(vm.IsFrameSelected);
        // The frame style field writes the frame's FrameSource directly.
        vm.InspectorFrameStyle = "builtin://cyber_hud";
        Assert.Equal("builtin://cyber_hud", frame.FrameSource);

        var pips = (PipRepeaterLayer)vm.ActiveBlueprint.Layers.Single(l => l.Name == "Rarity Stars");
        vm.SelectedLayer = pips;
        Assert.True(vm.IsPipsSelected);
        vm.InspectorIconTag = "gem";
        Assert.Equal("gem", pips.IconTag);

        var qr = (BarcodeQrLayer)vm.ActiveBlueprint.Layers.Single(l => l.Name == "Card QR");
        vm.SelectedLayer = qr;
        // A QR layer shows the source field but no colour field, and the source field writes
        // ValueTemplate.
        Assert.True(vm.ShowSourceField && !vm.ShowColorField);
        vm.InspectorSourceTemplate = "{Name}";
        Assert.Equal("{Name}", qr.ValueTemplate);

        // Apply records an undo step of its own, after the one that opened this burst of edits.
        vm.InspectorName = "Code";
        Click(window, "Apply");
        var layerList = window.GetLogicalDescendants().OfType<ListBox>().Single(l => l.ItemsSource == vm.Layers);
        // After Apply, the layer list row shows the new name.
        Assert.Contains(layerList.ContainerFromItem(qr)!.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Code");
        // The first undo still shows Code, because the step Apply recorded already had the rename.
        // The second undo returns to the state from before the edits began.
        vm.UndoCommand.Execute(null);
        Assert.Equal("Code", vm.ActiveBlueprint.Layers.Single(l => l is BarcodeQrLayer).Name);
        vm.UndoCommand.Execute(null);
        Assert.Equal("Card QR", vm.ActiveBlueprint.Layers.Single(l => l is BarcodeQrLayer).Name);
    }

    [AvaloniaFact]
    public void ConditionalRuleTintsTheMatchingCardsUntilItIsRemoved()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        // Print guides are turned off so that they cannot colour the sampled pixel.
        vm.ShowPrintGuides = false;
        vm.SelectedLayer = vm.ActiveBlueprint.Layers.Single(l => l.Name == "Card Frame");
        static bool Red(SKColor c) => c.Red > 200 && c.Green < 60 && c.Blue < 60;
        // Selects a card, re-reads the preview and tests one point on the frame's left edge.
        bool FrameIsRed(int row)
        {
            vm.SelectedRow = vm.Rows[row];
            using var pixels = Pixels(vm.PreviewBitmap);
            return Red(pixels.GetPixel(50, 561));
        }

        vm.NewRuleColumn = "Rarity"; vm.NewRuleValue = "Legendary"; vm.NewRuleTintHex = "#FF0000";
        Click(window, "Add rule");
        // Only the first card matches the rule, so only its frame turns red.
        Assert.True(FrameIsRed(0));
        Assert.False(FrameIsRed(1));

        var rule = vm.SelectedLayerRules.Last();
        var rules = window.GetLogicalDescendants().OfType<ItemsControl>().Single(i => i.ItemsSource == vm.SelectedLayerRules);
        var row = rules.ContainerFromItem(rule)!;
        // The rule's row shows a readable summary and a swatch in the tint colour.
        Assert.Contains(row.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Rarity is Legendary → #FF0000");
        Assert.Contains(row.GetVisualDescendants().OfType<Border>(), b => b.Background is ISolidColorBrush { Color: var c } && c == Colors.Red);

        // The ✕ button inside that row removes the rule from the layer, so card 0 loses its red.
        Click((Control)row, "✕");
        Assert.DoesNotContain(rule, vm.ActiveBlueprint.Layers.Single(l => l.Name == "Card Frame").Rules);
        Assert.False(FrameIsRed(0));
    }

    [AvaloniaFact]
    public void UndoAndRedoWalkOverLayerDataAndSizeEdits()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        // Picks the physical key that matches the symbol: Z for Z, otherwise Y.
        void Press(Key key, RawInputModifiers modifiers) => window.KeyPress(key, modifiers, key == Key.Z ? PhysicalKey.Z : PhysicalKey.Y, null);

        vm.AddLayerCommand.Execute("Text");
        vm.AddCardRowCommand.Execute(null);
        vm.SelectedPreset = PrintPreset.Bridge300;
        // Three separate edits: a layer, a card, and the width change to 747 from the preset.
        Assert.Equal((11, 11, 747), (vm.ActiveBlueprint.Layers.Count, vm.Rows.Count, vm.ActiveBlueprint.BleedWidthPx));

        // Undo runs in reverse order: first the size, then the card, then the layer.
        Click(window, "Undo");
        Assert.Equal(822, vm.ActiveBlueprint.BleedWidthPx);
        Press(Key.Z, RawInputModifiers.Control);
        Assert.Equal(10, vm.Rows.Count);
        Press(Key.Z, RawInputModifiers.Control);
        Assert.Equal(10, vm.ActiveBlueprint.Layers.Count);

        Click(window, "Redo");
        Assert.Equal(11, vm.ActiveBlueprint.Layers.Count);
        Press(Key.Y, RawInputModifiers.Control);
        Assert.Equal(11, vm.Rows.Count);
        // Ctrl+Shift+Z redoes, just as Ctrl+Y does.
        Press(Key.Z, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Equal(747, vm.ActiveBlueprint.BleedWidthPx);
        Assert.Equal(PrintPreset.Bridge300.Id, vm.SelectedPreset.Id);

        // An undo after a layout switch goes back into the layout it was taken from.
        var front = vm.ActiveBlueprint;
        var back = vm.Blueprints.Single(b => b.Name == "Hero Backside");
        // Switching layouts is not itself undone; the next undo goes back to the layout the step
        // came from.
        vm.ActiveBlueprint = back;
        Click(window, "Undo");
        Assert.Same(front, vm.ActiveBlueprint);
        // Only the size step is undone: the front goes back to 822 wide and keeps its 11 layers.
        Assert.Equal((822, 11), (front.BleedWidthPx, vm.Layers.Count));
        // The back layout is untouched. Blueprint order is bottom first, the reverse of the order
        // vm.Layers shows.
        Assert.Equal(["Back Frame", "Logo"], back.Layers.Select(l => l.Name));
    }

    [AvaloniaFact]
    public void TarotPresetRescalesTheLayoutAndUndoBringsPokerBack()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        var sizes = window.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.ItemsSource == vm.Presets);

        sizes.SelectedItem = PrintPreset.MpcTarot300;

        var title = vm.ActiveBlueprint.Layers.Single(l => l.Name == "Title");
        // Positions scale by the size ratio and are rounded. Width: 540 × 897 / 822 ≈ 589.27, so
        // 589. Y: 78 × 1497 / 1122 ≈ 104.07, so 104.
        Assert.Equal(MathF.Round(540 * 897f / 822), title.Width);
        Assert.Equal(MathF.Round(78 * 1497f / 1122), title.Y);
        Assert.StartsWith("897 × 1497 px", vm.BlueprintSizeText);
        // A single undo restores both the layout and the selected preset.
        vm.UndoCommand.Execute(null);
        Assert.Equal(540, vm.ActiveBlueprint.Layers.Single(l => l.Name == "Title").Width);
        Assert.Equal(PrintPreset.MpcPoker300.Id, vm.SelectedPreset.Id);
        Assert.StartsWith("822 × 1122 px", vm.BlueprintSizeText);
    }

    [AvaloniaFact]
    public void LayoutsSwitchAndANewOneGetsAFrame()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        var layouts = window.GetLogicalDescendants().OfType<ComboBox>().Single(c => c.ItemsSource == vm.Blueprints);

        layouts.SelectedItem = vm.Blueprints.Single(b => b.Name == "Hero Backside");
        // vm.Layers lists the topmost layer first.
        Assert.Equal(["Logo", "Back Frame"], vm.Layers.Select(l => l.Name));

        // A new layout is appended, becomes active, and holds exactly one frame layer.
        Click(window, "Add layout");
        Assert.Equal(3, vm.Blueprints.Count);
        Assert.Same(vm.Blueprints[2], vm.ActiveBlueprint);
        Assert.IsType<NineSliceFrameLayer>(Assert.Single(vm.Layers));
    }

    [AvaloniaFact]
    public void PrintGuidesZoomAndProofGrid()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        // Guides are on when the window opens, so turning them off must change the preview.
        var guides = Png(vm.PreviewBitmap);
        vm.ShowPrintGuides = false;
        Assert.NotEqual(guides, Png(vm.PreviewBitmap));

        // Zoomed in, a click still lands on the layer under the pointer.
        vm.CanvasZoom = 2;
        Pump();
        var image = window.FindControl<Image>("PreviewImage")!;
        // Zoom is applied as a ScaleTransform on the image while its Bounds stay at layout size,
        // so At depends on TranslatePoint to map through the zoom.
        Assert.Equal(2, ((ScaleTransform)image.RenderTransform!).ScaleX);
        var point = CanvasJobTests.At(window, vm, 400, 800);
        window.MouseDown(point, MouseButton.Left, RawInputModifiers.None);
        window.MouseUp(point, MouseButton.Left, RawInputModifiers.None);
        Assert.Equal("Rules Text", vm.SelectedLayer!.Name);

        // Twenty repeats make card 3's Effect text too long to fit its box.
        vm.Rows[3]["Effect"] = string.Join(' ', Enumerable.Repeat("Deal {dmg} [fire] damage to every enemy.", 20));
        vm.IsDeckGridMode = true;
        Pump();
        Assert.Equal(10, vm.ProofCards.Count);
        // Of the ten proof cards, only index 3 is flagged.
        Assert.Equal([3], vm.ProofCards.Select((c, i) => (c, i)).Where(p => p.c.HasProblem).Select(p => p.i));
        var proofs = window.GetLogicalDescendants().OfType<ItemsControl>().Single(i => i.ItemsSource == vm.ProofCards);
        var card = proofs.ContainerFromIndex(3)!;
        // The "!" badge is visible only on the card with a problem.
        Assert.Contains(card.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "!" && t.IsEffectivelyVisible);
        Assert.DoesNotContain(proofs.ContainerFromIndex(2)!.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "!" && t.IsEffectivelyVisible);
        Assert.NotNull(card.GetVisualDescendants().OfType<Image>().Single().Source);

        // The card's first button opens that card in the editor and leaves grid mode.
        card.GetVisualDescendants().OfType<Button>().First().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(vm.IsDeckGridMode);
        Assert.Same(vm.Rows[3], vm.SelectedRow);
    }

    [AvaloniaFact]
    public void TextFitProblemsAreCountedAndTheNextOneIsShown()
    {
        using var temp = new TempFolder();
        var (window, vm) = Open(temp);
        // The deck Open provides has no fit problems to begin with.
        vm.CheckTextFit();
        Assert.False(vm.HasProblemCards);

        // Forty repeats overflow card 6's Rules Text.
        vm.Rows[6]["Effect"] = string.Join(' ', Enumerable.Repeat("Gain {block} [shield:blue] and draw a card.", 40));
        vm.CheckTextFit();
        Assert.Equal(1, vm.ProblemCardCount);
        Assert.True(vm.HasProblemCards);

        // Next problem selects the flagged card and names the layer that overflows.
        Click(window, "Next problem");
        Assert.Same(vm.Rows[6], vm.SelectedRow);
        Assert.True(vm.CurrentCardHasProblem);
        Assert.Contains("Rules Text", vm.CurrentCardProblemText);
    }

    [AvaloniaFact]
    public void ImportedIconIsListedAndDrawnInText()
    {
        using var temp = new TempFolder();
        var (_, vm) = Open(temp);
        var icon = temp.File("fire bolt.svg");
        // A solid green 10 x 10 SVG; the space in its file name becomes fire_bolt in the tag.
        File.WriteAllText(icon, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"10\" height=\"10\" viewBox=\"0 0 10 10\"><rect width=\"10\" height=\"10\" fill=\"#00FF00\"/></svg>");
        vm.ShowPrintGuides = false;
        vm.SelectedLayer = vm.ActiveBlueprint.Layers.Single(l => l.Name == "Title");
        vm.InspectorTextTemplate = "[fire_bolt]";
        // Counts pure green pixels in the 200 x 60 region starting at (80, 78), where the title
        // sits in the sample layout.
        static int Green(SKBitmap b) => Enumerable.Range(80, 200).Sum(x => Enumerable.Range(78, 60).Count(y => b.GetPixel(x, y) is { Green: > 200, Red: < 60, Blue: < 60 }));
        // Before the import, the tag matches no icon, so no green is drawn.
        using (var before = Pixels(vm.PreviewBitmap))
            Assert.Equal(0, Green(before));

        // Importing registers the icon and re-renders, so the existing template now draws it.
        vm.ImportCustomIcon(icon);

        // The icon appears both in the icon choices and in the listed tags.
        Assert.Contains("fire_bolt", vm.IconChoices);
        Assert.Contains(vm.IconTags, t => t.StartsWith("[fire_bolt]"));
        using var after = Pixels(vm.PreviewBitmap);
        Assert.True(Green(after) > 100);
    }
}
