/*
 * Turns a running battle into a bot's view of it and picks an action from that view, and also
 * wraps card catalog entries for inspection. Observe reads the engine state and snapshots every
 * combatant. It then lists candidate actions in a fixed order: basic attacks, affordable
 * abilities, and stone chains found by a bounded grid search and scored through the stone
 * resolver. At most 256 of these go to the decision policy. CardInspectModel links a catalog entry
 * to its creature definition and ability list, and checks that an optional battle snapshot belongs
 * to the same creature.
 */
using Valberex.Domain;

namespace Valberex.Application;

public sealed class BotBattleAdapter
{
    /// <summary>
    /// MaximumChainSearchNodes is one budget shared by the whole board search in VisibleChains, not
    /// a limit per stone.
    /// </summary>
    public const int MaximumCandidates = 256, MaximumChainSearchNodes = 4096;
    private readonly ContentCatalog _content;
    private readonly BotDecisionPolicy _policy;
    private readonly StoneEffectResolver _stones = new();
    public BotDifficulty Difficulty => _policy.Difficulty;
    /// <summary>
    /// The policy is built once here, so the difficulty and seed stay fixed for the adapter's
    /// lifetime.
    /// </summary>
    public BotBattleAdapter(ContentCatalog content, BotDifficulty difficulty, uint seed) { ArgumentNullException.ThrowIfNull(content); _content = content; _policy = new(difficulty, seed); }
    public BattleAction ChooseAction(CombatEngine engine) => _policy.Choose(Observe(engine));

