/*
 * Runs AccountSession, AccountApiClient and the session stores against a StandIn server, and
 * checks with a canned handler how the client maps HTTP responses to result codes. The session
 * test walks through register, logout, login by username and by email, restore after the access
 * token expires, and error codes. The store tests show that a corrupt file is dropped and that the
 * secure store moves an existing file session into a vault.
 */
using System.Net;
using System.Text;
using Valberex.Application.Accounts;
using Valberex.Infrastructure.Accounts;

namespace Valberex.Tests.Net;

public class AccountTests
{
    [Fact]
    public async Task Register_Logout_Login_Restore_Me_AgainstTheStandIn()
    {
        // The one-second access-token lifetime lets the test outwait it further down.
        await using var server = await StandIn.StartAsync("--AccessTokenLifetime=00:00:01");
        var session = server.Session();
        // cleared counts AuthCleared events; the single logout raises it once.
        var cleared = 0;
        session.AuthCleared += () => cleared++;

        Assert.True((await session.RegisterAsync(new("ania", "ania@example.pl", StandIn.Password))).Success);
        Assert.True(session.LoggedIn && File.Exists(server.SessionFile));
        await session.LogoutAsync();
        Assert.False(session.LoggedIn);
        // Logout also deletes the session file and leaves Message empty.
        Assert.Equal((1, "", false), (cleared, session.Message, File.Exists(server.SessionFile)));

        Assert.True((await session.LoginAsync(new("ania", StandIn.Password))).Success);
        await session.LogoutAsync();
        // Login accepts the email in a different letter case and returns the account's username.
        Assert.Equal("ania", (await session.LoginAsync(new("ANIA@example.pl", StandIn.Password))).Value!.User.Username);
        var stored = session.Tokens!;

        // The access token has expired: a new session (the next start of the game) renews it from the file.
        await Task.Delay(1100);
        // This new session reads the same file. Restoring after expiry must swap in a new refresh
        // token and write the renewed tokens back to that file.
        var restored = server.Session();
        await restored.RestoreAsync();
        Assert.NotEqual(stored.RefreshToken, restored.Tokens!.RefreshToken);
        Assert.Equal(restored.Tokens, new FileAccountSessionStore(server.SessionFile).Load());
        Assert.Equal("ania@example.pl", (await restored.GetMeAsync()).Value!.Email);

        // A wrong password, and a username that differs only in case, both return codes while the
        // restored session stays logged in.
        Assert.Equal("invalid_credentials", (await restored.LoginAsync(new("ania", "zle-haslo-123"))).Code);
        Assert.Equal("username_taken", (await restored.RegisterAsync(new("Ania", "inna@example.pl", StandIn.Password))).Code);
        Assert.True(restored.LoggedIn);
        // A client built with a null base address reports not_configured.
        var offline = new AccountSession(new AccountApiClient(new HttpClient(), null), new FileAccountSessionStore(server.SessionFile));
        Assert.Equal("not_configured", (await offline.LoginAsync(new("ania", StandIn.Password))).Code);
    }

    [Fact]
    public async Task SecureStore_MovesTheLegacyFileSessionIntoTheVault()
    {
        await using var server = await StandIn.StartAsync();
        await server.Session().RegisterAsync(new("bartek", "bartek@example.pl", StandIn.Password));
        var vault = new Vault();
        // The secure store wraps the file store written by the registration above, so RestoreAsync
        // finds the tokens only in the file.
        var session = server.Session(new SecureAccountSessionStore(vault, new FileAccountSessionStore(server.SessionFile)));

        await session.RestoreAsync();
        Assert.Equal("bartek", session.User!.Username);
        // After restore, the refresh token sits in the vault payload and the file is gone.
        Assert.Contains(session.Tokens!.RefreshToken, vault.Payload);
        Assert.False(File.Exists(server.SessionFile));
        Assert.True((await session.GetMeAsync()).Success);
    }

    /// <summary>
    /// A 401 maps to invalid_credentials on login but to invalid_session on me. A JSON code in an
    /// error body is passed through, while a non-JSON body gives server_unavailable. A 200 whose
    /// refreshToken is not hex is refused as invalid_response.
    /// </summary>
    [Theory]
    [InlineData("login", HttpStatusCode.Unauthorized, "", "invalid_credentials")]
    [InlineData("me", HttpStatusCode.Unauthorized, "", "invalid_session")]
    [InlineData("login", HttpStatusCode.TooManyRequests, "", "rate_limited")]
    [InlineData("register", HttpStatusCode.BadRequest, """{"code":"validation"}""", "validation")]
    [InlineData("register", HttpStatusCode.Conflict, """{"code":"email_taken"}""", "email_taken")]
    [InlineData("register", HttpStatusCode.Conflict, "<html>", "server_unavailable")]
    [InlineData("login", HttpStatusCode.OK, """{"accessToken":"a","refreshToken":"not-hex","expiresAtUtc":"2030-01-01T00:00:00Z","user":{"id":"6f9619ff-8b86-d011-b42d-00c04fc964ff","username":"u","email":"u@x.pl","displayName":"u"}}""", "invalid_response")]
    public async Task ApiClient_MapsStatusAndBodyToCodes(string call, HttpStatusCode status, string body, string code)
    {
        // Answer serves every request, so the configured base address is never contacted.
        var api = new AccountApiClient(new HttpClient(new Answer(status, body)), new Uri("https://konto.example/"));
        var result = call switch
        {
            "login" => (await api.LoginAsync(new("u", StandIn.Password))).Code,
            "register" => (await api.RegisterAsync(new("u", "u@x.pl", StandIn.Password))).Code,
            _ => (await api.GetMeAsync("token")).Code,
        };
        Assert.Equal(code, result);
    }

    [Fact]
    public void FileStore_DropsACorruptFile()
    {
        // A fresh temporary folder keeps this file apart from other tests.
        var path = Path.Combine(Directory.CreateTempSubdirectory("valberex-net-").FullName, "session-v1.json");
        // The JSON stops after its first property name and cannot be parsed, so Load returns null
        // and deletes the file.
        File.WriteAllText(path, "{\"AccessToken\":");
        Assert.Null(new FileAccountSessionStore(path).Load());
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// Canned handler: every request gets the same status and body as UTF-8 JSON.
    /// </summary>
    sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    /// <summary>
    /// In-memory vault that is never locked and offers no biometrics; Payload is public so the test
    /// can check what was written.
    /// </summary>
    sealed class Vault : ISecureSessionVault
    {
        public string? Payload;
        public bool Exists => Payload is not null;
        public bool IsLocked => false;
        public bool BiometricAvailable => false;
        public bool BiometricEnabled => false;
        public string? Read() => Payload;
        public void Write(string payload) => Payload = payload;
        public void Clear() => Payload = null;
        public Task<AccountUnlockResult> UnlockAsync(CancellationToken cancel) => Task.FromResult(AccountUnlockResult.Success);
        public Task<AccountUnlockResult> EnableBiometricsAsync(CancellationToken cancel) => Task.FromResult(AccountUnlockResult.Unavailable);
    }
}
