/*
 * Provides chat over a SignalR hub for live messages and sending, and over an HttpClient for
 * channels, history, reports and blocks. Both use the same validated base address and authenticate
 * with the AccountSession's access token. Two fields are shared state: _channel remembers the last
 * channel the server accepted, and _hubAccessToken records the token the hub connected with.
 * CurrentToken compares that recorded token with the session's current one and restarts the hub
 * under _connectionGate when they differ. After a reconnect the transport rejoins _channel and
 * replays recent history. When the account session clears, it cancels _lifetime and stops the hub.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.SignalR.Client;
using Valberex.Application.Accounts;
using Valberex.Application.Chat;

namespace Valberex.Infrastructure.Chat;

public sealed class SignalRChatTransport : IChatTransport, IAsyncDisposable
{
    private readonly AccountSession _account;
    private readonly HttpClient _http;
    private readonly HubConnection _hub;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly SemaphoreSlim _connectionGate = new(1, 1);
    private Guid? _channel;
    private string? _hubAccessToken;
    private bool _disposed;

    public event Action<ChatMessage>? MessageReceived;
    public event Action<string>? StateChanged;

    public SignalRChatTransport(Uri endpoint, AccountSession account, bool allowLoopbackHttp = false)
    {
        // The endpoint is validated by the same rules as the account client: https only, with http
        // allowed just for explicit loopback, and no user info, query or fragment.
        if (!endpoint.IsAbsoluteUri || endpoint.UserInfo.Length > 0 || endpoint.Query.Length > 0 || endpoint.Fragment.Length > 0 || (endpoint.Scheme != "https" && (!allowLoopbackHttp || endpoint.Scheme != "http" || !endpoint.IsLoopback))) throw new ArgumentException("Wymagany jest bezpieczny adres API."); _account = account;
        var baseUrl = new Uri(endpoint.AbsoluteUri.TrimEnd('/') + "/");
        // Redirects are disabled on the REST client. The 10-second timeout applies per request.
        _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = baseUrl, Timeout = TimeSpan.FromSeconds(10) };
        _hub = new HubConnectionBuilder()
            .WithUrl(new Uri(baseUrl, "hubs/chat"), options =>
            {
                // Token retrieval is tied to _lifetime, so after logout or disposal any connect or
                // reconnect that needs a token is cancelled.
                options.AccessTokenProvider = async () => await Token(_lifetime.Token);
                // Redirects are turned off on SignalR's own HTTP handler too, so neither path
                // follows a redirect response.
                options.HttpMessageHandlerFactory = handler => { if (handler is HttpClientHandler h) h.AllowAutoRedirect = false; return handler; };
            })
            .WithAutomaticReconnect(new[] { TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15) }).Build();
        _hub.On<ChatMessage>("MessageReceived", m => MessageReceived?.Invoke(m));
        _hub.Reconnecting += _ => { StateChanged?.Invoke("Ponowne łączenie…"); return Task.CompletedTask; };
        _hub.Reconnected += async _ =>
        {
            // The recorded token is read from the session after reconnecting, which lets
            // CurrentToken detect a token renewed later.
            _hubAccessToken = _account.Tokens?.AccessToken;
            try
            {
                if (_channel is { } channel)
                {
                    await _hub.InvokeAsync("JoinChannel", channel, _lifetime.Token);
                    // Bounded catch-up covers disconnections and missed live messages.
                    var recent = await LoadHistoryAsync(channel, null, _lifetime.Token);
                    // Replayed history can include messages that were already delivered live, so
                    // MessageReceived subscribers must tolerate repeats.
                    foreach (var message in recent.Messages) MessageReceived?.Invoke(message);
                }
                StateChanged?.Invoke("Połączono");
            }
            catch (Exception)
            {
                // Never claim recovered connectivity that the server did not grant.
                StateChanged?.Invoke("Nie udało się wznowić czatu. Połącz ponownie.");
                // Stopping raises Closed, which replaces this status with the disconnected prompt.
                await _hub.StopAsync();
            }
        };
        _hub.Closed += _ => { StateChanged?.Invoke("Rozłączono. Połącz ponownie."); return Task.CompletedTask; };
        _account.AuthCleared += OnAuthCleared;
    }

    private void OnAuthCleared()
    {
        // Cancelling first aborts pending token requests and rejoin calls before the hub is
        // stopped in the background.
        _lifetime.Cancel();
        _ = CloseAfterLogout();
    }

    private async Task CloseAfterLogout()
    {
        try { await _hub.StopAsync(); }
        catch (Exception) { StateChanged?.Invoke("Sesja konta zakończona."); }
        StateChanged?.Invoke("Zaloguj się, aby korzystać z czatu.");
    }

    /// <summary>
    /// A missing token becomes an exception carrying the login prompt. It surfaces from hub starts,
    /// reconnects and every REST call.
    /// </summary>
    private async Task<string> Token(CancellationToken cancel) => await _account.GetAccessTokenAsync(cancel) ?? throw new InvalidOperationException("Zaloguj się, aby korzystać z czatu.");

    public async Task ConnectAsync(CancellationToken cancel)
    {
        // Only an already connected hub is skipped; any other state proceeds to StartAsync.
        if (_hub.State == HubConnectionState.Connected) return;
        StateChanged?.Invoke("Łączenie…");
        await _hub.StartAsync(cancel);
        _hubAccessToken = _account.Tokens?.AccessToken;
        StateChanged?.Invoke("Połączono");
    }

    /// <summary>
    /// Clearing _channel first means no later restart in CurrentToken rejoins the old channel.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken cancel) { _channel = null; await _hub.StopAsync(cancel); }

    /// <summary>
    /// _channel is updated only after the server accepts the join. If the call throws, the previous
    /// channel is kept.
    /// </summary>
    public async Task JoinChannelAsync(Guid channel, CancellationToken cancel) { await _hub.InvokeAsync("JoinChannel", channel, cancel); _channel = channel; }

    /// <summary>
    /// The session may have renewed the token since the hub connected. The hub only asks its
    /// provider for a token when it starts, so a mismatch forces a stop and start, then a rejoin of
    /// _channel. The gate serializes callers: a second caller waiting here finds _hubAccessToken
    /// already updated and skips the restart.
    /// </summary>
    private async Task<string> CurrentToken(CancellationToken cancel)
    {
        var token = await Token(cancel);
        // Cooperative refresh: if the shared session renewed the token, reconnect with the current token.
        await _connectionGate.WaitAsync(cancel);
        try
        {
            if (_hub.State == HubConnectionState.Connected && token != _hubAccessToken)
            {
                await _hub.StopAsync(cancel);
                await _hub.StartAsync(cancel);
                _hubAccessToken = _account.Tokens?.AccessToken;
                if (_channel is { } channel) await _hub.InvokeAsync("JoinChannel", channel, cancel);
                StateChanged?.Invoke("Połączono");
            }
        }
        finally { _connectionGate.Release(); }
        return token;
    }

    public async Task<ChatMessage> SendMessageAsync(Guid channel, string body, CancellationToken cancel)
    {
        // Makes sure the hub runs on the current token before sending. The server returns the
        // stored message.
        await CurrentToken(cancel);
        return await _hub.InvokeAsync<ChatMessage>("SendMessage", channel, body, cancel);
    }

    /// <summary>
    /// On success the caller owns the returned response and must dispose it. On 401 the session is
    /// logged out before throwing. Any other failure throws a rate-limit message for 429 and a
    /// generic unavailability message otherwise.
    /// </summary>
    private async Task<HttpResponseMessage> Request(HttpMethod method, string path, object? body, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await CurrentToken(cancel));
        if (body is not null) request.Content = JsonContent.Create(body);
        var response = await _http.SendAsync(request, cancel);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            // Stale tokens (for example after a failed transient refresh) surface as session loss,
            // not as a misleading "fix your chat input" validation error.
            await _account.LogoutAsync(cancel);
            throw new InvalidOperationException("Sesja wygasła. Zaloguj się ponownie.");
        }
        if (!response.IsSuccessStatusCode)
        {
            var message = response.StatusCode == HttpStatusCode.TooManyRequests
                ? "Zbyt wiele prób. Spróbuj za minutę."
                : "Czat jest chwilowo niedostępny. Spróbuj ponownie.";
            response.Dispose();
            throw new InvalidOperationException(message);
        }
        return response;
    }

    private async Task<T> Get<T>(string path, CancellationToken cancel)
    {
        using var response = await Request(HttpMethod.Get, path, null, cancel);
        return (await response.Content.ReadFromJsonAsync<T>(cancel))!;
    }

    private async Task Send(HttpMethod method, string path, object? body, CancellationToken cancel)
    {
        using var response = await Request(method, path, body, cancel);
    }

    public Task<ChatChannel[]> ChannelsAsync(CancellationToken cancel) => Get<ChatChannel[]>("api/chat/channels", cancel);
    /// <summary>
    /// Requests at most ChatRules.MaxPageSize messages. With before null this is the newest page;
    /// passing a message id adds &amp;before=&lt;id&gt; to page backwards.
    /// </summary>
    public Task<ChatPage> LoadHistoryAsync(Guid channel, Guid? before, CancellationToken cancel) => Get<ChatPage>($"api/chat/channels/{channel}/messages?limit={ChatRules.MaxPageSize}{(before is null ? "" : $"&before={before}")}", cancel);
    public Task ReportMessageAsync(Guid message, string reason, CancellationToken cancel) => Send(HttpMethod.Post, $"api/chat/messages/{message}/report", new ChatReportRequest(reason), cancel);
    public Task<Guid[]> BlocksAsync(CancellationToken cancel) => Get<Guid[]>("api/chat/blocks", cancel);
    public Task BlockUserAsync(Guid user, CancellationToken cancel) => Send(HttpMethod.Post, $"api/chat/users/{user}/block", null, cancel);
    public Task UnblockUserAsync(Guid user, CancellationToken cancel) => Send(HttpMethod.Delete, $"api/chat/users/{user}/block", null, cancel);

    /// <summary>
    /// The _disposed flag makes repeat calls no-ops. The AuthCleared handler is detached and
    /// _lifetime cancelled before the hub is disposed, so a late logout cannot act on disposed
    /// objects.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        _account.AuthCleared -= OnAuthCleared;
        _lifetime.Cancel();
        await _hub.DisposeAsync();
        _http.Dispose();
        _lifetime.Dispose();
    }
}
