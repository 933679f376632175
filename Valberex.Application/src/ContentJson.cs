/*
 * Turns version-1 content JSON into a ContentCatalog. Parse reads the text with the shared Options
 * into the private data records below, checks the version, then maps abilities, creatures,
 * equipment and artifacts onto domain definitions and passes them to the ContentCatalog
 * constructor. The same Options are also used by SaveGameCodec to read saves.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Valberex.Domain;

namespace Valberex.Application;

/// <summary>
/// Shared JSON settings and the v1 content reader. Options use the web defaults (camelCase on
/// write, case-insensitive names on read) and write enums as names; integers are still read.
/// </summary>
public static class ContentJson
{
	public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

	/// <summary>
	/// Missing required fields or a version other than 1 are structural errors (JsonException,
	/// FormatException); content the domain rejects throws ArgumentException from its constructors.
	/// </summary>
	public static ContentCatalog Parse(string json)
	{
		// Deserialize returns null when the whole document is the JSON literal null, and that case
		// becomes a FormatException.
		var data = JsonSerializer.Deserialize<ContentData>(json, Options) ?? throw new FormatException("Missing content.");
		// An absent version counts as 1. For example, "version": 2 throws "Unsupported content
		// version: 2."
		if (data.Version is not (null or 1)) throw new FormatException($"Unsupported content version: {data.Version}.");
		// Select is deferred, so the domain constructors run, and can throw ArgumentException,
		// only when these sequences are enumerated. An ability without a status gets a null
		// StatusDefinition.
		var abilities = data.Abilities.Select(a => new AbilityDefinition(
			new Ability(a.Id, a.Name, a.Element, a.MagicCost, a.BasePower), a.EffectType, a.TargetType,
			a.Status is { } s ? new StatusDefinition(s.Type, s.Duration, s.Power) : null, a.Description));
		// The five stats are copied field by field into CreatureStats. A creature that omits
		// abilityIds gets an empty array.
		var creatures = data.Creatures.Select(c => new CreatureDefinition(c.Id, c.DisplayName, c.Element,
			new CreatureStats(c.BaseStats.MaxHealth, c.BaseStats.MaxMagic, c.BaseStats.Attack, c.BaseStats.Defense, c.BaseStats.Speed),
			c.AbilityIds, c.ArtworkKey, c.Collection, c.Rarity, c.Lore));
		return new ContentCatalog(creatures, abilities,
			data.Equipment.Select(e => new EquipmentDefinition(new Equipment(e.Id, e.Name, e.Modifiers), e.ArtworkKey)),
			data.Artifacts.Select(e => new ArtifactDefinition(new Artifact(e.Id, e.Name, e.Modifiers), e.ArtworkKey)));
	}

	private sealed record ContentData
	{
		public int? Version { get; init; }
		/// <summary>
		/// Creatures is required, so a document without it fails with a JsonException. The other
		/// lists fall back to empty arrays when omitted.
		/// </summary>
		public required CreatureData[] Creatures { get; init; }
		public AbilityData[] Abilities { get; init; } = [];
		public ItemData[] Equipment { get; init; } = [];
		public ItemData[] Artifacts { get; init; } = [];
	}
	private sealed record CreatureData
	{
		public required Guid Id { get; init; }
		public required string DisplayName { get; init; }
		public required Element Element { get; init; }
		public required StatsData BaseStats { get; init; }
		public required string ArtworkKey { get; init; }
		public Guid[] AbilityIds { get; init; } = [];
		/// <summary>
		/// An omitted collection or rarity falls back to ValberexOriginals and Common.
		/// </summary>
		public CardCollection Collection { get; init; } = CardCollection.ValberexOriginals;
		public CardRarity Rarity { get; init; } = CardRarity.Common;
		public string Lore { get; init; } = "";
	}
	private sealed record StatsData
	{
		public required int MaxHealth { get; init; }
		public required int MaxMagic { get; init; }
		public required int Attack { get; init; }
		public required int Defense { get; init; }
		public required int Speed { get; init; }
	}
	private sealed record AbilityData
	{
		public required Guid Id { get; init; }
		public required string Name { get; init; }
		public required Element Element { get; init; }
		public required int MagicCost { get; init; }
		public required int BasePower { get; init; }
		public required AbilityEffectType EffectType { get; init; }
		public required AbilityTargetType TargetType { get; init; }
		public StatusData? Status { get; init; }
		public string Description { get; init; } = "";
	}
	private sealed record StatusData
	{
		public required StatusEffectType Type { get; init; }
		public required int Duration { get; init; }
		/// <summary>
		/// Power is optional and reads as 0 when omitted.
		/// </summary>
		public int Power { get; init; }
	}
	private sealed record ItemData
	{
		public required Guid Id { get; init; }
		public required string Name { get; init; }
		public required string ArtworkKey { get; init; }
		/// <summary>
		/// Omitted modifiers become a freshly constructed StatModifiers.
		/// </summary>
		public StatModifiers Modifiers { get; init; } = new();
	}
}
