/*
 * Calls a remote account HTTP API for registration, login, token refresh, logout and profile
 * lookup, and returns outcomes as an AccountResult with a code and a user-facing message. Each
 * public method delegates to Send. Send builds the request against the normalized base address,
 * attaches an optional bearer token, applies an eight-second timeout and a 64 KiB body cap, and
 * maps status codes and error bodies to result codes. Token and user payloads are checked by
 * ValidTokens and ValidUser before they are returned.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Valberex.Application.Accounts;
namespace Valberex.Infrastructure.Accounts;
public sealed class AccountApiClient:IAccountApi{
 private readonly HttpClient _http;private readonly Uri? _baseUrl;private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web);
 public AccountApiClient(HttpClient http,Uri? baseUrl,bool allowLoopbackHttp=false){_http=http;if(baseUrl is not null&&(!baseUrl.IsAbsoluteUri||baseUrl.UserInfo.Length>0||baseUrl.Query.Length>0||baseUrl.Fragment.Length>0||(baseUrl.Scheme!="https"&&(!allowLoopbackHttp||baseUrl.Scheme!="http"||!baseUrl.IsLoopback))))throw new ArgumentException("Account API requires HTTPS (HTTP only for explicit local development).");_baseUrl=baseUrl is null?null:new Uri(baseUrl.AbsoluteUri.TrimEnd('/')+"/");}
 public Task<AccountResult<AuthTokens>>RegisterAsync(RegisterRequest request,CancellationToken cancellation=default)=>Send<AuthTokens>(HttpMethod.Post,"api/auth/register",request,null,cancellation);
 public Task<AccountResult<AuthTokens>>LoginAsync(LoginRequest request,CancellationToken cancellation=default)=>Send<AuthTokens>(HttpMethod.Post,"api/auth/login",request,null,cancellation);
 public Task<AccountResult<AuthTokens>>RefreshAsync(string refreshToken,CancellationToken cancellation=default)=>Send<AuthTokens>(HttpMethod.Post,"api/auth/refresh",new RefreshRequest(refreshToken),null,cancellation);
 public Task<AccountResult<bool>>LogoutAsync(string refreshToken,CancellationToken cancellation=default)=>Send<bool>(HttpMethod.Post,"api/auth/logout",new RefreshRequest(refreshToken),null,cancellation);
 public Task<AccountResult<AccountUser>>GetMeAsync(string accessToken,CancellationToken cancellation=default)=>Send<AccountUser>(HttpMethod.Get,"api/account/me",null,accessToken,cancellation);
 private async Task<AccountResult<T>>Send<T>(HttpMethod method,string path,object? body,string? access,CancellationToken cancellation){
  if(_baseUrl is null)return AccountResult<T>.Fail("not_configured","Konto online nie jest jeszcze skonfigurowane. Możesz grać bez konta.");
  // The linked source cancels on either the caller's token or the eight-second timer. The catch
  // below tells the two apart by checking the caller's token.
  try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancellation);timeout.CancelAfter(TimeSpan.FromSeconds(8));using var request=new HttpRequestMessage(method,new Uri(_baseUrl,path));if(body is not null)request.Content=JsonContent.Create(body,options:Json);if(access is not null)request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",access);
   // For bool results, any success status yields true without reading the body.
   // ResponseHeadersRead lets the length check run before the body is downloaded.
   using var response=await _http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,timeout.Token);if(response.IsSuccessStatusCode&&typeof(T)==typeof(bool))return new AccountResult<T>((T)(object)true);
   // 401 and 403 become invalid_credentials only when the path ends in "login"; every other path,
   // including register and refresh, gets invalid_session.
   if(response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden){var login=path.EndsWith("login",StringComparison.Ordinal);return AccountResult<T>.Fail(login?"invalid_credentials":"invalid_session",login?"Nieprawidłowy login lub hasło.":"Sesja wygasła. Zaloguj się ponownie.");}
   if(response.StatusCode==System.Net.HttpStatusCode.TooManyRequests)return AccountResult<T>.Fail("rate_limited","Zbyt wiele prób. Spróbuj ponownie później.");
   // When Content-Length is missing this comparison is false, so the read loop below still
   // enforces the cap.
   if(response.Content.Headers.ContentLength>64*1024)return Invalid<T>();
   using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);
   // The buffer is one byte larger than the 65,536-byte limit. A count of 65,537 therefore proves
   // that the body exceeded the cap.
   var bytes=new byte[64*1024+1];var count=0;
   while(count<bytes.Length){var read=await stream.ReadAsync(bytes.AsMemory(count),timeout.Token);if(read==0)break;count+=read;}
   if(count>64*1024)return Invalid<T>();
   // An unparsable error body or an unknown code falls back to server_unavailable.
   if(!response.IsSuccessStatusCode){AccountError? error=null;try{error=JsonSerializer.Deserialize<AccountError>(bytes.AsSpan(0,count),Json);}catch(JsonException){}return error?.Code switch{"username_taken"=>AccountResult<T>.Fail("username_taken","Ta nazwa gracza jest już zajęta."),"email_taken"=>AccountResult<T>.Fail("email_taken","Ten adres e-mail jest już używany."),"validation"=>AccountResult<T>.Fail("validation","Sprawdź nazwę, e-mail i długość hasła (12–128 znaków)."),_=>AccountResult<T>.Fail("server_unavailable","Serwer jest chwilowo niedostępny.")};}
   var value=JsonSerializer.Deserialize<T>(bytes.AsSpan(0,count),Json);if(value is not null&&((value is AuthTokens tokens&&!ValidTokens(tokens))||(value is AccountUser user&&!ValidUser(user))))return Invalid<T>();return new AccountResult<T>(value!);}
  catch(OperationCanceledException){return AccountResult<T>.Fail(cancellation.IsCancellationRequested?"cancelled":"timeout",cancellation.IsCancellationRequested?"":"Serwer nie odpowiedział. Spróbuj ponownie.");}
  catch(HttpRequestException){return AccountResult<T>.Fail("offline","Nie udało się połączyć z serwerem.");}
  catch(IOException){return AccountResult<T>.Fail("offline","Nie udało się połączyć z serwerem.");}
  catch(JsonException){return Invalid<T>();}
 }
 private static AccountResult<T>Invalid<T>()=>AccountResult<T>.Fail("invalid_response","Serwer zwrócił niepoprawną odpowiedź. Spróbuj ponownie.");
 /// <summary>
 /// The access token must be non-blank and at most 8,192 characters. The expiry must be set. The
 /// refresh token must be exactly 64 hex digits, so a 63-character or non-hex value is rejected.
 /// The embedded user must pass ValidUser.
 /// </summary>
 internal static bool ValidTokens(AuthTokens tokens)=>!string.IsNullOrWhiteSpace(tokens.AccessToken)&&tokens.AccessToken.Length<=8*1024&&tokens.ExpiresAtUtc!=default&&tokens.RefreshToken?.Length==64&&tokens.RefreshToken.All(Uri.IsHexDigit)&&tokens.User is not null&&ValidUser(tokens.User);
 private static bool ValidUser(AccountUser user)=>user.Id!=Guid.Empty&&!string.IsNullOrWhiteSpace(user.Username)&&!string.IsNullOrWhiteSpace(user.Email)&&!string.IsNullOrWhiteSpace(user.DisplayName);
}
