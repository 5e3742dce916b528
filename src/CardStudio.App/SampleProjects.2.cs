/*
 * Builds three demo card projects entirely in code. Each factory creates a front Blueprint,
 * applies a print preset, adds layers in ascending ZIndex and builds a Dataset whose rows fill the
 * layers' {column} templates, then wraps them in a CardProject. The dataset is tied to its front
 * layout by copying the blueprint's Id into BlueprintId. Style rules on frame layers compare row
 * values, such as Rarity equal to Legendary, and override the frame tint. The All list exposes the
 * factories with display labels, and no state is shared between them.
 */
using System.Collections.Generic;
using System.Linq;
using CardStudio.Core.Models;

namespace CardStudio.App;

/// <summary>
/// Complete, ready-to-render showcase projects so the app is populated end to end
/// out of the box: templates with conditional rules + multi-asset mixing, and 10
/// featured cards backed by a dataset that drives dynamic dice/icons (★ ❤ [shield]).
/// </summary>
public static class SampleProjects
{
    /// <summary>
    /// Each entry pairs a label with a method group converted to Func&lt;CardProject&gt;, so
    /// nothing is built until Create is invoked. Every call then returns a new project with new
    /// blueprints and datasets. The "10 Cards" in each label matches the ten rows its factory puts
    /// into the dataset.
    /// </summary>
    public static IReadOnlyList<(string Label, System.Func<CardProject> Create)> All { get; } =
    [
        ("Sci-Fi Roguelike Deckbuilder (10 Cards)", CreateSciFiRoguelike),
        ("Fantasy RPG Item & Spell Deck (10 Cards)", CreateFantasyRpg),
        ("Minimalist Board Game Resource Deck (10 Cards)", CreateBoardGameResource)
    ];

