/*
 * Declares the account calls, each wrapping its outcome in AccountResult: register, login and
 * refresh yield AuthTokens, logout yields a bool for a refresh token, and GetMeAsync reads the
 * user from an access token.
 */
namespace Valberex.Application.Accounts;

public interface IAccountApi
{
    Task<AccountResult<AuthTokens>> RegisterAsync(RegisterRequest request, CancellationToken cancellation = default);
    Task<AccountResult<AuthTokens>> LoginAsync(LoginRequest request, CancellationToken cancellation = default);
    Task<AccountResult<AuthTokens>> RefreshAsync(string refreshToken, CancellationToken cancellation = default);
    Task<AccountResult<bool>> LogoutAsync(string refreshToken, CancellationToken cancellation = default);
    Task<AccountResult<AccountUser>> GetMeAsync(string accessToken, CancellationToken cancellation = default);
}
