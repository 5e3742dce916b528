/*
 * Builds four ready-made demo card projects in memory, each made of a blueprint of stacked layers
 * and a dataset of rows. The layers' templates, bindings and style rules refer to the row columns
 * by name. Every factory follows the same steps: create a blueprint, apply a print preset, add
 * layers with explicit ZIndex values, build a dataset that points at the blueprint by Id, then
 * wrap both in a CardProject. Row value dictionaries use case-insensitive keys, so a lookup for
 * Dmg and one for dmg reach the same entry. All pairs a display label with each factory, and Kinds
 * holds four title and description pairs in the same order.
 */
using CardStudio.Core.Models;

namespace CardStudio.App;

/// <summary>
/// Each factory constructs all of its blueprints, layers, rows and dictionaries anew on every call,
/// and nothing is stored in static fields except the two lists at the end.
/// </summary>
public static class SampleProjects
{
    /// <summary>
    /// Maps a rarity to a copy count, kept as a string because every dataset value is a string.
    /// Legendary gives 1, Rare gives 2, and anything else gives 3, including Common, an unknown
    /// word or a differently cased Legendary, since the switch compares exactly. The sci-fi and
    /// fantasy datasets use it; the simple deck lists its counts directly and the tile deck derives
    /// them from cost.
    /// </summary>
    private static string CopiesFor(string rarity) =>
        rarity switch { "Legendary" => "1", "Rare" => "2", _ => "3" };

    public static CardProject CreateSimpleCards()
    {
        var bp = new Blueprint { Name = "Simple Card", BackgroundHex = "#F8FAFC" };
        bp.ApplyPreset(PrintPreset.MpcPoker300);

        // Layers are listed in ZIndex order 0 to 5. The locked base spans 36 to 786 across and 36
        // to 1086 down, and the band, picture and type line all run from 72 to 750. The title text
        // is inset 28 units inside its band (100 to 722) and can shrink from 50 to 26 when AutoFit
        // applies. The band's FillHex is bound to the row's Color column, so each card's band
        // takes that row's hex value.
        bp.Layers.AddRange(new LayerBase[]
        {
            new ShapeBadgeLayer { Name = "Card Base", ZIndex = 0, X = 36, Y = 36, Width = 750, Height = 1050,
                Shape = ShapeKind.RoundedRectangle, CornerRadius = 36, FillHex = "#FFFFFF", StrokeHex = "#CBD5E1", StrokeWidth = 4, IsLocked = true },
            new ShapeBadgeLayer { Name = "Title Band", ZIndex = 1, X = 72, Y = 72, Width = 678, Height = 104,
                Shape = ShapeKind.RoundedRectangle, CornerRadius = 22, FillHex = "#4F46E5", StrokeHex = null, StrokeWidth = 0,
                DataBindings = new(StringComparer.OrdinalIgnoreCase) { ["FillHex"] = "Color" } },
            new DynamicTextLayer { Name = "Title", ZIndex = 2, X = 100, Y = 84, Width = 622, Height = 80,
                TextTemplate = "{Name}", FontSize = 50, MinFontSize = 26, AutoFit = true, Bold = true,
                TextColorHex = "#FFFFFF", HorizontalAlign = HorizontalAlign.Center, VerticalAlign = VerticalAlign.Middle },
            new ImageLayer { Name = "Picture", ZIndex = 3, X = 72, Y = 196, Width = 678, Height = 430,
                MaskShape = ImageMaskShape.RoundedRectangle, CornerRadius = 22, SourceTemplate = "{art_path}" },
            new DynamicTextLayer { Name = "Type", ZIndex = 4, X = 72, Y = 642, Width = 678, Height = 50,
                TextTemplate = "{Type}", FontSize = 30, Bold = true, TextColorHex = "#4F46E5",
                HorizontalAlign = HorizontalAlign.Center },
            new DynamicTextLayer { Name = "Text", ZIndex = 5, X = 96, Y = 704, Width = 630, Height = 330,
                TextTemplate = "{Text}", FontSize = 40, MinFontSize = 20, AutoFit = true,
                TextColorHex = "#1E293B", HorizontalAlign = HorizontalAlign.Center, VerticalAlign = VerticalAlign.Middle },
        });

        // Each tuple gives a row's Name, Type, Text, explicit Copies count and band Color. The
        // Copies values across the eight rows add up to 18 (4+2+3+3+1+2+2+1).
        var rows = new (string Name, string Type, string Text, string Copies, string Color)[]
        {
            ("Quick Draw", "Action", "Draw 2 cards.", "4", "#4F46E5"),
            ("Swap Hands", "Action", "Trade hands with any player.", "2", "#4F46E5"),
            ("Skip", "Action", "The next player loses their turn.", "3", "#4F46E5"),
            ("Wild Guess", "Question", "Name three things that are yellow in under 5 seconds.", "3", "#0EA5E9"),
            ("Time Warp", "Action", "Take another turn after this one.", "1", "#4F46E5"),
            ("Steal", "Action", "Take 1 card at random from another player.", "2", "#DC2626"),
            ("Shield", "Reaction", "Play when another card targets you. Cancel it.", "2", "#16A34A"),
            ("Jackpot", "Bonus", "Score 3 points.", "1", "#D97706"),
        };
        // Columns are listed in a different order from the tuple fields; each row fills its values
        // by key, so the order does not matter there. RowIndex is the position from Select, 0 to
        // 7. Every row sets art_path to an empty string, which is the value the Picture layer's
        // {art_path} template receives.
        var ds = new Dataset { Name = "Simple Deck", BlueprintId = bp.Id,
            Columns = new() { "Name", "Copies", "Type", "Text", "Color", "art_path" },
            Rows = rows.Select((r, i) => new DatasetRow { RowIndex = i, Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Name"] = r.Name, ["Copies"] = r.Copies, ["Type"] = r.Type, ["Text"] = r.Text,
                ["Color"] = r.Color, ["art_path"] = "",
            }}).ToList() };

