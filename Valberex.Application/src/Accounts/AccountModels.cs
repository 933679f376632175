namespace Valberex.Application.Accounts;

/// <summary>
/// Records compare by value, so a stored session can be checked against the one written.
/// </summary>
public sealed record AccountUser(Guid Id,string Username,string Email,string DisplayName);
public sealed record AuthTokens(string AccessToken,string RefreshToken,DateTimeOffset ExpiresAtUtc,AccountUser User);
/// <summary>
/// A success carries Value with an empty Code and Message; a failure carries a machine Code and a
/// Polish Message for the player.
/// </summary>
public sealed record AccountResult<T>(bool Success,T? Value,string Code,string Message){public AccountResult(T value):this(true,value,"",""){}public static AccountResult<T> Fail(string code,string message)=>new(false,default,code,message);}
public enum AccountUnlockResult{Unavailable,Success,Cancelled}
