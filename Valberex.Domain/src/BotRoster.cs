/*
 * Defines local bot opponents: validated identities, encounter variants with fixed teams and
 * seeds, a roster built from a content catalog, and the combatant snapshot the bot policies read.
 * BotRoster.Create picks one creature per element, builds eight fixed identities through Bot, then
 * adds four hand-set encounters and one three-creature future encounter per identity. It also maps
 * three campaign node keys to encounters. Lookups search by id and throw ArgumentException when
 * nothing matches, except FutureEncounter, which relies on First.
 */
namespace Valberex.Domain;

/// <summary>
/// A bot-only profile: Kind is always Bot, and the human login, recovery and counting flags are
/// fixed false.
/// </summary>
public sealed class BotIdentity
{
    public Guid Id { get; }
    public OpponentKind Kind => OpponentKind.Bot;
    public bool SupportsHumanLogin => false;
    public bool SupportsHumanRecovery => false;
    public bool CountsAsHuman => false;
    public EosAvatar Avatar { get; }
    public Element PreferredElement { get; }
    public Guid MainBondDefinitionId { get; }
    public IReadOnlyList<Guid> CompanionDefinitionIds { get; }
    public BotDifficulty Difficulty { get; }
    public string TeamStyle { get; }
    public string Flavor { get; }

    public BotIdentity(Guid id, EosAvatar avatar, Element preferredElement,
        Guid mainBondDefinitionId, IEnumerable<Guid> companionDefinitionIds,
        BotDifficulty difficulty, string teamStyle, string flavor)
    {
        Id = Guard.Id(id, nameof(id));
        ArgumentNullException.ThrowIfNull(avatar);
        ArgumentNullException.ThrowIfNull(companionDefinitionIds);
        // The avatar must carry this identity's id and have mainBondDefinitionId as its primary
        // bond. Bot satisfies this by building the avatar from the same values.
        if (id != avatar.Id || avatar.PrimaryBondDefinitionId != mainBondDefinitionId)
            throw new ArgumentException("Bot avatar and main bond must belong to this identity.");
        if (!Enum.IsDefined(preferredElement) || !Enum.IsDefined(difficulty))
            throw new ArgumentException("Unknown bot element or difficulty.");
        MainBondDefinitionId = Guard.Id(mainBondDefinitionId, nameof(mainBondDefinitionId));
        var companions = companionDefinitionIds.ToArray();
        // Requires exactly two companions that are non-empty, differ from the main bond and differ
        // from each other. For example, [A, A] fails because Distinct yields 1, not 2.
        if (companions.Length != 2 || companions.Any(companion => companion == Guid.Empty || companion == mainBondDefinitionId) ||
            companions.Distinct().Count() != companions.Length)
            throw new ArgumentException("A bot profile needs a main bond and two distinct companions.");
        Avatar = avatar;
        PreferredElement = preferredElement;
        Difficulty = difficulty;
        // The array is a copy made by ToArray, so later changes to the caller's sequence do not
        // reach the identity.
        CompanionDefinitionIds = Array.AsReadOnly(companions);
        TeamStyle = Guard.Name(teamStyle, nameof(teamStyle));
        Flavor = Guard.Name(flavor, nameof(flavor));
        // Length limits apply to the strings Guard.Name returned: 100 characters for the style and
        // 240 for the flavor.
        if (TeamStyle.Length > 100 || Flavor.Length > 240) throw new ArgumentException("Bot description is too long.");
    }
}

/// <summary>
/// One playable bot battle: the encounter id, the owning identity, its difficulty, the team of
/// creature definition ids and the seed for the decision policy.
/// </summary>
public sealed class BotEncounterVariant
{
    public string Id { get; }
    public Guid IdentityId { get; }
    public BotDifficulty Difficulty { get; }
    public IReadOnlyList<Guid> TeamDefinitionIds { get; }
    public uint Seed { get; }

