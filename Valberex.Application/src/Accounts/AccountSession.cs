namespace Valberex.Application.Accounts;

/// <summary>
/// The signed-in state shared by the account screen and the chat transport. Tokens are renewed
/// when less than a minute remains; one refresh at a time serves every caller. An invalid_session
/// answer signs out, while a transient failure keeps the old token until the server rejects it.
/// </summary>
public sealed class AccountSession
{
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(60);
    private readonly IAccountApi _api;
    private readonly IAccountSessionStore _store;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    public AccountSession(IAccountApi api, IAccountSessionStore store)
    {
        ArgumentNullException.ThrowIfNull(api);
        ArgumentNullException.ThrowIfNull(store);
        _api = api;
        _store = store;
    }

    public AuthTokens? Tokens { get; private set; }
    public AccountUser? User { get; private set; }
    public bool LoggedIn => Tokens is not null;
    /// <summary>
    /// The Polish message of the last result, or empty when it needs no explanation.
    /// </summary>
    public string Message { get; private set; } = "";
    public bool IsLocked => _store is IAccountUnlockStore unlock && unlock.IsLocked;
    public bool BiometricAvailable => _store is IAccountUnlockStore unlock && unlock.BiometricAvailable;
    public bool BiometricEnabled => _store is IAccountUnlockStore unlock && unlock.BiometricEnabled;
    /// <summary>
    /// Raised whenever the session is cleared: logout, or a session the server no longer accepts.
    /// </summary>
    public event Action? AuthCleared;

    /// <summary>
    /// Adopts the stored session (a locked store yields none) and renews it if it is about to expire.
    /// </summary>
    public async Task RestoreAsync(CancellationToken cancel = default)
    {
        Message = "";
        var stored = _store.Load();
        if (stored is null) return;
        Adopt(stored);
        await GetAccessTokenAsync(cancel);
    }

    public async Task<AccountResult<AuthTokens>> LoginAsync(LoginRequest request, CancellationToken cancel = default) =>
        Accept(await _api.LoginAsync(request, cancel));

    public async Task<AccountResult<AuthTokens>> RegisterAsync(RegisterRequest request, CancellationToken cancel = default) =>
        Accept(await _api.RegisterAsync(request, cancel));

    public async Task<AccountResult<AccountUser>> GetMeAsync(CancellationToken cancel = default)
    {
        var access = await GetAccessTokenAsync(cancel);
        if (access is null) return AccountResult<AccountUser>.Fail("not_signed_in", "Zaloguj się, aby korzystać z konta.");
        var result = await _api.GetMeAsync(access, cancel);
        if (result.Success) User = result.Value;
        else if (result.Code == "invalid_session") Clear();
        Message = result.Message;
        return result;
    }

    /// <summary>
    /// Null when signed out. Callers that arrive during a refresh wait for it and get its token.
    /// </summary>
    public async Task<string?> GetAccessTokenAsync(CancellationToken cancel = default)
    {
        var tokens = Tokens;
        if (tokens is null || tokens.ExpiresAtUtc - DateTimeOffset.UtcNow > RefreshMargin) return tokens?.AccessToken;
        await _refreshGate.WaitAsync(cancel);
        try
        {
            tokens = Tokens;
            if (tokens is null || tokens.ExpiresAtUtc - DateTimeOffset.UtcNow > RefreshMargin) return tokens?.AccessToken;
            var result = await _api.RefreshAsync(tokens.RefreshToken, cancel);
            // A logout during the refresh wins: its answer no longer applies to the current session.
            if (Tokens == tokens && result.Success) { _store.Save(result.Value!); Adopt(result.Value!); }
            else if (Tokens == tokens && result.Code == "invalid_session") Clear();
            if (!result.Success) Message = result.Message;
            return Tokens?.AccessToken;
        }
        finally { _refreshGate.Release(); }
    }

    /// <summary>
    /// Signs out locally before the first await, then asks the server to revoke the refresh token;
    /// Message is set only when the server could not confirm.
    /// </summary>
    public async Task LogoutAsync(CancellationToken cancel = default)
    {
        var tokens = Tokens;
        Message = "";
        Clear();
        if (tokens is null) return;
        var result = await _api.LogoutAsync(tokens.RefreshToken, cancel);
        if (!result.Success) Message = "Wylogowano lokalnie, ale serwer nie potwierdził zakończenia sesji.";
    }

    /// <summary>
    /// Unlocks the store, then restores and checks the session; Unavailable when none remains.
    /// </summary>
    public async Task<AccountUnlockResult> UnlockAsync(CancellationToken cancel = default)
    {
        if (_store is not IAccountUnlockStore unlock) return AccountUnlockResult.Unavailable;
        var result = await unlock.UnlockAsync(cancel);
        if (result != AccountUnlockResult.Success) return result;
        await RestoreAsync(cancel);
        if (LoggedIn) await GetMeAsync(cancel);
        return LoggedIn ? AccountUnlockResult.Success : AccountUnlockResult.Unavailable;
    }

    public Task<AccountUnlockResult> EnableBiometricsAsync(CancellationToken cancel = default) =>
        _store is IAccountUnlockStore unlock ? unlock.EnableBiometricsAsync(cancel) : Task.FromResult(AccountUnlockResult.Unavailable);

    private AccountResult<AuthTokens> Accept(AccountResult<AuthTokens> result)
    {
        if (result.Success) { _store.Save(result.Value!); Adopt(result.Value!); }
        Message = result.Message;
        return result;
    }

    private void Adopt(AuthTokens tokens) { Tokens = tokens; User = tokens.User; }

    private void Clear()
    {
        Tokens = null; User = null;
        _store.Clear();
        AuthCleared?.Invoke();
    }
}
