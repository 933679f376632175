/*
 * Defines the domain's named value sets for battles, cards, stones, campaign progress, tutorial
 * flow, bots and avatar appearance, each with explicit integer values.
 */
namespace Valberex.Domain;

/// <summary>
/// Explicit numbers keep each member's integer fixed even if members are reordered; changing one
/// changes what a stored integer maps to.
/// </summary>
public enum AbilityEffectType
{
    Damage = 0,
    Heal = 1,
    Status = 2,
}

public enum AbilityTargetType
{
    Enemy = 0,
    Ally = 1,
    Self = 2,
}

public enum AuraStyle
{
    Ether = 0,
    Fire = 1,
    Water = 2,
}

/// <summary>
/// InProgress is 0, so a default BattleOutcome reads as in progress.
/// </summary>
public enum BattleOutcome
{
    InProgress = 0,
    SideAWins = 1,
    SideBWins = 2,
    Draw = 3,
    SafetyAbort = 4,
}

public enum BattleSide
{
    A = 0,
    B = 1,
}

public enum BotActionKind
{
    BasicAttack = 0,
    Ability = 1,
    AttackChain = 2,
    HealthChain = 3,
    MagicChain = 4,
    ElementChain = 5,
}

public enum BotDifficulty
{
    Novice = 0,
    Explorer = 1,
    Tactician = 2,
    Veteran = 3,
    Master = 4,
}

/// <summary>
/// Locked is 0, so an unset node state defaults to locked.
/// </summary>
public enum CampaignNodeState
{
    Locked = 0,
    Unlocked = 1,
    Completed = 2,
}

public enum CampaignNodeType
{
    Battle = 0,
    Boss = 1,
    Story = 2,
    Reward = 3,
    Crystal = 4,
    Card = 5,
    Event = 6,
    Rift = 7,
}

public enum CardCollection
{
    Mythology = 0,
    Cosmos = 1,
    Anime = 2,
    Folklore = 3,
    DarkFantasy = 4,
    ValberexOriginals = 5,
    SpiderWeb = 6,
}

public enum CardRarity
{
    Common = 0,
    Rare = 1,
    Epic = 2,
    Legendary = 3,
}

/// <summary>
/// WorldRegion repeats these five names with the same values 0 to 4.
/// </summary>
public enum Element
{
    Earth = 0,
    Water = 1,
    Fire = 2,
    Air = 3,
    Ether = 4,
}

public enum ElementInteraction
{
    Neutral = 0,
    Advantage = 1,
    Disadvantage = 2,
}

public enum HairColor
{
    Moonlight = 0,
    Obsidian = 1,
    Copper = 2,
}

public enum HairStyle
{
    Style1 = 0,
    Style2 = 1,
    Style3 = 2,
}

public enum OpponentKind
{
    Human = 0,
    Bot = 1,
}

public enum OutfitStyle
{
    Dark = 0,
    Violet = 1,
    Crimson = 2,
}

public enum StatusEffectType
{
    Fear = 0,
    Stun = 1,
    DamageOverTime = 2,
    HealOverTime = 3,
}

/// <summary>
/// Attack is 0, the default for an unset StoneType.
/// </summary>
public enum StoneType
{
    Attack = 0,
    Health = 1,
    Magic = 2,
    Elemental = 3,
}

public enum TutorialEvent
{
    WelcomeAcknowledged = 0,
    CardSelected = 1,
    BasicAttackPerformed = 2,
    StonesMatched = 3,
    AbilityUsed = 4,
    BattleWon = 5,
    WorldMapOpened = 6,
}

/// <summary>
/// Steps 0 to 6 pair by value with the similarly named TutorialEvent members; Complete (7) has no
/// event counterpart.
/// </summary>
public enum TutorialStep
{
    Welcome = 0,
    SelectCard = 1,
    BasicAttack = 2,
    MatchStones = 3,
    UseAbility = 4,
    WinBattle = 5,
    OpenWorldMap = 6,
    Complete = 7,
}

public enum WorldRegion
{
    Earth = 0,
    Water = 1,
    Fire = 2,
    Air = 3,
    Ether = 4,
}