    /// <summary>
    /// Builds a two-face project. The front blueprint draws its content from a sci-fi dataset, and
    /// the back blueprint has fixed content that no dataset references by Id.
    /// </summary>
    public static CardProject CreateSciFiRoguelike()
    {
        // This blueprint's Id is read later as the dataset's BlueprintId, and that link is what
        // ties the rows to this layout.
        var bp = new Blueprint
        {
            Name = "Action Card", BackgroundHex = "#0F172A"
        };
        // Layer coordinates below are placed within the canvas set by this preset. The frame, for
        // example, spans from (36, 36) to (786, 1086).
        bp.ApplyPreset(PrintPreset.MpcPoker300);
        // Layers run from ZIndex 0 to 9. Art Backdrop and Card Art share the rectangle (72, 150,
        // 678×410) and the same corner radius, so the backdrop lies directly under the art. Both
        // frame rules override TintHex: blue when Faction equals Cyber, gold when Rarity equals
        // Legendary. CYB-01 meets both conditions. The cost circle is centred at (698, 112), and
        // the cost text box spans 86 to 142, so it is centred at 114. Five stars at 28 px each
        // with 6 px gaps need 5×28 + 4×6 = 164 px of the 300 px strip.
        bp.Layers.AddRange(
        [
            new ShapeBadgeLayer { Name = "Art Backdrop", ZIndex = 0, X = 72, Y = 150, Width = 678, Height = 410, Shape = ShapeKind.Rounded, CornerRadius = 18, FillHex = "#1E293B", StrokeHex = "#334155", StrokeWidth = 4 },
            new ImageLayer { Name = "Card Art", ZIndex = 1, X = 72, Y = 150, Width = 678, Height = 410, MaskShape = ImageMaskShape.Rounded, CornerRadius = 18, SourceTemplate = "{art_path}" },
            new NineSliceFrameLayer
            {
                Name = "Card Frame", ZIndex = 2, X = 36, Y = 36, Width = 750, Height = 1050, FrameSource = "builtin://scifi_cyber", TintHex = "#64748B",
                Rules =
                [
                    new StyleRule { Name = "Cyber Faction Blue", When = new ConditionGroup { Clauses = [new ConditionClause { Column = "Faction", Operator = ConditionOperator.Equals, Value = "Cyber" }] },
                        Apply = new LayerOverrides { TintHex = "#3186FF" } },
                    new StyleRule { Name = "Legendary Gold Border", When = new ConditionGroup { Clauses = [new ConditionClause { Column = "Rarity", Operator = ConditionOperator.Equals, Value = "Legendary" }] },
                        Apply = new LayerOverrides { TintHex = "#FFD700" } }
                ]
            },
            new ShapeBadgeLayer { Name = "Cost Badge", ZIndex = 3, X = 650, Y = 64, Width = 96, Height = 96, Shape = ShapeKind.Circle, FillHex = "#1D4ED8", StrokeHex = "#93C5FD", StrokeWidth = 4 },
            new DynamicTextLayer { Name = "Cost Text", ZIndex = 4, X = 650, Y = 86, Width = 96, Height = 56, TextTemplate = "{Cost}", FontSize = 44, Bold = true, HorizontalAlign = HorizontalAlign.Center, VerticalAlign = VerticalAlign.Middle },
            new DynamicTextLayer { Name = "Title", ZIndex = 5, X = 80, Y = 78, Width = 540, Height = 60, TextTemplate = "{Name}", FontSize = 42, MinFontSize = 22, Bold = true, TextColorHex = "#F8FAFC", ShadowHex = "#000000", ShadowOffsetX = 2, ShadowOffsetY = 2 },
            new PipRepeaterLayer { Name = "Rarity Stars", ZIndex = 6, X = 260, Y = 566, Width = 300, Height = 40, IconTag = "star", CountTemplate = "{Stars}", PipSize = 28, PipSpacing = 6, TintHex = "#FACC15" },
            new ShapeBadgeLayer { Name = "Text Box", ZIndex = 7, X = 72, Y = 616, Width = 678, Height = 354, Shape = ShapeKind.Rounded, CornerRadius = 16, FillHex = "#1E293B", StrokeHex = "#475569", StrokeWidth = 3 },
            new DynamicTextLayer { Name = "Rules Text", ZIndex = 8, X = 100, Y = 644, Width = 622, Height = 298, TextTemplate = "{Effect}", FontSize = 34, MinFontSize = 18, AutoFit = true, TextColorHex = "#E2E8F0" },
            new BarcodeQrLayer { Name = "Card QR", ZIndex = 9, X = 668, Y = 986, Width = 78, Height = 78, ValueTemplate = "https://example.com/cards/{id}" }
        ]);

        // The back layout has no {column} placeholders, and the Logo text is a literal, so its
        // content does not change from row to row.
        var back = new Blueprint { Name = "Hero Backside", BackgroundHex = "#020617" };
        // The back uses the same preset as the front, so both faces are set up from one print
        // preset.
        back.ApplyPreset(PrintPreset.MpcPoker300);
        back.Layers.AddRange(
        [
            new NineSliceFrameLayer { Name = "Back Frame", ZIndex = 0, X = 36, Y = 36, Width = 750, Height = 1050, FrameSource = "builtin://cyber_hud", TintHex = "#38BDF8" },
            new DynamicTextLayer { Name = "Logo", ZIndex = 1, X = 110, Y = 480, Width = 600, Height = 120, TextTemplate = "CYBERFORGE", FontSize = 64, Bold = true, HorizontalAlign = HorizontalAlign.Center, VerticalAlign = VerticalAlign.Middle, TextColorHex = "#38BDF8" }
        ]);

        // The tuple elements use PascalCase names. The dataset below, however, stores Dmg and
        // Block under the lowercase keys dmg and block, which match the {dmg} and {block} tokens
        // inside the Effect text. Stars runs from 1 to 5 and feeds the star pip count through
        // {Stars}.
        var rows = new[]
        {
            (Id: "CYB-01", Name: "Plasma Overload", Cost: "3", Faction: "Cyber", Rarity: "Legendary", Stars: "5", Dmg: "8", Block: "4", Effect: "Deal {dmg} [fire] damage. Gain {block} [shield:blue]. Draw 1 [book] card."),
            (Id: "ARC-02", Name: "Aegis Protocol", Cost: "2", Faction: "Arcane", Rarity: "Rare", Stars: "3", Dmg: "2", Block: "10", Effect: "Gain {block} [shield:blue]. Deal {dmg} [fire] damage to attacker."),
            (Id: "CYB-03", Name: "Neural Spike", Cost: "1", Faction: "Cyber", Rarity: "Common", Stars: "1", Dmg: "4", Block: "0", Effect: "Deal {dmg} [bolt] damage. Target discards 1 card."),
            (Id: "CYB-04", Name: "Nano Swarm", Cost: "2", Faction: "Cyber", Rarity: "Rare", Stars: "3", Dmg: "3", Block: "3", Effect: "Deal {dmg} [poison] damage. Gain {block} [shield:green] for 2 turns."),
            (Id: "ARC-05", Name: "Void Singularity", Cost: "4", Faction: "Arcane", Rarity: "Legendary", Stars: "5", Dmg: "12", Block: "0", Effect: "Deal {dmg} [eye] damage to all enemies. Exhaust."),
            (Id: "CYB-06", Name: "Overclock Core", Cost: "0", Faction: "Cyber", Rarity: "Common", Stars: "2", Dmg: "0", Block: "0", Effect: "Gain 2 [mana] energy this turn. Take 2 [fire] burn."),
            (Id: "ARC-07", Name: "Chrono Shift", Cost: "2", Faction: "Arcane", Rarity: "Rare", Stars: "4", Dmg: "0", Block: "5", Effect: "Gain {block} [shield:blue]. Take an extra [clock] action."),
            (Id: "CYB-08", Name: "Railgun Shot", Cost: "2", Faction: "Cyber", Rarity: "Common", Stars: "2", Dmg: "7", Block: "0", Effect: "Deal {dmg} [arrow] piercing damage."),
            (Id: "ARC-09", Name: "Mana Conduit", Cost: "1", Faction: "Arcane", Rarity: "Common", Stars: "1", Dmg: "0", Block: "2", Effect: "Gain 1 [mana] energy and {block} [shield:cyan]."),
            (Id: "CYB-10", Name: "Titan Firewall", Cost: "3", Faction: "Cyber", Rarity: "Rare", Stars: "4", Dmg: "0", Block: "14", Effect: "Gain {block} [shield:blue]. Reflect 3 [bolt] damage.")
        };

        // Select with an index gives RowIndex 0 for CYB-01 through 9 for CYB-10. Values use an
        // OrdinalIgnoreCase dictionary, so a lookup of "ID" or "id" finds the same entry. The keys
        // mirror the eleven Columns one to one. art_path is an empty string in every row.
        // back_template holds "Hero Backside", the Name of the back blueprint, so the back is
        // referenced by name rather than by Id.
        var ds = new Dataset
        {
            Name = "Sci-Fi Deck", BlueprintId = bp.Id,
            Columns = ["id", "Name", "Cost", "Faction", "Rarity", "Stars", "dmg", "block", "Effect", "art_path", "back_template"],
            Rows = rows.Select((r, idx) => new DatasetRow
            {
                RowIndex = idx,
                Values = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
                {
                    ["id"] = r.Id, ["Name"] = r.Name, ["Cost"] = r.Cost, ["Faction"] = r.Faction, ["Rarity"] = r.Rarity,
                    ["Stars"] = r.Stars, ["dmg"] = r.Dmg, ["block"] = r.Block, ["Effect"] = r.Effect, ["art_path"] = "", ["back_template"] = "Hero Backside"
                }
            }).ToList()
        };

        // Blueprints lists the front first and then the back. The single dataset targets only the
        // front, through BlueprintId.
        return new CardProject { Name = "Roguelike Sci-Fi Deckbuilder", Blueprints = [bp, back], Datasets = [ds] };
    }

