/*
 * Builds the screen shown after a battle. It decides win or loss from either a saved victory
 * checkpoint on the session flow or the finished live battle, then lays out a trophy panel with
 * the primary bond creature, a stats summary, the survivors and a status line. Action buttons sit
 * in a bottom dock and depend on whether a campaign battle is active and on the outcome. Each
 * handler returns early if Leaving is set, calls a flow method, shows any error in Status and
 * navigates only on success. The dock's height is fed back into the scroll's bottom offset, and
 * the entrance fade tween is stopped when the node leaves the tree.
 */
using System;
using System.Linq;
using Godot;
using Valberex.Application;
using Valberex.Domain;
using Valberex.Eos;
using Valberex.UI.Cards;
using Valberex.UI.Design;
using Valberex.UI.Onboarding;

namespace Valberex.UI.Playable;

public partial class BattleResultController : PlayableScreen
{
    /// <summary>
    /// Fade tween for the bond panel; null when ReduceMotion is on, and stopped in _ExitTree.
    /// </summary>
    private Tween? _entrance;
    private VBoxContainer? _actions;
    /// <summary>
    /// Kept so the Resized handler can resize the portrait after _Ready has returned.
    /// </summary>
    private TextureRect? _art;

    public override void _Ready()
    {
        // When the session check fails, nothing is built.
        if (!RequireSession()) return;
        var flow = EosCreationSession.Flow;
        var battle = flow.Battle;
        var victory = flow.VictoryCheckpoint;
        // With neither a saved victory nor a finished battle there is no result to show, so the
        // screen redirects; past this guard, battle is non-null whenever victory is null, which is
        // what the later battle! uses rely on.
        if (victory == null && (battle == null || battle.Result.Outcome == BattleOutcome.InProgress))
        {
            Go(EosCreationSession.DestinationScene);
            return;
        }

        // A saved checkpoint always counts as a win; otherwise only SideAWins does, so a loss or
        // any other finished outcome takes the retry paths.
        var won = victory != null || battle!.Result.Outcome == BattleOutcome.SideAWins;
        var outcome = victory != null ? BattleOutcome.SideAWins : battle!.Result.Outcome;
        Build(won ? "DROGA OTWARTA" : "WIĘŹ NIE GAŚNIE");
        // Records the outcome, whether a checkpoint was used and a constant living_victory flag as
        // node metadata.
        SetMeta("battle_outcome", outcome.ToString());
        SetMeta("living_victory", true);
        SetMeta("saved_victory", victory != null);

        // Assumes Scroll's first child's first child is a PanelContainer; the cast throws if that
        // layout changes.
        var panel = (PanelContainer)GetNode<ScrollContainer>("Scroll").GetChild(0).GetChild(0);
        using var trophy = FantasyTheme.Panel(PanelKind.Hero, FantasyTokens.Gold, 18);
        panel.AddThemeStyleboxOverride("panel", trophy);
        foreach (Node child in panel.GetChildren())
            if (child is ColorRect) child.QueueFree();
        Body.GetNode<Label>("Brand").Text = won
            ? "V A E L O R I A   ·   ZWYCIĘSTWO"
            : "V A E L O R I A   ·   KOLEJNA PRÓBA";
        Body.GetNode<Label>("Heading").HorizontalAlignment = HorizontalAlignment.Center;
        Body.GetNode<Label>("Brand").HorizontalAlignment = HorizontalAlignment.Center;
        // Status is detached here and re-added after the survivors line, so it ends up below the
        // summary.
        Body.RemoveChild(Status);
        // The bond creature comes from the flow's chosen id, else the first SideA member, else the
        // first checkpoint survivor; an empty member or survivor list throws on index 0.
        var primaryId = flow.PrimaryBondDefinitionId ?? battle?.SideA.Members[0].Definition.Id ?? victory!.Survivors[0].DefinitionId;
        var primary = flow.Content.Creatures[primaryId];
        var bondCenter = new CenterContainer { Name = "VictoryBond" };
        Body.AddChild(bondCenter);
        var bond = new PanelContainer { CustomMinimumSize = new Vector2(236, 0) };
        using var bondStyle = FantasyTheme.Panel(PanelKind.Reward, won ? FantasyTokens.Gold : FantasyTokens.Border, 12);
        // The glow takes the creature's element colour: alpha 0.35 and size 16 on a win, 0.12 and
        // 4 on a loss.
        bondStyle.ShadowColor = new Color(CardStyle.ElementInfo(primary.Element).Color, won ? 0.35f : 0.12f);
        bondStyle.ShadowSize = won ? 16 : 4;
        bond.AddThemeStyleboxOverride("panel", bondStyle);
        bondCenter.AddChild(bond);
        var heroOfVictory = new VBoxContainer();
        heroOfVictory.AddThemeConstantOverride("separation", 8);
        bond.AddChild(heroOfVictory);
        heroOfVictory.AddChild(RitualPresentation.Text("VictoryBondBadge", "✦  GŁÓWNA WIĘŹ", 14, CardStyle.Gold));
        var portrait = _art = RitualPresentation.Portrait("VictoryArtwork", CreatureCharacterArtwork.Get(primary));
        // Portrait height is 168 when the screen is shorter than 800 and 214 otherwise; the
        // Resized handler below reapplies the same rule.
        portrait.CustomMinimumSize = new Vector2(212, Size.Y < 800f ? 168 : 214);
        heroOfVictory.AddChild(portrait);
        Resized += () => _art!.CustomMinimumSize = new Vector2(212, Size.Y < 800f ? 168 : 214);
        heroOfVictory.AddChild(RitualPresentation.Text("VictoryBondName", primary.DisplayName, 22));
        heroOfVictory.AddChild(RitualPresentation.Text("VictoryBondElement", CardStyle.ElementInfo(primary.Element).Name.ToUpperInvariant(), 14, CardStyle.ElementInfo(primary.Element).Color));
        Body.AddChild(RitualPresentation.Text("VictoryMoment",
            won ? "Ostatni cios ucichł. Jesteście tu razem."
                : "Jedna porażka nie kończy waszej podróży.",
            20));
        var bondMemory = Label("BondMemory", won ? flow.BondMemoryText : "Odpocznijcie i spróbujcie jeszcze raz.", 17);
        bondMemory.HorizontalAlignment = HorizontalAlignment.Center;
        // The loss text is never blank, so this hides the label only on a win with empty
        // BondMemoryText.
        bondMemory.Visible = !string.IsNullOrWhiteSpace(bondMemory.Text);
        Body.AddChild(bondMemory);
        SetMeta("bond_memory", won ? flow.BondMemoryText : "");
        SetMeta("main_bond_definition", primaryId.ToString());
        var opponentIdentity = flow.OpponentIdentity;
        if (opponentIdentity != null)
        {
            Body.AddChild(RitualPresentation.Text("ResultOpponent",
                opponentIdentity.Avatar.DisplayName + " · BOT · " + flow.OpponentEncounter.Difficulty.ToString().ToUpperInvariant(),
                14,
                CardStyle.Gold));
        }
        // Each stat prefers the checkpoint value and falls back to the live battle's.
        var summary = Label("Summary", $"{(victory?.Turns ?? battle!.Result.Turns)} tur  ·  Obrażenia {victory?.TotalDamage ?? battle!.TotalDamage}  ·  Magia {victory?.AbilityUses ?? battle!.AbilityUses}", 14);
        summary.HorizontalAlignment = HorizontalAlignment.Center;
        Body.AddChild(summary);
        // Checkpoint survivors are looked up by definition id for their names; otherwise SideA
        // members that are not knocked out are listed, and an empty list leaves just the prefix.
        var survivors = victory != null
            ? victory.Survivors.Select(survivor => flow.Content.Creatures[survivor.DefinitionId].DisplayName)
            : battle!.SideA.Members.Where(combatant => !combatant.IsKnockedOut).Select(combatant => combatant.Definition.DisplayName);
        var survivorsLabel = Label("Survivors", "U twego boku: " + string.Join(", ", survivors), 14);
        survivorsLabel.HorizontalAlignment = HorizontalAlignment.Center;
        Body.AddChild(survivorsLabel);
        Status.HorizontalAlignment = HorizontalAlignment.Center;
        Body.AddChild(Status);

        // Keep the irreversible victory save advancement visibly reachable on
        // compact landscape viewports where the vertical trophy cannot fit.
        var dock = new MarginContainer { Name = "VictoryActionDock" };
        AddChild(dock);
        // Anchored across the bottom; 156 is the starting reserve until FitResultViewport measures
        // the buttons.
        dock.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.BottomWide);
        dock.OffsetTop = -156;
        // Every side gets a 12 margin except top, which gets 4.
        foreach (var side in new[] { "left", "right", "top", "bottom" })
            dock.AddThemeConstantOverride($"margin_{side}", side == "top" ? 4 : 12);
        var actionPanel = new PanelContainer();
        using var actionStyle = FantasyTheme.Panel(PanelKind.BattleHud, FantasyTokens.Gold, 10);
        actionPanel.AddThemeStyleboxOverride("panel", actionStyle);
        dock.AddChild(actionPanel);
        _actions = new VBoxContainer();
        _actions.AddThemeConstantOverride("separation", 8);
        actionPanel.AddChild(_actions);
        var resultScroll = GetNode<ScrollContainer>("Scroll");
        // Reserves max(156, dock minimum height) at the bottom for both dock and scroll: a dock
        // needing 220 gives offsets of -220, while one needing 130 still gives -156, so scrolled
        // content never sits under the buttons.
        void FitResultViewport()
        {
            var reserve = Mathf.Max(156, dock.GetCombinedMinimumSize().Y);
            dock.OffsetTop = -reserve;
            resultScroll.OffsetBottom = -reserve;
        }
        dock.MinimumSizeChanged += FitResultViewport;