    public PublicBattleObservation Observe(CombatEngine engine)
    {
        // Throws before building anything when the battle has any outcome other than in progress;
        // the acting combatant is the one named by the current turn.
        ArgumentNullException.ThrowIfNull(engine); var state = engine.State; if (state.Result.Outcome != BattleOutcome.InProgress) throw new InvalidOperationException("Battle is finished."); var actor = state.GetCombatant(state.Turn.ActorId);
        // Reports the cheapest magic cost among the unit's abilities, or 0 for a unit with no
        // abilities, since Min on an empty sequence would throw.
        PublicCombatantObservation[] combatants = [.. state.Combatants.Select(unit => new PublicCombatantObservation(unit.Id, unit.Side, unit.Definition.Element, unit.Health, unit.Definition.BaseStats.MaxHealth, unit.Magic, unit.Definition.BaseStats.MaxMagic, unit.Definition.BaseStats.Attack, unit.Definition.AbilityIds.Select(id => _content.Abilities[id].Ability.MagicCost).DefaultIfEmpty(0).Min(), unit.Statuses.Select(status => status with { })))];
        // Knocked-out units are never offered as targets for any candidate.
        Combatant[] standingUnits = [.. state.Combatants.Where(unit => !unit.IsKnockedOut)]; List<BotActionCandidate> candidates = [];
        // Basic attacks go to every standing enemy, with the engine's damage preview stored in
        // both damage slots.
        foreach (var target in standingUnits.Where(unit => unit.Side != actor.Side)) { int damage=engine.PreviewBasicDamage(actor,target); candidates.Add(new(new BasicAttackAction(state.Turn.Number,actor.Id,target.Id),BotActionKind.BasicAttack,damage,damage,0,0,0,null,0)); }
        // Abilities the actor cannot pay for are dropped, and ordering by Id keeps the candidate
        // order stable between calls. Target types other than Enemy, Ally and Self match no
        // target. Healing is capped at the target's missing health, so power 30 on a unit at 80 of
        // 100 scores 20.
        foreach (var ability in actor.Definition.AbilityIds.Select(id=>_content.Abilities[id]).Where(a=>a.Ability.MagicCost<=actor.Magic).OrderBy(a=>a.Id))
            foreach (var target in standingUnits.Where(target=>ability.TargetType switch { AbilityTargetType.Enemy=>target.Side!=actor.Side, AbilityTargetType.Ally=>target.Side==actor.Side, AbilityTargetType.Self=>target.Id==actor.Id, _=>false }))
                candidates.Add(new(new UseAbilityAction(state.Turn.Number,actor.Id,target.Id,ability.Id),BotActionKind.Ability,0,ability.EffectType==AbilityEffectType.Damage?ability.Ability.BasePower:0,ability.EffectType==AbilityEffectType.Heal?Math.Min(ability.Ability.BasePower,target.Definition.BaseStats.MaxHealth-target.Health):0,0,ability.Ability.MagicCost,ability.Status,0));
        var board=state.Board;
        // Each chain the resolver accepts is paired with every standing unit, but only fitting
        // pairs become candidates. Attack chains go to enemies, with the resolver's bonus fed to
        // the damage preview. Health and magic chains go to allies, capped at missing health or
        // magic. Element chains go only to the actor. The last slot records the chain's cell
        // count.
        if(board is not null) foreach(var chain in VisibleChains(board)) { var resolution = _stones.Resolve(board,chain); if(!resolution.Accepted) continue; foreach(var target in standingUnits) { var action=new StoneChainAction(state.Turn.Number,actor.Id,target.Id,chain); var count=chain.CellIndices.Count; 
            switch(resolution.Effect){ case AttackStoneResolution a when target.Side!=actor.Side:{ int damage=engine.PreviewBasicDamage(actor,target,a.Bonus); candidates.Add(new(action,BotActionKind.AttackChain,damage,damage,0,0,0,null,count)); break; } case HealthStoneResolution h when target.Side==actor.Side: candidates.Add(new(action,BotActionKind.HealthChain,0,0,Math.Min(h.Healing,target.Definition.BaseStats.MaxHealth-target.Health),0,0,null,count)); break; case MagicStoneResolution m when target.Side==actor.Side: candidates.Add(new(action,BotActionKind.MagicChain,0,0,0,Math.Min(m.Magic,target.Definition.BaseStats.MaxMagic-target.Magic),0,null,count)); break; case ElementStoneResolution when target.Id==actor.Id: candidates.Add(new(action,BotActionKind.ElementChain,0,0,0,0,0,null,count)); break; } } }
        // Candidates past the limit are dropped from the end, so stone chains are cut before
        // abilities and basic attacks.
        return new(state.Turn.Number,actor.Id,actor.Side,combatants,candidates.Take(MaximumCandidates));
    }
    /// <summary>
    /// For each distinct stone, finds up to two chains each of 3, 4 and 5 orthogonally linked cells
    /// holding that stone, by a depth-first search from each matching cell.
    /// </summary>
    private static IEnumerable<StoneChain> VisibleChains(StoneBoard board)
    {
        var result=new List<StoneChain>(); int remainingNodes=MaximumChainSearchNodes;
        // Counts, seen keys and path are reset per stone. Keys hold the sorted cell indices, so
        // paths covering the same cells in a different order, such as 12,7,8 and 7,8,12, are kept
        // once.
        foreach(Stone? stone in board.Cells.Where(stone=>stone is not null).Distinct()!) { var counts=new int[3]; var keys=new HashSet<string>(StringComparer.Ordinal); var path=new List<int>(5);
            // The start loop stops once a search reports that all three lengths are full or that
            // the budget is gone.
            for(int start=0; start<board.Cells.Count && remainingNodes>0; start++) if(board.Cells[start]==stone && Search(start)) break;
            // An exhausted budget ends the search for every remaining stone, so later stones may
            // yield no chains.
            if(remainingNodes <= 0) break;
            // Each visited cell costs one node. Neighbours are left, right, up and down, with -1
            // marking a side that falls off the grid. With Width 5, index 7 is x 2, y 1, and its
            // neighbours are 6, 8, 2 and 12. The cell is removed again before returning, so the
            // shared path is ready for the caller's next branch.
            bool Search(int index){ if(--remainingNodes< 0) return true; path.Add(index); if(path.Count >=3 && counts[path.Count-3]<2 && keys.Add(string.Join(",",path.Order()))) { result.Add(new(path)); counts[path.Count-3]++; } bool complete=counts.All(count=>count>=2); if(path.Count<5 && !complete){ int x=index%board.Width,y=index/board.Width; foreach(int next in new[]{x>0?index-1:-1,x+1<board.Width?index+1:-1,y>0?index-board.Width:-1,y+1<board.Height?index+board.Width:-1}) if(next>=0 && !path.Contains(next) && board.Cells[next]==stone && Search(next)){complete=true;break;} } path.RemoveAt(path.Count-1); return complete || remainingNodes<=0; }
        }
        return result; }
}
public sealed class CardInspectModel
{
    public CardCatalogEntry Presentation { get; }
    public string Id => Presentation.Id;
    public string DisplayName => Presentation.DisplayName;
    public string ArtworkPath => Presentation.ArtworkPath;
    public CardCollection Collection => Presentation.Collection;
    public Element Element => Presentation.Element;
    public CardRarity Rarity => Presentation.Rarity;
    public string Lore => Presentation.Lore;
    public bool IsDiscovered { get; }
    public CreatureDefinition? Combat { get; }
    public Combatant? BattleSnapshot { get; }
    public IReadOnlyList<AbilityDefinition> Abilities { get; }
    /// <summary>
    /// A card without a creature id has no Combat, so any supplied combatant fails the id check. An
    /// id missing from the catalog throws instead of leaving Combat empty. Abilities follow the
    /// definition's AbilityIds order.
    /// </summary>
    public CardInspectModel(CardCatalogEntry card, ContentCatalog content, bool isDiscovered, Combatant? combatant = null)
    { Presentation = card; IsDiscovered = isDiscovered; if(card.CreatureDefinitionId is { } id) { if(!content.Creatures.TryGetValue(id,out CreatureDefinition? definition)) throw new ArgumentException("Missing combat definition."); Combat=definition; } if(combatant is not null && (combatant.Definition.Id!=Combat?.Id)) throw new ArgumentException("Mismatched combat snapshot."); BattleSnapshot=combatant; Abilities=Combat is null ? Array.Empty<AbilityDefinition>() : Array.AsReadOnly(Combat.AbilityIds.Select(id=>content.Abilities[id]).ToArray()); }
}
/// <summary>
/// CreatureDefinitionId is null for cards that carry no combat definition.
/// </summary>
public sealed record CardCatalogEntry(string Id,string DisplayName,CardCollection Collection,Element Element,CardRarity Rarity,string Lore,string ArtworkPath,Guid? CreatureDefinitionId=null);
