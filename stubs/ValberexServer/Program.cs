// Stand-in for the game's account service and chat server, which cannot be had here. It keeps
// everything in memory and answers only what the project's clients call: AccountApiClient
// (api/auth/*, api/account/me) and SignalRChatTransport (api/chat/*, hub hubs/chat).
// Start: dotnet run --project stubs/ValberexServer -- --urls http://127.0.0.1:5080
// Tests: Program.Build(["--urls", "http://127.0.0.1:0"]), then StartAsync and read app.Urls.
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;

namespace Valberex.Server;

public static class Program
{
    public static Task Main(string[] args) => Build(args).RunAsync();

    /// <summary>
    /// Builds the app with fresh, empty state. The access token lifetime can be set with
    /// --AccessTokenLifetime=00:15:00 (the default).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var state = new State(builder.Configuration.GetValue("AccessTokenLifetime", TimeSpan.FromMinutes(15)));
        builder.Services.AddSingleton(state).AddSignalR();
        var app = builder.Build();
        var validation = Results.BadRequest(new { code = "validation" });

        // Everything outside api/auth needs a live access token: a Bearer header, or for the hub
        // the access_token query string SignalR sends with WebSockets and server-sent events.
        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/api/auth"))
            {
                var header = context.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : context.Request.Path.StartsWithSegments("/hubs") ? context.Request.Query["access_token"].ToString() : "";
                Account? account;
                lock (state) account = state.Bearer(token);
                if (account is null) { context.Response.StatusCode = StatusCodes.Status401Unauthorized; return; }
                context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, account.Id.ToString())], "Bearer"));
            }
            await next();
        });

        app.MapPost("api/auth/register", (RegisterBody body) =>
        {
            var username = body.Username?.Trim(); var email = body.Email?.Trim();
            if (username is not { Length: >= 3 and <= 32 } || username.Any(c => char.IsWhiteSpace(c) || char.IsControl(c))
                || email is not { Length: <= 254 } || email.Any(char.IsWhiteSpace) || email.Split('@') is not [{ Length: > 0 }, var domain] || !domain.Contains('.')
                || body.Password is not { Length: >= 12 and <= 128 }) return validation;
            lock (state)
            {
                if (state.Accounts.Values.Any(a => string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase))) return Results.Conflict(new { code = "username_taken" });
                if (state.Accounts.Values.Any(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase))) return Results.Conflict(new { code = "email_taken" });
                var salt = RandomNumberGenerator.GetBytes(16);
                var account = new Account(Guid.NewGuid(), username, email, salt, Hash(body.Password, salt));
                state.Accounts[account.Id] = account;
                return Results.Ok(state.Issue(account));
            }
        });

        // The login field takes the username or the e-mail address.
        app.MapPost("api/auth/login", (LoginBody body) =>
        {
            if (body.Login is null || body.Password is null) return validation;
            Account? account;
            lock (state) account = state.Accounts.Values.FirstOrDefault(a => string.Equals(a.Username, body.Login.Trim(), StringComparison.OrdinalIgnoreCase) || string.Equals(a.Email, body.Login.Trim(), StringComparison.OrdinalIgnoreCase));
            if (account is null || !CryptographicOperations.FixedTimeEquals(account.PasswordHash, Hash(body.Password, account.Salt))) return Results.Unauthorized();
            lock (state) return Results.Ok(state.Issue(account));
        });

        // Refresh rotates: the old refresh token stops working; its access token runs to its expiry,
        // so requests already under way with it still pass.
        app.MapPost("api/auth/refresh", (RefreshBody body) =>
        {
            lock (state) return body.RefreshToken is not null && state.Revoke(body.RefreshToken, false) is { } account ? Results.Ok(state.Issue(account)) : Results.Unauthorized();
        });

        app.MapPost("api/auth/logout", (RefreshBody body) =>
        {
            if (body.RefreshToken is null) return validation;
            lock (state) state.Revoke(body.RefreshToken, true);
            return Results.NoContent();
        });

        app.MapGet("api/account/me", (ClaimsPrincipal user) => { lock (state) return state.Caller(user).User; });

        app.MapGet("api/chat/channels", () => new[] { state.Global });

        // A page holds the newest `limit` messages older than `before` (all when absent), oldest
        // first; nextBefore is the page's oldest message while older ones remain.
        app.MapGet("api/chat/channels/{id:guid}/messages", (Guid id, int? limit, Guid? before) =>
        {
            if (id != state.Global.Id) return Results.NotFound();
            if (limit is < 1 or > 50) return validation;
            lock (state)
            {
                var end = before is null ? state.Messages.Count : state.Messages.FindIndex(m => m.MessageId == before);
                if (end < 0) return validation;
                var start = Math.Max(0, end - (limit ?? 50));
                return Results.Ok(new ChatPage([.. state.Messages.GetRange(start, end - start)], start > 0 ? state.Messages[start].MessageId : null));
            }
        });

        app.MapPost("api/chat/messages/{id:guid}/report", (Guid id, ReportBody body, ClaimsPrincipal user) =>
        {
            if (string.IsNullOrWhiteSpace(body.Reason)) return validation;
            lock (state)
            {
                if (!state.Messages.Exists(m => m.MessageId == id)) return Results.NotFound();
                state.Reports.Add(new Report(id, state.Caller(user).Id, body.Reason.Trim(), DateTimeOffset.UtcNow));
            }
            return Results.NoContent();
        });

        app.MapGet("api/chat/blocks", (ClaimsPrincipal user) => { lock (state) return state.Blocks.Where(b => b.Blocker == state.Caller(user).Id).Select(b => b.Blocked).ToArray(); });

        app.MapPost("api/chat/users/{id:guid}/block", (Guid id, ClaimsPrincipal user) =>
        {
            lock (state)
            {
                var me = state.Caller(user).Id;
                if (id == me) return validation;
                if (!state.Accounts.ContainsKey(id)) return Results.NotFound();
                state.Blocks.Add((me, id));
            }
            return Results.NoContent();
        });

        app.MapDelete("api/chat/users/{id:guid}/block", (Guid id, ClaimsPrincipal user) =>
        {
            lock (state) state.Blocks.Remove((state.Caller(user).Id, id));
            return Results.NoContent();
        });

        app.MapHub<ChatHub>("hubs/chat");
        return app;
    }

    static byte[] Hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}

