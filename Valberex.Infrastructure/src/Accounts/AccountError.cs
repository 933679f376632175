namespace Valberex.Infrastructure.Accounts;
/// <summary>
/// The server's error body, {"code":"…"}; an unknown or missing code means the server is unavailable.
/// </summary>
internal sealed record AccountError(string? Code);
