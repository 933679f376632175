/*
 * Presents a lockable vault and an older plain session store as one session store, and moves
 * sessions from the older store into the vault. While the vault is locked, Load returns null and
 * touches neither store. A session found in the vault wins, and the legacy copy is deleted.
 * Otherwise a valid legacy session is passed through Save, which writes it to the vault, reads it
 * back to verify it, and only then clears the legacy store.
 */
using System.Text.Json;
using Valberex.Application.Accounts;
namespace Valberex.Infrastructure.Accounts;
/// <summary>Lockable session vault; legacy plaintext is not read until the vault is unlocked.</summary>
public interface ISecureSessionVault
{
    bool Exists { get; }
    bool IsLocked { get; }
    bool BiometricAvailable { get; }
    bool BiometricEnabled { get; }
    string? Read(); void Write(string payload);
    void Clear();
    Task<AccountUnlockResult> UnlockAsync(CancellationToken cancel);
    Task<AccountUnlockResult> EnableBiometricsAsync(CancellationToken cancel);
}
public sealed class SecureAccountSessionStore(ISecureSessionVault vault, IAccountSessionStore legacy) : IAccountUnlockStore, IAccountSessionStore
{
    private ISecureSessionVault _vault = vault;
    private IAccountSessionStore _legacy = legacy;
    public bool IsLocked => _vault.IsLocked;
    public bool BiometricAvailable => _vault.BiometricAvailable;
    public bool BiometricEnabled => _vault.BiometricEnabled;
    public Task<AccountUnlockResult> UnlockAsync(CancellationToken cancel = default) => _vault.UnlockAsync(cancel);
    public Task<AccountUnlockResult> EnableBiometricsAsync(CancellationToken cancel = default) => _vault.EnableBiometricsAsync(cancel);
    public AuthTokens? Load()
    {
        if (_vault.IsLocked) return null;
        if (_vault.Exists)
        {
            // Any read or parse failure, including malformed JSON, wipes both stores and surfaces
            // as IOException without the original exception.
            AuthTokens? current; try { current = Parse(_vault.Read()); } catch { Clear(); throw new IOException("Secure session unavailable."); }
            // A payload that is null, larger than 16384 characters or invalid counts as no session
            // and is wiped.
            if (current is null) { Clear(); return null; }
            _legacy.Clear();
            return current;
        }

        AuthTokens? old = _legacy.Load();
        if (old is null) { _legacy.Clear(); return null; }
        Save(old);
        return old;
    }
    public void Save(AuthTokens session)
    {
        if (!AccountApiClient.ValidTokens(session)) throw new ArgumentException("Invalid session.");
        // A locked vault is cleared, discarding its contents, before writing rather than being
        // unlocked.
        if (_vault.IsLocked) _vault.Clear();
        _vault.Write(JsonSerializer.Serialize(session));
        // The legacy copy is only deleted after the read-back matches, so a failed write leaves it
        // in place.
        if (Parse(_vault.Read()) != session) throw new IOException("Secure write could not be verified.");
        _legacy.Clear();
    }
    /// <summary>
    /// The finally block clears the legacy store even when clearing the vault throws.
    /// </summary>
    public void Clear() { try { _vault.Clear(); } finally { _legacy.Clear(); } }
    private static AuthTokens? Parse(string? payload)
    {
        if (payload is null || payload.Length > 16_384) return null;
        AuthTokens? tokens = JsonSerializer.Deserialize<AuthTokens>(payload);
        return tokens is not null && AccountApiClient.ValidTokens(tokens) ? tokens : null;
    }
}