    public BotEncounterVariant(string id, Guid identityId, BotDifficulty difficulty, IEnumerable<Guid> teamDefinitionIds, uint seed)
    {
        Id = Guard.Name(id, nameof(id));
        IdentityId = Guard.Id(identityId, nameof(identityId));
        // Ids may be at most 80 characters of ASCII letters, digits, '-' or '_'. For example,
        // "velis-mountain" passes, while "earth 2" fails on the space.
        if (Id.Length > 80 || Id.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_')) throw new ArgumentException("Invalid encounter ID.");
        if (!Enum.IsDefined(difficulty)) throw new ArgumentOutOfRangeException(nameof(difficulty));
        ArgumentNullException.ThrowIfNull(teamDefinitionIds);
        var team = teamDefinitionIds.ToArray();
        // Teams hold one to four distinct, non-empty definition ids.
        if (team.Length is < 1 or > 4 || team.Any(c => c == Guid.Empty) || team.Distinct().Count() != team.Length)
            throw new ArgumentException("Invalid encounter team.");
        Difficulty = difficulty;
        Seed = seed;
        TeamDefinitionIds = Array.AsReadOnly(team);
    }
}

/// <summary>
/// The constructor is private, so Create is the only way to build a roster.
/// </summary>
public sealed class BotRoster
{
    public IReadOnlyList<BotIdentity> Identities { get; }
    public IReadOnlyList<BotEncounterVariant> Encounters { get; }
    public BotEncounterVariant Tutorial { get; }
    private readonly IReadOnlyDictionary<string, BotEncounterVariant> _campaign;

    private BotRoster(IEnumerable<BotIdentity> identities, IEnumerable<BotEncounterVariant> encounters, BotEncounterVariant tutorial, IReadOnlyDictionary<string, BotEncounterVariant> campaign)
    { Identities = Array.AsReadOnly(identities.ToArray()); Encounters = Array.AsReadOnly(encounters.ToArray()); Tutorial = tutorial; _campaign = campaign; }

    /// <summary>
    /// Performs a linear search over identities and throws ArgumentException naming id when none
    /// matches.
    /// </summary>
    public BotIdentity FindIdentity(Guid id) => Identities.FirstOrDefault(bot => bot.Id == id)
        ?? throw new ArgumentException("Unknown local bot identity.", nameof(id));

    /// <summary>
    /// Encounter ids are compared with string equality, which is ordinal and case-sensitive.
    /// </summary>
    public BotEncounterVariant FindEncounter(string id) => Encounters.FirstOrDefault(variant => variant.Id == id)
        ?? throw new ArgumentException("Unknown local bot encounter.", nameof(id));

    /// <summary>
    /// Create fills the campaign map with only the keys earth-2, earth-3 and earth-5, using an
    /// ordinal comparer, so other keys throw.
    /// </summary>
    public BotEncounterVariant ForCampaignNode(string id)
    {
        if (!_campaign.TryGetValue(id, out var match)) throw new ArgumentException("This campaign node has no bot battle.", nameof(id));
        return match;
    }

    /// <summary>
    /// Only the future-* variants have exactly three team members (main bond plus two companions),
    /// since the hand-set ones have one or two. First throws InvalidOperationException if the
    /// identity has none.
    /// </summary>
    public BotEncounterVariant FutureEncounter(Guid identityId)
        => Encounters.First(variant => variant.IdentityId == identityId && variant.TeamDefinitionIds.Count == 3);

