/*
 * Runs ChatClient in two ways. The first runs against a StandIn server through
 * SignalRChatTransport with two registered users. The second uses an in-memory IChatTransport with
 * two channels. The server test covers the first history page, paging back, live broadcasts, and
 * how reporting, blocking and unblocking change the visible messages. The in-memory test shows
 * that joining another channel clears the kept messages and the paging cursor.
 */
using Valberex.Application.Accounts;
using Valberex.Application.Chat;
using Valberex.Infrastructure.Accounts;
using Valberex.Infrastructure.Chat;

namespace Valberex.Tests.Net;

public class ChatTests
{
    [Fact]
    public async Task Chat_History_Send_PageBack_Report_Block_Unblock()
    {
        await using var server = await StandIn.StartAsync();
        await using var ola = await Join(server, "ola");
        // 52 messages go out before the second user connects, so that user's first page holds the
        // newest 50, starting with message 2.
        for (var i = 0; i < 52; i++) await ola.SendMessageAsync($"wiadomość {i}", default);
        await using var jan = await Join(server, "jan");
        Assert.True(jan.Connected);
        Assert.Equal(50, jan.Messages.Length);
        Assert.Equal("wiadomość 2", jan.Messages[0].Body);

        // One more page brings the two remaining messages, and NextBefore turns null once nothing
        // older is left.
        await jan.LoadHistoryAsync(true, default);
        Assert.Equal(52, jan.Messages.Length);
        Assert.Null(jan.NextBefore);

        // Ola's line reaches Jan through the broadcast; his own line comes back as the send's answer and
        // as the broadcast, which arrives before Ola's next line.
        await Heard(jan, () => ola.SendMessageAsync("hej jan", default), "hej jan");
        // The reply reaches this client twice, but the single match below shows the client keeps
        // only one copy.
        await jan.SendMessageAsync("hej ola", default);
        // Waiting for the other user's next line ensures the reply's broadcast has already arrived
        // before the copies are counted.
        await Heard(jan, () => ola.SendMessageAsync("koniec", default), "koniec");
        Assert.Single(jan.Messages, m => m.Body == "hej ola");

        // After paging back, Messages[0] is the oldest message, so its sender is the first user.
        var olaId = jan.Messages[0].SenderUserId;
        await jan.ReportMessageAsync(jan.Messages[0].MessageId, "spam", default);
        // Blocking hides every message from that sender, leaving only the reply; unblocking brings
        // them back.
        await jan.BlockUserAsync(olaId, default);
        Assert.Equal("hej ola", Assert.Single(jan.Messages).Body);
        Assert.Equal([olaId], jan.BlockedUsers);
        await jan.UnblockUserAsync(olaId, default);
        Assert.Contains(jan.Messages, m => m.Body == "hej jan");
    }

    [Fact]
    public async Task Joining_another_channel_leaves_the_old_channels_messages_and_cursor_behind()
    {
        // The global channel's page carries a cursor, so after connecting there is one message and
        // NextBefore is set.
        var transport = new TwoChannels();
        await using var chat = new ChatClient(transport);
        await chat.ConnectAsync(default);
        Assert.Single(chat.Messages);
        Assert.NotNull(chat.NextBefore);
        await chat.JoinChannelAsync(transport.Other, default);
        Assert.Empty(chat.Messages);
        Assert.Null(chat.NextBefore);
    }

    /// <summary>A global channel whose latest page holds one message with older ones behind it, and an empty second channel.</summary>
    sealed class TwoChannels : IChatTransport
    {
        readonly ChatChannel _global = new(Guid.NewGuid(), "global", "Czat ogólny");
        public readonly Guid Other = Guid.NewGuid();
        /// <summary>
        /// Both events have empty accessors, so this transport never pushes messages or state
        /// changes.
        /// </summary>
        public event Action<ChatMessage>? MessageReceived { add { } remove { } }
        public event Action<string>? StateChanged { add { } remove { } }
        public Task ConnectAsync(CancellationToken cancel) => Task.CompletedTask;
        public Task DisconnectAsync(CancellationToken cancel) => Task.CompletedTask;
        public Task JoinChannelAsync(Guid channel, CancellationToken cancel) => Task.CompletedTask;
        /// <summary>
        /// No test here sends through this transport, so it throws.
        /// </summary>
        public Task<ChatMessage> SendMessageAsync(Guid channel, string body, CancellationToken cancel) => throw new NotSupportedException();
        public Task<ChatChannel[]> ChannelsAsync(CancellationToken cancel) => Task.FromResult(new[] { _global, new ChatChannel(Other, "inny", "Inny") });
        /// <summary>
        /// The global channel returns one message and a fresh cursor; any other channel returns an
        /// empty page with no cursor.
        /// </summary>
        public Task<ChatPage> LoadHistoryAsync(Guid channel, Guid? before, CancellationToken cancel) => Task.FromResult(channel == _global.Id
            ? new ChatPage([new(Guid.NewGuid(), channel, Guid.NewGuid(), "ola", "cześć", DateTimeOffset.UtcNow)], Guid.NewGuid())
            : new ChatPage([], null));
        public Task ReportMessageAsync(Guid message, string reason, CancellationToken cancel) => Task.CompletedTask;
        public Task<Guid[]> BlocksAsync(CancellationToken cancel) => Task.FromResult(Array.Empty<Guid>());
        public Task BlockUserAsync(Guid user, CancellationToken cancel) => Task.CompletedTask;
        public Task UnblockUserAsync(Guid user, CancellationToken cancel) => Task.CompletedTask;
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// The handler is attached before sending so a change raised during the send is not missed, and
    /// the wait gives up after ten seconds.
    /// </summary>
    static async Task Heard(ChatClient chat, Func<Task> send, string body)
    {
        var heard = new TaskCompletionSource();
        chat.Changed += () => { if (chat.Messages.Any(m => m.Body == body)) heard.TrySetResult(); };
        await send();
        await heard.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Each user gets a separate session file under the server folder, so the two sessions keep
    /// separate tokens; loopback HTTP is allowed so the client can reach the local server.
    /// </summary>
    static async Task<ChatClient> Join(StandIn server, string name)
    {
        var session = server.Session(new FileAccountSessionStore(Path.Combine(server.Folder, name, "session-v1.json")));
        await session.RegisterAsync(new(name, $"{name}@example.pl", StandIn.Password));
        var chat = new ChatClient(new SignalRChatTransport(server.Url, session, allowLoopbackHttp: true));
        await chat.ConnectAsync(default);
        return chat;
    }
}
