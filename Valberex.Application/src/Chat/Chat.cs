/*
 * Keeps a bounded, client-side view of one chat channel fed by an IChatTransport. ConnectAsync
 * loads the block list, resolves the "global" channel, connects, joins and fetches the newest
 * history page. Live messages then arrive through the transport's MessageReceived event. The
 * message map and block set are changed only under one lock, and Changed is raised after that lock
 * is released.
 */
namespace Valberex.Application.Chat;

public sealed record ChatChannel(Guid Id,string Slug,string DisplayName);
public sealed record ChatMessage(Guid MessageId,Guid ChannelId,Guid SenderUserId,string SenderUsername,string Body,DateTimeOffset CreatedAtUtc);
public sealed record ChatPage(ChatMessage[] Messages,Guid? NextBefore);
public sealed record ChatReportRequest(string Reason);

/// <summary>
/// CleanBody trims the text and returns null if the result is empty, longer than 750 characters, or
/// holds any control character other than newline and tab; for example "  hi\r\n" becomes "hi",
/// while "a\rb" is rejected.
/// </summary>
public static class ChatRules{public const int MaxBodyLength=750;public const int MaxPageSize=50;public const int MaxVisibleMessages=150;public static string? CleanBody(string? body){var value=body?.Trim();return!string.IsNullOrEmpty(value)&&value.Length<=MaxBodyLength&&!value.Any(c=>char.IsControl(c)&&c is not '\n' and not '\t')?value:null;}}

public sealed class ChatClient:IAsyncDisposable
{
    readonly object _gate=new();readonly IChatTransport _transport;
    /// <summary>
    /// Keying by MessageId means a message delivered twice, say as the send result and again as an
    /// event, is stored once.
    /// </summary>
    readonly Dictionary<Guid,ChatMessage> _messages=[];readonly HashSet<Guid> _blocked=[];
    public Guid ChannelId{get;private set;}public Guid? NextBefore{get;private set;}
    /// <summary>
    /// Connected is true only when the transport reports exactly this state string.
    /// </summary>
    public bool Connected=>State=="Połączono";
    public string State{get;private set;}="Rozłączono";bool _disposed;
    public event Action? Changed;
    public ChatClient(IChatTransport transport){_transport=transport;transport.MessageReceived+=Incoming;transport.StateChanged+=OnState;}
    void OnState(string state){if(!_disposed){State=state;Changed?.Invoke();}}
    /// <summary>
    /// Messages for another channel, from a blocked sender, or arriving after disposal are dropped
    /// before they are stored.
    /// </summary>
    void Incoming(ChatMessage message){lock(_gate){if(message.ChannelId!=ChannelId||_disposed||_blocked.Contains(message.SenderUserId))return;_messages[message.MessageId]=message;Trim(false);}Changed?.Invoke();}
    /// <summary>
    /// With 160 stored, count is 10: loading older history drops the 10 newest, so the older page
    /// stays visible; otherwise the 10 oldest go.
    /// </summary>
    void Trim(bool older){var values=_messages.Values.OrderBy(x=>x.CreatedAtUtc).ThenBy(x=>x.MessageId).ToArray();var count=values.Length-ChatRules.MaxVisibleMessages;if(count<=0)return;foreach(var item in older?values.TakeLast(count):values.Take(count))_messages.Remove(item.MessageId);}
    /// <summary>
    /// Single throws unless exactly one channel has the slug "global".
    /// </summary>
    public async Task ConnectAsync(CancellationToken cancel){var blocks=await _transport.BlocksAsync(cancel);lock(_gate){_blocked.Clear();_blocked.UnionWith(blocks);}var channels=await _transport.ChannelsAsync(cancel);ChannelId=channels.Single(x=>x.Slug=="global").Id;await _transport.ConnectAsync(cancel);await JoinChannelAsync(ChannelId,cancel);await LoadHistoryAsync(false,cancel);}
    /// <summary>
    /// Another channel starts empty: the old channel's messages and history cursor are dropped.
    /// </summary>
    public Task JoinChannelAsync(Guid channel,CancellationToken cancel){lock(_gate){if(channel!=ChannelId){_messages.Clear();NextBefore=null;}ChannelId=channel;}return _transport.JoinChannelAsync(channel,cancel);}
    /// <summary>
    /// An older load sends the stored cursor, while a fresh load sends null for the newest page;
    /// either way the cursor is replaced by the page's one.
    /// </summary>
    public async Task LoadHistoryAsync(bool older,CancellationToken cancel){var page=await _transport.LoadHistoryAsync(ChannelId,older?NextBefore:null,cancel);lock(_gate){if(_disposed)return;foreach(var m in page.Messages)if(!_blocked.Contains(m.SenderUserId))_messages[m.MessageId]=m;Trim(older);NextBefore=page.NextBefore;}Changed?.Invoke();}
    public async Task SendMessageAsync(string body,CancellationToken cancel){var clean=ChatRules.CleanBody(body)??throw new InvalidOperationException("Wpisz wiadomość od 1 do 750 znaków.");Incoming(await _transport.SendMessageAsync(ChannelId,clean,cancel));}
    public Task ReportMessageAsync(Guid id,string reason,CancellationToken cancel)=>_transport.ReportMessageAsync(id,reason,cancel);
    /// <summary>
    /// The local block applies only after the transport call succeeds; if it throws, nothing local
    /// changes.
    /// </summary>
    public async Task BlockUserAsync(Guid id,CancellationToken cancel){await _transport.BlockUserAsync(id,cancel);lock(_gate){_blocked.Add(id);foreach(var m in _messages.Values.Where(x=>x.SenderUserId==id).ToArray())_messages.Remove(m.MessageId);}Changed?.Invoke();}
    /// <summary>
    /// The newest page is reloaded because the unblocked user's earlier messages were removed
    /// locally.
    /// </summary>
    public async Task UnblockUserAsync(Guid id,CancellationToken cancel){await _transport.UnblockUserAsync(id,cancel);lock(_gate)_blocked.Remove(id);await LoadHistoryAsync(false,cancel);}
    public Task DisconnectAsync(CancellationToken cancel)=>_transport.DisconnectAsync(cancel);
    public Guid[] BlockedUsers{get{lock(_gate)return _blocked.ToArray();}}
    public ChatMessage[] Messages{get{lock(_gate)return _messages.Values.OrderBy(x=>x.CreatedAtUtc).ThenBy(x=>x.MessageId).ToArray();}}
    /// <summary>
    /// Handlers are detached before the transport is disposed, so no event reaches this client
    /// during teardown.
    /// </summary>
    public async ValueTask DisposeAsync(){if(_disposed)return;_disposed=true;_transport.MessageReceived-=Incoming;_transport.StateChanged-=OnState;await _transport.DisposeAsync();lock(_gate){_messages.Clear();_blocked.Clear();}}
}
