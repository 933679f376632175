using Godot;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Valberex.Application.Chat;
using Valberex.Infrastructure.Chat;
using Valberex.UI.Account;
using Valberex.UI.Design;
using Valberex.UI.Playable;

namespace Valberex.UI.Chat;

/// <summary>
/// The global channel for the signed-in account; the view is rebuilt from ChatClient on every
/// Changed.
/// </summary>
public partial class ChatController : PlayableScreen
{
    readonly CancellationTokenSource _lifetime = new();
    readonly Dictionary<Guid, string> _names = new();
    ChatClient? _client;
    Button _older = null!;
    VBoxContainer _messages = null!;
    VBoxContainer _blocked = null!;
    LineEdit _input = null!;
    Button _send = null!;
    string? _shownState;
    bool _busy;
    bool _closed;

    public override void _Ready()
    {
        Build("CZAT");
        AddBack();
        _ = Initialize();
    }

    async Task Initialize()
    {
        try
        {
            Status.Text = "Sprawdzanie zapisanej sesji konta…";
            await AccountRuntime.Session.RestoreAsync(_lifetime.Token);
            if (_lifetime.IsCancellationRequested) return;
            Uri? endpoint = AccountRuntime.Endpoint();
            if (!AccountRuntime.Session.LoggedIn || endpoint is null) { Status.Text = "Zaloguj się, aby korzystać z czatu."; return; }
            // Debug builds accept plain http to loopback, the same rule AccountRuntime gives
            // AccountApiClient.
            var client = _client = new ChatClient(new SignalRChatTransport(endpoint, AccountRuntime.Session, OS.HasFeature("debug")));
            // Changed comes from the transport's threads, so the view is touched only on the main
            // thread.
            client.Changed += () => Callable.From(Refresh).CallDeferred();
            BuildChat(client);
            await Run(() => client.ConnectAsync(_lifetime.Token), null);
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            if (_lifetime.IsCancellationRequested) return;
            Status.Text = "Czat jest chwilowo niedostępny. Spróbuj ponownie później.";
        }
    }

    void BuildChat(ChatClient client)
    {
        _older = Button("OlderMessagesButton", "WCZEŚNIEJSZE WIADOMOŚCI");
        _older.Visible = false;
        _older.Pressed += async () => await Run(() => client.LoadHistoryAsync(true, _lifetime.Token), null);
        Body.AddChild(_older);
        _messages = new VBoxContainer { Name = "ChatMessages" };
        Body.AddChild(_messages);
        _blocked = new VBoxContainer { Name = "ChatBlocked" };
        Body.AddChild(_blocked);
        var row = new HBoxContainer { Name = "ChatComposer" };
        Body.AddChild(row);
        _input = new LineEdit { Name = "ChatInput", MaxLength = ChatRules.MaxBodyLength, PlaceholderText = "Napisz wiadomość…", SizeFlagsHorizontal = SizeFlags.ExpandFill };
        FantasyTheme.StyleInput(_input);
        row.AddChild(_input);
        _send = Button("ChatSendButton", "WYŚLIJ");
        FantasyTheme.StyleButton(_send, ButtonVariant.Primary);
        row.AddChild(_send);
        _send.Pressed += async () => await Send(client);
        _input.TextSubmitted += async _ => await Send(client);
    }

    async Task Send(ChatClient client)
    {
        string body = _input.Text;
        if (await Run(() => client.SendMessageAsync(body, _lifetime.Token), null)) _input.Clear();
    }

    void Refresh()
    {
        if (_closed || _client is not { } client) return;
        // The state is written only when it changes, so an error line stays until then.
        if (client.State != _shownState) Status.Text = _shownState = client.State;
        _send.Disabled = !client.Connected;
        _older.Visible = client.NextBefore is not null;
        foreach (Node child in _messages.GetChildren()) child.QueueFree();
        Guid? self = AccountRuntime.Session.User?.Id;
        foreach (ChatMessage message in client.Messages)
        {
            _names[message.SenderUserId] = message.SenderUsername;
            var row = new HBoxContainer();
            _messages.AddChild(row);
            var text = Label("ChatMessage", $"{message.SenderUsername}: {message.Body}", 16);
            text.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            row.AddChild(text);
            if (message.SenderUserId == self) continue;
            var report = Button("ReportButton", "ZGŁOŚ");
            row.AddChild(report);
            report.Pressed += async () => await Run(() => client.ReportMessageAsync(message.MessageId, "Nieodpowiednia wiadomość", _lifetime.Token), "Wiadomość zgłoszona. Dziękujemy.");
            var block = Button("BlockButton", "ZABLOKUJ");
            row.AddChild(block);
            block.Pressed += async () => await Run(() => client.BlockUserAsync(message.SenderUserId, _lifetime.Token), $"Zablokowano gracza {message.SenderUsername}.");
        }
        foreach (Node child in _blocked.GetChildren()) child.QueueFree();
        foreach (Guid user in client.BlockedUsers)
        {
            // Blocks loaded from the server carry no name, so those show the start of the id.
            var unblock = Button("UnblockButton", $"ODBLOKUJ {(_names.TryGetValue(user, out string? name) ? name : user.ToString()[..8])}");
            _blocked.AddChild(unblock);
            unblock.Pressed += async () => await Run(() => client.UnblockUserAsync(user, _lifetime.Token), "Gracz odblokowany.");
        }
    }

    /// <summary>
    /// One call at a time. The client's and transport's own refusals carry Polish text and are
    /// shown as they are; anything else from the network gets a general line.
    /// </summary>
    async Task<bool> Run(Func<Task> call, string? done)
    {
        if (_busy || Leaving || _closed) return false;
        _busy = true;
        try
        {
            await call();
            if (_closed) return false;
            if (done is not null) Status.Text = done;
            return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception error)
        {
            if (_closed) return false;
            Status.Text = error is InvalidOperationException ? error.Message : "Nie udało się połączyć z czatem. Spróbuj ponownie.";
            return false;
        }
        finally { _busy = false; }
    }

    public override void _ExitTree()
    {
        // Every pending call is cancelled and the client closes its connection; later Changed
        // callbacks find _closed set.
        _closed = true;
        _lifetime.Cancel();
        if (_client is not null) _ = _client.DisposeAsync().AsTask();
        _lifetime.Dispose();
    }
}
