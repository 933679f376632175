/*
 * Defines the immutable authored content: status, ability, creature, equipment and artifact
 * definitions, and the ContentCatalog that indexes them by Guid. Each definition checks its own
 * fields in its constructor, so bad content fails when it is built. ContentCatalog then checks
 * what no single definition can: that IDs are unique within and across the four categories, that
 * every ability a creature lists is present, and that equipment and artifact artwork keys pass
 * Guard.Name. CreatureDefinition.CreateInstance turns a definition into a Creature.
 */
using System.Collections.ObjectModel;

namespace Valberex.Domain;

public sealed record StatusDefinition
{
    public StatusDefinition(StatusEffectType type, int duration, int power = 0)
    {
        // Enum.IsDefined rejects values cast from integers that match no named member, such as
        // (StatusEffectType)999.
        if (!Enum.IsDefined(type)) throw new ArgumentOutOfRangeException(nameof(type));
        Type = type;
        Duration = Guard.Positive(duration, nameof(duration));
        Power = Guard.NonNegative(power, nameof(power));
    }
    public StatusEffectType Type { get; }
    public int Duration { get; }
    public int Power { get; }
}

public sealed class AbilityDefinition
{
    public Ability Ability { get; }
    public Guid Id => Ability.Id;
    public string DisplayName => Ability.Name;
    public AbilityEffectType EffectType { get; }
    public AbilityTargetType TargetType { get; }
    public StatusDefinition? Status { get; }
    public string Description { get; }

    public AbilityDefinition(Ability ability, AbilityEffectType effectType,
        AbilityTargetType targetType, StatusDefinition? status = null,
        string description = "")
    {
        ArgumentNullException.ThrowIfNull(ability);
        if (!Enum.IsDefined(effectType) || !Enum.IsDefined(targetType))
            throw new ArgumentException("Unknown ability effect/target.");
        // Only Status abilities must carry a StatusDefinition; other effect types may still be
        // given one, and it is stored unchanged.
        if (effectType == AbilityEffectType.Status && status is null)
            throw new ArgumentException("Status ability requires a status.");
        // Damage may target only enemies, and Heal may target anything except enemies; no other
        // effect type has a target restriction here.
        if (effectType == AbilityEffectType.Damage &&
            targetType != AbilityTargetType.Enemy)
            throw new ArgumentException("Damage abilities must target enemies in V1.");
        if (effectType == AbilityEffectType.Heal && targetType == AbilityTargetType.Enemy)
            throw new ArgumentException("Healing must target self/allies in V1.");
        // Null becomes empty, and the 1200-character limit is checked after trimming, so a
        // 1,203-character string with three leading spaces passes as 1,200 characters.
        Description = description?.Trim() ?? "";
        if (Description.Length > 1200) throw new ArgumentException("Ability description is too long.");
        Ability = ability;
        EffectType = effectType;
        TargetType = targetType;
        Status = status;
    }
}

public sealed class CreatureDefinition
{
    public Guid Id { get; }
    public string DisplayName { get; }
    public Element Element { get; }
    public CreatureStats BaseStats { get; }
    public IReadOnlyList<Guid> AbilityIds { get; }
    public string ArtworkKey { get; }
    public CardCollection Collection { get; }
    public CardRarity Rarity { get; }
    public string Lore { get; }

    public CreatureDefinition(Guid id, string displayName, Element element,
        CreatureStats baseStats, IEnumerable<Guid> abilityIds, string artworkKey,
        CardCollection collection = CardCollection.ValberexOriginals,
        CardRarity rarity = CardRarity.Common, string lore = "")
    {
        Id = Guard.Id(id); DisplayName = Guard.Name(displayName, nameof(displayName));
        Element = Guard.Element(element);
        if (!Enum.IsDefined(collection)) throw new ArgumentOutOfRangeException(nameof(collection));
        if (!Enum.IsDefined(rarity)) throw new ArgumentOutOfRangeException(nameof(rarity));
        ArgumentNullException.ThrowIfNull(baseStats);
        ArgumentNullException.ThrowIfNull(abilityIds);
        BaseStats = baseStats;
        ArtworkKey = Guard.Name(artworkKey, nameof(artworkKey));
        Collection = collection;
        Rarity = rarity;
        // Unlike DisplayName and ArtworkKey, lore is optional: null becomes an empty string.
        Lore = (lore ?? "").Trim();
        // The IDs are copied into an array, so the caller's sequence is enumerated once and later
        // changes to it are not seen. Order is kept, an empty list is allowed, and any repeated ID
        // throws.
        var abilities = abilityIds.Select(value => Guard.Id(value, nameof(abilityIds))).ToArray();
        if (abilities.Distinct().Count() != abilities.Length)
            throw new ArgumentException("Duplicate ability reference.");
        AbilityIds = Array.AsReadOnly(abilities);
    }

