/*
 * Runs one turn-based battle over a BattleState: the constructor resolves creature ids into teams
 * and moves to the first turn, and Execute validates and applies one action per turn. Each
 * accepted action goes through damage, healing, status or stone resolution, then CheckVictory,
 * then AdvanceTurn. AdvanceTurn walks the combatant list round-robin and applies start-of-turn
 * statuses, skipping actors who are knocked out or stunned. _cursor and _turnNumber carry turn
 * position between calls, and DamageResult lists collect both action damage and status damage for
 * the caller.
 */
namespace Valberex.Domain;
public sealed class CombatEngine
{
    /// <summary>
    /// _cursor starts at -1 so that the first advance lands on index 0.
    /// </summary>
    private readonly ContentCatalog _content;public BattleState State{get;}private readonly CombatRules _rules;private readonly ElementInteractionResolver _elements;private int _cursor=-1;
    private readonly StoneEffectResolver _stoneResolver;private int _turnNumber;
    /// <summary>
    /// An unknown creature id throws. The board is optional, and stone actions fail without one.
    /// The closing AdvanceTurn chooses the first actor and runs its start-of-turn statuses.
    /// </summary>
    public CombatEngine(ContentCatalog content,System.Collections.Generic.IEnumerable<System.Guid> sideA,System.Collections.Generic.IEnumerable<System.Guid> sideB,CombatRules? rules=null,ElementInteractionResolver? elements=null,StoneBoard? board=null,StoneRules? stoneRules=null)
    {
        System.ArgumentNullException.ThrowIfNull(content);
        System.ArgumentNullException.ThrowIfNull(sideA);
        System.ArgumentNullException.ThrowIfNull(sideB);
        _content=content;
        _rules=rules??new CombatRules();_elements=elements??new ElementInteractionResolver();
        State=new BattleState(new BattleTeam(BattleSide.A,sideA.Select(id=>{ if(!content.Creatures.TryGetValue(id,out var d)) throw new System.ArgumentException("Unknown creature definition."); return d;}).ToArray()),new BattleTeam(BattleSide.B,sideB.Select(id=>{ if(!content.Creatures.TryGetValue(id,out var d)) throw new System.ArgumentException("Unknown creature definition."); return d;}).ToArray()));
        State.Board=board;
        _stoneResolver=new StoneEffectResolver(stoneRules);
        AdvanceTurn();
    }
    public int PreviewBasicDamage(Combatant actor,Combatant target,int bonus=0)=>DamageValue((decimal)actor.Definition.BaseStats.Attack+bonus,target.Definition.BaseStats.Defense,actor.Definition.Element,target.Definition.Element);
    /// <summary>
    /// Defense is scaled and subtracted, floored at MinimumDamage, then multiplied by the element
    /// factor and floored again. Example: power 20, defense 8, factor 1 gives 12, and a 1.5
    /// multiplier gives 18. Power 5 against defense 10 gives 1 × 0.5 = 0.5, which floors to 0 and
    /// is clamped back to 1.
    /// </summary>
    private int DamageValue(decimal power,int defense,Element attackElement,Element defenseElement){decimal raw=System.Math.Max(_rules.MinimumDamage,power-defense*_rules.DefenseFactor)*_elements.Multiplier(attackElement,defenseElement);return(int)System.Math.Clamp(System.Math.Floor(raw),_rules.MinimumDamage,int.MaxValue);}
    public ActionResult Execute(BattleAction action)
    {
        // A failure reports the current turn and no damage, and it changes no state.
        System.ArgumentNullException.ThrowIfNull(action);ActionResult Fail(string reason)=>new(false,reason,State.Turn.Number,System.Array.Empty<DamageResult>());
        // These checks run in order, so a finished battle or a stale turn number is reported
        // before any actor or target problem.
        if(State.Result.Outcome!=BattleOutcome.InProgress) return Fail("BattleFinished");if(action.ExpectedTurn!=State.Turn.Number) return Fail("StaleTurn");if(action.ActorId!=State.Turn.ActorId) return Fail("NotYourTurn");
        var actor=State.GetCombatant(action.ActorId); if(actor.IsKnockedOut) return Fail("ActorKnockedOut");
        // A missing target returns a failure instead of throwing, unlike GetCombatant for the
        // actor.
        var target=State.Combatants.FirstOrDefault(c=>c.Id==action.TargetId); if(target is null) return Fail("UnknownTarget");if(target.IsKnockedOut) return Fail("TargetKnockedOut");
        AbilityDefinition? ability=null;
        if(action is BasicAttackAction){ if(actor.Side==target.Side) return Fail("EnemyTargetRequired"); }
        else if(action is UseAbilityAction use)
        { if(!actor.Definition.AbilityIds.Contains(use.AbilityId)||!_content.Abilities.TryGetValue(use.AbilityId,out ability))return Fail("UnknownAbility"); if(actor.Magic<ability.Ability.MagicCost)return Fail("InsufficientMagic"); if(!ValidTarget(ability.TargetType,actor,target))return Fail("InvalidAbilityTarget"); }
        else if(!ValidateStoneAction(action,actor,target,out var stoneError)) return Fail(stoneError);
        var damage=new System.Collections.Generic.List<DamageResult>();AbilityUseResult? used=null;
        if(action is BasicAttackAction) damage.Add(DealDamage(actor.Id,target,PreviewBasicDamage(actor,target)));
        else if(ability is not null)
        { actor.Magic-=ability.Ability.MagicCost;State.AbilityUses++; int healed=0; if(ability.EffectType==AbilityEffectType.Damage)damage.Add(DealDamage(actor.Id,target,DamageValue(ability.Ability.BasePower+actor.Definition.BaseStats.Attack*_rules.AbilityAttackFactor,target.Definition.BaseStats.Defense,ability.Ability.Element,target.Definition.Element))); if(ability.EffectType==AbilityEffectType.Heal)healed=Heal(target,ability.Ability.BasePower); bool applied=ability.Status is not null&&!target.IsKnockedOut&&ApplyStatus(target,ability.Status); used=new(ability.Id,ability.Ability.MagicCost,healed,applied); }
        else ResolveStoneAction((StoneChainAction)action,actor,target,damage);
        // The acting turn number is captured before AdvanceTurn replaces State.Turn.
        var actingTurn=State.Turn.Number;State.Actions++;CheckVictory();
        // The same damage list is passed on, so status damage at the start of the next actor's
        // turn is included in this result.
        if(State.Result.Outcome==BattleOutcome.InProgress) AdvanceTurn(damage);
        return new(true,"",actingTurn,damage.AsReadOnly(),used);
    }
    internal static bool ValidTarget(AbilityTargetType type,Combatant actor,Combatant target)=>type switch{AbilityTargetType.Enemy=>actor.Side!=target.Side,AbilityTargetType.Ally=>actor.Side==target.Side,AbilityTargetType.Self=>actor.Id==target.Id,_=>false};
    /// <summary>
    /// Damage is capped at the target's remaining health, so TotalDamage counts only health
    /// actually removed.
    /// </summary>
    private DamageResult DealDamage(string source,Combatant target,int requested){int dealt=System.Math.Min(target.Health,requested); target.Health-=dealt; State.TotalDamage+=dealt; return new DamageResult(source,target.Id,dealt,target.Health,target.IsKnockedOut);}
    /// <summary>
    /// Healing is capped at the gap to MaxHealth, and the amount actually restored is returned.
    /// </summary>
    private static int Heal(Combatant target,int amount){int healed=System.Math.Min(amount,target.Definition.BaseStats.MaxHealth-target.Health);target.Health+=healed;return healed;}
    private bool ApplyStatus(Combatant target,StatusDefinition status)
    {
        // Fear and Stun are interchangeable: a new control status replaces either one, and it
        // always lasts ControlSkipDuration turns.
        bool control=status.Type is StatusEffectType.Fear or StatusEffectType.Stun;
        // A target still under control protection from a recent skipped turn ignores control
        // statuses.
        if(control&&target.ControlProtection>0) return false;
        target.ActiveStatuses.RemoveAll(s=>control?s.Type is StatusEffectType.Fear or StatusEffectType.Stun:s.Type==status.Type);
        // Other statuses replace the same type, with duration capped by MaxStatusDuration (e.g. 5
        // becomes 3 under the default rules).
        target.ActiveStatuses.Add(new(status.Type,control?CombatRules.ControlSkipDuration:System.Math.Min(status.Duration,_rules.MaxStatusDuration),status.Power)); State.StatusApplications++;return true;
    }
    private bool StartTurn(Combatant actor,System.Collections.Generic.List<DamageResult> damage)
    {
        // Protection is used up at the start of the actor's turn, and a control status present on
        // this turn does not cause a skip.
        bool protectedFromControl=actor.ControlProtection>0;if(protectedFromControl)actor.ControlProtection--;
        bool skip=false;
        // The loop runs backwards so that RemoveAt does not shift entries not yet visited. It
        // stops once damage over time knocks the actor out.
        for(int i=actor.ActiveStatuses.Count-1;i>=0;i--)
        {var s=actor.ActiveStatuses[i]; switch(s.Type){case StatusEffectType.Fear:case StatusEffectType.Stun:skip|=!protectedFromControl;break;case StatusEffectType.DamageOverTime:damage.Add(DealDamage("status:DamageOverTime",actor,s.Power));break;case StatusEffectType.HealOverTime:if(!actor.IsKnockedOut)Heal(actor,s.Power);break;}if(s.RemainingTurns<=1)actor.ActiveStatuses.RemoveAt(i);else actor.ActiveStatuses[i]=s with{RemainingTurns=s.RemainingTurns-1};if(actor.IsKnockedOut)break;}
        // A skipped turn grants ControlProtectionTurns of immunity to the next control status.
        if(skip){actor.ControlProtection=_rules.ControlProtectionTurns;State.SkippedTurns++;}
        return skip;
    }
    private void AdvanceTurn(System.Collections.Generic.List<DamageResult>? effects=null)
    {
        // In the constructor call, status damage from the first turn goes into a throwaway list.
        var feedback=effects??new System.Collections.Generic.List<DamageResult>();
        while(State.Result.Outcome==BattleOutcome.InProgress)
        { if(_turnNumber>=_rules.MaxTurns){State.Result=new BattleResult(BattleOutcome.SafetyAbort,_turnNumber,"Maximum turn limit reached.");return;}
          _cursor=(_cursor+1)%State.Combatants.Count;var actor=State.Combatants[_cursor];if(actor.IsKnockedOut)continue;
          // The loop continues to the next combatant when this actor was skipped or was knocked
          // out by its own statuses. Each of those still uses up a turn number.
          _turnNumber++;State.Turn=new TurnState(_turnNumber,actor.Id,actor.Side);bool skipped=StartTurn(actor,feedback);CheckVictory();if(State.Result.Outcome!=BattleOutcome.InProgress||(!skipped&&!actor.IsKnockedOut))break;
        }
    }
    /// <summary>
    /// If neither side has a standing member, the result is a Draw.
    /// </summary>
    private void CheckVictory(){bool sideA=State.SideA.Members.Any(c=>!c.IsKnockedOut),sideB=State.SideB.Members.Any(c=>!c.IsKnockedOut);if(sideA&&sideB)return;State.Result=new BattleResult(sideA?BattleOutcome.SideAWins:sideB?BattleOutcome.SideBWins:BattleOutcome.Draw,_turnNumber,"Team defeated.");}
    /// <summary>
    /// Only an ongoing battle can be aborted; a result already reached is kept.
    /// </summary>
    public void Abort(string reason){if(State.Result.Outcome==BattleOutcome.InProgress)State.Result=new BattleResult(BattleOutcome.SafetyAbort,_turnNumber,Guard.Name(reason,nameof(reason)));}
    private bool ValidateStoneAction(BattleAction action,Combatant actor,Combatant target,out string error)
    {
        error="UnsupportedAction";if(action is not StoneChainAction stoneAction)return false;if(State.Board is null||stoneAction.Chain is null){error="MissingStoneBoardOrChain";return false;}
        var resolved=_stoneResolver.Resolve(State.Board,stoneAction.Chain);if(!resolved.Accepted){error=resolved.Error;return false;}
        // Attack stones must target an enemy, health and magic stones an ally, and element stones
        // the actor itself.
        bool valid=resolved.Effect switch{AttackStoneResolution=>actor.Side!=target.Side,HealthStoneResolution or MagicStoneResolution=>actor.Side==target.Side,ElementStoneResolution=>actor.Id==target.Id,_=>false};
        error=valid?"":"InvalidStoneTarget";
        return valid;
    }
    private void ResolveStoneAction(StoneChainAction action,Combatant actor,Combatant target,System.Collections.Generic.List<DamageResult> damage)
    {
        // The chain is resolved again against the same board that it was validated on.
        var resolved=_stoneResolver.Resolve(State.Board!,action.Chain!).Effect;
        switch(resolved)
        {
            case AttackStoneResolution attack:damage.Add(DealDamage(actor.Id,target,PreviewBasicDamage(actor,target,attack.Bonus)));break;
            case HealthStoneResolution health:Heal(target,health.Healing);break;
            // Restored magic is capped at MaxMagic.
            case MagicStoneResolution magic:target.Magic+=System.Math.Min(magic.Magic,target.Definition.BaseStats.MaxMagic-target.Magic);break;
            // The sum is taken as a long before clamping, so a large charge cannot overflow int.
            // Example: 90 + 30 with a cap of 100 gives 100.
            case ElementStoneResolution energy:actor.Charges[energy.Element]=(int)System.Math.Min(_rules.MaxElementCharge,(long)actor.Charges.GetValueOrDefault(energy.Element)+energy.Charge);break;
        }
        // The board is replaced with the board returned by Consume for this chain.
        State.Board=State.Board!.Consume(action.Chain!);
    }
}
public sealed record CombatRules
{public const int ControlSkipDuration=1;
 /// <summary>
 /// Both decimal factors must lie between 0 and 100. The integer limits go through Guard.Positive.
 /// </summary>
 public CombatRules(int minimumDamage=1, decimal defenseFactor=1m, decimal abilityAttackFactor=0.5m, int maxTurns=500, int maxStatusDuration=3, int controlProtectionTurns=1, int maxElementCharge=100)
 { MinimumDamage=Guard.Positive(minimumDamage,nameof(minimumDamage)); if(defenseFactor<0||abilityAttackFactor<0||defenseFactor>100||abilityAttackFactor>100) throw new System.ArgumentOutOfRangeException(nameof(defenseFactor)); DefenseFactor=defenseFactor; AbilityAttackFactor=abilityAttackFactor; MaxTurns=Guard.Positive(maxTurns,nameof(maxTurns)); MaxStatusDuration=Guard.Positive(maxStatusDuration,nameof(maxStatusDuration)); ControlProtectionTurns=Guard.Positive(controlProtectionTurns,nameof(controlProtectionTurns)); MaxElementCharge=Guard.Positive(maxElementCharge,nameof(maxElementCharge)); }
 public int MinimumDamage{get;} public decimal DefenseFactor{get;} public decimal AbilityAttackFactor{get;} public int MaxTurns{get;} public int MaxStatusDuration{get;} public int ControlProtectionTurns{get;} public int MaxElementCharge{get;}}
