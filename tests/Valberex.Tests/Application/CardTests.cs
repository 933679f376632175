/*
 * Checks the card presentation catalog. The shipped lore and catalog files are filtered by
 * collection, element and rarity, and a creature card is inspected together with its live
 * combatant. A catalog parsed from inline JSON must refuse cards without lore, duplicated lore and
 * duplicated card ids.
 */
using Valberex.Application;
using Valberex.Domain;

namespace Valberex.Tests.Application;

public class CardTests
{
    [Fact] // job 8: CardCollectionController filters over CardCatalogView.Catalog, CardInspectOverlay shows an Inspect model
    public void Card_collection_filters_the_shipped_catalog_and_inspects_a_creature_card()
    {
        var catalog = Game.Catalog();
        // The shipped catalog holds ten entries. As the Fire filter shows, a creature card's id is
        // "creature:" followed by the definition Guid.
        Assert.Equal(10, catalog.Entries.Count);
        Assert.Equal(["piskorz_popiolow", "leszy_borowy", "rusalka_nadrzeczna"], catalog.Filter(CardCollection.Mythology).Select(c => c.Id));
        Assert.Equal(["piskorz_popiolow", "creature:" + Game.Salamander], catalog.Filter(element: Element.Fire).Select(c => c.Id));
        Assert.Equal("Pająk zmierzchu", catalog.Filter(rarity: CardRarity.Legendary).Single().DisplayName);
        // Filters combine; no spider-web card is Fire.
        Assert.Empty(catalog.Filter(CardCollection.SpiderWeb, Element.Fire));

        var card = catalog.Entries.Single(c => c.CreatureDefinitionId == Game.Salamander);
        var battle = new CombatEngine(Game.Content, [Game.Salamander], [Game.Guardian]).State;
        var inspect = new CardInspectModel(card, Game.Content, true, battle.SideA.Members[0]);
        Assert.Equal(("Salamandra", "res://assets/art/cards/starters/salamandra.jpeg", 46), (inspect.DisplayName, inspect.ArtworkPath, inspect.Combat!.BaseStats.MaxHealth));
        Assert.Equal(["Płomienny oddech", "Tlący się żar"], inspect.Abilities.Select(a => a.DisplayName));
        // Side B's first member is the Guardian, not the card's creature, and the model rejects
        // it.
        Assert.Throws<ArgumentException>(() => new CardInspectModel(card, Game.Content, true, battle.SideB.Members[0]));
    }

    [Fact]
    public void Card_catalog_rejects_missing_lore_and_duplicate_ids()
    {
        const string lore = """[{"id":"a","nazwa":"A","opis":"Opis A"}]""";
        const string card = """{"id":"a","collection":"Mythology","element":"Fire","rarity":"Rare","artworkPath":"res://a.jpeg"}""";
        Assert.Single(CardPresentationCatalog.Parse(lore, $"[{card}]", Game.Content).Filter(CardCollection.Mythology));
        // The second card, id b, has no lore entry, and the error message names it.
        Assert.Contains("Missing Polish lore: b", Assert.Throws<FormatException>(() =>
            CardPresentationCatalog.Parse(lore, $"[{card},{card.Replace("\"a\"", "\"b\"")}]", Game.Content)).Message);
        // Passing the same lore file twice duplicates id a and fails as a format error. A
        // duplicated card id fails as an argument error.
        Assert.Throws<FormatException>(() => CardPresentationCatalog.Parse([lore, lore], $"[{card}]", Game.Content));
        Assert.Throws<ArgumentException>(() => CardPresentationCatalog.Parse(lore, $"[{card},{card}]", Game.Content));
    }
}
