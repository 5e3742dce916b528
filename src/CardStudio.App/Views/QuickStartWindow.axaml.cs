using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using CardStudio.Core.Models;
using CardStudio.Core.Text;

namespace CardStudio.App.Views;

/// <summary>
/// Plain-language first screen (24I). Deliberately three questions and a
/// button, because this window is the first thing a non-technical user sees.
/// </summary>
public sealed class QuickStartWindow : Window
{
    private readonly List<RadioButton> _kinds = [];
    private readonly ComboBox _size;
    private readonly TextBox _list;
    private readonly TextBlock _count;

    /// <summary>True if the user clicked "Create my deck"; false if cancelled.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>Index into <see cref="SampleProjects.Kinds"/> the user chose.</summary>
    public int TemplateIndex { get; private set; }

    public PrintPreset Preset { get; private set; } = PrintPreset.MpcPoker300;

    /// <summary>
    /// What the user typed or pasted, verbatim. Sheet parsing happens in one
    /// place (<see cref="PastedTable"/>) so this window can never disagree
    /// with the importer about what a pasted block of cells means.
    /// </summary>
    public string CardList => _list.Text ?? string.Empty;

    public QuickStartWindow()
    {
        Title = "Start a new deck";
        Width = 720;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var kindGrid = new UniformGrid { Columns = 2 };
        for (var i = 0; i < SampleProjects.Kinds.Count; i++)
        {
            // A for loop shares one i across all iterations, so each handler needs its own copy.
            // Capturing i directly would make every option pick the index past the last kind.
            var index = i;
            var (title, summary) = SampleProjects.Kinds[i];
            var option = new RadioButton
            {
                GroupName = "kind",
                IsChecked = i == 0,
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(10, 8),
                Content = new StackPanel
                {
                    Spacing = 2,
                    Children =
                    {
                        new TextBlock { Text = title, FontWeight = Avalonia.Media.FontWeight.SemiBold },
                        new TextBlock
                        {
                            Text = summary,
                            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                            FontSize = 12,
                            Opacity = 0.7,
                        },
                    },
                },
            };
            // IsCheckedChanged also fires when an option is unchecked, so only the newly checked
            // option may set the kind.
            option.IsCheckedChanged += (_, _) => { if (option.IsChecked == true) PickKind(index); };
            _kinds.Add(option);
            kindGrid.Children.Add(option);
        }

        _size = new ComboBox
        {
            ItemsSource = PrintPreset.All,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            DisplayMemberBinding = new Avalonia.Data.Binding(nameof(PrintPreset.Name)),
        };

        _list = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = Avalonia.Media.TextWrapping.NoWrap,
            Height = 170,
            Watermark = "Fireball\nHealing Potion\nGoblin Raider\n\n…or copy rows from Excel or Google Sheets and paste them here, headings included.",
            FontFamily = new Avalonia.Media.FontFamily("Consolas,Menlo,monospace"),
            FontSize = 13,
        };
        _count = new TextBlock { FontSize = 12, Opacity = 0.7 };
        _list.TextChanged += (_, _) => UpdateCount();

        var examples = new Button { Content = "Just show me the example cards" };
        examples.Classes.Add("ghost");
        // Clearing the list leaves CardList empty, which is the case where the template's example
        // cards are kept.
        examples.Click += (_, _) => { _list.Text = string.Empty; Finish(); };

        var create = new Button { Content = "Create my deck", IsDefault = true };
        create.Classes.Add("primary");
        create.Click += (_, _) => Finish();

        var panel = new StackPanel
        {
            Margin = new Thickness(28, 24),
            Spacing = 14,
            Children =
            {
                new TextBlock
                {
                    Text = "Let’s make your cards",
                    FontSize = 24,
                    FontWeight = Avalonia.Media.FontWeight.Bold,
                },
                new TextBlock
                {
                    Text = "Three quick choices. You can change all of them later.",
                    Opacity = 0.75,
                },
                Label("1.  What are you making?"),
                kindGrid,
                Label("2.  Card size"),
                _size,
                Label("3.  Your cards: one name per line, or paste from a spreadsheet"),
                _list,
                _count,
                new DockPanel
                {
                    Margin = new Thickness(0, 6, 0, 0),
                    Children =
                    {
                        examples,
                        new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Children = { create } },
                    },
                },
            },
        };

        Content = panel;
        // The first option was checked in its initializer, before its handler was attached, so its
        // size preselection is applied here, once _size exists.
        PickKind(0);
        // TextChanged has not fired yet, so the hint for an empty list is shown here.
        UpdateCount();
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        FontWeight = Avalonia.Media.FontWeight.SemiBold,
        // A little breathing room between a label and the control under it.
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>
    /// Selecting a kind preselects the size that kind of project is normally
    /// printed at, because "poker deck → poker card size" is the one
    /// association people already hold.
    /// </summary>
    private void PickKind(int index)
    {
        TemplateIndex = index;
        // This index, chosen from Kinds, is also used in SampleProjects.All, so the two lists must
        // line up. The chosen sample needs at least one blueprint, and the first one decides the
        // size.
        var sample = SampleProjects.All[index].Create();
        var presetId = sample.Blueprints[0].PresetId;
        _size.SelectedItem = PrintPreset.GetById(presetId);
    }

    private void UpdateCount()
    {
        // Rows [Name, Cost] then [Fireball, 3] count as one card. [Name] over [Fireball] counts as
        // two, because a single-cell row is never a header. [Name, ""] over a card also counts as
        // two, because an empty cell rules out a header. double.TryParse uses the current culture.
        var rows = PastedTable.Parse(_list.Text);
        var count = rows.Count;

        // A header row must not be counted as a card: the first row is a
        // header when it has more than one cell and no cell in it is a number.
        if (count > 1 && rows[0].Count > 1 &&
            rows[0].All(c => c.Length > 0 && !double.TryParse(c, out _)))
        {
            count--;
        }

        _count.Text = count switch
        {
            0 => "Leave this empty to start with the template’s example cards.",
            1 => "1 card will be created.",
            _ => $"{count} cards will be created.",
        };
    }

    private void Finish()
    {
        // SelectedItem can be null, so fall back to the same default as the property initializer.
        Preset = _size.SelectedItem as PrintPreset ?? PrintPreset.MpcPoker300;
        // Set before Close, because the caller reads it after the window is gone. Closing any
        // other way leaves it false.
        Confirmed = true;
        Close();
    }
}
