/*
 * Plain request records carrying account registration, login and token-refresh input.
 */
namespace Valberex.Application.Accounts;

public sealed record RegisterRequest(string Username,string Email,string Password);
public sealed record LoginRequest(string Login,string Password);
public sealed record RefreshRequest(string RefreshToken);
