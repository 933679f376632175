/*
 * Holds an immutable player avatar. The constructor trims and length-checks the name, requires a
 * positive level, accepts only defined enum values, and allows a primary bond id to be absent but
 * not empty. The With methods rebuild the avatar through the same constructor, so every copy is
 * validated again.
 */
namespace Valberex.Domain;

public sealed class EosAvatar
{
    public const int MinNameLength = 2;
    public const int MaxNameLength = 24;

    public Guid Id { get; }
    public string DisplayName { get; }
    public int Level { get; }
    public HairStyle HairStyle { get; }
    public OutfitStyle OutfitStyle { get; }
    public AuraStyle AuraStyle { get; }
    public HairColor HairColor { get; }
    public EosPersonality Personality { get; }
    public Guid? PrimaryBondDefinitionId { get; }

    public EosAvatar(
        Guid id, string displayName, int level = 1,
        HairStyle hairStyle = HairStyle.Style1, OutfitStyle outfitStyle = OutfitStyle.Dark,
        AuraStyle auraStyle = AuraStyle.Ether, HairColor hairColor = HairColor.Moonlight,
        EosPersonality? personality = null, Guid? primaryBondDefinitionId = null)
    {
        Id = Guard.Id(id, nameof(id));
        DisplayName = Guard.Name(displayName, nameof(displayName));
        // Length is counted after trimming, so "  Al  " becomes "Al" with 2 elements and passes.
        if (!IsValidDisplayName(DisplayName)) throw new ArgumentException($"EOS name must contain {MinNameLength}–{MaxNameLength} characters after trimming.", nameof(displayName));
        Level = Guard.Positive(level, nameof(level));
        if (!Enum.IsDefined(hairStyle)) throw new ArgumentOutOfRangeException(nameof(hairStyle));
        if (!Enum.IsDefined(outfitStyle)) throw new ArgumentOutOfRangeException(nameof(outfitStyle));
        if (!Enum.IsDefined(auraStyle)) throw new ArgumentOutOfRangeException(nameof(auraStyle));
        if (!Enum.IsDefined(hairColor)) throw new ArgumentOutOfRangeException(nameof(hairColor));
        // Null means the avatar has no primary bond, while Guid.Empty is rejected.
        if (primaryBondDefinitionId == Guid.Empty) throw new ArgumentException("Empty bond definition.", nameof(primaryBondDefinitionId));
        HairStyle = hairStyle;
        OutfitStyle = outfitStyle;
        AuraStyle = auraStyle;
        HairColor = hairColor;
        // A missing personality becomes one with no answers at the current algorithm version.
        Personality = personality ?? new EosPersonality();
        PrimaryBondDefinitionId = primaryBondDefinitionId;
    }

    public EosAvatar WithPersonality(EosPersonality personality) => new(
        Id, DisplayName, Level, HairStyle, OutfitStyle, AuraStyle, HairColor, personality, PrimaryBondDefinitionId);

    public EosAvatar WithPrimaryBond(Guid definitionId) => new(
        Id, DisplayName, Level, HairStyle, OutfitStyle, AuraStyle, HairColor, Personality, definitionId);

    /// <summary>
    /// Counts text elements rather than chars, so an emoji built from several code units counts as
    /// one. A 24-element name can therefore be longer than 24 chars.
    /// </summary>
    public static bool IsValidDisplayName(string? name) =>
        !string.IsNullOrWhiteSpace(name) &&
        new System.Globalization.StringInfo(name.Trim()).LengthInTextElements is var length &&
        length >= MinNameLength && length <= MaxNameLength;
}