    public static BotRoster Create(ContentCatalog content)
    {
        ArgumentNullException.ThrowIfNull(content);
        // Picks the creature with the lowest Guid among catalog creatures of that element.
        // FirstOrDefault yields Guid.Empty when none exist, and the pattern then throws, so all
        // five elements must be present.
        Guid One(Element element) => content.Creatures.Values
            .Where(creature => creature.Element == element).OrderBy(creature => creature.Id)
            .Select(creature => creature.Id).FirstOrDefault(Guid.Empty)
            is var id && id != Guid.Empty ? id : throw new ArgumentException("Bot roster requires the existing five elemental creatures.", nameof(content));
        var earth = One(Element.Earth); var water = One(Element.Water); var fire = One(Element.Fire); var air = One(Element.Air); var ether = One(Element.Ether);
        // Eight identities are given indices 1 to 8, each with a look, preferred element, main
        // bond, two companions, difficulty, team style and flavor text. Their companions are the
        // other elemental creatures picked above.
        var identities = new[]
        {
            Bot(1, "Iria", HairStyle.Style1, HairColor.Copper, OutfitStyle.Dark, AuraStyle.Ether, Element.Earth, earth, air, water, BotDifficulty.Novice, "Pierwsze kroki", "Nasłuchuje kamieni, zanim odważy się ruszyć dalej. Po każdym spotkaniu wraca pewniejsza."),
            Bot(2, "Aren", HairStyle.Style2, HairColor.Obsidian, OutfitStyle.Crimson, AuraStyle.Fire, Element.Fire, fire, earth, ether, BotDifficulty.Novice, "Żar bez pośpiechu", "Uczy się, że płomień potrzebuje zarówno odwagi, jak i cierpliwości."),
            Bot(3, "Neris", HairStyle.Style3, HairColor.Moonlight, OutfitStyle.Crimson, AuraStyle.Fire, Element.Fire, fire, water, air, BotDifficulty.Explorer, "Szlak popiołu", "Szuka drogi przez przełęcz. Żar jej towarzysza rozświetla ślady pozostawione przez Pęknięcie."),
            Bot(4, "Solan", HairStyle.Style1, HairColor.Obsidian, OutfitStyle.Violet, AuraStyle.Water, Element.Water, water, earth, ether, BotDifficulty.Explorer, "Cierpliwy nurt", "Nosi ze sobą odgłos jeziora i zatrzymuje się tam, gdzie inni tylko przebiegają."),
            Bot(5, "Mira", HairStyle.Style2, HairColor.Copper, OutfitStyle.Violet, AuraStyle.Ether, Element.Ether, ether, fire, water, BotDifficulty.Tactician, "Cisza między ruchami", "Dostrzega krótką chwilę zawahania. Uczy swoich towarzyszy odpowiadać jednym wspólnym rytmem."),
            Bot(6, "Teren", HairStyle.Style3, HairColor.Obsidian, OutfitStyle.Dark, AuraStyle.Ether, Element.Earth, earth, ether, air, BotDifficulty.Tactician, "Rytm korzeni", "Strzeże ścieżki, którą Pęknięcie budzi pod ziemią. Nie cofa się przed kolejnym oddechem góry."),
            Bot(7, "Velis", HairStyle.Style2, HairColor.Moonlight, OutfitStyle.Dark, AuraStyle.Water, Element.Earth, earth, water, air, BotDifficulty.Veteran, "Wytrwałość pogranicza", "Pamięta szlaki sprzed pierwszej szczeliny. Zachowuje siły na moment, gdy są najbardziej potrzebne."),
            Bot(8, "Orven", HairStyle.Style3, HairColor.Moonlight, OutfitStyle.Violet, AuraStyle.Ether, Element.Ether, ether, earth, fire, BotDifficulty.Master, "Wspólny oddech", "Najpierw obserwuje całe pole, potem wybiera jeden ruch. Jego wyzwanie czeka dalej na szlaku.")
        };
        // The hand-set encounters refer to identities by array position (0, 2, 5 and 6), so
        // reordering the array changes which bot owns each encounter. Each has its own fixed seed.
        var first = new BotEncounterVariant("iria-first", identities[0].Id, BotDifficulty.Novice, [earth], 4242);
        var pass = new BotEncounterVariant("neris-pass", identities[2].Id, BotDifficulty.Explorer, [fire], 4244);
        var roots = new BotEncounterVariant("teren-roots", identities[5].Id, BotDifficulty.Tactician, [earth], 4245);
        var mountain = new BotEncounterVariant("velis-mountain", identities[6].Id, BotDifficulty.Veteran, [earth, water], 4247);
        var encounters = new List<BotEncounterVariant> { first, pass, roots, mountain };
        // Each future encounter gets the id "future-" followed by the identity's 32-digit N-format
        // Guid, and its team is the main bond plus both companions. The first identity is raised
        // from Novice to Explorer. The seed is 5000 plus the array index, so index 4 gets 5004.
        foreach (var identity in identities)
            encounters.Add(new BotEncounterVariant($"future-{identity.Id:N}",
                identity.Id, identity.Id == identities[0].Id ? BotDifficulty.Explorer : identity.Difficulty,
                [identity.MainBondDefinitionId, .. identity.CompanionDefinitionIds],
                5000 + (uint)Array.IndexOf(identities, identity)));
        // The first hand-set encounter also serves as the tutorial.
        return new BotRoster(identities, encounters, first, new Dictionary<string, BotEncounterVariant>(StringComparer.Ordinal)
            {["earth-2"] = pass, ["earth-3"] = roots, ["earth-5"] = mountain });
    }

