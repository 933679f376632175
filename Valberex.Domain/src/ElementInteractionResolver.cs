/*
 * Holds tuning values and small helpers: AI percentage thresholds, an element-pair table that
 * yields damage multipliers, and two IRandomSource implementations, a seeded xorshift generator
 * and a fixed-value source.
 */
namespace Valberex.Domain;
public sealed record AiRules
{public AiRules(int lowHealthPercent=35,int abilityUsePercent=40){if(lowHealthPercent<0||lowHealthPercent>100||abilityUsePercent<0||abilityUsePercent>100)throw new System.ArgumentOutOfRangeException(nameof(lowHealthPercent));LowHealthPercent=lowHealthPercent;AbilityUsePercent=abilityUsePercent;} public int LowHealthPercent {get;} public int AbilityUsePercent {get;}}
public sealed class ElementInteractionResolver
{private readonly System.Collections.Generic.IReadOnlyDictionary<(Element Attack,Element Defense),ElementInteraction> _table;public decimal AdvantageMultiplier{get;} public decimal DisadvantageMultiplier{get;}
 public ElementInteractionResolver(System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<(Element Attack,Element Defense),ElementInteraction>>? table=null,decimal advantageMultiplier=1m,decimal disadvantageMultiplier=1m)
 { if(advantageMultiplier<=0||disadvantageMultiplier<=0||advantageMultiplier>100||disadvantageMultiplier>100) throw new System.ArgumentOutOfRangeException(nameof(advantageMultiplier)); AdvantageMultiplier=advantageMultiplier;DisadvantageMultiplier=disadvantageMultiplier; var d=new System.Collections.Generic.Dictionary<(Element,Element),ElementInteraction>(); foreach(var (key,value) in table??System.Array.Empty<System.Collections.Generic.KeyValuePair<(Element Attack,Element Defense),ElementInteraction>>()){Guard.Element(key.Attack,nameof(table));Guard.Element(key.Defense,nameof(table)); if(!System.Enum.IsDefined(value)) throw new System.ArgumentException("Unknown interaction."); d.Add(key,value);} _table=new System.Collections.ObjectModel.ReadOnlyDictionary<(Element,Element),ElementInteraction>(d); }
 /// <summary>
 /// Pairs missing from the table count as Neutral.
 /// </summary>
 public ElementInteraction Resolve(Element attack,Element defense){Guard.Element(attack,nameof(attack));Guard.Element(defense,nameof(defense));return _table.GetValueOrDefault((attack,defense),ElementInteraction.Neutral);}
 /// <summary>
 /// Both multipliers default to 1, so advantage changes damage only when a caller configures it.
 /// </summary>
 public decimal Multiplier(Element attack,Element defense)=>Resolve(attack,defense)switch{ElementInteraction.Advantage=>AdvantageMultiplier,ElementInteraction.Disadvantage=>DisadvantageMultiplier,_=>1m};}
/// <summary>
/// A zero seed is replaced by a nonzero constant because xorshift state stuck at zero stays zero.
/// The result is (state × max) &gt;&gt; 32, which falls in [0, max): state 2^31 with max 10 gives
/// 5.
/// </summary>
public sealed class SeededRandom:IRandomSource{private uint _state;public SeededRandom(uint seed)=>_state=seed==0?0x9E3779B9u:seed;public int Next(int exclusiveMax){Guard.Positive(exclusiveMax,nameof(exclusiveMax));_state^=_state<<13;_state^=_state>>17;_state^=_state<<5;return(int)((ulong)_state*(uint)exclusiveMax>>32);}}
/// <summary>
/// Returns value mod max, e.g. 7 with max 5 gives 2.
/// </summary>
public sealed class FixedRandom:IRandomSource{private readonly int _value;public FixedRandom(int value=0)=>_value=Guard.NonNegative(value,nameof(value));public int Next(int exclusiveMax)=>_value%Guard.Positive(exclusiveMax,nameof(exclusiveMax));}
