/*
 * Follows a new player through avatar creation, the personality ritual, the starter choice and the
 * tutorial battle. After each step the profile is saved and read back, and the test checks both
 * the stored data and the screen the session will show next. The tutorial test switches to
 * hardened content to force a loss and a retry before it wins with the default content.
 */
using Valberex.Application;
using Valberex.Domain;

namespace Valberex.Tests.Application;

public class OnboardingTests
{
    [Fact] // job 1: CreateEosController → CommitIdentity
    public void Eos_is_created_saved_and_loaded()
    {
        using var game = new Game();
        var eos = new EosAvatar(Guid.NewGuid(), "  Lira ", 1, HairStyle.Style3, OutfitStyle.Crimson, AuraStyle.Water, HairColor.Obsidian);
        Assert.True(game.Save.Save(PlayerProfile.New(eos)).Success);
        var flow = game.Load();
        var saved = flow.Profile.Eos;
        // The display name comes back trimmed after the save and load.
        Assert.Equal((eos.Id, "Lira", HairStyle.Style3, OutfitStyle.Crimson, AuraStyle.Water, HairColor.Obsidian),
            (saved.Id, saved.DisplayName, saved.HairStyle, saved.OutfitStyle, saved.AuraStyle, saved.HairColor));
        Assert.Equal(PlayableDestination.StarterSelection, flow.Destination);
    }

    [Fact] // job 2: PersonalityRitualController → AnswerPersonality
    public void Personality_ritual_recommends_an_element_and_is_saved()
    {
        using var game = new Game();
        var flow = game.New();
        for (var question = 0; question < 3; question++)
        {
            // Each answer is saved and also given to the live session through Replace, so
            // flow.Profile holds the earlier answers when the next question is answered.
            var profile = flow.Profile.WithEos(flow.Profile.Eos.WithPersonality(flow.Profile.Eos.Personality.Answer(question, 2)));
            Assert.True(game.Save.Save(profile).Success);
            flow.ProfileSession.Replace(profile);
        }
        // After three answers, a fourth is refused.
        Assert.Throws<InvalidOperationException>(() => flow.Profile.Eos.Personality.Answer(3, 0));
        var saved = game.Load().Profile.Eos.Personality;
        Assert.Equal([2, 2, 2], saved.Answers);
        // Three answers of 2 recommend Water.
        Assert.Equal(Element.Water, saved.RecommendedElement);
    }

    [Fact] // job 3: StarterSelectionController → ToggleStarter, SetPrimaryBond, ConfirmStarters
    public void Three_starters_are_chosen_and_their_cards_saved()
    {
        using var game = new Game();
        var flow = game.New();
        foreach (var id in new[] { Game.Lady, Game.Cat, Game.Pegasus }) Assert.True(flow.ToggleStarter(id));
        // A fourth starter is refused. Toggling Cat again removes it and frees the slot for
        // Salamander.
        Assert.False(flow.ToggleStarter(Game.Salamander));
        Assert.True(flow.ToggleStarter(Game.Cat) && flow.ToggleStarter(Game.Salamander) && flow.CanConfirmStarters);
        flow.ProfileSession.Replace(flow.Profile.WithEos(flow.Profile.Eos.WithPrimaryBond(Game.Pegasus)));
        Assert.True(flow.ConfirmStarters().Success);

        var saved = game.Load();
        // With Cat removed, the cards keep the order in which the starters were toggled.
        Assert.Equal([Game.Lady, Game.Pegasus, Game.Salamander], saved.Profile.Cards.Select(c => c.DefinitionId));
        Assert.Equal(saved.Profile.Cards.Select(c => c.Card.Id), saved.Profile.StarterCardIds);
        Assert.Equal(Game.Pegasus, saved.PrimaryBondDefinitionId);
        Assert.Equal(PlayableDestination.TutorialBattle, saved.Destination);
        // Once the choice is confirmed, starters can no longer be changed or confirmed again.
        Assert.False(saved.ToggleStarter(Game.Cat));
        Assert.False(saved.ConfirmStarters().Success);
    }

    [Fact] // job 4: TutorialBattleController and BattleResultController
    public void Tutorial_battle_is_won_step_by_step_with_checkpoints_and_retried_after_a_loss()
    {
        using var game = new Game();
        var flow = game.Start();
        flow.StartBattle();
        // Before Welcome, the tutorial refuses an attack, and SelectActor accepts only the unit
        // whose turn it is.
        Assert.False(flow.Attack(Game.Enemy(flow)).Accepted);
        Assert.True(flow.Welcome().Success);
        Assert.False(flow.SelectActor("B:0").Success);
        Assert.True(flow.SelectActor(flow.Battle!.Turn.ActorId).Success);
        Assert.True(flow.Attack(Game.Enemy(flow)).Accepted);
        // The accepted basic attack has moved the saved step on to MatchStones.
        Assert.Equal(TutorialStep.MatchStones, game.Load().Profile.TutorialStep);
        // Stones 0 to 2 form a chain aimed at the first standing enemy, and side A's chain is then
        // presented as a creature attack.
        Assert.True(flow.MatchStones([0, 1, 2], Game.Enemy(flow)).Accepted);
        Assert.Equal(BattleVisualActionKind.CreatureAttack, flow.PresentationActions.Last(a => a.Side == BattleSide.A).Kind);
        // DefaultAbilityTarget supplies the ability's target. After the ability, the saved step is
        // WinBattle.
        Assert.True(flow.UseAbility(flow.DefaultAbilityTarget).Accepted);
        Assert.Equal(TutorialStep.WinBattle, game.Load().Profile.TutorialStep);

        // After a reload the battle starts anew at the saved step; a lost one is retried and the step stays.
        var hard = game.Load(Game.Hard);
        hard.StartBattle();
        Assert.Equal(BattleOutcome.SideBWins, Game.Fight(hard));
        // After the loss no tutorial command is offered; retry: true then starts a new battle, and
        // the saved step does not move.
        Assert.Equal(TutorialCommands.None, hard.Commands);
        hard.StartBattle(retry: true);
        Assert.Equal(BattleOutcome.InProgress, hard.Battle!.Result.Outcome);
        Assert.Equal(TutorialStep.WinBattle, game.Load().Profile.TutorialStep);

        var again = game.Load();
        again.StartBattle();
        Assert.Equal(BattleOutcome.SideAWins, Game.Fight(again));
        var won = game.Load().Profile;
        // The win moves the step on to OpenWorldMap and records iria-first as the first victory.
        Assert.Equal(TutorialStep.OpenWorldMap, won.TutorialStep);
        Assert.Equal("iria-first", won.Journey.FirstVictory!.EncounterId);
        Assert.True(again.OpenWorldMap().Success);
        Assert.Equal(PlayableDestination.WorldMap, game.Load().Destination);
    }
}
