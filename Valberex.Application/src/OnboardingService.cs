/*
 * Handles onboarding: picking starter cards, moving the tutorial forward and building the tutorial
 * battle. Each change produces a new PlayerProfile, and Persist saves it before replacing the
 * session profile, so a failed save leaves the session as it was. Expected argument and state
 * errors are returned as failed results rather than thrown, except in CreateTutorialBattle, which
 * throws.
 */
using Valberex.Domain;

namespace Valberex.Application;

public sealed record OnboardingResult(bool Success, string Error);

public sealed class OnboardingService
{
    private readonly ContentCatalog _content;
    private readonly StarterPool _pool;
    private readonly StarterSelectionRules _rules;
    private readonly GameSession _session;
    private readonly ISaveGameService _save;

    public OnboardingService(ContentCatalog content, StarterPool pool, StarterSelectionRules rules,
        GameSession session, ISaveGameService save)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(pool);
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(save);

        // Checks at construction that the pool can fill a full selection and that every pool id
        // resolves in Creatures, so later lookups by starter id do not miss.
        if (pool.DefinitionIds.Count < rules.RequiredCards ||
            pool.DefinitionIds.Any(id => !content.Creatures.ContainsKey(id)))
            throw new ArgumentException("Starter pool is incompatible with content/rules.");

        _content = content;
        _pool = pool;
        _rules = rules;
        _session = session;
        _save = save;
    }

    public OnboardingResult SelectStarters(IEnumerable<Guid> selected, Func<Guid> nextId)
    {
        try
        {
            ArgumentNullException.ThrowIfNull(nextId);
            var profile = _session.Current;
            // Starters can be chosen only once; a profile that already has starter ids is rejected
            // before the selection is validated.
            if (profile.StarterCardIds.Count > 0) return new(false, "StartersAlreadySelected");

            var selection = new StarterSelection(_pool, _rules, selected);
            // Two ids are drawn from nextId for each starter: one for the creature instance and
            // one for the binding card. The binding card ids then become the profile's
            // StarterCardIds.
            var ownedStarters = selection.DefinitionIds.Select(id => new OwnedCard(id,
                new BindingCard(nextId(), _content.Creatures[id].CreateInstance(nextId(), 1), profile.Eos.Id))).ToArray();
            var updated = new PlayerProfile(profile.Eos, profile.Campaign, profile.Wallet,
                profile.Cards.Concat(ownedStarters), profile.Settings, ownedStarters.Select(c => c.Card.Id),
                profile.TutorialStep, profile.DiscoveredCardIds, profile.PendingCardReveal,
                profile.Journey, profile.Exploration);
            return Persist(updated);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return new(false, ex.Message);
        }
    }

    public OnboardingResult AdvanceTutorial(TutorialStep expected, TutorialEvent signal, JourneyState? journey = null)
    {
        try
        {
            var profile = _session.Current;
            // The tutorial cannot move forward until starters exist. When a journey is given, it
            // is saved in the same write as the new step.
            if (profile.StarterCardIds.Count == 0) return new(false, "StartersRequired");
            var tutorial = new TutorialState(profile.TutorialStep).Advance(expected, signal);
            var updated = profile.WithTutorialStep(tutorial.Step);
            if (journey is not null) updated = updated.WithJourney(journey);
            return Persist(updated);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return new(false, ex.Message);
        }
    }

    public CombatEngine CreateTutorialBattle(CombatRules? rules = null, IEnumerable<Guid>? opponents = null,
        StoneBoard? board = null)
    {
        var profile = _session.Current;
        if (profile.StarterCardIds.Count == 0) throw new InvalidOperationException("Starters are required before tutorial combat.");
        // Single throws if a starter id matches no owned card or more than one.
        var ownedDefinitions = profile.StarterCardIds.Select(id => profile.Cards.Single(c => c.Card.Id == id).DefinitionId);
        // When no opponents are given, the enemies are the first RequiredCards pool definitions.
        var enemies = opponents ?? _pool.DefinitionIds.Take(_rules.RequiredCards);
        return new CombatEngine(_content, ownedDefinitions, enemies, rules, null,
            board ?? new StoneBoard(5, 1, Enumerable.Repeat<Stone>(new Stone.Basic(StoneType.Attack), 5)), null);
    }

    private OnboardingResult Persist(PlayerProfile updated)
    {
        var result = _save.Save(updated);
        if (!result.Success) return new(false, result.Message);
        // The session is replaced only after a successful save. On success the error text is
        // empty.
        _session.Replace(updated);
        return new(true, "");
    }
}