        // ds refers to bp only through bp.Id, and the project holds exactly this one blueprint and
        // dataset.
        return new CardProject { Name = "Simple Card Game", Blueprints = [bp], Datasets = [ds] };
    }

    /// <summary>
    /// Builds a two-blueprint project: a front layout with faction and rarity style rules, a card
    /// back, and one ten-row dataset bound to the front that names the back in each row.
    /// </summary>
    public static CardProject CreateSciFiRoguelike()
    {
        // 1. Combat Blueprint
        var bp = new Blueprint { Name = "Action Card", BackgroundHex = "#0F172A" };
        bp.ApplyPreset(PrintPreset.MpcPoker300);

        // The art backdrop and the card art share one rectangle (72, 150, 678 by 410, radius 18),
        // with the backdrop at ZIndex 0 under the image and the frame at ZIndex 2 above both. The
        // cost text (Y 86 to 142) sits inside the star badge (Y 64 to 160) over the same X range,
        // 650 to 746, and the title stops at 620, short of the badge. Stars values run from 1 to
        // 5; five 28-unit pips with four 6-unit gaps take 164 of the 300-unit layer width. Rules
        // Text is inset 28 units on every side of the Text Box, and the QR value template uses the
        // lowercase id column.
        bp.Layers.AddRange(new LayerBase[]
        {
            // Art Backdrop Shape
            new ShapeBadgeLayer { Name = "Art Backdrop", ZIndex = 0, X = 72, Y = 150, Width = 678, Height = 410,
                Shape = ShapeKind.RoundedRectangle, CornerRadius = 18, FillHex = "#1E293B", StrokeHex = "#334155", StrokeWidth = 4 },

            // Card Art
            new ImageLayer { Name = "Card Art", ZIndex = 1, X = 72, Y = 150, Width = 678, Height = 410,
                MaskShape = ImageMaskShape.RoundedRectangle, CornerRadius = 18, SourceTemplate = "{art_path}" },

            // Cyber Nineslice Frame with Advanced Conditional Rules
            new NineSliceFrameLayer
            {
                Name = "Card Frame", ZIndex = 2, X = 36, Y = 36, Width = 750, Height = 1050,
                FrameSource = "builtin://scifi_cyber", TintHex = "#64748B",
                Rules = new List<StyleRule>
                {
                    new StyleRule
                    {
                        // Each rule tests one column with Equals against a literal, and its Apply
                        // sets only TintHex. A single row can meet both conditions: CYB-01 is
                        // Cyber and Legendary, as is every Legendary Cyber row.
                        Name = "Cyber Faction Blue",
                        When = new ConditionGroup { Clauses = new List<ConditionClause>
                        {
                            new ConditionClause { Column = "Faction", Operator = ConditionOperator.Equals, Value = "Cyber" }
                        }},
                        Apply = new LayerOverrides { TintHex = "#3186FF" }
                    },
                    new StyleRule
                    {
                        Name = "Legendary Gold Border",
                        When = new ConditionGroup { Clauses = new List<ConditionClause>
                        {
                            new ConditionClause { Column = "Rarity", Operator = ConditionOperator.Equals, Value = "Legendary" }
                        }},
                        Apply = new LayerOverrides { TintHex = "#FFD700" }
                    }
                }
            },

            new ShapeBadgeLayer { Name = "Cost Badge", ZIndex = 3, X = 650, Y = 64, Width = 96, Height = 96,
                Shape = ShapeKind.Star, FillHex = "#1D4ED8", StrokeHex = "#93C5FD", StrokeWidth = 4 },
            new DynamicTextLayer { Name = "Cost Text", ZIndex = 4, X = 650, Y = 86, Width = 96, Height = 56,
                TextTemplate = "{Cost}", FontSize = 44, Bold = true,
                HorizontalAlign = HorizontalAlign.Center, VerticalAlign = VerticalAlign.Middle },
            new DynamicTextLayer { Name = "Title", ZIndex = 5, X = 80, Y = 78, Width = 540, Height = 60,
                TextTemplate = "{Name}", FontSize = 42, MinFontSize = 22, Bold = true, TextColorHex = "#F8FAFC",
                ShadowHex = "#000000", ShadowOffsetX = 2, ShadowOffsetY = 2 },

            // Rarity Stars (Pip Repeater)
            new PipRepeaterLayer { Name = "Rarity Stars", ZIndex = 6, X = 260, Y = 566, Width = 300, Height = 40,
                IconTag = "star", CountTemplate = "{Stars}", PipSize = 28, PipSpacing = 6, TintHex = "#FACC15" },

            // Main Text Frame Backdrop
            new ShapeBadgeLayer { Name = "Text Box", ZIndex = 7, X = 72, Y = 616, Width = 678, Height = 354,
                Shape = ShapeKind.RoundedRectangle, CornerRadius = 16, FillHex = "#1E293B", StrokeHex = "#475569", StrokeWidth = 3 },

            // Description Text Box
            new DynamicTextLayer { Name = "Rules Text", ZIndex = 8, X = 100, Y = 644, Width = 622, Height = 298,
                TextTemplate = "{Effect}", FontSize = 34, MinFontSize = 18, AutoFit = true, TextColorHex = "#E2E8F0" },

            // Card Specific QR Code
            new BarcodeQrLayer { Name = "Card QR", ZIndex = 9, X = 668, Y = 986, Width = 78, Height = 78,
                ValueTemplate = "https://example.com/cards/{id}" }
        });

        // 2. Back Side Blueprint
        var bpBack = new Blueprint { Name = "Hero Backside", BackgroundHex = "#020617" };
        bpBack.ApplyPreset(PrintPreset.MpcPoker300);

        // The back carries no row data: Logo's TextTemplate is a literal with no braces, so every
        // back gets the same word in the same tint.
        bpBack.Layers.AddRange(new LayerBase[]
        {
            new NineSliceFrameLayer { Name = "Back Frame", ZIndex = 0, X = 36, Y = 36, Width = 750, Height = 1050,
                FrameSource = "builtin://cyber_hud", TintHex = "#38BDF8" },
            new DynamicTextLayer { Name = "Logo", ZIndex = 1, X = 110, Y = 480, Width = 600, Height = 120,
                TextTemplate = "CYBERFORGE", FontSize = 64, Bold = true,
                HorizontalAlign = HorizontalAlign.Center, VerticalAlign = VerticalAlign.Middle,
                TextColorHex = "#38BDF8" }
        });

        // 3. Dataset (10 Cards)
        var rows = new []
        {
            new { Id = "CYB-01", Name = "Plasma Overload", Cost = "3", Faction = "Cyber", Rarity = "Legendary", Stars = "5", Dmg = "8", Block = "4", Effect = "Deal {dmg} [fire] damage. Gain {block} [shield:blue]. Draw 1 [book] card." },
            new { Id = "ARC-02", Name = "Aegis Protocol", Cost = "2", Faction = "Arcane", Rarity = "Rare", Stars = "3", Dmg = "2", Block = "10", Effect = "Gain {block} [shield:blue]. Deal {dmg} [fire] damage to attacker." },
            new { Id = "CYB-03", Name = "Neural Spike", Cost = "1", Faction = "Cyber", Rarity = "Common", Stars = "1", Dmg = "4", Block = "0", Effect = "Deal {dmg} [bolt] damage. Target discards 1 card." },
            new { Id = "CYB-04", Name = "Nano Swarm", Cost = "2", Faction = "Cyber", Rarity = "Rare", Stars = "3", Dmg = "3", Block = "3", Effect = "Deal {dmg} [poison] damage. Gain {block} [shield:green] for 2 turns." },
            new { Id = "ARC-05", Name = "Void Singularity", Cost = "4", Faction = "Arcane", Rarity = "Legendary", Stars = "5", Dmg = "12", Block = "0", Effect = "Deal {dmg} [eye] damage to all enemies. Exhaust." },
            new { Id = "CYB-06", Name = "Overclock Core", Cost = "0", Faction = "Cyber", Rarity = "Common", Stars = "2", Dmg = "0", Block = "0", Effect = "Gain 2 [mana] energy this turn. Take 2 [fire] burn." },
            new { Id = "ARC-07", Name = "Chrono Shift", Cost = "2", Faction = "Arcane", Rarity = "Rare", Stars = "4", Dmg = "0", Block = "5", Effect = "Gain {block} [shield:blue]. Take an extra [clock] action." },
            new { Id = "CYB-08", Name = "Railgun Shot", Cost = "2", Faction = "Cyber", Rarity = "Common", Stars = "2", Dmg = "7", Block = "0", Effect = "Deal {dmg} [arrow] piercing damage." },
            new { Id = "ARC-09", Name = "Mana Conduit", Cost = "1", Faction = "Arcane", Rarity = "Common", Stars = "1", Dmg = "0", Block = "2", Effect = "Gain 1 [mana] energy and {block} [shield:cyan]." },
            new { Id = "CYB-10", Name = "Titan Firewall", Cost = "3", Faction = "Cyber", Rarity = "Rare", Stars = "4", Dmg = "0", Block = "14", Effect = "Gain {block} [shield:blue]. Reflect 3 [bolt] damage." }
        };

        // The dataset is bound to the front through bp.Id. Its back_template column stores
        // bpBack.Name in every row, read from the object, so renaming the back blueprint changes
        // this value too. The keys id, dmg and block are lowercase to match the {id} placeholder
        // and the {dmg} and {block} placeholders inside the Effect strings. Copies comes from
        // CopiesFor, so CYB-01 (Legendary) gets 1, ARC-02 (Rare) gets 2 and CYB-03 (Common) gets
        // 3, for 18 across the ten rows.
        var ds = new Dataset
        {
            Name = "Sci-Fi Deck", BlueprintId = bp.Id,
            Columns = new() { "id", "Name", "Copies", "Cost", "Faction", "Rarity", "Stars", "dmg", "block", "Effect", "art_path", "back_template" },
            Rows = rows.Select((r, i) => new DatasetRow { RowIndex = i, Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["id"] = r.Id, ["Name"] = r.Name, ["Copies"] = CopiesFor(r.Rarity), ["Cost"] = r.Cost, ["Faction"] = r.Faction,
                ["Rarity"] = r.Rarity, ["Stars"] = r.Stars, ["dmg"] = r.Dmg, ["block"] = r.Block, ["Effect"] = r.Effect,
                ["art_path"] = "", ["back_template"] = bpBack.Name
            }}).ToList()
        };

        // Blueprints lists the front first and the back second; only the front is referenced by Id
        // from the dataset.
        return new CardProject
        {
            Name = "Roguelike Sci-Fi Deckbuilder",
            Blueprints = [bp, bpBack],
            Datasets = [ds]
        };
    }

    /// <summary>
    /// Builds a one-blueprint fantasy item and spell project whose frame tint changes for Legendary
    /// rows, with ten rows whose copy counts follow rarity.
    /// </summary>
    public static CardProject CreateFantasyRpg()
    {
        var bp = new Blueprint { Name = "RPG Item / Spell", BackgroundHex = "#1C1917" };
        bp.ApplyPreset(PrintPreset.MpcPoker300);

        // Card Art is inset 4 units inside the Art Box on every side (84 to 738 within 80 to 742,
        // and 160 to 552 within 156 to 556), matching the box's StrokeWidth of 4. The Cost layer
        // adds a literal [coin] tag after the {Cost} value and right-aligns the result in a
        // 100-unit box starting at 640. Power Stars sets no PipSpacing, unlike the other pip
        // layers.
        bp.Layers.AddRange(new LayerBase[]
        {
            new NineSliceFrameLayer
            {
                Name = "Parchment Frame", ZIndex = 0, X = 36, Y = 36, Width = 750, Height = 1050,
                FrameSource = "builtin://rpg_parchment", TintHex = "#D97706",
                Rules = new List<StyleRule>
                {
                    new StyleRule
                    {
                        // Only one rule: a row whose Rarity equals Legendary (Sunblade, Crown of
                        // Kings and Thunder Hammer) gets this TintHex in place of the frame's
                        // default tint.
                        Name = "Legendary Gold", When = new ConditionGroup { Clauses = new List<ConditionClause> { new ConditionClause { Column = "Rarity", Operator = ConditionOperator.Equals, Value = "Legendary" } } }, Apply = new LayerOverrides { TintHex = "#FFD700" }
                    }
                }
            },
            new DynamicTextLayer { Name = "Title", ZIndex = 1, X = 80, Y = 74, Width = 540, Height = 64,
                TextTemplate = "{Name}", FontSize = 42, Bold = true, TextColorHex = "#FEF3C7" },
            new DynamicTextLayer { Name = "Cost", ZIndex = 2, X = 640, Y = 74, Width = 100, Height = 64,
                TextTemplate = "{Cost} [coin]", FontSize = 32, Bold = true, HorizontalAlign = HorizontalAlign.Right },
            new ShapeBadgeLayer { Name = "Art Box", ZIndex = 3, X = 80, Y = 156, Width = 662, Height = 400,
                Shape = ShapeKind.RoundedRectangle, FillHex = "#292524", StrokeHex = "#78716C", StrokeWidth = 4 },
            new ImageLayer { Name = "Card Art", ZIndex = 4, X = 84, Y = 160, Width = 654, Height = 392,
                MaskShape = ImageMaskShape.RoundedRectangle, CornerRadius = 12, SourceTemplate = "{art_path}" },
            new PipRepeaterLayer { Name = "Power Stars", ZIndex = 5, X = 260, Y = 570, Width = 300, Height = 40,
                IconTag = "crown", CountTemplate = "{Stars}", PipSize = 28, TintHex = "#FBBF24" },
            new DynamicTextLayer { Name = "Rules", ZIndex = 6, X = 90, Y = 630, Width = 642, Height = 340,
                TextTemplate = "{Effect}", FontSize = 34, MinFontSize = 18, AutoFit = true, TextColorHex = "#F5F5F4" }
        });

        // The rows define no Id or Faction, so the only style rule that can match is the rarity
        // one. Three rows are Legendary, four Rare and three Common.
        var rows = new []
        {
            new { Name = "Sunblade", Cost = "120", Rarity = "Legendary", Stars = "5", Dmg = "9", Block = "2", Effect = "Deals {dmg} [sword] slashing + 3 [fire] damage." },
            new { Name = "Healing Draught", Cost = "25", Rarity = "Common", Stars = "1", Dmg = "0", Block = "0", Effect = "Restore 6 [heart] HP immediately." },
            new { Name = "Arcane Grimoire", Cost = "80", Rarity = "Rare", Stars = "4", Dmg = "5", Block = "0", Effect = "Cast a spell for {dmg} [mana] damage. Draw 1 [book]." },
            new { Name = "Venom Dagger", Cost = "40", Rarity = "Common", Stars = "2", Dmg = "3", Block = "0", Effect = "Deal {dmg} [sword] + 4 [poison] damage." },
            new { Name = "Royal Buckler", Cost = "65", Rarity = "Rare", Stars = "3", Dmg = "0", Block = "8", Effect = "Gain {block} [shield] armor against melee attacks." },
            new { Name = "Crown of Kings", Cost = "250", Rarity = "Legendary", Stars = "5", Dmg = "0", Block = "5", Effect = "Gain +2 [coin] income per turn and {block} [crown] ward." },
            new { Name = "Frostbolt Scroll", Cost = "35", Rarity = "Common", Stars = "2", Dmg = "6", Block = "0", Effect = "Deal {dmg} [mana] frost damage. Slow target 1 [clock] turn." },
            new { Name = "Elven Cloak", Cost = "55", Rarity = "Rare", Stars = "3", Dmg = "0", Block = "4", Effect = "Gain {block} [leaf] evasion in forest tiles." },
            new { Name = "Soul Lantern", Cost = "90", Rarity = "Rare", Stars = "4", Dmg = "4", Block = "0", Effect = "Reveal hidden traps [eye] and deal {dmg} [skull] damage." },
            new { Name = "Thunder Hammer", Cost = "110", Rarity = "Legendary", Stars = "4", Dmg = "10", Block = "2", Effect = "Deal {dmg} [bolt] damage and stun target." }
        };

        // CopiesFor gives 20 copies across the ten rows: three Legendary at 1, four Rare at 2 and
        // three Common at 3. art_path is empty in every row, as in the other decks.
        var ds = new Dataset
        {
            Name = "RPG Deck", BlueprintId = bp.Id,
            Columns = new() { "Name", "Copies", "Cost", "Rarity", "Stars", "dmg", "block", "Effect", "art_path" },
            Rows = rows.Select((r, i) => new DatasetRow { RowIndex = i, Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Name"] = r.Name, ["Copies"] = CopiesFor(r.Rarity), ["Cost"] = r.Cost, ["Rarity"] = r.Rarity,
                ["Stars"] = r.Stars, ["dmg"] = r.Dmg, ["block"] = r.Block, ["Effect"] = r.Effect, ["art_path"] = ""
            }}).ToList()
        };

        return new CardProject { Name = "Fantasy RPG Item & Spell Deck", Blueprints = [bp], Datasets = [ds] };
    }

    /// <summary>
    /// Builds a square-tile project: one blueprint on the SquareTile70 preset with a frame, title,
    /// yield pips and centred effect text, plus ten resource rows.
    /// </summary>
    public static CardProject CreateBoardGameResource()
    {
        var bp = new Blueprint { Name = "Resource Tile", BackgroundHex = "#064E3B" };
        // This deck uses the square tile preset instead of the poker preset used by the other
        // three; the frame runs from 35 to 862 on both axes.
        bp.ApplyPreset(PrintPreset.SquareTile70);

        // Yield Pips draws up to five 44-unit pips with four 12-unit gaps, 268 units in all,
        // inside a 500-unit layer. That layer starts at X 198, so its centre at 448 sits about at
        // the frame's centre of 448.5.
        bp.Layers.AddRange(new LayerBase[]
        {
            new NineSliceFrameLayer { Name = "Tile Frame", ZIndex = 0, X = 35, Y = 35, Width = 827, Height = 827,
                FrameSource = "builtin://square_tile", TintHex = "#34D399" },
            new DynamicTextLayer { Name = "Title", ZIndex = 1, X = 80, Y = 80, Width = 737, Height = 80,
                TextTemplate = "{Name}", FontSize = 48, Bold = true, HorizontalAlign = HorizontalAlign.Center },
            new PipRepeaterLayer { Name = "Yield Pips", ZIndex = 2, X = 198, Y = 220, Width = 500, Height = 64,
                IconTag = "gem", CountTemplate = "{Stars}", PipSize = 44, PipSpacing = 12, TintHex = "#38BDF8" },
            new DynamicTextLayer { Name = "Effect", ZIndex = 3, X = 90, Y = 340, Width = 717, Height = 440,
                TextTemplate = "{Effect}", FontSize = 38, MinFontSize = 20, AutoFit = true,
                HorizontalAlign = HorizontalAlign.Center, VerticalAlign = VerticalAlign.Middle }
        });

        // Stars serves as the pip count and ranges from 2 to 5 in these rows; Cost drives the copy
        // count below.
        var rows = new []
        {
            new { Name = "Crystal Mine", Cost = "4", Stars = "3", Effect = "Produces 3 [gem] crystals each round." },
            new { Name = "Timber Camp", Cost = "2", Stars = "2", Effect = "Produces 2 [leaf] wood each round." },
            new { Name = "Clockwork Mill", Cost = "5", Stars = "4", Effect = "Produces 4 [gear] gears when staffed." },
            new { Name = "Royal Mint", Cost = "6", Stars = "5", Effect = "Produces 5 [coin] gold coins." },
            new { Name = "Mana Well", Cost = "3", Stars = "3", Effect = "Produces 3 [mana] essence." },
            new { Name = "Iron Forge", Cost = "4", Stars = "3", Effect = "Upgrade 1 [sword] unit per turn." },
            new { Name = "Watchtower", Cost = "2", Stars = "2", Effect = "Gain +2 [shield] defense to adjacent tiles." },
            new { Name = "Herbal Garden", Cost = "2", Stars = "2", Effect = "Heal 2 [heart] units each dusk." },
            new { Name = "Solar Obelisk", Cost = "5", Stars = "4", Effect = "Gain 4 [bolt] power during daylight." },
            new { Name = "Grand Vault", Cost = "7", Stars = "5", Effect = "Store up to 5 [crown] victory points." }
        };

        // Copies depends on Cost compared as an exact string: "2" gives 4 copies and any other
        // cost gives 2. Timber Camp, Watchtower and Herbal Garden cost 2 and get 4 each, while the
        // other seven get 2, for 26 in all.
        var ds = new Dataset
        {
            Name = "Resource Tiles", BlueprintId = bp.Id,
            Columns = new() { "Name", "Copies", "Cost", "Stars", "Effect", "art_path" },
            Rows = rows.Select((r, i) => new DatasetRow { RowIndex = i, Values = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Name"] = r.Name, ["Copies"] = r.Cost == "2" ? "4" : "2", ["Cost"] = r.Cost,
                ["Stars"] = r.Stars, ["Effect"] = r.Effect, ["art_path"] = ""
            }}).ToList()
        };

        return new CardProject { Name = "Minimalist Board Game Resource Deck", Blueprints = [bp], Datasets = [ds] };
    }

    /// <summary>
    /// Pairs a display label with each factory, passed as a method group. The counts in the labels
    /// match the rows each factory builds: 10, 10, 10 and 8. Calling Create builds a new project
    /// each time, and the entries keep this order, with the simple deck last.
    /// </summary>
    public static IReadOnlyList<(string Name, Func<CardProject> Create)> All { get; } =
    [
        ("Sci-Fi Roguelike Deckbuilder (10 Cards)", CreateSciFiRoguelike),
        ("Fantasy RPG Item & Spell Deck (10 Cards)", CreateFantasyRpg),
        ("Minimalist Board Game Resource Deck (10 Cards)", CreateBoardGameResource),
        ("Simple Card Game (8 Cards)", CreateSimpleCards)
    ];

    /// <summary>
    /// Four title and description pairs in the same order as All; the only link between an entry
    /// here and its factory is its position in the list.
    /// </summary>
    public static IReadOnlyList<(string Title, string Description)> Kinds { get; } =
    [
        ("Trading or deckbuilder cards", "Cost badge, artwork, rarity stars and rules text with icons."),
        ("RPG items and spells", "A parchment frame with price, power stars and an effect."),
        ("Board game tiles", "Square tiles with a title, resource icons and a short effect."),
        ("Simple cards", "A clean card with a title, picture and text. Good for party games and flashcards.")
    ];
}
