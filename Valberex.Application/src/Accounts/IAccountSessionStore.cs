/*
 * Declares synchronous load, save and clear of stored AuthTokens, plus an unlock variant that adds
 * lock and biometric state.
 */
namespace Valberex.Application.Accounts;

public interface IAccountSessionStore
{
    AuthTokens? Load();
    void Save(AuthTokens session);
    void Clear();
}

public interface IAccountUnlockStore : IAccountSessionStore
{
    bool IsLocked { get; }
    bool BiometricAvailable { get; }
    bool BiometricEnabled { get; }
    /// <summary>
    /// Unlock and biometric enrolment are async and share one result type.
    /// </summary>
    Task<AccountUnlockResult> UnlockAsync(CancellationToken cancel = default);
    Task<AccountUnlockResult> EnableBiometricsAsync(CancellationToken cancel = default);
}