    /// <summary>
    /// Builds a single-face project with one blueprint and one dataset. It has no back layout and
    /// no id column, and unlike the sci-fi front it has no QR layer.
    /// </summary>
    public static CardProject CreateFantasyRpg()
    {
        var bp = new Blueprint { Name = "RPG Item / Spell", BackgroundHex = "#1C1917" };
        // This deck shares the MpcPoker300 preset with the sci-fi deck, and its frame uses the
        // same (36, 36, 750×1050) rectangle.
        bp.ApplyPreset(PrintPreset.MpcPoker300);
        // There is only one style rule here: Rarity equal to Legendary turns the frame tint gold,
        // which affects Sunblade, Crown of Kings and Thunder Hammer. Art Box sits at (80, 156,
        // 662×400) and Card Art at (84, 160, 654×392), inset 4 px on every side, equal to the
        // box's StrokeWidth. Cost appends a literal [coin] token after the {Cost} value and is
        // right-aligned in a box running from 640 to 740. Power Stars sets no PipSpacing, and
        // Title sets no MinFontSize or AutoFit, unlike Rules.
        bp.Layers.AddRange(
        [
            new NineSliceFrameLayer { Name = "Parchment Frame", ZIndex = 0, X = 36, Y = 36, Width = 750, Height = 1050, FrameSource = "builtin://rpg_parchment", TintHex = "#D97706",
                Rules = [new StyleRule { Name = "Legendary Gold", When = new ConditionGroup { Clauses = [new ConditionClause { Column = "Rarity", Operator = ConditionOperator.Equals, Value = "Legendary" }] }, Apply = new LayerOverrides { TintHex = "#FFD700" } }] },
            new DynamicTextLayer { Name = "Title", ZIndex = 1, X = 80, Y = 74, Width = 540, Height = 64, TextTemplate = "{Name}", FontSize = 42, Bold = true, TextColorHex = "#FEF3C7" },
            new DynamicTextLayer { Name = "Cost", ZIndex = 2, X = 640, Y = 74, Width = 100, Height = 64, TextTemplate = "{Cost} [coin]", FontSize = 32, Bold = true, HorizontalAlign = HorizontalAlign.Right },
            new ShapeBadgeLayer { Name = "Art Box", ZIndex = 3, X = 80, Y = 156, Width = 662, Height = 400, Shape = ShapeKind.Rounded, FillHex = "#292524", StrokeHex = "#78716C", StrokeWidth = 4 },
            new ImageLayer { Name = "Card Art", ZIndex = 4, X = 84, Y = 160, Width = 654, Height = 392, MaskShape = ImageMaskShape.Rounded, CornerRadius = 12, SourceTemplate = "{art_path}" },
            new PipRepeaterLayer { Name = "Power Stars", ZIndex = 5, X = 260, Y = 570, Width = 300, Height = 40, IconTag = "crown", CountTemplate = "{Stars}", PipSize = 28, TintHex = "#FBBF24" },
            new DynamicTextLayer { Name = "Rules", ZIndex = 6, X = 90, Y = 630, Width = 642, Height = 340, TextTemplate = "{Effect}", FontSize = 34, MinFontSize = 18, AutoFit = true, TextColorHex = "#F5F5F4" }
        ]);

        // These rows carry no Id or Faction. Stars runs from 1 to 5 and sets the crown pip count
        // through {Stars}.
        var rows = new[]
        {
            (Name: "Sunblade", Cost: "120", Rarity: "Legendary", Stars: "5", Dmg: "9", Block: "2", Effect: "Deals {dmg} [sword] slashing + 3 [fire] damage."),
            (Name: "Healing Draught", Cost: "25", Rarity: "Common", Stars: "1", Dmg: "0", Block: "0", Effect: "Restore 6 [heart] HP immediately."),
            (Name: "Arcane Grimoire", Cost: "80", Rarity: "Rare", Stars: "4", Dmg: "5", Block: "0", Effect: "Cast a spell for {dmg} [mana] damage. Draw 1 [book]."),
            (Name: "Venom Dagger", Cost: "40", Rarity: "Common", Stars: "2", Dmg: "3", Block: "0", Effect: "Deal {dmg} [sword] + 4 [poison] damage."),
            (Name: "Royal Buckler", Cost: "65", Rarity: "Rare", Stars: "3", Dmg: "0", Block: "8", Effect: "Gain {block} [shield] armor against melee attacks."),
            (Name: "Crown of Kings", Cost: "250", Rarity: "Legendary", Stars: "5", Dmg: "0", Block: "5", Effect: "Gain +2 [coin] income per turn and {block} [crown] ward."),
            (Name: "Frostbolt Scroll", Cost: "35", Rarity: "Common", Stars: "2", Dmg: "6", Block: "0", Effect: "Deal {dmg} [mana] frost damage. Slow target 1 [clock] turn."),
            (Name: "Elven Cloak", Cost: "55", Rarity: "Rare", Stars: "3", Dmg: "0", Block: "4", Effect: "Gain {block} [leaf] evasion in forest tiles."),
            (Name: "Soul Lantern", Cost: "90", Rarity: "Rare", Stars: "4", Dmg: "4", Block: "0", Effect: "Reveal hidden traps [eye] and deal {dmg} [skull] damage."),
            (Name: "Thunder Hammer", Cost: "110", Rarity: "Legendary", Stars: "4", Dmg: "10", Block: "2", Effect: "Deal {dmg} [bolt] damage and stun target.")
        };

        // The row dictionaries are built as in the sci-fi deck, with case-insensitive keys and
        // RowIndex 0 to 9. Columns names eight keys, and each row fills all eight.
        var ds = new Dataset
        {
            Name = "RPG Deck", BlueprintId = bp.Id,
            Columns = ["Name", "Cost", "Rarity", "Stars", "dmg", "block", "Effect", "art_path"],
            Rows = rows.Select((r, idx) => new DatasetRow
            {
                RowIndex = idx,
                Values = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
                {
                    ["Name"] = r.Name, ["Cost"] = r.Cost, ["Rarity"] = r.Rarity, ["Stars"] = r.Stars,
                    ["dmg"] = r.Dmg, ["block"] = r.Block, ["Effect"] = r.Effect, ["art_path"] = ""
                }
            }).ToList()
        };

        // Blueprints holds only the front layout, since this deck defines no back.
        return new CardProject { Name = "Fantasy RPG Item & Spell Deck", Blueprints = [bp], Datasets = [ds] };
    }