    /// <summary>
    /// Builds a bot identity whose id is deterministic and whose avatar's primary bond is the main
    /// creature, so the BotIdentity constructor's consistency check passes.
    /// </summary>
    internal static BotIdentity Bot(int index, string name, HairStyle hair, HairColor color, OutfitStyle outfit,
        AuraStyle aura, Element element, Guid main, Guid companionA, Guid companionB,
        BotDifficulty difficulty, string style, string flavor)
    {
        // The index fills the last Guid group, zero-padded to 12 digits, so index 7 becomes
        // b0000000-0000-0000-0000-000000000007.
        var id = Guid.Parse($"b0000000-0000-0000-0000-{index:000000000000}");
        var avatar = new EosAvatar(id, name, 1, hair, outfit, aura, color, primaryBondDefinitionId: main);
        return new BotIdentity(id, avatar, element, main, [companionA, companionB], difficulty, style, flavor);
    }
}

/// <summary>
/// A read-only snapshot of one combatant, as scored by the bot policies. A unit counts as knocked
/// out exactly when its health is 0.
/// </summary>
public sealed class PublicCombatantObservation
{
    public string Id { get; }
    public BattleSide Side { get; }
    public Element Element { get; }
    public int Health { get; }
    public int MaxHealth { get; }
    public int Magic { get; }
    public int MaxMagic { get; }
    public int Attack { get; }
    public int CheapestAbilityCost { get; }
    public IReadOnlyList<StatusSnapshot> Statuses { get; }
    public bool IsKnockedOut => Health == 0;

    public PublicCombatantObservation(string id, BattleSide side, Element element,
        int health, int maxHealth, int magic, int maxMagic, int attack, int cheapestAbilityCost,
        IEnumerable<StatusSnapshot> statuses)
    {
        Id = Guard.Name(id, nameof(id));
        if (!Enum.IsDefined(side)) throw new ArgumentOutOfRangeException(nameof(side));
        Side = side;
        Element = Guard.Element(element, nameof(element));
        MaxHealth = Guard.Positive(maxHealth, nameof(maxHealth));
        MaxMagic = Guard.NonNegative(maxMagic, nameof(maxMagic));
        // Health must lie within 0..maxHealth and magic within 0..maxMagic. Either violation is
        // reported under the parameter name health.
        if (health < 0 || health > maxHealth || magic < 0 || magic > maxMagic) throw new ArgumentOutOfRangeException(nameof(health));
        Health = health;
        Magic = magic;
        Attack = Guard.NonNegative(attack, nameof(attack));
        CheapestAbilityCost = Guard.NonNegative(cheapestAbilityCost, nameof(cheapestAbilityCost));
        ArgumentNullException.ThrowIfNull(statuses);
        // Statuses are copied, so the snapshot does not follow later changes to the source
        // sequence.
        Statuses = Array.AsReadOnly(statuses.ToArray());
    }
}
