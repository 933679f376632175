/*
 * Declares an async-disposable chat connection whose callers connect, join channels, send
 * messages, page history, report messages and manage blocked users. Incoming messages and state
 * strings reach subscribers through the two events rather than return values.
 */
namespace Valberex.Application.Chat;

public interface IChatTransport : IAsyncDisposable
{
    event Action<ChatMessage>? MessageReceived;
    event Action<string>? StateChanged;
    Task ConnectAsync(CancellationToken cancel);
    Task DisconnectAsync(CancellationToken cancel);
    Task JoinChannelAsync(Guid channel, CancellationToken cancel);
    /// <summary>
    /// Returns the ChatMessage for the sent body.
    /// </summary>
    Task<ChatMessage> SendMessageAsync(Guid channel, string body, CancellationToken cancel);
    Task<ChatChannel[]> ChannelsAsync(CancellationToken cancel);
    Task<ChatPage> LoadHistoryAsync(Guid channel, Guid? before, CancellationToken cancel);
    Task ReportMessageAsync(Guid message, string reason, CancellationToken cancel);
    /// <summary>
    /// Yields blocked user ids as a Guid array.
    /// </summary>
    Task<Guid[]> BlocksAsync(CancellationToken cancel);
    Task BlockUserAsync(Guid user, CancellationToken cancel);
    Task UnblockUserAsync(Guid user, CancellationToken cancel);
}