    /// <summary>
    /// Builds a square-tile project in which every layer is centred horizontally on roughly x =
    /// 448.
    /// </summary>
    public static CardProject CreateBoardGameResource()
    {
        var bp = new Blueprint { Name = "Resource Tile", BackgroundHex = "#064E3B" };
        // SquareTile70 replaces the poker preset, and the frame is square: 827×827, starting at
        // (35, 35).
        bp.ApplyPreset(PrintPreset.SquareTile70);
        // The centre lines are Title 80 + 737/2 = 448.5, Yield Pips 198 + 500/2 = 448 and Effect
        // 90 + 717/2 = 448.5. If pips sit in one row with a gap between neighbours, five gems at
        // 44 px with 12 px gaps need 5×44 + 4×12 = 268 px of the 500 px strip. The frame has no
        // style rules, so every tile keeps the #34D399 tint.
        bp.Layers.AddRange(
        [
            new NineSliceFrameLayer { Name = "Tile Frame", ZIndex = 0, X = 35, Y = 35, Width = 827, Height = 827, FrameSource = "builtin://square_tile", TintHex = "#34D399" },
            new DynamicTextLayer { Name = "Title", ZIndex = 1, X = 80, Y = 80, Width = 737, Height = 80, TextTemplate = "{Name}", FontSize = 48, Bold = true, HorizontalAlign = HorizontalAlign.Center },
            new PipRepeaterLayer { Name = "Yield Pips", ZIndex = 2, X = 198, Y = 220, Width = 500, Height = 64, IconTag = "gem", CountTemplate = "{Stars}", PipSize = 44, PipSpacing = 12, TintHex = "#38BDF8" },
            new DynamicTextLayer { Name = "Effect", ZIndex = 3, X = 90, Y = 340, Width = 717, Height = 440, TextTemplate = "{Effect}", FontSize = 38, MinFontSize = 20, AutoFit = true, HorizontalAlign = HorizontalAlign.Center, VerticalAlign = VerticalAlign.Middle }
        ]);

        // Stars sets the gem pip count and ranges from 2 to 5 in these rows. The Effect text uses
        // the same bracketed icon tags, such as [gem] and [coin], that the other decks use.
        var rows = new[]
        {
            (Name: "Crystal Mine", Cost: "4", Stars: "3", Effect: "Produces 3 [gem] crystals each round."),
            (Name: "Timber Camp", Cost: "2", Stars: "2", Effect: "Produces 2 [leaf] wood each round."),
            (Name: "Clockwork Mill", Cost: "5", Stars: "4", Effect: "Produces 4 [gear] gears when staffed."),
            (Name: "Royal Mint", Cost: "6", Stars: "5", Effect: "Produces 5 [coin] gold coins."),
            (Name: "Mana Well", Cost: "3", Stars: "3", Effect: "Produces 3 [mana] essence."),
            (Name: "Iron Forge", Cost: "4", Stars: "3", Effect: "Upgrade 1 [sword] unit per turn."),
            (Name: "Watchtower", Cost: "2", Stars: "2", Effect: "Gain +2 [shield] defense to adjacent tiles."),
            (Name: "Herbal Garden", Cost: "2", Stars: "2", Effect: "Heal 2 [heart] units each dusk."),
            (Name: "Solar Obelisk", Cost: "5", Stars: "4", Effect: "Gain 4 [bolt] power during daylight."),
            (Name: "Grand Vault", Cost: "7", Stars: "5", Effect: "Store up to 5 [crown] victory points.")
        };

        // Columns lists five keys, and each row dictionary fills exactly those five, again with
        // OrdinalIgnoreCase keys and a zero-based RowIndex.
        var ds = new Dataset
        {
            Name = "Resource Tiles", BlueprintId = bp.Id,
            Columns = ["Name", "Cost", "Stars", "Effect", "art_path"],
            Rows = rows.Select((r, idx) => new DatasetRow
            {
                RowIndex = idx,
                Values = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
                {
                    ["Name"] = r.Name, ["Cost"] = r.Cost, ["Stars"] = r.Stars, ["Effect"] = r.Effect, ["art_path"] = ""
                }
            }).ToList()
        };

        // Like the fantasy deck, the project holds one blueprint and one dataset bound to it
        // through BlueprintId.
        return new CardProject { Name = "Minimalist Board Game Resource Deck", Blueprints = [bp], Datasets = [ds] };
    }
}
