/*
 * Builds and queries a validated, read-only list of card entries for display. Parse merges lore
 * arrays keyed by id with card metadata, then appends every creature from the content catalog. The
 * constructor enforces that all entries are complete and that ids are unique.
 */
using Valberex.Domain;
using System.Text.Json;
namespace Valberex.Application; public sealed class CardPresentationCatalog {
 /// <summary>
 /// The input is copied once with ToArray so validation and storage see the same items. Any blank
 /// id or name, an undefined enum value, or an id repeated under ordinal comparison rejects the
 /// whole catalog.
 /// </summary>
 public IReadOnlyList<CardCatalogEntry> Entries{get;} public CardPresentationCatalog(IEnumerable<CardCatalogEntry> entries){var list=entries.ToArray(); if(list.Any(c=>string.IsNullOrWhiteSpace(c.Id)||string.IsNullOrWhiteSpace(c.DisplayName)||!Enum.IsDefined(c.Collection)||!Enum.IsDefined(c.Element)||!Enum.IsDefined(c.Rarity))||list.Select(c=>c.Id).Distinct(StringComparer.Ordinal).Count()!=list.Length) throw new ArgumentException("Invalid or duplicate catalog entry."); Entries=Array.AsReadOnly(list);} 
 /// <summary>
 /// A null argument matches every value, so Filter() returns all entries.
 /// </summary>
 public IEnumerable<CardCatalogEntry> Filter(CardCollection? collection=null, Element? element=null, CardRarity? rarity=null)=>Entries.Where(c=>(collection==null||c.Collection==collection)&&(element==null||c.Element==element)&&(rarity==null||c.Rarity==rarity));
 public static CardPresentationCatalog Parse(string loreJson, string metadataJson, ContentCatalog content)=>Parse(new[]{loreJson},metadataJson,content);
 /// <summary>
 /// Ids must be unique across all lore arrays combined, not just within one array.
 /// </summary>
 public static CardPresentationCatalog Parse(IEnumerable<string> loreJsons,string metadataJson,ContentCatalog content){var descriptions=new Dictionary<string,(string Name,string Lore)>(StringComparer.Ordinal); foreach(var j in loreJsons){using var doc=JsonDocument.Parse(j); foreach(var e in doc.RootElement.EnumerateArray()){var id=e.GetProperty("id").GetString()??throw new FormatException("Missing lore id."); var name=e.GetProperty("nazwa").GetString()??throw new FormatException("Missing Polish card name: "+id); var lore=e.GetProperty("opis").GetString()??throw new FormatException("Missing Polish lore: "+id); if(!descriptions.TryAdd(id,(name,lore)))throw new FormatException("Duplicate Polish lore: "+id);}}
 var metadata=JsonSerializer.Deserialize<CatalogMetadata[]>(metadataJson,ContentJson.Options)??throw new FormatException("Missing card metadata.");
 // Creature ids get a "creature:" prefix, and their last field keeps the raw id. This Select is
 // lazy, so a missing-lore error surfaces when the constructor calls ToArray.
 var entries=metadata.Select(m=>{if(!descriptions.TryGetValue(m.Id,out var d))throw new FormatException("Missing Polish lore: "+m.Id); return new CardCatalogEntry(m.Id,d.Name,m.Collection,m.Element,m.Rarity,d.Lore,m.ArtworkPath,null);}).Concat(content.Creatures.Values.Select(c=>new CardCatalogEntry("creature:"+c.Id,c.DisplayName,c.Collection,c.Element,c.Rarity,c.Lore,"res://assets/"+c.ArtworkKey,c.Id)));
 return new CardPresentationCatalog(entries);}
 private sealed record CatalogMetadata(string Id,CardCollection Collection,Element Element,CardRarity Rarity,string ArtworkPath);
}
