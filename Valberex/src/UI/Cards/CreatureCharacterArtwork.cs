using Godot;
using System;
using System.Collections.Generic;

using V = Valberex.Domain;

namespace Valberex.UI.Cards;

internal static class CreatureCharacterArtwork
{
    static readonly Dictionary<string, Texture2D> Sources = new();
    static readonly Dictionary<string, Texture2D> Portraits = new();

    internal static Texture2D? Get(V.CreatureDefinition creature)
    {
        string path = $"res://assets/{creature.ArtworkKey}";
        if (Portraits.TryGetValue(path, out var portrait)) return portrait;
        if (!ResourceLoader.Exists(path)) return null;

        // Starter creature cards hold a full designed panel,
        // so crop the character region out of it here.
        var source = GD.Load<Texture2D>(path);
        Sources[path] = source;
        Texture2D texture = source;
        // For a 1000×1500 source, the region starts at (140, 249) and is 720×915.
        if (creature.ArtworkKey.StartsWith("art/cards/starters/", StringComparison.Ordinal))
            texture = new AtlasTexture
            {
                Atlas = source,
                Region = new Rect2(
                    source.GetWidth() * 0.14f, source.GetHeight() * 0.166f,
                    source.GetWidth() * 0.72f, source.GetHeight() * 0.61f),
                FilterClip = true
            };
        Portraits[path] = texture;
        return texture;
    }
}
