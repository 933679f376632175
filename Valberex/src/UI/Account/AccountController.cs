/*
 * Builds and runs an account screen that shows a saved-progress notice, a sign-in or registration
 * form, or a logged-in profile, laid out by hand over a backdrop. _Ready builds the fixed chrome
 * once, ShowForm rebuilds the form contents whenever the mode or session state changes, and
 * LayoutAccount repositions everything on resize or when the virtual keyboard height changes.
 * Session restore, login, registration, biometrics and logout all call AccountRuntime.Session
 * under one cancellation source tied to the node's time in the tree. _busy blocks re-entry while a
 * request runs, and each continuation checks cancellation before touching nodes. UpdateSubmit and
 * Validation keep the submit button enabled only when input passes and nothing is in flight.
 */
using Godot;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Valberex.Application.Accounts;
using Valberex.UI.Design;
using Valberex.UI.Playable;
using Valberex.UI.Shell;

namespace Valberex.UI.Account;

public partial class AccountController : PlayableScreen
{
    /// <summary>
    /// Cancelled and disposed in _ExitTree; every async method checks it after each await so no
    /// node is touched once the screen has left the tree.
    /// </summary>
    readonly CancellationTokenSource _lifetime = new();
    VBoxContainer _form;
    /// <summary>
    /// True only in "Create" mode; it selects the registration fields, labels, validation rules and
    /// request.
    /// </summary>
    bool _register;
    /// <summary>
    /// One of "Offline", "SignIn" or "Create", compared as plain strings by layout, form building
    /// and the audit.
    /// </summary>
    private string _mode = "Offline";
    Control _composition;
    ScrollContainer _scroll;
    HBoxContainer _modes;
    PanelContainer _frame;
    Valberex.UI.Eos.EosRitualPortrait _portrait;
    LivingBackdrop _backdrop;
    double _loadMilliseconds;
    /// <summary>
    /// Starts at -1 so the first _Process call always differs from any real height (zero or more)
    /// and triggers a layout.
    /// </summary>
    int _keyboardPixels = -1;
    /// <summary>
    /// Viewport height above the virtual keyboard in canvas units, floored at 440; the bottom
    /// widgets and the audit's keyboard check depend on it.
    /// </summary>
    float _usableHeight;
    /// <summary>
    /// True while a session request runs; mode switches, submits and biometric actions are ignored,
    /// and the submit button shows a loading label.
    /// </summary>
    bool _busy;
    /// <summary>
    /// In the profile and offline views ShowForm does not reassign these, so they can point at
    /// nodes it has queued for freeing; UpdateSubmit checks IsInstanceValid for that reason.
    /// </summary>
    Button _submit;
    LineEdit _username;
    LineEdit _email;
    LineEdit _password;
    LineEdit _confirm;