record RegisterBody(string? Username, string? Email, string? Password);
record LoginBody(string? Login, string? Password);
record RefreshBody(string? RefreshToken);
record ReportBody(string? Reason);
record AccountUser(Guid Id, string Username, string Email, string DisplayName);
record AuthTokens(string AccessToken, string RefreshToken, DateTimeOffset ExpiresAtUtc, AccountUser User);
record Account(Guid Id, string Username, string Email, byte[] Salt, byte[] PasswordHash) { public AccountUser User => new(Id, Username, Email, Username); }
record ChatChannel(Guid Id, string Slug, string DisplayName);
record ChatMessage(Guid MessageId, Guid ChannelId, Guid SenderUserId, string SenderUsername, string Body, DateTimeOffset CreatedAtUtc);
record ChatPage(ChatMessage[] Messages, Guid? NextBefore);
record Report(Guid MessageId, Guid ReporterId, string Reason, DateTimeOffset CreatedAtUtc);

/// <summary>
/// The server's whole memory; callers lock it around every use.
/// </summary>
sealed class State(TimeSpan accessLifetime)
{
    public readonly Dictionary<Guid, Account> Accounts = [];
    readonly Dictionary<string, (Guid Account, string Access)> _refresh = [];
    readonly Dictionary<string, (Guid Account, DateTimeOffset Expires)> _access = [];
    public readonly ChatChannel Global = new(Guid.NewGuid(), "global", "Czat ogólny");
    public readonly List<ChatMessage> Messages = [];
    public readonly List<Report> Reports = [];
    public readonly HashSet<(Guid Blocker, Guid Blocked)> Blocks = [];

    public AuthTokens Issue(Account account)
    {
        var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)); var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var expires = DateTimeOffset.UtcNow + accessLifetime;
        _access[access] = (account.Id, expires); _refresh[refresh] = (account.Id, access);
        return new AuthTokens(access, refresh, expires, account.User);
    }

    /// <summary>
    /// Ends a refresh token (and, if asked, the access token issued with it); returns its account,
    /// or null if the token was unknown or already used.
    /// </summary>
    public Account? Revoke(string refreshToken, bool endAccess)
    {
        if (!_refresh.Remove(refreshToken, out var session)) return null;
        if (endAccess) _access.Remove(session.Access);
        return Accounts[session.Account];
    }

    public Account? Bearer(string accessToken) => _access.TryGetValue(accessToken, out var t) && t.Expires > DateTimeOffset.UtcNow ? Accounts[t.Account] : null;
    public Account Caller(ClaimsPrincipal user) => Accounts[Guid.Parse(user.FindFirstValue(ClaimTypes.NameIdentifier)!)];
}

/// <summary>
/// One group per channel. A body is trimmed and must hold 1–750 characters with no control
/// characters but newline and tab, as the client's ChatRules state.
/// </summary>
sealed class ChatHub(State state) : Hub
{
    public Task JoinChannel(Guid channel) => channel == state.Global.Id ? Groups.AddToGroupAsync(Context.ConnectionId, channel.ToString()) : throw new HubException("Nie ma takiego kanału.");

    public async Task<ChatMessage> SendMessage(Guid channel, string body)
    {
        if (channel != state.Global.Id) throw new HubException("Nie ma takiego kanału.");
        var clean = body?.Trim();
        if (string.IsNullOrEmpty(clean) || clean.Length > 750 || clean.Any(c => char.IsControl(c) && c is not '\n' and not '\t')) throw new HubException("Wpisz wiadomość od 1 do 750 znaków.");
        ChatMessage message;
        lock (state)
        {
            var sender = state.Caller(Context.User!);
            message = new ChatMessage(Guid.NewGuid(), channel, sender.Id, sender.Username, clean, DateTimeOffset.UtcNow);
            state.Messages.Add(message);
        }
        await Clients.Group(channel.ToString()).SendAsync("MessageReceived", message);
        return message;
    }
}
