/*
 * Runs the earth exploration zone for the current session profile: each action builds a new
 * exploration state from the current one and hands it to Commit. Commit saves a profile carrying
 * that state and swaps it into the session only when the save succeeds, so a failed save leaves
 * the session unchanged. All actions except Enter and Leave first require CanExplore.
 */
using Valberex.Domain;
namespace Valberex.Application;
public sealed class EarthExplorationService{private readonly GameSession _session;private readonly ISaveGameService _save;
public EarthExplorationService(GameSession session,ISaveGameService save){_session=session;_save=save;}
public EarthExplorationState State=>_session.Current.Exploration;
/// <summary>
/// The player must be in the zone with no pending encounter and no pending campaign battle; Leave
/// checks only the last two of these.
/// </summary>
bool CanExplore=>State.InZone&&State.PendingEncounterId is null&&_session.Current.Journey.PendingCampaignBattleNodeId is null;
/// <summary>
/// Entry needs the completed tutorial, a completed "earth-1" node, and no pending battle or card
/// reveal.
/// </summary>
public OnboardingResult Enter(){var p=_session.Current;if(p.TutorialStep!=TutorialStep.Complete||p.Campaign.GetState("earth-1")!=CampaignNodeState.Completed||p.Journey.PendingCampaignBattleNodeId is not null||p.PendingCardReveal is not null)return new(false,"Najpierw zakończ opowieść Szept kamienia i bieżące spotkanie.");return Commit(State.Enter(p.Campaign.CompletedNodeIds));}
public OnboardingResult SavePose(ExplorationPose pose)=>CanExplore?Commit(State.WithPose(pose)):new(false,"Najpierw zakończ próbę.");
/// <summary>
/// Ids outside the catalog's shard list are rejected, and collecting a shard that is already held
/// returns success without saving again.
/// </summary>
public OnboardingResult Collect(string id){if(!CanExplore||!EarthExplorationCatalog.ShardIds.Contains(id))return new(false,"Ta interakcja jest teraz zamknięta.");return State.CollectedShardIds.Contains(id)?new(true,""):Commit(State.Collect(id));}
/// <summary>
/// Once the memory is discovered, later calls succeed without writing a save.
/// </summary>
public OnboardingResult DiscoverMemory()=>!CanExplore?new(false,"Najpierw zakończ próbę."):State.MemoryDiscovered?new(true,""):Commit(State.DiscoverMemory());
public OnboardingResult SetCheckpoint(string id)=>CanExplore?Commit(State.Checkpoint(id)):new(false,"Najpierw zakończ próbę.");
/// <summary>
/// Leaving through the portal needs exactly two completed encounters; leaving without the portal
/// skips that count.
/// </summary>
public OnboardingResult Leave(bool throughPortal){if(State.PendingEncounterId is not null||_session.Current.Journey.PendingCampaignBattleNodeId is not null)return new(false,"Najpierw zakończ próbę.");if(throughPortal&&State.CompletedEncounterIds.Count!=2)return new(false,"Portal czeka na obie próby więzi.");return Commit(State.Leave(throughPortal));}
OnboardingResult Commit(EarthExplorationState state){var p=_session.Current.WithExploration(state);var r=_save.Save(p);if(r.Success)_session.Replace(p);return new(r.Success,r.Message);}}