    public override void _Ready()
    {
        ulong start = Time.GetTicksMsec();
        // The returned backdrop's ArtworkReady flag feeds both the presentation_ready meta and the
        // audit.
        _backdrop = GameShell.Install(this, GameShell.RealmArtwork, "Tożsamość", Valberex.UI.Design.FantasyTokens.Ether);
        // Ignoring the mouse keeps this full-rect container from consuming input itself, while its
        // children still receive their own events.
        _composition = new Control { Name = "AccountComposition", MouseFilter = Control.MouseFilterEnum.Ignore };
        AddChild(_composition);
        _composition.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // LayoutAccount finds "Brand", "Heading", "BackButton", "Status" and "PlayOfflineButton"
        // by these node names, so renaming any of them breaks layout.
        var brand = Label("Brand", "V A E L O R I A", 15);
        brand.HorizontalAlignment = HorizontalAlignment.Center;
        FantasyTheme.StyleLabel(brand, TextRole.Metadata, Valberex.UI.Design.FantasyTokens.Gold);
        _composition.AddChild(brand);
        var title = Label("Heading", "TWOJA TOŻSAMOŚĆ", 26);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        FantasyTheme.StyleLabel(title, TextRole.Heading);
        title.AddThemeFontSizeOverride("font_size", 24);
        title.AutowrapMode = TextServer.AutowrapMode.Off;
        _composition.AddChild(title);
        var back = GameShell.NavButton("BackButton", "‹");
        _composition.AddChild(back);
        back.Pressed += () => Go(BackPath);
        _portrait = new Valberex.UI.Eos.EosRitualPortrait { Name = "AccountEos", MouseFilter = Control.MouseFilterEnum.Ignore };
        // Prefers the profile from an in-progress creation flow and falls back to the saved
        // profile; if neither has one, the portrait stays unbound.
        var eos = Valberex.Eos.EosCreationSession.Flow?.Profile.Eos ?? Valberex.Eos.EosCreationSession.InspectSave().Profile?.Eos;
        if (eos is not null) _portrait.Bind(eos);
        _composition.AddChild(_portrait);
        _modes = new HBoxContainer { Name = "AccountModes" };
        _modes.AddThemeConstantOverride("separation", 6);
        _composition.AddChild(_modes);
        // Each tuple is the mode key, node name and caption; ShowForm matches the node names to
        // highlight the active mode.
        foreach ((string Mode, string Name, string Text) choice in new[] { ("Offline", "ModeOfflineButton", "OFFLINE"), ("SignIn", "SignInModeButton", "LOGOWANIE"), ("Create", "CreateAccountModeButton", "NOWE KONTO") })
        {
            string mode = choice.Mode;
            var button = GameShell.NavButton(choice.Name, choice.Text);
            button.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
            button.AddThemeFontSizeOverride("font_size", 12);
            button.AutowrapMode = TextServer.AutowrapMode.Off;
            // Each state's stylebox is duplicated before its horizontal margins are narrowed to 8,
            // so only this button changes and not a shared theme resource.
            foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
                if (button.GetThemeStylebox(state).Duplicate(false) is StyleBox style) { style.ContentMarginLeft = style.ContentMarginRight = 8; button.AddThemeStyleboxOverride(state, style); }
            _modes.AddChild(button);
            button.Pressed += () =>
            {
                // Mode changes are ignored during a request or while leaving; otherwise the status
                // is cleared and the form is rebuilt for the new mode.
                if (_busy || Leaving) return;
                _mode = mode;
                _register = mode == "Create";
                Status.Text = "";
                ShowForm();
            };
        }

        // FollowFocus scrolls to a focused child inside, and RevealFocusedField repeats that after
        // each relayout.
        _scroll = new ScrollContainer { Name = "Scroll", HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true };
        _composition.AddChild(_scroll);
        _frame = new PanelContainer { Name = "AccountFrame", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        using (var frameStyle = FantasyTheme.Panel(PanelKind.Hero, Valberex.UI.Design.FantasyTokens.Gold, 16))
        { frameStyle.BgColor = new Color("091222c7"); frameStyle.BorderWidthLeft = frameStyle.BorderWidthRight = 0; _frame.AddThemeStyleboxOverride("panel", frameStyle); }
        _scroll.AddChild(_frame);
        _form = new VBoxContainer { Name = "AccountForm", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _form.AddThemeConstantOverride("separation", 10);
        _frame.AddChild(_form);

        // Status must exist before ShowForm and Initialize run, because both write to it.
        Status = Label("Status", "", 14);
        _composition.AddChild(Status);
        FantasyTheme.StyleLabel(Status, TextRole.Secondary, Valberex.UI.Design.FantasyTokens.Text);
        Status.HorizontalAlignment = HorizontalAlignment.Center;
        var offline = GameShell.GoldButton("PlayOfflineButton", "GRAJ BEZ KONTA", false);
        _composition.AddChild(offline);
        offline.Pressed += () => Go(BackPath);
        // Resized is hooked only after every positioned node exists, since LayoutAccount
        // dereferences them all.
        Resized += LayoutAccount;
        ShowForm();
        LayoutAccount();
        // Measures only the synchronous build; the network restore in Initialize runs afterwards
        // and is not counted.
        _loadMilliseconds = Time.GetTicksMsec() - start;
        SetMeta("production_account", true);
        SetMeta("presentation_ready", _backdrop.ArtworkReady);
        // Fire-and-forget: Initialize catches its own exceptions, so nothing is awaited here.
        _ = Initialize();
    }

    /// <summary>
    /// Polls the keyboard height each frame and relayouts only on change; opening a keyboard from 0
    /// to 800 px triggers one layout, and later frames at 800 do nothing.
    /// </summary>
    public override void _Process(double delta)
    {
        int pixels = NativeKeyboardHeight();
        if (pixels == _keyboardPixels) return;
        _keyboardPixels = pixels;
        LayoutAccount();
    }

    /// <summary>
    /// Reports physical pixels, or zero where the platform has no virtual keyboard.
    /// </summary>
    static int NativeKeyboardHeight() => DisplayServer.HasFeature(DisplayServer.Feature.VirtualKeyboard)
        ? DisplayServer.VirtualKeyboardGetHeight()
        : 0;

    void LayoutAccount()
    {
        // Returns early for any call that comes before _Ready has built the composition.
        if (_composition is null) return;
        Vector2 view = GetViewportRect().Size;
        // The screen-transform scale converts keyboard pixels into canvas units and is floored to
        // avoid division by zero. Example: view height 900, keyboard 600 px, scale 2 gives 900 −
        // 300 = 600; a 1000 px keyboard gives 400, which is raised to 440.
        float scale = Mathf.Max(0.001f, GetViewport().GetScreenTransform().Scale.Y);
        _usableHeight = Mathf.Max(440f, view.Y - NativeKeyboardHeight() / scale);
        // Under 700 units wide the portrait stacks above the form; otherwise the form column
        // starts at 53% of the width. At 1200 wide the form is min(480, 516) = 480 at x 636; at
        // 400 wide it is 368 at x 16.
        bool narrow = view.X < 700f;
        // The offline view for a logged-out user gets a taller portrait in the narrow layout and a
        // lower mode row.
        bool offline = _mode == "Offline" && !AccountRuntime.Session.LoggedIn;
        float width = narrow ? Mathf.Max(220f, view.X - 32f) : Mathf.Min(480f, view.X * .43f);
        float x = narrow ? (view.X - width) * .5f : view.X * .53f;
        int top = narrow ? 76 : 100;
        // Looks up children of the composition by name and sets absolute position and size; the
        // names must match those given in _Ready.
        void Rect(string name, float px, float py, float w, float h) { var c = _composition.GetNode<Control>(name); c.Position = new(px, py); c.Size = new(w, h); }
        Rect("Brand", 60, 16, view.X - 120, 24); Rect("Heading", 56, 43, view.X - 112, 38); Rect("BackButton", 12, 15, 48, 48);
        _portrait.Position = narrow ? new(view.X * .12f, top + 10) : new(view.X * .06f, 110);
        _portrait.Size = narrow ? new(view.X * .76f, offline ? Mathf.Min(370f, view.Y * .4f) : 136f) : new(view.X * .41f, view.Y - 150);
        _portrait.Modulate = new(1, 1, 1, narrow && !offline ? .53f : .9f);
        // When narrow and offline, the mode row sits at 53% of the height, capped at 480;
        // otherwise it sits at 214, under the short portrait.
        float narrowModesY = offline ? Mathf.Min(view.Y * .53f, 480) : 214;
        float modesY = narrow ? narrowModesY : 150;
        _modes.Position = new(x, modesY); _modes.Size = new(width, 48);
        float scrollY = modesY + 58;
        // The scroll starts 58 below the mode row and ends 125 above the usable bottom, with a
        // minimum height of 140. With usable 600 and modesY 150, scrollY is 208 and the height is
        // max(140, 267) = 267.
        _scroll.Position = new(x, scrollY); _scroll.Size = new(width, Mathf.Max(140, _usableHeight - scrollY - 125));
        // The offline button and status are anchored to the usable height, so they rise above an
        // open keyboard.
        Rect("PlayOfflineButton", x + width * .08f, _usableHeight - 70, width * .84f, 48);
        Rect("Status", x, _usableHeight - 118, width, 44);
        _ = RevealFocusedField(_scroll);
    }

    public Godot.Collections.Dictionary ProductionAudit()
    {
        var fields = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        // Only the four field names built by ShowForm are reported, and only those currently in
        // the form, so offline and profile views list none; no field text is included.
        foreach (string childName in new[] { "AccountLogin", "AccountEmailInput", "AccountPassword", "AccountPasswordConfirm" })
            if (_form.FindChild(childName, true, false) is LineEdit input)
                fields.Add(new() { ["name"] = childName, ["visible"] = input.IsVisibleInTree(), ["rect"] = input.GetGlobalRect(), ["secret"] = input.Secret, ["keyboard_type"] = input.VirtualKeyboardType.ToString() });
        var focus = GetViewport().GuiGetFocusOwner();
        return new()
        {
            ["production"] = true,
            ["mode"] = _mode,
            ["fields"] = fields,
            ["keyboard_physical_height"] = NativeKeyboardHeight(),
            ["usable_height"] = _usableHeight,
            ["focused_field"] = focus is LineEdit ? focus.Name.ToString() : "",
            ["focused_field_rect"] = focus is LineEdit field ? field.GetGlobalRect() : default,
            ["focused_field_above_keyboard"] = focus is not LineEdit focusedField || focusedField.GetGlobalRect().End.Y <= _usableHeight,
            ["art_ready"] = _backdrop.ArtworkReady,
            ["presentation_ready"] = GetMeta("presentation_ready", false),
            ["load_ms"] = _loadMilliseconds,
            ["logged_in"] = AccountRuntime.Session.LoggedIn,
            ["system_keyboard"] = true,
            ["mode_rect"] = _modes.GetGlobalRect(),
            ["offline_rect"] = _composition.GetNode<Button>("PlayOfflineButton").GetGlobalRect()
        };
    }

    /// <summary>
    /// Waits two process frames so the positions just set can settle before the scroll reveals
    /// focus, and rechecks the lifetime after each wait because the node may have left the tree.
    /// </summary>
    async Task RevealFocusedField(ScrollContainer scroll)
    {
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (_lifetime.IsCancellationRequested || !IsInsideTree()) return;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        if (_lifetime.IsCancellationRequested || !IsInsideTree()) return;
        var focused = GetViewport().GuiGetFocusOwner();
        // Scrolls only when the focused control lies inside the given scroll container.
        if (focused is not null && scroll.IsAncestorOf(focused)) scroll.EnsureControlVisible(focused);
    }

    /// <summary>
    /// Runs once from _Ready: restores the saved session, refreshes the user when logged in, then
    /// rebuilds the form with the session's message. Any non-cancellation failure leaves the screen
    /// usable with an offline fallback message.
    /// </summary>
    async Task Initialize()
    {
        try
        {
            // _busy is set before the first await so mode buttons ignore presses during restore;
            // in the default Offline view no submit exists yet, so UpdateSubmit does nothing.
            _busy = true; UpdateSubmit(); Status.Text = "Sprawdzanie zapisanej sesji konta…";
            await AccountRuntime.Session.RestoreAsync(_lifetime.Token);
            if (_lifetime.IsCancellationRequested) return;
            if (AccountRuntime.Session.LoggedIn) await AccountRuntime.Session.GetMeAsync(_lifetime.Token);
            if (_lifetime.IsCancellationRequested) return;
            _busy = false; ShowForm(); Status.Text = AccountRuntime.Session.Message;
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (_lifetime.IsCancellationRequested) return;
            _busy = false; ShowForm(); Status.Text = "Konto jest chwilowo niedostępne. Możesz grać bez konta.";
        }
    }

    /// <summary>
    /// Rebuilds the form from scratch. It removes and frees the old children, mirrors state into
    /// meta, restyles the mode buttons and relayouts, then builds one of three views: the profile
    /// when logged in with a user, the offline text, or the sign-in/registration form. Removing
    /// children before QueueFree keeps them out of the new form and out of FindChild and GetNode
    /// lookups.
    /// </summary>
    void ShowForm()
    {
        foreach (Node child in _form.GetChildren(false)) { _form.RemoveChild(child); child.QueueFree(); }
        SetMeta("account_logged_in", AccountRuntime.Session.LoggedIn);
        SetMeta("account_mode", _mode);
        foreach (Node node in _modes.GetChildren(false))
            if (node is Button button)
            {
                // Any mode other than "Offline" or "Create" highlights the sign-in button.
                bool active = button.Name.ToString() == (_mode == "Offline" ? "ModeOfflineButton" : _mode == "Create" ? "CreateAccountModeButton" : "SignInModeButton");
                FantasyTheme.StyleButton(button, ButtonVariant.Choice, Valberex.UI.Design.FantasyTokens.Gold, active);
                button.AddThemeFontSizeOverride("font_size", 12);
                button.AutowrapMode = TextServer.AutowrapMode.Off;
                // Margin narrowing is repeated after restyling, as in _Ready.
                foreach (string state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled" })
                    if (button.GetThemeStylebox(state).Duplicate(false) is StyleBox style) { style.ContentMarginLeft = style.ContentMarginRight = 8; button.AddThemeStyleboxOverride(state, style); }
            }
        // Layout runs before the new form is built because mode and login state move the portrait,
        // mode row and scroll.
        LayoutAccount();
        // A logged-in session with a user takes precedence over _mode; logged in with a null user
        // falls through to the mode-based views.
        if (AccountRuntime.Session.LoggedIn && AccountRuntime.Session.User is { } user)
        {
            _form.AddChild(Label("AccountHeading", "PROFIL GRACZA", 26));
            _form.AddChild(Label("AccountUsername", user.Username, 24));
            _form.AddChild(Label("AccountEmail", user.Email, 18));
            _form.AddChild(Label("AccountState", "ZALOGOWANO · E-mail jest widoczny tylko na twoim ekranie konta.", 14));
            // Enabling is offered only when biometrics are available and not yet enabled.
            if (AccountRuntime.Session.BiometricAvailable && !AccountRuntime.Session.BiometricEnabled)
            {
                var enable = AccountAction("EnableBiometricButton", "WŁĄCZ ODBLOKOWANIE BIOMETRYCZNE", ButtonVariant.Primary);
                _form.AddChild(enable);
                _form.AddChild(Label("BiometricHelp", "Biometria chroni sesję na tym urządzeniu. Hasło nie jest zapisywane. Gra bez konta pozostaje dostępna.", 14));
                enable.Pressed += async () => await BiometricAction(true);
            }
            if (AccountRuntime.Session.BiometricEnabled) _form.AddChild(Label("BiometricEnabled", "Odblokowanie biometryczne jest włączone. Wylogowanie usuwa tę sesję.", 14));
            var logout = AccountAction("LogoutButton", "WYLOGUJ", ButtonVariant.Danger);
            _form.AddChild(logout);
            // Starts the remote logout without awaiting it and rebuilds the form at once. After
            // the task ends, a second rebuild shows the session's message, or a default one when
            // it is empty.
            logout.Pressed += async () =>
            {
                if (_busy || Leaving) return;
                _busy = true; logout.Disabled = true;
                Task remote = AccountRuntime.Session.LogoutAsync(_lifetime.Token);
                ShowForm();
                Status.Text = "Wylogowano lokalnie. Kończenie sesji online…";
                try { await remote; } catch (OperationCanceledException) { }
                if (_lifetime.IsCancellationRequested) return;
                _busy = false; ShowForm();
                Status.Text = AccountRuntime.Session.Message.Length > 0 ? AccountRuntime.Session.Message : "Wylogowano. Lokalny zapis gry pozostaje zachowany.";
            };
            // Focus is grabbed only where no touchscreen is reported.
            if (!DisplayServer.IsTouchscreenAvailable()) logout.GrabFocus();
            return;
        }

        if (_mode == "Offline")
        {
            _form.AddChild(Label("AccountHeading", "TWOJA OPOWIEŚĆ JUŻ TRWA", 22));
            _form.AddChild(Label("OfflineHelp", "Więzi, odkrycia i postępy zostają na tym urządzeniu. Podróżuj bez konta — nawet bez internetu.", 16));
            _form.AddChild(Label("OfflineIdentity", "Zaloguj się tylko wtedy, gdy chcesz korzystać z funkcji online.", 14));
            return;
        }
        // A locked session shows biometric unlock above the password form, so password sign-in
        // stays available.
        if (AccountRuntime.Session.IsLocked)
        {
            var unlock = AccountAction("UnlockBiometricButton", "ODBLOKUJ KONTO BIOMETRIĄ", ButtonVariant.Primary);
            _form.AddChild(unlock);
            unlock.Pressed += async () => await BiometricAction(false);
            _form.AddChild(Label("UnlockHelp", "Możesz też zalogować się hasłem poniżej lub grać bez konta.", 14));
        }
        _form.AddChild(Label("AccountHeading", _register ? "ZAŁÓŻ KONTO" : "ZALOGUJ SIĘ", 26));
        // The fields are recreated on every rebuild, so switching modes discards typed text;
        // MaxLength caps input, and the password minimum is left to AccountValidation.
        _username = Field("AccountLogin", _register ? "Nazwa gracza" : "E-mail lub nazwa gracza", false, 254);
        _email = Field("AccountEmailInput", "E-mail", false, 254);
        // Email and confirm are always created so that Validation and the audit can find them;
        // outside registration, only their wrapper box is hidden.
        _email.GetParent<Control>().Visible = _register;
        _password = Field("AccountPassword", "Hasło (12–128 znaków)", true, 128);
        _confirm = Field("AccountPasswordConfirm", "Powtórz hasło", true, 128);
        _confirm.GetParent<Control>().Visible = _register;
        _submit = AccountAction("AccountSubmitButton", _register ? "ZAŁÓŻ KONTO" : "ZALOGUJ", ButtonVariant.Primary);
        _form.AddChild(_submit);
        _submit.Pressed += async () => await Submit();
        var switchMode = AccountAction("AccountSwitchButton", _register ? "MAM JUŻ KONTO" : "ZAŁÓŻ KONTO", ButtonVariant.Ghost);
        _form.AddChild(switchMode);
        // The switch button is created disabled while a request runs, and Submit disables it again
        // by name.
        switchMode.Disabled = _busy;
        switchMode.Pressed += () =>
        {
            if (_busy || Leaving) return;
            _register = !_register;
            _mode = _register ? "Create" : "SignIn";
            Status.Text = "";
            ShowForm();
        };
        // Enter in the password field submits only when signing in; in registration, Enter in the
        // confirm field submits.
        _password.TextSubmitted += async _ => { if (!_register) await Submit(); };
        _confirm.TextSubmitted += async _ => await Submit();
        UpdateSubmit();
        if (!DisplayServer.IsTouchscreenAvailable()) _username.GrabFocus();
    }

    /// <summary>
    /// Shared by the enable and unlock buttons; it locks the screen, awaits the chosen session
    /// call, then rebuilds the form and maps the result to a status text.
    /// </summary>
    async Task BiometricAction(bool enable)
    {
        if (_busy || Leaving) return;
        _busy = true; UpdateSubmit();
        try
        {
            var result = enable ? await AccountRuntime.Session.EnableBiometricsAsync(_lifetime.Token)
                : await AccountRuntime.Session.UnlockAsync(_lifetime.Token);
            if (_lifetime.IsCancellationRequested) return;
            _busy = false; ShowForm();
            // Success and Cancelled get their own messages; every other result gets the failure
            // text.
            Status.Text = result switch
            {
                AccountUnlockResult.Success => enable ? "Odblokowanie biometryczne włączone." : "Konto odblokowane i sesja sprawdzona przez serwer.",
                AccountUnlockResult.Cancelled => "Anulowano. Możesz użyć hasła lub grać bez konta.",
                _ => "Nie udało się odblokować konta. Zaloguj się hasłem lub graj bez konta.",
            };
        }
        catch (OperationCanceledException) { }
        catch
        {
            if (_lifetime.IsCancellationRequested) return;
            _busy = false; ShowForm(); Status.Text = "Biometria jest niedostępna. Użyj hasła lub graj bez konta.";
        }
    }
    /// <summary>
    /// Wraps a label and a LineEdit in a box appended to _form. Secret fields get the password
    /// keyboard, names containing "Email" get the e-mail keyboard, and every edit rechecks the
    /// submit state.
    /// </summary>
    LineEdit Field(string name, string label, bool secret, int max)
    {
        var box = new VBoxContainer(); box.AddThemeConstantOverride("separation", 6); _form.AddChild(box);
        var l = Label(name + "Label", label, 15); FantasyTheme.StyleLabel(l, TextRole.Secondary, Valberex.UI.Design.FantasyTokens.Text); box.AddChild(l);
        var field = new LineEdit { Name = name, Secret = secret, MaxLength = max, CustomMinimumSize = new(0, 46), VirtualKeyboardType = secret ? LineEdit.VirtualKeyboardTypeEnum.Password : name.Contains("Email") ? LineEdit.VirtualKeyboardTypeEnum.EmailAddress : LineEdit.VirtualKeyboardTypeEnum.Default };
        FantasyTheme.StyleInput(field);
        box.AddChild(field);
        field.TextChanged += _ => UpdateSubmit();
        field.FocusEntered += () => _scroll.EnsureControlVisible(field);
        return field;
    }
    static Button AccountAction(string name, string text, ButtonVariant variant)
    {
        var button = Button(name, text);
        FantasyTheme.StyleButton(button, variant, null, false);
        return button;
    }
    /// <summary>
    /// Returns null when the input is valid, an error message when it is not, and "" before the
    /// fields exist; UpdateSubmit counts only null as valid, so "" keeps submit disabled.
    /// </summary>
    string Validation()
    {
        if (_username is null || _password is null) return "";
        if (_register)
        {
            // Registration checks AccountValidation's rules on the request first, then requires
            // the confirmation to match.
            if (AccountValidation.RegistrationError(new RegisterRequest(_username.Text, _email.Text, _password.Text)) is { } error) return error;
            if (_password.Text != _confirm.Text) return "Hasła nie są takie same.";
        }
        else
        {
            if (string.IsNullOrWhiteSpace(_username.Text)) return "Podaj e-mail lub nazwę gracza.";
            if (AccountValidation.PasswordError(_password.Text) is { } error) return error;
        }
        return null;
    }
    void UpdateSubmit()
    {
        // Skips when no submit button was built or the referenced one has been freed.
        if (_submit is null || !GodotObject.IsInstanceValid(_submit)) return;
        _submit.Disabled = _busy || Validation() is not null;
        _submit.Text = _busy ? "ŁĄCZENIE…" : _register ? "ZAŁÓŻ KONTO" : "ZALOGUJ";
        _submit.SetMeta("fantasy_loading", _busy);
        // Live feedback appears only in registration once the confirmation has text, showing the
        // first error or the ready message.
        if (!_busy && _register && _confirm is not null && _confirm.Text.Length > 0) Status.Text = Validation() ?? "Dane gotowe do wysłania.";
    }
    /// <summary>
    /// Validates, locks the form, starts a registration or login, then awaits the result. Success
    /// rebuilds into the profile; failure keeps the form, shows the message and unlocks it;
    /// unexpected exceptions rebuild with a fallback message.
    /// </summary>
    async Task Submit()
    {
        if (_busy || Leaving || _lifetime.IsCancellationRequested) return;
        {
            if (Validation() is { } error) { Status.Text = error; return; }
            _busy = true; UpdateSubmit(); _form.GetNode<Button>("AccountSwitchButton").Disabled = true;
            Status.Text = "Łączenie z serwerem…";
            try
            {
                var session = AccountRuntime.Session;
                var task = _register ? session.RegisterAsync(new(_username.Text, _email.Text, _password.Text), _lifetime.Token)
                    : session.LoginAsync(new(_username.Text, _password.Text), _lifetime.Token);
                // The request was built from the Text strings before this, so clearing the boxes
                // does not change what is sent.
                _password.Clear(); _confirm.Clear();
                var result = await task;
                if (_lifetime.IsCancellationRequested) return;
                _busy = false;
                if (result.Success) { ShowForm(); Status.Text = "Konto gotowe. Gra lokalna pozostaje niezależna od konta."; }
                else { Status.Text = result.Message; UpdateSubmit(); _form.GetNode<Button>("AccountSwitchButton").Disabled = false; }
            }
            catch (OperationCanceledException) { }
            catch (Exception)
            {
                if (_lifetime.IsCancellationRequested) return;
                _busy = false; ShowForm(); Status.Text = "Nie udało się połączyć z serwerem. Możesz grać bez konta.";
            }
        }
    }

    public override void _ExitTree()
    {
        // Cancel runs before Dispose so in-flight requests see the token and awaited continuations
        // return early; IsCancellationRequested stays readable after Dispose.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }
}
