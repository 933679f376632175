/*
 * Static helpers linking catalog card entries to the UI: a lazily built presentation catalog,
 * display names and metadata text, asset paths, ownership and discovery checks, and inspect
 * models. The checks read the profile from the active creation flow, otherwise from the last load,
 * so their results follow session state.
 */
using Godot;
using System;
using System.Linq;
using Valberex.Application;
using Valberex.Domain;
namespace Valberex.UI.Cards;
internal static class CardCatalogView
{
    private static CardPresentationCatalog? _catalog;
    /// <summary>
    /// Built on first access from two card data files plus the catalog file, then cached for every
    /// later call.
    /// </summary>
    internal static CardPresentationCatalog Catalog => _catalog ??= CardPresentationCatalog.Parse(new[] { FileAccess.GetFileAsString("res://data/cards/mythology/cards_pl.json"), FileAccess.GetFileAsString("res://data/cards/spiderweb/cards_pl.json") }, FileAccess.GetFileAsString("res://data/cards/catalog.json"), Valberex.Eos.EosCreationSession.Content);
    internal static string CollectionName(CardCollection value) => value switch { CardCollection.Mythology=>"Mitologia", CardCollection.Cosmos=>"Kosmos", CardCollection.Anime=>"Anime", CardCollection.Folklore=>"Folklor", CardCollection.DarkFantasy=>"Mroczna fantastyka", CardCollection.ValberexOriginals=>"Valberex Originals", CardCollection.SpiderWeb=>"Pajęcza Sieć", _=>throw new ArgumentOutOfRangeException(nameof(value), value, "Unknown card collection")};
    internal static string Metadata(CardCatalogEntry card) => $"{CollectionName(card.Collection)} · {CardStyle.ElementInfo(card.Element).Name} · {card.Rarity.ToString().ToUpperInvariant()}";
    /// <summary>
    /// Colons in the id become underscores, so an id "x:y" maps to x_y.webp in the thumbnail
    /// folder.
    /// </summary>
    internal static string ThumbnailPath(CardCatalogEntry card) => "res://assets/ui/production/chronicle-thumbnails/" + card.Id.Replace(":","_") + ".webp";
    /// <summary>
    /// Entries without a creature definition id are never owned, even when a profile is loaded.
    /// </summary>
    internal static bool IsOwned(CardCatalogEntry card) { var profile = Valberex.Eos.EosCreationSession.Flow?.Profile ?? Valberex.Eos.EosCreationSession.LastLoad?.Profile; return card.CreatureDefinitionId is { } id && profile is not null && profile.Cards.Any(c => c.DefinitionId == id); }
    /// <summary>
    /// Owned cards count as discovered even if their id is absent from DiscoveredCardIds.
    /// </summary>
    internal static bool IsDiscovered(CardCatalogEntry card) { var profile = Valberex.Eos.EosCreationSession.Flow?.Profile ?? Valberex.Eos.EosCreationSession.LastLoad?.Profile; return IsOwned(card) || (profile is not null && profile.DiscoveredCardIds.Contains(card.Id)); }
    internal static TextureRect Art(CardCatalogEntry card, float height) => new() { Name="Artwork", Texture=GD.Load<Texture2D>(card.ArtworkPath), CustomMinimumSize=new(0,height), ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize, StretchMode=TextureRect.StretchModeEnum.KeepAspectCentered, MouseFilter=Control.MouseFilterEnum.Ignore, SizeFlagsHorizontal=Control.SizeFlags.ExpandFill };
    internal static CardInspectModel Inspect(CardCatalogEntry card, Combatant? combatant=null) => new(card,Valberex.Eos.EosCreationSession.Content,IsDiscovered(card),combatant);
    /// <summary>
    /// Single throws unless exactly one catalog entry maps to the definition's id.
    /// </summary>
    internal static CardInspectModel Inspect(CreatureDefinition definition, Combatant? combatant=null) => Inspect(Catalog.Entries.Single(c=>c.CreatureDefinitionId==definition.Id),combatant);
}
