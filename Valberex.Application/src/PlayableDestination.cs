namespace Valberex.Application;

/// <summary>
/// The screen a profile belongs on, as PlayableSession.Destination works it out.
/// </summary>
public enum PlayableDestination { StarterSelection, TutorialBattle, CampaignBattle, VictoryResult, RewardReveal, WorldMap, Exploration }

/// <summary>
/// The battle commands offered at the current step; a campaign battle or the WinBattle step offers
/// all three at once.
/// </summary>
[Flags]
public enum TutorialCommands { None = 0, Attack = 1, Ability = 2, Stones = 4 }
