/*
 * Builds the two teams and the shared roster a battle runs on, along with the counters, current
 * turn and result that the engine changes through internal setters. BattleTeam checks team size
 * and duplicate definitions, then wraps each definition in a Combatant with an id made of side and
 * index. BattleState interleaves both teams into the single list that serves as turn order.
 */
namespace Valberex.Domain;
public sealed class BattleTeam
{
    public BattleSide Side{get;}
    public System.Collections.Generic.IReadOnlyList<Combatant> Members{get;}
    /// <summary>
    /// Teams hold one to four creatures, and no definition id may appear twice in a team. Members
    /// get ids such as "A:0" and "A:1" from their position.
    /// </summary>
    internal BattleTeam(BattleSide side,CreatureDefinition[] definitions)
    { int count=definitions.Length; if(count<1||count>4) throw new System.ArgumentException("Battle team must contain 1–4 creatures; fixtures may use 1–2."); if(definitions.Select(d=>d.Id).Distinct().Count()!=definitions.Length) throw new System.ArgumentException("Duplicate definition in battle team."); Side=side; Members=System.Array.AsReadOnly(definitions.Select((d,i)=>new Combatant($"{side}:{i}",side,d)).ToArray()); }
}
public sealed class BattleState
{
    public BattleTeam SideA{get;} public BattleTeam SideB{get;} public System.Collections.Generic.IReadOnlyList<Combatant> Combatants{get;}
    public StoneBoard? Board{get;internal set;} public long TotalDamage{get;internal set;} public int AbilityUses{get;internal set;} public int StatusApplications{get;internal set;} public int SkippedTurns{get;internal set;} public int Actions{get;internal set;}
    /// <summary>
    /// Placeholder turn 0 with no actor; the engine's constructor replaces it when it advances to
    /// the first real turn.
    /// </summary>
    public TurnState Turn{get;internal set;}=new(0,"",BattleSide.A); public BattleResult Result{get;internal set;}=new(BattleOutcome.InProgress,0,"");
    internal BattleState(BattleTeam a,BattleTeam b)
    {
        SideA=a;SideB=b;var all=new System.Collections.Generic.List<Combatant>();
        // Front-to-back order, with Side A first at each row
        for(int i=0;i<System.Math.Max(a.Members.Count,b.Members.Count);i++)
        {
            // Example: A has three members and B has one, which gives the order A:0, B:0, A:1,
            // A:2.
            if(i<a.Members.Count) all.Add(a.Members[i]);
            if(i<b.Members.Count) all.Add(b.Members[i]);
        }
        Combatants=all.AsReadOnly();
    }
    /// <summary>
    /// Throws for an id that matches no combatant, rather than returning null.
    /// </summary>
    public Combatant GetCombatant(string id)=>Combatants.FirstOrDefault(c=>c.Id==id)??throw new System.ArgumentException("Unknown combatant.",nameof(id));
}