        // Campaign battles branch on the active node; otherwise the tutorial path applies.
        if (flow.CampaignBattleActive)
        {
            var nodeId = flow.ActiveCampaignNodeId;
            var node = CampaignCatalog.GetNode(nodeId);
            Body.AddChild(Label("RewardInfo", won
                ? $"Przejście przez „{node.DisplayName}” jest otwarte. Zabierzcie to odkrycie ze sobą."
                : $"Droga przez „{node.DisplayName}” wciąż czeka.", 16));
            if (won)
            {
                // Node "earth-2" gets its own status and button text; other nodes lead back to the
                // forest when exploring a zone, else to the atlas.
                Status.Text = nodeId == "earth-2" ? "Coś porusza się pośród popiołu…" : "Atlas pokaże wam dalszą drogę.";
                var continueButton = ResultButton("CampaignContinueButton", nodeId == "earth-2"
                    ? "ODKRYJ TO, CO OCALAŁO"
                    : flow.Profile.Exploration.InZone ? "WRÓĆ DO LASU" : "WRÓĆ DO ATLASU");
                _actions.AddChild(continueButton);
                continueButton.Pressed += () =>
                {
                    if (Leaving) return;
                    // The campaign win is saved only when pressed; on failure the player stays
                    // here with the error.
                    var victoryResult = flow.CompleteCampaignBattle();
                    if (!victoryResult.Success) { Status.Text = "Nie zapisano zwycięstwa: " + victoryResult.Error; return; }
                    Go(EosCreationSession.DestinationScene);
                };
            }
            else
            {
                Status.Text = "Możecie wrócić silniejsi dzięki temu, czego się nauczyliście.";
                var retry = ResultButton("CampaignRetryButton", "SPRÓBUJMY JESZCZE RAZ");
                _actions.AddChild(retry);
                retry.Pressed += () =>
                {
                    if (Leaving) return;
                    // Restarts the same node and goes back to the battle scene; a failed start
                    // shows its error.
                    var start = flow.StartCampaignBattle(nodeId, true);
                    if (!start.Success) { Status.Text = start.Error; return; }
                    Go("res://scenes/ui/TutorialBattle.tscn");
                };
                // Resting at the rose stone is offered only while exploration is inside a zone.
                if (flow.Profile.Exploration.InZone)
                {
                    var forest = ResultButton("ReturnToForestButton", "ODPOCZNIJ PRZY KAMIENIU RÓŻY");
                    _actions.AddChild(forest);
                    forest.Pressed += () =>
                    {
                        if (Leaving) return;
                        var returned = flow.ReturnToExplorationAfterDefeat();
                        if (!returned.Success) { Status.Text = returned.Error; return; }
                        Go(EosCreationSession.DestinationScene);
                    };
                }
            }
        }
        else
        {
            Body.AddChild(Label("RewardInfo", won
                ? "Za szczeliną czeka Kamienne Pogranicze. Wasze światło przetrwało pierwszą próbę."
                : "Więź nie gaśnie po jednej próbie. Możecie spróbować jeszcze raz.", 16));
            // The world-entry path needs both a win and the OpenWorldMap tutorial step; a
            // win at any other step falls through to the retry branch.
            if (won && flow.Profile.TutorialStep == TutorialStep.OpenWorldMap)
            {
                Status.Text = "Pierwszy ślad został z wami. Wyruszcie razem.";
                var next = ResultButton("ContinueButton", "WEJDŹ DO ŚWIATA");
                _actions.AddChild(next);
                next.Pressed += () =>
                {
                    if (Leaving) return;
                    // Navigates to the world-entry transition only if opening the map succeeds.
                    var openedMap = flow.OpenWorldMap();
                    if (!openedMap.Success) { Status.Text = "Nie zapisano: " + openedMap.Error; return; }
                    Go("res://scenes/ui/WorldEntryTransition.tscn");
                };
            }
            else
            {
                Status.Text = "Wróćcie do próby. Zapisany krok pozostaje zachowany.";
                var retry = ResultButton("RetryButton", "SPRÓBUJMY JESZCZE RAZ");
                _actions.AddChild(retry);
                retry.Pressed += () =>
                {
                    if (Leaving) return;
                    // A battle that cannot start keeps the player on this screen with a message.
                    try { flow.StartBattle(true); }
                    catch (InvalidOperationException) { Status.Text = "Nie można teraz rozpocząć walki."; return; }
                    Go("res://scenes/ui/TutorialBattle.tscn");
                };
            }
        }
        // Added last in every branch, so it always sits at the bottom of the dock.
        var back = ResultButton("BackButton", "WRÓĆ DO MENU");
        _actions.AddChild(back);
        // Unlike the other buttons, this handler does not check Leaving.
        back.Pressed += () => Go(BackPath);
        // Called once after all buttons exist; later changes come through MinimumSizeChanged.
        FitResultViewport();
        // With ReduceMotion on, no tween is created and the panel stays fully opaque.
        if (!flow.Profile.Settings.ReduceMotion)
        {
            bondCenter.Modulate = new Color(1, 1, 1, 0.85f);
            _entrance = CreateTween();
            // Fades the bond panel's alpha from 0.85 to 1 over 0.48 seconds.
            PresentationLifetime.Property(_entrance, bondCenter, "modulate:a", 1f, 0.48, Tween.TransitionType.Sine);
        }
    }

    private static Button ResultButton(string name, string text)
    {
        var button = Button(name, text);
        // The name decides the style: only "BackButton" is secondary, every other result button is
        // primary.
        FantasyTheme.StyleButton(button, name == "BackButton" ? ButtonVariant.Secondary : ButtonVariant.Primary);
        button.CustomMinimumSize = new Vector2(0, 52);
        button.AddThemeFontSizeOverride("font_size", 16);
        return button;
    }

    /// <summary>
    /// Stops a fade still running if the screen is removed before it ends.
    /// </summary>
    public override void _ExitTree() => PresentationLifetime.Stop(ref _entrance);
}
