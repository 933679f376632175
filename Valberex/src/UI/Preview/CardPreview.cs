/*
 * Builds a scrollable Godot preview screen that shows one EOS card, a card for each sample
 * creature, a badge row for each Element value and, optionally, a gallery of reference images.
 * _Ready builds the whole node tree in code: a backdrop, a scroll container, a margin, and one
 * vertical column that every later section is appended to. The order of the AddChild calls on that
 * column is therefore the top-to-bottom order on screen. CardPreviewData supplies the fixtures,
 * and creature artwork is matched to creatures by index. AddReferences runs last and adds nothing
 * when no reference images are assigned.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;
using System.IO;
using Valberex.Domain;
using Valberex.UI.Cards;
using Valberex.UI.Design;

namespace Valberex.UI.Preview;

/// <summary>
/// Visual check for the EOS and creature card views and the five elements,
/// built from sample avatars and creatures. Assign the art in the Inspector.
/// </summary>
public partial class CardPreview : Control
{
    /// <summary>
    /// May stay null. It is passed unchanged to the EOS view's Artwork.
    /// </summary>
    [Export] public Texture2D? EosArtwork { get; set; }

    /// <summary>Placeholder source art, one texture per creature card
    /// (same order as the gallery).</summary>
    [Export] public Array<Texture2D> CreatureArtwork { get; set; } = new();

    /// <summary>Reference images to display below the gallery. Empty by
    /// default.</summary>
    [Export] public Array<Texture2D> ReferenceArtwork { get; set; } = new();

    public override void _Ready()
    {
        // Set on this root control so every child built below inherits the theme.
        Theme = FantasyTheme.Get();

        // Added before the scroll container, so it draws beneath it. Ignoring the mouse keeps it
        // out of input handling.
        var backdrop = new ColorRect
        {
            Color = FantasyTokens.Background,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(backdrop);
        backdrop.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // With horizontal scrolling disabled, the content is held to the viewport width, so the
        // flow containers below wrap onto new rows instead of scrolling sideways.
        var scroll = new ScrollContainer
        {
            Name = "Scroll",
            FollowFocus = true,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        AddChild(scroll);
        scroll.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        var margin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        // Sets margin_left, margin_top, margin_right and margin_bottom, giving the same 28 px
        // inset on every side.
        foreach (string side in new[] { "left", "top", "right", "bottom" })
        {
            margin.AddThemeConstantOverride($"margin_{side}", 28);
        }

        scroll.AddChild(margin);
        var column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 16);
        margin.AddChild(column);

        column.AddChild(CardStyle.Text("V A E L O R I A   /   ARCHIWUM EOS", 12, FantasyTokens.Gold));
        Label title = CardStyle.Text("Karty wiązania", 38, FantasyTokens.Text);
        FantasyTheme.StyleLabel(title, TextRole.Display);
        column.AddChild(title);
        Label subtitle = CardStyle.Text("Jedna wola. Cztery istoty. Pięć żywiołów.", 16, FantasyTokens.Muted);
        subtitle.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(subtitle);

        var separator = new HSeparator();
        using (var line = new StyleBoxLine
        {
            Color = new Color(FantasyTokens.Gold, 0.45f),
            Thickness = 1,
        })
        {
            separator.AddThemeStyleboxOverride("separator", line);
        }

        column.AddChild(separator);

        // Wraps cards onto a new row when the width runs out, with 20 px gaps both ways.
        var cards = new HFlowContainer
        {
            Name = "Gallery",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        cards.AddThemeConstantOverride("h_separation", 20);
        cards.AddThemeConstantOverride("v_separation", 20);
        column.AddChild(cards);

        // The EOS card is added first, so it leads the gallery ahead of the creatures.
        var eos = CardStyle.Component<EosCardView>(nameof(EosCardView));
        eos.Name = "Eos";
        eos.Artwork = EosArtwork;
        eos.Bind(CardPreviewData.Eos());
        cards.AddChild(eos);

        // The fixture count, not the artwork count, decides how many creature views are built.
        IReadOnlyList<CreatureCardData> creatures = CardPreviewData.Creatures();
        // The index serves both the node name (Creature1, Creature2, ...) and the artwork lookup.
        // For example, with 2 textures and 4 creatures, Creature3 and Creature4 get null artwork.
        // Textures beyond the creature count are never used.
        for (int i = 0; i < creatures.Count; i++)
        {
            var view = CardStyle.Component<CreatureCardView>(nameof(CreatureCardView));
            view.Name = $"Creature{i + 1}";
            view.Artwork = i < CreatureArtwork.Count ? CreatureArtwork[i] : null;
            view.Bind(creatures[i]);
            cards.AddChild(view);
        }

        column.AddChild(CardStyle.Text("PIĘĆ ŻYWIOŁÓW", 11, FantasyTokens.Gold));
        var elements = new HFlowContainer
        {
            Name = "Elements",
        };
        elements.AddThemeConstantOverride("h_separation", 24);
        elements.AddThemeConstantOverride("v_separation", 8);
        column.AddChild(elements);

        // Enum.GetValues yields every declared Element value, so this builds one badge-and-label
        // row per value.
        foreach (Element element in Enum.GetValues<Element>())
        {
            var row = new HBoxContainer();
            var badge = CardStyle.Component<ElementBadgeView>(nameof(ElementBadgeView));
            badge.Element = element;
            row.AddChild(badge);
            // The Name of ElementInfo is shown as the label next to the badge.
            row.AddChild(CardStyle.Text(CardStyle.ElementInfo(element).Name, 14, FantasyTokens.Text));
            elements.AddChild(row);
        }

        Label footer = CardStyle.Text("Archiwum ilustracji · przykładowe wartości zasobów", 14, FantasyTokens.Muted);
        footer.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(footer);

        AddReferences(column);

        // The counts in this message are literal text and are not taken from the data built above.
        GD.Print("Valberex: card preview ready (4 creatures, 1 EOS, 5 elements).");
    }

    /// <summary>
    /// Source-image section: every reference image as a
    /// <see cref="TextureRect"/> (aspect preserved) in a wrapping gallery,
    /// each captioned with its file name. With no references assigned the
    /// section is omitted.
    /// </summary>
    private void AddReferences(VBoxContainer column)
    {
        // Returning here means no heading, gallery or note is added to the column.
        if (ReferenceArtwork.Count == 0)
        {
            return;
        }

        Label heading = CardStyle.Text("Grafiki kart — pliki źródłowe", 24, FantasyTokens.Text);
        heading.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(heading);

        var gallery = new HFlowContainer
        {
            Name = "ReferenceGallery",
            SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        gallery.AddThemeConstantOverride("h_separation", 20);
        gallery.AddThemeConstantOverride("v_separation", 20);
        column.AddChild(gallery);

        // Images are laid out in the same order as the Inspector array.
        foreach (Texture2D texture in ReferenceArtwork)
        {
            // Empty slots in the exported array come through as null and produce no cell.
            if (texture is null)
            {
                continue;
            }

            // The cell's 320 px minimum width matches the image's, so the clipped caption is
            // bounded by the image width.
            var cell = new VBoxContainer { CustomMinimumSize = new Vector2(320, 0) };
            var image = new TextureRect
            {
                Name = "SourceImage",
                Texture = texture,
                // Fixed minimum size; the image is scaled to fit with its
                // aspect ratio kept.
                CustomMinimumSize = new Vector2(320, 480),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = MouseFilterEnum.Ignore,
            };
            cell.AddChild(image);
            string fileName = Path.GetFileName(texture.ResourcePath);
            Label caption = CardStyle.Text(fileName, 14, FantasyTokens.Text);
            caption.ClipText = true;
            // Long names are trimmed with an ellipsis inside the cell. The full name is still
            // available through the tooltip set next.
            caption.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis;
            caption.TooltipText = fileName;
            cell.AddChild(caption);
            gallery.AddChild(cell);
        }

        // Added after the gallery, so it sits at the very bottom of the column.
        Label note = CardStyle.Text(
            "Pełne obrazy referencyjne, bez kadrowania. Nazwy plików zachowane.", 12,
            FantasyTokens.Muted);
        note.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        column.AddChild(note);
    }
}

/// <summary>
/// Preview fixtures: a sample avatar plus four sample creatures.
/// </summary>
internal static class CardPreviewData
{
    /// <summary>
    /// Returns a new avatar on each call, always with the same parsed Guid, so repeated calls
    /// produce equal ids.
    /// </summary>
    internal static EosAvatar Eos() => new(
        Guid.Parse("aee00000-0000-0000-0000-000000000001"),
        "Aeliana", 12, HairStyle.Style3, OutfitStyle.Dark, AuraStyle.Ether,
        HairColor.Moonlight, null, null);

    /// <summary>
    /// Sample creatures covering different bond values.
    /// </summary>
    internal static IReadOnlyList<CreatureCardData> Creatures() => new[]
    {
        new CreatureCardData(new Creature(
                Guid.Parse("ace00000-0000-0000-0000-000000000001"), "Strażnik korzeni",
                Element.Earth, new CreatureStats(160, 0, 20, 30, 8), 7), 160, 0),
        new CreatureCardData(new Creature(
                Guid.Parse("ace00000-0000-0000-0000-000000000002"), "Szept głębin",
                Element.Water, new CreatureStats(100, 80, 15, 12, 16), 4), 65, 60),
        new CreatureCardData(new Creature(
                Guid.Parse("ace00000-0000-0000-0000-000000000003"), "Żar skrzydeł",
                Element.Fire, new CreatureStats(120, 50, 30, 10, 24), 9), 24, 15),
        new CreatureCardData(new Creature(
                Guid.Parse("ace00000-0000-0000-0000-000000000004"), "Echo szczeliny",
                Element.Ether, new CreatureStats(90, 120, 24, 10, 20), 2), 0, 120),
    };
}
