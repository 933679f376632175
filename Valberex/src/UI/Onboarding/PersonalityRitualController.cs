/*
 * Runs a three-question personality ritual during Eos creation, building its Godot control tree in
 * code and redrawing it from the answers already stored in the session. _Ready sends the player
 * straight to the destination scene when the profile already has starter cards; otherwise it lays
 * out the screen and calls RenderMoment, which uses the number of stored answers to pick what to
 * show. Each answer button calls Answer, which saves the choice through EosCreationSession, then
 * fades the body out, re-renders and fades it back in, with _changing blocking input until the
 * fade-in ends. The back button, the cancel action and the OS back request all go through
 * HandleBack.
 */
using Godot;
using Valberex.Domain;
using Valberex.Eos;
using Valberex.UI.Design;
using Valberex.UI.Eos;
using Valberex.UI.Playable;

namespace Valberex.UI.Onboarding;

public partial class PersonalityRitualController : PlayableScreen
{
    /// <summary>
    /// Questions, Answers and Whispers are indexed by the count of stored answers, so each needs
    /// one entry per question, and each Answers row needs one text per button in _answers.
    /// </summary>
    private static readonly string[] Questions =
    [
        "Przed tobą otwiera się nieznana droga.\nCo robisz?",
        "Co jest warte\nnajwiększej ceny?",
        "Gdy świat zaczyna pękać…"
    ];

    private static readonly string[][] Answers =
    [
        ["Idę pierwszy.", "Obserwuję, zanim ruszę.", "Nie pozwolę nikomu iść samotnie."],
        ["Wolność.", "Wiedza.", "Więź."],
        ["Walczę.", "Próbuję go zrozumieć.", "Chronię to, co pozostało."]
    ];

    private static readonly string[] Whispers =
    [
        "Szczelina milknie. Świat czeka na twój pierwszy krok.",
        "Każda droga pozostawia ślad. Co ze sobą zabierzesz?",
        "Za horyzontem drży światło. Jeszcze możesz odpowiedzieć."
    ];

    private MarginContainer _margin = null!;
    private Label _question = null!;
    private Label _progress = null!;
    private Label _whisper = null!;
    private VBoxContainer _answerGroup = null!;
    /// <summary>
    /// RenderMoment reads Answers[index][answer] for each of these buttons, so an Answers row
    /// shorter than this array would throw.
    /// </summary>
    private readonly Button[] _answers = new Button[3];
    private Button _continue = null!;
    private EosRitualPortrait _eos = null!;
    private Tween? _transition;
    /// <summary>
    /// Set after an answer is saved and cleared by the tween's last callback; while it is set,
    /// answer, continue and back presses are ignored.
    /// </summary>
    private bool _changing;
    private bool _reduceMotion;

    protected override string BackPath => "res://scenes/ui/CreateEos.tscn";