    /// <summary>
    /// The instance gets the caller's instanceId, not the definition Id, and shares this
    /// definition's BaseStats object; the level is checked by the Creature constructor.
    /// </summary>
    public Creature CreateInstance(Guid instanceId, int level = 1) =>
        new(instanceId, DisplayName, Element, BaseStats, level);
}

public sealed record EquipmentDefinition(Equipment Equipment, string ArtworkKey);
public sealed record ArtifactDefinition(Artifact Artifact, string ArtworkKey);

/// <summary>Immutable authored content catalog. Validates references on construction.</summary>
public sealed class ContentCatalog
{
    public IReadOnlyDictionary<Guid, CreatureDefinition> Creatures { get; }
    public IReadOnlyDictionary<Guid, AbilityDefinition> Abilities { get; }
    public IReadOnlyDictionary<Guid, EquipmentDefinition> Equipment { get; }
    public IReadOnlyDictionary<Guid, ArtifactDefinition> Artifacts { get; }

    public ContentCatalog(IEnumerable<CreatureDefinition> creatures,
        IEnumerable<AbilityDefinition> abilities,
        IEnumerable<EquipmentDefinition> equipment,
        IEnumerable<ArtifactDefinition> artifacts)
    {
        Creatures = Index(creatures, item => item.Id);
        Abilities = Index(abilities, item => item.Id);
        // Index rejects a null definition before this key selector runs, so the selector only has
        // to deal with a definition whose Equipment is null.
        Equipment = Index(equipment, item => item.Equipment?.Id ??
            throw new ArgumentException("Equipment missing."));
        Artifacts = Index(artifacts, item => item.Artifact?.Id ??
            throw new ArgumentException("Artifact missing."));
        if (Creatures.Count == 0) throw new ArgumentException("At least one creature is required.");
        // Each Guid may appear in only one category: using the same Guid for a creature and an
        // ability throws, even though each dictionary on its own has unique keys.
        var all = Creatures.Keys.Concat(Abilities.Keys).Concat(Equipment.Keys).Concat(Artifacts.Keys).ToArray();
        if (all.Distinct().Count() != all.Length) throw new ArgumentException("Duplicate content ID across categories.");
        // Every ability a creature references must be in Abilities, so callers can index Abilities
        // with a creature's AbilityIds without a missing-key failure.
        foreach (var creature in Creatures.Values)
            foreach (var abilityId in creature.AbilityIds)
                if (!Abilities.ContainsKey(abilityId))
                    throw new ArgumentException($"Missing ability {abilityId} for {creature.Id}.");
        // The equipment and artifact records validate nothing themselves, so their artwork keys
        // are checked here.
        foreach (var item in Equipment.Values) Guard.Name(item.ArtworkKey, nameof(equipment));
        foreach (var item in Artifacts.Values) Guard.Name(item.ArtworkKey, nameof(artifacts));
    }

    private static IReadOnlyDictionary<Guid, T> Index<T>(IEnumerable<T> source, Func<T, Guid> key)
    {
        ArgumentNullException.ThrowIfNull(source);
        var map = new Dictionary<Guid, T>();
        foreach (var item in source)
        {
            ArgumentNullException.ThrowIfNull(item);
            // Each key goes through Guard.Id and is added with TryAdd, so a second definition with
            // the same ID throws instead of replacing the first.
            if (!map.TryAdd(Guard.Id(key(item), nameof(source)), item))
                throw new ArgumentException("Duplicate content ID.");
        }
        // The wrapper sits over a dictionary that no other code holds, so the catalog cannot
        // change after construction.
        return new ReadOnlyDictionary<Guid, T>(map);
    }
}
