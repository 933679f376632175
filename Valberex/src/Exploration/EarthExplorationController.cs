/*
 * Builds and runs the Earth exploration scene. On ready it checks that the shared session is
 * headed for exploration, then builds the world, the player at a cleaned-up saved pose, the
 * discovery markers and the HUD, and unlocks input only after two physics frames and any scene
 * travel have finished. Each frame, _Process picks the nearest eligible discovery and uses it to
 * drive the HUD prompt, the cursor context, shard auto-pickup, the periodic pose autosave and the
 * world mood. InteractNearest sends the chosen discovery to the session's exploration service, and
 * RefreshState then re-reads the profile to mark discoveries done, open the portal and update HUD
 * progress. Composition failures, and failed navigation when leaving or travelling to battle,
 * replace the scene with a styled recovery panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valberex.Application;
using Valberex.Domain;
using Valberex.Eos;
using Valberex.Exploration.Player;
using Valberex.Exploration.UI;
using Valberex.Exploration.World;
using Valberex.UI.Design;

namespace Valberex.Exploration;

public partial class EarthExplorationController : Node3D
{
    /// <summary>
    /// Holds discoveries in creation order, and both _Process and InteractNearest scan this list to
    /// find the nearest one.
    /// </summary>
    private readonly List<EarthDiscovery> _discoveries = new();
    /// <summary>
    /// This is set only after _Ready confirms the exploration destination, so every later `_flow!`
    /// relies on that check having passed.
    /// </summary>
    private PlayableSession? _flow;
    /// <summary>
    /// This is the nearest eligible discovery within prompt range, recomputed each frame; _Process
    /// compares it with the previous frame's value to detect a change.
    /// </summary>
    private EarthDiscovery? _nearest;
    /// <summary>
    /// Leave sets _leaving and encounter start sets _interacting, and this class never clears
    /// either; both keep input locked and stop the per-frame logic.
    /// </summary>
    private bool _leaving, _interacting;
    /// <summary>
    /// The ambient mood last chosen by _Process, which is restored after a pause or a memory
    /// display.
    /// </summary>
    private string _mood = "arrival";
    /// <summary>
    /// Seconds accumulated toward the next autosave check; it resets each time it reaches 5.
    /// </summary>
    private double _autosave;
    /// <summary>
    /// The last pose that was saved successfully; the autosave compares against it so that it skips
    /// saves when the player has barely moved.
    /// </summary>
    private ExplorationPose? _savedPose;
    public EosExplorerController Player { get; private set; } = null!;
    public EarthWorld World { get; private set; } = null!;
    public ExplorationHud Hud { get; private set; } = null!;
    public bool ReadyForControl { get; private set; }
    public IReadOnlyList<EarthDiscovery> Discoveries => _discoveries;

    /// <summary>
    /// The metadata set here lets readiness be inspected on the node, and presentation_ready stays
    /// false until both the world and the character report ready.
    /// </summary>
    public override async void _Ready()
    {
        SetMeta("presentation_ready", false);
        SetMeta("zone_id", EarthExplorationCatalog.ZoneId);
        SetMeta("requires_physics_composition", true);
        var flow = EosCreationSession.Flow;
        // With no flow the scene goes to the main menu; a flow bound elsewhere goes to its own
        // destination scene. The call is deferred so that it runs after _Ready returns.
        if (flow == null || flow.Destination != PlayableDestination.Exploration)
        {
            Callable.From(async () => await SceneContinuity.Navigate(
                this, EosCreationSession.Flow == null ? "res://scenes/ui/MainMenu.tscn" : EosCreationSession.DestinationScene))
                .CallDeferred();
            return;
        }
        _flow = flow;
        try
        {
            EarthInput.Ensure();
            // A follow-up scene that fails to preload throws into the catch, so the styled
            // fallback appears instead of a forest that cannot continue the journey.
            foreach (var required in new[] { "TutorialBattle", "BattleResult",
                "CardReveal", "WorldMap" })
                if (SceneContinuity.Preload("res://scenes/ui/" + required + ".tscn") == null)
                    throw new InvalidOperationException("Missing journey scene.");
            World = new EarthWorld();
            AddChild(World);
            World.BuildWorld();
            // The saved pose is cleaned up before the player spawns, and the input lock holds
            // until the readiness wait below completes.
            var pose = SafePose(_flow.Profile.Exploration.Pose);
            Player = new EosExplorerController { Name = "EosExplorer", Position = new Vector3(pose.X, pose.Y, pose.Z),
                Rotation = new Vector3(0, pose.BodyYaw, 0), CameraYaw = pose.CameraYaw,
                CameraPitch = pose.CameraPitch, InputLocked = true };
            Player.Configure(_flow.Profile.Eos);
            AddChild(Player);
            BuildDiscoveries();
            var ui = new CanvasLayer { Name = "EarthHudLayer", Layer = 20 };
            AddChild(ui);
            Hud = new ExplorationHud();
            // A null primary bond id or a missing creature entry throws here, which ends in the
            // fallback.
            Hud.Configure(_flow.Content.Creatures[_flow.PrimaryBondDefinitionId!.Value].DisplayName,
                _flow.Profile.Settings.ReduceMotion);
            ui.AddChild(Hud);
            Hud.InteractRequested += () => InteractNearest();
            Hud.RecenterRequested += () => Player.Recenter();
            Hud.CameraDragged += delta => Player.Orbit(delta);
            // Unpausing keeps input locked while leaving, interacting or not yet ready. Pausing
            // switches to the pause mood and saves the pose, and unpausing restores the current
            // mood.
            Hud.PauseChanged += paused => { Player.InputLocked = paused || _leaving || _interacting || !ReadyForControl;
                World.SetMood(paused ? "pause" : _mood); if (paused) SavePosition(); };
            Hud.AtlasRequested += () => Leave(false);
            RefreshState();
            // Throwing sends an incomplete composition to the fallback panel instead of opening a
            // half-built scene.
            if (!World.ReadyForControl || !Player.IsPresentationReady) throw new InvalidOperationException("The forest or its focal character is incomplete.");
            SetMeta("presentation_ready", World.ReadyForControl && Player.IsPresentationReady);
            SetMeta("first_frame_has_environment", World.ReadyForControl);
            SetMeta("first_frame_has_character", Player.IsPresentationReady);
            SetMeta("owned_3d_asset", "res://assets/3d/eos/eos-explorer.glb");SetMeta("art_state", "TEMPORARY");
            // Gameplay opens only after two physics frames and shared travel veil finish.
            await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
            await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
            // Polls once per process frame while travel is reported; if the node leaves the tree
            // meanwhile, composition stops without unlocking input.
            while (IsInsideTree() && (SceneContinuity.Instance?.Traveling ?? false))
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
            if (!IsInsideTree()) return;
            ReadyForControl = World.ReadyForControl && Player.IsPresentationReady;
            Player.InputLocked = !ReadyForControl; Hud.SetLocked(!ReadyForControl);
            SetMeta("ready_for_control", ReadyForControl);
            // Sets the baseline for the autosave distance check, so the first 5-second check does
            // not re-save an unchanged pose.
            _savedPose = CapturePose();
            // The arrival message depends on whether any encounter has already been completed.
            Hud.Notify(_flow.Profile.Exploration.CompletedEncounterIds.Count > 0
                ? "Las rozpoznaje wasz powrót. Ślady prób pozostały w kamieniu." : "Korony drzew rozstępują się w świetle. Podążajcie za szeptem wody.");
        }
        catch (Exception ex)
        {
            // Any exception from input setup through the first notification ends here and shows
            // the recovery panel.
            GD.PushError("Earth composition failed: " + ex.Message);
            BuildStyledFallback();
        }
    }

    /// <summary>
    /// Shows a full-screen recovery panel on layer 40, above the HUD's layer 20. By default it
    /// returns to the world map, and a failed battle travel passes the battle scene and a resume
    /// label instead.
    /// </summary>
    private void BuildStyledFallback(string destination = "res://scenes/ui/WorldMap.tscn",
        string action = "WRÓĆ DO ATLASU")
    {
        ReadyForControl = false;
        if (Player != null) Player.InputLocked = true;
        Hud?.SetLocked(true);
        var layer = new CanvasLayer(); layer.Layer = 40; AddChild(layer);
        var panel = new PanelContainer(); layer.AddChild(panel);
        panel.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        using var style = FantasyTheme.Panel(PanelKind.Hero, FantasyTokens.Ether, 24); panel.AddThemeStyleboxOverride("panel", style);
        var content = new VBoxContainer(); content.Alignment = BoxContainer.AlignmentMode.Center; panel.AddChild(content);
        var text = new Label { Text = "VALBEREX\nLas czeka za mgłą. Wasza historia pozostaje zapisana.",
            AutowrapMode = TextServer.AutowrapMode.WordSmart, HorizontalAlignment = HorizontalAlignment.Center,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        FantasyTheme.StyleLabel(text, TextRole.Heading, FantasyTokens.Gold); content.AddChild(text);
        var back = new Button { Name = "EarthRecoveryButton", Text = action };
        FantasyTheme.StyleButton(back, ButtonVariant.Secondary); content.AddChild(back);
        back.Pressed += async () =>
        {
            // For the world map, a profile still marked as in the zone must first record a
            // non-portal leave; if that fails, the press does nothing.
            if (destination.EndsWith("WorldMap.tscn", StringComparison.Ordinal) && _flow!.Profile.Exploration.InZone &&
                !_flow.Exploration.Leave(false).Success) return;
            back.Disabled = true;
            // The button stays disabled while navigating and is re-enabled only when navigation
            // fails, which blocks double presses but allows a retry.
            if (!await SceneContinuity.Navigate(this, destination)) back.Disabled = false;
        };
        // The panel counts as presented while control stays unavailable.
        SetMeta("styled_fallback", true); SetMeta("presentation_ready", true); SetMeta("ready_for_control", false);
    }

    /// <summary>
    /// Clamps X and Z to ±75, moves positions that lie within 3.3 of the stream centerline out to
    /// 4.2 on the same side (except within 1.7 of x = -12 or x = 35), sets Y on the terrain plus
    /// 0.04 and clamps pitch. Example: X = 80 and Z = c + 1, where c = StreamCenterAt(75), give X =
    /// 75 and Z = c + 4.2.
    /// </summary>
    public static ExplorationPose SafePose(ExplorationPose saved)
    {
        var x = Mathf.Clamp(saved.X, -75f, 75f);
        var z = Mathf.Clamp(saved.Z, -75f, 75f);
        var center = EarthWorld.StreamCenterAt(x);
        if (Mathf.Abs(z - center) < 3.3f && Mathf.Abs(x + 12) > 1.7f && Mathf.Abs(x - 35) > 1.7f)
            z = center + (z >= center ? 4.2f : -4.2f);
        return new ExplorationPose(x, EarthWorld.HeightAt(x, z) + 0.04f, z, saved.BodyYaw, saved.CameraYaw,
            Mathf.Clamp(saved.CameraPitch, EosExplorerController.MinimumCameraPitch, EosExplorerController.MaximumCameraPitch));
    }
    /// <summary>
    /// Body yaw is read from the player's visual root, while _Ready applies the saved BodyYaw to
    /// the player node's rotation.
    /// </summary>
    public ExplorationPose CapturePose() => new(Player.Position.X, Player.Position.Y, Player.Position.Z,
        Player.VisualRoot.Rotation.Y, Player.CameraYaw, Player.CameraPitch);

    /// <summary>
    /// The 2D location's Y component becomes world Z, and height comes from the terrain at that
    /// point; hyphens in ids become underscores in node names.
    /// </summary>
    private EarthDiscovery AddDiscovery(string id, string kind, Vector2 location, string prompt)
    {
        var d = new EarthDiscovery { Name = id.Replace('-', '_'), Id = id, Kind = kind, Prompt = prompt,
            Position = new Vector3(location.X, EarthWorld.HeightAt(location.X, location.Y), location.Y) };
        AddChild(d); _discoveries.Add(d); return d;
    }

    private void BuildDiscoveries()
    {
        // These twelve positions are indexed in step with ShardIds, so that catalog needs at least
        // twelve entries, matching the total of 12 that RefreshState passes to the HUD.
        Vector2[] shards =
        {
            new(-2,59), new(-15,49), new(-27,41), new(-14,27),
            new(-14,14), new(-15,-3), new(10,-14), new(24,-26),
            new(30,31), new(38,9), new(48,-27), new(8,-56)
        };
        for (var i = 0; i < shards.Length; i++)
            AddDiscovery(EarthExplorationCatalog.ShardIds[i], "shard", shards[i],
                "ZBIERZ ODŁAMEK SZCZELINY");
        AddDiscovery("earth-memory-rose", "memory", new(48,-35), "DOTKNIJ ECHA RÓŻY");
        AddDiscovery("rose-stone", "checkpoint", new(0,-10), "ODPOCZNIJ PRZY KAMIENIU RÓŻY");
        AddDiscovery("earth-2", "earth-encounter", new(-20,5), "ODPOWIEDZ STRAŻNIKOWI");
        AddDiscovery("earth-3", "bot", new(12,-48), "PODEJMIJ PRÓBĘ PODRÓŻNIKA");
        AddDiscovery("earth-portal", "portal", new(0,-65), "OTWÓRZ PRZEJŚCIE DO ATLASU");
        // The guardian and bot avatars are only scenery placed near their encounter discoveries;
        // they are not in _discoveries, so nothing here makes them interactable.
        var guardian = new EosWorldAvatar { Name = "ElementalGuardian", Position = At(-21.6f, 3.7f),
            Rotation = new Vector3(0, 0, 0) };
        guardian.ConfigureGuardian(); AddChild(guardian);
        var variant = _flow!.Roster.ForCampaignNode("earth-3");
        var traveler = _flow.Roster.FindIdentity(variant.IdentityId);
        var botAvatar = new EosWorldAvatar { Name = "BotTraveler", Position = At(13.6f, -49.5f),
            Rotation = new Vector3(0, -0.3f, 0) };
        botAvatar.Configure(traveler.Avatar); AddChild(botAvatar);
        // One floating badge is made per encounter id: "earth-2" gets the guardian text and
        // position, and every other id gets the traveler layout at (12, -49.5).
        foreach (var encounter in EarthExplorationCatalog.EncounterIds)
        {
            var variantData = _flow.Roster.ForCampaignNode(encounter);
            var identity = _flow.Roster.FindIdentity(variantData.IdentityId);
            var badge = new Label3D { Name = "WorldBotBadge_" + encounter,
                Text = (encounter == "earth-2" ? "STRAŻNIK ŻYWIOŁU\nPróba " : "PODRÓŻNIK EOS\n") +
                    identity.Avatar.DisplayName + " · BOT · " + variantData.Difficulty,
                Position = (encounter == "earth-2" ? At(-20f, 3.7f) : At(12f, -49.5f)) + Vector3.Up * 2.4f,
                FontSize = 34, PixelSize = 0.005f, Modulate = FantasyTokens.GoldBright,
                Billboard = BaseMaterial3D.BillboardModeEnum.Enabled, NoDepthTest = false, OutlineSize = 8 };
            AddChild(badge);
        }
    }

    private static Vector3 At(float x, float z) => new(x, EarthWorld.HeightAt(x, z), z);

    /// <summary>
    /// Completion is taken from the saved profile rather than from node state, so this can run
    /// after any service call. A checkpoint counts as done only while it is the current checkpoint.
    /// </summary>
    private void RefreshState()
    {
        var state = _flow!.Profile.Exploration;
        foreach (var discovery in _discoveries)
        {
            var done = discovery.Kind switch
            {
                "shard" => state.CollectedShardIds.Contains(discovery.Id),
                "memory" => state.MemoryDiscovered,
                "earth-encounter" or "bot" => state.CompletedEncounterIds.Contains(discovery.Id),
                "checkpoint" => state.CheckpointId == discovery.Id,
                "portal" => state.PortalCompleted,
                _ => false
            };
            discovery.SetCompleted(done);
        }
        // The portal opens only when exactly two encounters are completed.
        World.SetPortalOpen(state.CompletedEncounterIds.Count == 2);
        Hud.SetProgress(state.CollectedShardIds.Count, 12);
        // The objective text moves on with the number of completed encounters; any count above 1
        // uses the final text.
        Hud.SetObjective(state.CompletedEncounterIds.Count switch
        {
            0 => "Wsłuchaj się w las. Znajdź strażnika za kamiennym mostem.",
            1 => "Odnajdź stare ruiny i podróżnika za śladem Złotej Róży.",
            _ => "Obie próby ucichły. Otwórz przejście pod złotym łukiem."
        });
        // Progress is mirrored into metadata for inspection.
        SetMeta("collected_shards", state.CollectedShardIds.Count);
        SetMeta("memory_discovered", state.MemoryDiscovered);
        SetMeta("completed_encounters", state.CompletedEncounterIds.Count);
        SetMeta("portal_completed", state.PortalCompleted);
    }

    /// <summary>
    /// Copies touch input into the player every physics frame and recomputes the lock, so a pause
    /// or travel that starts elsewhere takes effect at once.
    /// </summary>
    public override void _PhysicsProcess(double delta)
    {
        if (!ReadyForControl || Player == null || Hud == null) return;
        Player.TouchMove = Hud.MoveVector; Player.TouchRun = Hud.RunHeld;
        Player.InputLocked = Hud.Paused || _leaving || _interacting ||
            (SceneContinuity.Instance?.Traveling ?? false);
    }

    public override void _Process(double delta)
    {
        // While leaving, interacting or paused, the prompt, autosave and mood all freeze at their
        // last values.
        if (!ReadyForControl || _leaving || _interacting || Hud.Paused) return;
        var previousNearest = _nearest;
        // A discovery qualifies if it is visible and either not completed or a checkpoint or
        // portal. Shards need 2.1 units and other kinds 3.1; for example, a shard at 2.5 is
        // ignored but a checkpoint at 2.5 qualifies.
        _nearest = _discoveries.Where(d => d.Visible && (d.Kind is "checkpoint" or "portal" || !d.Completed))
            .Select(d => (d, Distance: d.GlobalPosition.DistanceTo(Player.GlobalPosition)))
            .Where(d => d.Distance <= (d.d.Kind == "shard" ? 2.1f : 3.1f))
            .OrderBy(d => d.Distance).Select(d => d.d).FirstOrDefault();
        // Clears any notification when the nearest discovery newly becomes an encounter or the
        // portal.
        if (_nearest != previousNearest && _nearest?.Kind is "earth-encounter" or "bot" or "portal") Hud.DismissNotification();
        // The prompt still shows but is unavailable for the portal before two encounters are
        // complete, and for an encounter whose campaign node is not Unlocked.
        var interactionAvailable = _nearest != null && (_nearest.Kind != "portal" ||
            _flow!.Profile.Exploration.CompletedEncounterIds.Count == 2) &&
            (!(_nearest.Kind is "earth-encounter" or "bot") ||
            _flow!.Profile.Campaign.GetState(_nearest.Id) == CampaignNodeState.Unlocked);
        Hud.SetInteraction(_nearest?.Prompt ?? "", interactionAvailable);
        MagicCursor.Instance?.SetContext(Player.CameraDragging ? "CAMERA_DRAG"
            : _nearest == null ? "DEFAULT" : interactionAvailable ? "INTERACT" : "FORBIDDEN");
        // A shard within 1.1 units is collected without pressing interact, going through the same
        // checks in InteractNearest.
        if (_nearest is { Kind: "shard" } shard && shard.GlobalPosition.DistanceTo(Player.GlobalPosition) < 1.1f)
            InteractNearest();
        _autosave += delta;
        // Every 5 seconds the pose is saved only if it moved more than 0.4 units or camera yaw
        // changed by more than 0.1; a 0.3-unit move with the same yaw just resets the timer.
        if (_autosave >= 5.0)
        {
            _autosave = 0;
            var p = CapturePose();
            if (_savedPose == null || (new Vector3(p.X - _savedPose.X, p.Y - _savedPose.Y, p.Z - _savedPose.Z).Length() > 0.4f
                || Math.Abs(p.CameraYaw - _savedPose.CameraYaw) > 0.1f))
                SavePosition();
        }
        // Mood priority: a nearby encounter or bot, then the band where |Z - 20| < 8, then within
        // 15 of (28, -22), otherwise exploration. The world is told only when the mood changes.
        var mood = _nearest?.Kind == "earth-encounter" ? "elemental" : _nearest?.Kind == "bot" ? "encounter"
            : Mathf.Abs(Player.Position.Z - 20f) < 8f ? "stream" : Player.Position.DistanceTo(At(28,-22)) < 15f ? "ruins" : "exploration";
        if (_mood != mood) { _mood = mood; World.SetMood(_mood); }
    }

    /// <summary>
    /// Re-selects the nearest discovery with a single 3.1 limit for every kind, so it can act
    /// without a prior _Process pass, as when triggered from the HUD.
    /// </summary>
    public bool InteractNearest()
    {
        if (!ReadyForControl || Hud.Paused || _leaving) return false;
        if (_interacting || (SceneContinuity.Instance?.Traveling ?? false)) return false;
        var nearest = _discoveries.Where(d => d.Visible && (d.Kind is "checkpoint" or "portal" || !d.Completed))
            .OrderBy(d => d.GlobalPosition.DistanceTo(Player.GlobalPosition)).FirstOrDefault();
        if (nearest == null || nearest.GlobalPosition.DistanceTo(Player.GlobalPosition) > 3.1f) return false;
        _nearest = nearest;
        // The pose is saved before any action so that the stored position matches the interaction
        // point; a failed save cancels the interaction.
        if (!SavePosition()) return false;
        OnboardingResult result;
        switch (nearest.Kind)
        {
            case "shard":
                result = _flow!.Exploration.Collect(nearest.Id);
                if (result.Success) { Player.React(); World.PlayCue("discovery"); Hud.Notify("Odłamek Szczeliny odpowiada waszej aurze. Ślad zostaje z wami."); }
                break;
            case "memory":
                result = _flow!.Exploration.DiscoverMemory();
                if (result.Success) { Player.React(); World.PlayCue("memory"); Hud.ShowMemory(EarthExplorationCatalog.MemoryText, () => World.SetMood(_mood)); World.SetMood("memory"); }
                break;
            case "checkpoint":
                result = _flow!.Exploration.SetCheckpoint(nearest.Id);
                if (result.Success) { Player.React(); World.PlayCue("discovery"); Hud.Notify("Kamień Róży zachowa miejsce odpoczynku po nieudanej próbie."); }
                break;
            case "earth-encounter":
            case "bot":
                // The encounter receives the current pose. On success _interacting stays set and
                // input stays locked for the scene change.
                result = _flow!.StartExplorationEncounter(nearest.Id, CapturePose());
                if (!result.Success) break;
                _interacting = true;
                World.SetMood("encounter"); World.PlayCue("encounter");
                TravelToBattle();
                break;
            case "portal":
                // The portal repeats the two-encounter gate here because the HUD event can arrive
                // whatever the prompt showed.
                if (_flow!.Profile.Exploration.CompletedEncounterIds.Count != 2) { Hud.Notify("Portal czeka na obie próby więzi."); return false; }
                Leave(true); return true;
            default: return false;
        }
        // Failures show the service's error; success re-reads the profile so markers, the portal
        // and the HUD update.
        if (!result.Success) { Hud.Notify(result.Error); return false; }
        RefreshState(); return true;
    }

    /// <summary>
    /// Fire-and-forget travel with input locked. If navigation fails, the recovery panel offers
    /// another try at the battle scene, and _interacting is still set.
    /// </summary>
    private async void TravelToBattle()
    {
        Hud.SetLocked(true); Player.InputLocked = true;
        if (!await SceneContinuity.Navigate(this, "res://scenes/ui/TutorialBattle.tscn"))
        {
            Hud.Notify("Szczelina czeka. Zapisana próba wznowi się po wczytaniu.");
            BuildStyledFallback("res://scenes/ui/TutorialBattle.tscn", "WZNÓW ZAPISANĄ PRÓBĘ");
        }
    }

    /// <summary>
    /// Returns false without a message when not ready; _savedPose advances only when the service
    /// accepts the pose.
    /// </summary>
    public bool SavePosition()
    {
        if (Player == null || _flow == null || !ReadyForControl) return false;
        var pose = CapturePose();
        var save = _flow.Exploration.SavePose(pose);
        if (!save.Success) { Hud.Notify("Nie zapisano śladu. Ponów interakcję: " + save.Error); return false; }
        _savedPose = pose;
        return true;
    }

    /// <summary>
    /// The portal argument is true from the portal and false from the atlas button. The pose is
    /// saved first when ready, and the service must accept the leave before _leaving locks the
    /// scene; a failed navigation shows the world-map fallback.
    /// </summary>
    private async void Leave(bool portal)
    {
        if (_leaving || _flow == null) return;
        if (Player != null && ReadyForControl && !SavePosition()) return;
        var result = _flow.Exploration.Leave(portal);
        if (!result.Success) { Hud?.Notify(result.Error); return; }
        _leaving = true; Hud?.SetLocked(true);
        if (Player != null) Player.InputLocked = true; World?.SetMood("portal"); World?.PlayCue("portal");
        if (!await SceneContinuity.Navigate(this, "res://scenes/ui/WorldMap.tscn"))
            BuildStyledFallback();
    }

    /// <summary>
    /// Resets the shared cursor so that a context set during exploration does not remain after the
    /// scene exits.
    /// </summary>
    public override void _ExitTree() => MagicCursor.Instance?.SetContext("DEFAULT");
}