    public override void _Ready()
    {
        if (!RequireSession()) return;
        var flow = EosCreationSession.Flow;
        // A non-empty starter card list means this step is already done, so the screen redirects
        // before building anything.
        if (flow.Profile.StarterCardIds.Count != 0)
        {
            Go(EosCreationSession.DestinationScene);
            return;
        }

        _reduceMotion = flow.Profile.Settings.ReduceMotion;
        RitualPresentation.Background(this);
        var scroll = new ScrollContainer { Name = "Scroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true };
        AddChild(scroll);
        scroll.SetAnchorsAndOffsetsPreset(global::Godot.Control.LayoutPreset.FullRect);
        _margin = new MarginContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ExpandFill };
        scroll.AddChild(_margin);
        Body = new VBoxContainer { Name = "RitualContent", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        Body.AddThemeConstantOverride("separation", 12);
        _margin.AddChild(Body);
        Body.AddChild(RitualPresentation.Text("Brand", "V A E L O R I A   /   E C H O   O B E C N O Ś C I", 12, FantasyTokens.Ether));
        _progress = RitualPresentation.Text("QuestionProgress", "", 13, FantasyTokens.Muted);
        Body.AddChild(_progress);
        var presence = new CenterContainer { Name = "EosPresence", MouseFilter = MouseFilterEnum.Ignore };
        Body.AddChild(presence);
        _eos = new EosRitualPortrait { Name = "RitualEos", ReduceMotion = _reduceMotion };
        presence.AddChild(_eos);
        _eos.Bind(flow.Profile.Eos);
        _question = RitualPresentation.Text("QuestionText", "", 30);
        Body.AddChild(_question);
        _whisper = RitualPresentation.Text("WorldWhisper", "", 14, FantasyTokens.Muted);
        Body.AddChild(_whisper);
        _answerGroup = new VBoxContainer { Name = "Answers" };
        _answerGroup.AddThemeConstantOverride("separation", 10);
        Body.AddChild(_answerGroup);
        for (var index = 0; index < _answers.Length; index++)
        {
            // A C# for loop shares one variable across iterations, so without this copy every
            // handler would see the final value 3.
            var answer = index;
            var button = RitualPresentation.Action("Answer" + index, "", FantasyTokens.Ether, _reduceMotion);
            _answers[index] = button;
            _answerGroup.AddChild(button);
            button.Pressed += () => Answer(answer);
        }
        _continue = RitualPresentation.Action("ContinueButton", "PÓJDŹ ZA ECHEM", FantasyTokens.Gold, _reduceMotion);
        Body.AddChild(_continue);
        _continue.Pressed += () =>
        {
            if (!_changing && EosCreationSession.Flow.Profile.Eos.Personality.IsComplete) Go("res://scenes/ui/StarterSelection.tscn");
        };
        Status = RitualPresentation.Text("Status", "", 14, FantasyTokens.Danger);
        Status.Visible = false;
        Body.AddChild(Status);
        var back = RitualPresentation.Action("BackButton", "POWRÓĆ DO SWOJEGO EOS", FantasyTokens.Border, _reduceMotion);
        back.CustomMinimumSize = new global::Godot.Vector2(0, 48);
        Body.AddChild(back);
        back.Pressed += HandleBack;
        // Layout is recomputed on every resize; _ExitTree removes this handler.
        Resized += ResizeRitual;
        ResizeRitual();
        RenderMoment();
    }

    private void ResizeRitual()
    {
        if (_margin is null) return;
        var phone = Size.X < 700;
        // Gutters centre a band of about 920 px: a width of 1400 gives 480 / 2 = 240 px, and a
        // width of 900 gives -10, which is clamped up to 32.
        var gutter = phone ? 20 : Mathf.Clamp((int)(Size.X - 920) / 2, 32, 360);
        foreach (var edge in new[] { "left", "right" }) _margin.AddThemeConstantOverride("margin_" + edge, gutter);
        foreach (var edge in new[] { "top", "bottom" }) _margin.AddThemeConstantOverride("margin_" + edge, phone ? 24 : 20);
        // The portrait is 30% of the screen height, clamped to 180–340 px, at 0.86 of that width;
        // a height of 800 gives 240 by 206.4.
        var eosSize = Mathf.Clamp(Size.Y * 0.30f, 180f, 340f);
        _eos.CustomMinimumSize = new global::Godot.Vector2(eosSize * 0.86f, eosSize);
        _question.AddThemeFontSizeOverride("font_size", phone ? 25 : 32);
        foreach (var answer in _answers)
        {
            answer.CustomMinimumSize = new global::Godot.Vector2(0, phone ? 64 : 58);
            answer.AddThemeFontSizeOverride("font_size", phone ? 16 : 18);
        }
    }

    private void RenderMoment()
    {
        var eos = EosCreationSession.Flow.Profile.Eos;
        // The number of stored answers is the index of the next question; one stored answer shows
        // Questions[1] and the progress text "2 / 3".
        var index = eos.Personality.Answers.Count;
        _eos.Bind(eos);
        Status.Visible = false;
        var complete = eos.Personality.IsComplete;
        _answerGroup.Visible = !complete;
        _continue.Visible = complete;
        _progress.Text = complete ? "✦   ŚWIAT ODPOWIADA   ✦" : $"E C H O   {index + 1}   /   3";
        _question.Text = complete
            ? "Valberex cię usłyszała."
            : Questions[index];
        _whisper.Text = complete
            ? "Po drugiej stronie coś rozpoznaje twoją obecność.\nNie musisz iść dalej samotnie."
            : Whispers[index];
        SetMeta("onboarding_stage", complete ? "valberex-heard-you" : "question-" + (index + 1));
        SetMeta("question_index", index);
        if (complete)
        {
            // The portrait reacts only when the completed personality yields a recommended
            // element.
            if (eos.Personality.RecommendedElement is { } recommendation) _eos.React(recommendation);
            _continue.GrabFocus();
            return;
        }
        for (var answer = 0; answer < _answers.Length; answer++)
        {
            _answers[answer].Text = "✧   " + Answers[index][answer];
            _answers[answer].Disabled = false;
        }
        _answers[0].GrabFocus();
    }

    private void Answer(int answer)
    {
        if (Leaving || _changing) return;
        var flow = EosCreationSession.Flow;
        // Presses that arrive after all questions are answered are dropped here.
        if (flow.Profile.Eos.Personality.IsComplete) return;
        // The current answer count is sent as the question index, so the answer is stored against
        // the question on screen.
        var result = EosCreationSession.AnswerPersonality(flow.Profile.Eos.Personality.Answers.Count, answer);
        // On failure the buttons stay enabled and _changing stays false, so the player can choose
        // again.
        if (!result.Success)
        {
            Status.Text = "Twoje echo nie zostało zachowane. " + result.Error;
            Status.Visible = true;
            return;
        }
        _changing = true;
        foreach (var button in _answers) button.Disabled = true;
        // Kills any earlier tween so two fades never drive the body's alpha at once.
        ReleaseTransition();
        _transition = CreateTween();
        // The tween runs its steps in order: fade to 0.08 alpha, re-render unless leaving, fade
        // back to full alpha, then clear _changing. Reduce motion shortens both fades to 0.01 s.
        using var fade = _transition.TweenProperty(Body, "modulate:a", 0.08f, _reduceMotion ? 0.01 : 0.18);
        using var change = _transition.TweenCallback(Callable.From(() => { if (!Leaving) RenderMoment(); }));
        using var reveal = _transition.TweenProperty(Body, "modulate:a", 1f, _reduceMotion ? 0.01 : 0.32);
        using var unlock = _transition.TweenCallback(Callable.From(() => _changing = false));
    }

    private void HandleBack()
    {
        if (!_changing) Go(BackPath);
    }

    public override void _Input(InputEvent input)
    {
        // Key auto-repeat and every action other than ui_cancel are ignored; a handled cancel is
        // marked so no other node reacts to it.
        if ((input is InputEventKey key && key.Echo) || !input.IsActionPressed("ui_cancel")) return;
        GetViewport().SetInputAsHandled();
        HandleBack();
    }

    public override void _Notification(int what)
    {
        if (what == NotificationWMGoBackRequest && IsInsideTree()) HandleBack();
    }

    private void ReleaseTransition()
    {
        // The field is cleared first, so a later call finds nothing to release; Kill runs only
        // while the native tween is still valid, and the managed wrapper is disposed either way.
        var old = _transition;
        _transition = null;
        if (old is null) return;
        if (GodotObject.IsInstanceValid(old)) old.Kill();
        old.Dispose();
    }

    public override void _ExitTree()
    {
        // Leaving the tree detaches the resize handler and stops any fade, so no callback
        // re-renders a detached screen.
        SetProcess(false);
        Resized -= ResizeRitual;
        ReleaseTransition();
    }
}
