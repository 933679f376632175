/*
 * Lazily builds one shared AccountSession the first time Session is read. It resolves the API
 * endpoint and creates an HTTP account client. On Android it wraps the JSON file store in a secure
 * store. AndroidSessionVault forwards session storage and biometric prompts to an engine
 * singleton. Biometric results come back through its "completed" signal and are matched to the
 * request that issued them.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Valberex.Application.Accounts;
using Valberex.Infrastructure.Accounts;
namespace Valberex.UI.Account;
internal static class AccountRuntime
{
    private static AccountSession _session;
    internal static AccountSession Session { get => _session ??= Create(); set => _session = value; }
    /// <summary>
    /// The endpoint is taken from the environment variable first, then from the config file, then
    /// from a fixed default on non-debug builds. A debug build with nothing configured gets null. A
    /// missing config file reads as empty, because its load result is ignored.
    /// </summary>
    internal static Uri Endpoint()
    {
        ConfigFile stored = new();
        stored.Load("user://account-endpoint.cfg");
        string raw = OS.GetEnvironment("VALBEREX_API_BASE_URL");
        if (string.IsNullOrWhiteSpace(raw)) raw = stored.GetValue("account", "api_base_url", "").AsString();
        if (string.IsNullOrWhiteSpace(raw) && !OS.HasFeature("debug")) raw = "https://accounts.game.example/";
        Uri endpoint = null;
        // A relative or malformed value also yields null, since TryCreate leaves the out value
        // null on failure.
        if (!string.IsNullOrWhiteSpace(raw)) Uri.TryCreate(raw, UriKind.Absolute, out endpoint);
        return endpoint;
    }

    private static AccountSession Create()
    {
        Uri endpoint = Endpoint();
        System.Net.Http.HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };
        IAccountApi api;
        // If the constructor rejects the endpoint with an ArgumentException, the session falls
        // back to a client with no endpoint and the debug flag off.
        try { api = new AccountApiClient(http, endpoint, OS.HasFeature("debug")); }
        catch (ArgumentException) { api = new AccountApiClient(http, null, false); }
        FileAccountSessionStore file = new(ProjectSettings.GlobalizePath("user://account/session-v1.json"));
        IAccountSessionStore store = OS.HasFeature("android")
            ? new SecureAccountSessionStore(new AndroidSessionVault(), file) : file;
        return new AccountSession(api, store);
    }

    internal static async Task RestoreAsync()
    {
        // Every restore failure is swallowed, so callers never see an exception here.
        try { await Session.RestoreAsync(); } catch (Exception) { }
    }
}

internal sealed class AndroidSessionVault : ISecureSessionVault
{
    /// <summary>
    /// Resolved once at construction. It is null when the singleton is absent, and then every flag
    /// reads false and every storage call throws.
    /// </summary>
    private readonly GodotObject _plugin = Engine.HasSingleton("ValberexSecureSession")
        ? Engine.GetSingleton("ValberexSecureSession") : null;
    private int _request;
    private bool Flag(string method) => _plugin?.Call(method).AsBool() == true;
    public bool Exists => Flag("exists");
    public bool IsLocked => Flag("locked");
    public bool BiometricAvailable => Flag("biometric_available");
    public bool BiometricEnabled => Flag("biometric_enabled");

    public string Read()
    {
        if (_plugin == null) throw new System.IO.IOException("Secure storage unavailable.");
        using JsonDocument json = JsonDocument.Parse(_plugin.Call("read_session").AsString());
        if (!json.RootElement.GetProperty("ok").GetBoolean()) throw new System.IO.IOException("Secure storage unavailable.");
        return json.RootElement.GetProperty("value").GetString();
    }
    public void Write(string payload)
    {
        if (_plugin == null || !_plugin.Call("write_session", payload).AsBool())
            throw new System.IO.IOException("Secure storage unavailable.");
    }
    public void Clear()
    {
        if (_plugin == null || !_plugin.Call("clear_session").AsBool())
            throw new System.IO.IOException("Secure storage unavailable.");
    }
    public Task<AccountUnlockResult> UnlockAsync(System.Threading.CancellationToken cancel) => Prompt("unlock", cancel);
    public Task<AccountUnlockResult> EnableBiometricsAsync(System.Threading.CancellationToken cancel)
        => Prompt("enable_biometrics", cancel);
    private async Task<AccountUnlockResult> Prompt(string method, System.Threading.CancellationToken cancel)
    {
        if (_plugin == null || !BiometricAvailable) return AccountUnlockResult.Unavailable;
        // Each prompt gets a fresh id. The callback ignores completions carrying any other id, so
        // a late signal from an earlier prompt cannot resolve this one.
        int id = ++_request;
        var completion = new TaskCompletionSource<AccountUnlockResult>();
        Callable callback = Callable.From((int request, string status) =>
        {
            // Any status other than "success" or "cancelled" maps to Unavailable.
            if (request == id) completion.TrySetResult(status == "success" ? AccountUnlockResult.Success : status == "cancelled" ? AccountUnlockResult.Cancelled : AccountUnlockResult.Unavailable);
        });
        _plugin.Connect("completed", callback);
        // Cancellation resolves the task as Cancelled at once, and the plugin's later signal is
        // then ignored by TrySetResult. A token that is already cancelled runs this immediately.
        using var registration = cancel.Register(() => { _plugin.Call("cancel_prompt"); completion.TrySetResult(AccountUnlockResult.Cancelled); });
        // The method is skipped when cancellation has already resolved the task. The finally block
        // disconnects the callback so that handlers do not pile up across prompts.
        try { if (!cancel.IsCancellationRequested) _plugin.Call(method, id); return await completion.Task; }
        finally { _plugin.Disconnect("completed", callback); }
    }
}
