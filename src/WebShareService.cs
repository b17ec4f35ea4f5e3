/*
 * Logs in to a server's web-hard page through an HTML form guarded by a CSRF token, then uses that
 * page's JSON API to list, create, re-date and delete web share links. Every public operation goes
 * through PostApiAsync, which ensures a session, posts the current token plus the action fields,
 * and parses the JSON reply; ThrowIfApiError then requires a "success" status. All calls read and
 * change the same session state (cookies, authenticated flag, token, base URI) without locking. If
 * an HTTPS attempt fails at transport level and ConfirmHttpFallback returns true, the base URI
 * switches once to HTTP and login is redone.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace ZenveTro
{
    internal sealed class WebShareService : IDisposable
    {
        /// <summary>
        /// Its cookie container carries the session cookie from the login post to every later API
        /// post.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Serves as both the login page and the API endpoint. SwitchToHttpFallback replaces it.
        /// </summary>
        private Uri _webhardUri;
        /// <summary>
        /// Set by the switch so CanFallbackToHttp refuses a second fallback on this instance.
        /// </summary>
        private bool _httpFallbackUsed;
        private readonly string _user;
        private readonly string _password;

        /// <summary>
        /// Reads the current URI, so it turns true after a fallback.
        /// </summary>
        public bool IsUsingHttp => string.Equals(_webhardUri.Scheme, Uri.UriSchemeHttp,
            StringComparison.OrdinalIgnoreCase);

        /// <summary>Asked before login data would go over plain HTTP; anything but yes keeps the HTTPS failure.</summary>
        public Func<bool>? ConfirmHttpFallback { get; set; }

        public string ConnectionModeText => IsUsingHttp
            ? Localization.L.T("HTTP 연결")
            : Localization.L.T("HTTPS 연결");

        /// <summary>
        /// Cleared on a 403 reply, on an unparsable API reply and on fallback, so the next call
        /// logs in again.
        /// </summary>
        private bool _authenticated;
        /// <summary>
        /// Sent as the first field of every API post. It is taken from the login response, or else
        /// from the login page.
        /// </summary>
        private string _csrfToken = string.Empty;
        /// <summary>
        /// Matches only tags where the name attribute comes before value. Group 1 is the raw token
        /// value. A page with the attributes reversed yields no token, and login throws.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex CsrfRegex =
            new("name\\s*=\\s*[\\\"']csrf_token[\\\"'][^>]*value\\s*=\\s*[\\\"']([^\\\"']+)[\\\"']",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// A blank host throws at once. A null user or password becomes an empty string and is
        /// still posted.
        /// </summary>
        public WebShareService(string host, string user, string password)
        {
            if (string.IsNullOrWhiteSpace(host))
                throw new ArgumentException(Localization.L.T("서버 주소가 없습니다."), nameof(host));

            _user = user ?? string.Empty;
            _password = password ?? string.Empty;
            _webhardUri = BuildWebhardUri(host);
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                UseCookies = true,
                CookieContainer = new CookieContainer()
            };
            // The 15-second limit applies to each request, including each step of the login.
            _http = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
            // Added once as a default header, so every GET and POST carries it.
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("BRIRAVAN-Client-WebShare/1.0");
        }

        private static Uri BuildWebhardUri(string host)
        {
            return WebConnectionPolicy.BuildWebhardUri(host);
        }

        /// <summary>
        /// True only while the URI is still HTTPS and no fallback has happened yet.
        /// </summary>
        private bool CanFallbackToHttp()
        {
            return !_httpFallbackUsed &&
                   _webhardUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
        }

        private void SwitchToHttpFallback()
        {
            var builder = new UriBuilder(_webhardUri)
            {
                Scheme = Uri.UriSchemeHttp,
                Port = 80
            };
            _webhardUri = builder.Uri;
            _httpFallbackUsed = true;
            _authenticated = false;
            _csrfToken = string.Empty;
        }

        private static bool IsTransportFailure(Exception ex)
        {
            return WebConnectionPolicy.CanFallbackToHttp(ex, webdavCredentialFailure: false);
        }

        /// <summary>
        /// Returns empty when there is no match. HtmlDecode turns entities such as &amp;amp; in the
        /// attribute back into literal characters.
        /// </summary>
        private static string ExtractCsrf(string html)
        {
            if (string.IsNullOrEmpty(html)) return string.Empty;
            var match = CsrfRegex.Match(html);
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : string.Empty;
        }

        /// <summary>
        /// Passing force logs in even when the flag is set. The fallback catch runs only while
        /// still on HTTPS. A null callback or a false answer rethrows the original error. The retry
        /// after switching has no catch, so a second failure propagates.
        /// </summary>
        private async Task EnsureAuthenticatedAsync(bool force = false)
        {
            if (_authenticated && !force) return;
            try
            {
                await EnsureAuthenticatedCoreAsync();
            }
            catch (Exception ex) when (CanFallbackToHttp() && IsTransportFailure(ex))
            {
                if (ConfirmHttpFallback?.Invoke() != true) throw;
                SwitchToHttpFallback();
                await EnsureAuthenticatedCoreAsync();
            }
        }

        /// <summary>
        /// Login has two steps: a GET to read the token, then a POST of the form. Success is
        /// inferred when the reply has no login_submit field. A reply that still contains the login
        /// form means the credentials were rejected.
        /// </summary>
        private async Task EnsureAuthenticatedCoreAsync()
        {
            using var getResponse = await _http.GetAsync(_webhardUri);
            getResponse.EnsureSuccessStatusCode();
            var html = await getResponse.Content.ReadAsStringAsync();
            var csrf = ExtractCsrf(html);
            if (string.IsNullOrWhiteSpace(csrf))
                throw new InvalidOperationException(Localization.L.T("서버 Webhard 로그인 보안 토큰을 확인할 수 없습니다."));

            var form = new List<KeyValuePair<string, string>>
            {
                new("login_submit", "1"),
                new("csrf_token", csrf),
                new("username", _user),
                new("password", _password)
            };
            using var loginResponse = await _http.PostAsync(_webhardUri,
                new FormUrlEncodedContent(form));
            loginResponse.EnsureSuccessStatusCode();
            var loginHtml = await loginResponse.Content.ReadAsStringAsync();
            if (loginHtml.Contains("name=\"login_submit\"", StringComparison.OrdinalIgnoreCase) ||
                loginHtml.Contains("name='login_submit'", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(Localization.L.T("서버 Webhard 로그인에 실패했습니다. Webhard 계정 비밀번호를 확인해 주세요."));
            }

            var nextCsrf = ExtractCsrf(loginHtml);
            // Keeps the page token when the post-login page carries none.
            _csrfToken = string.IsNullOrWhiteSpace(nextCsrf) ? csrf : nextCsrf;
            _authenticated = true;
        }

        /// <summary>
        /// The built query replaces any query on the base URI. For example, share "a b" and dir
        /// "x/y" give ?share=a%20b&amp;dir=x%2Fy. With both blank the query is empty.
        /// </summary>
        private Uri BuildApiUri(string? shareName = null, string? directory = null)
        {
            var builder = new UriBuilder(_webhardUri);
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(shareName))
                parts.Add("share=" + Uri.EscapeDataString(shareName));
            if (!string.IsNullOrWhiteSpace(directory))
                parts.Add("dir=" + Uri.EscapeDataString(directory));
            builder.Query = string.Join("&", parts);
            return builder.Uri;
        }

        /// <summary>
        /// Loops until it returns or throws. On the first try, a 403 or a non-JSON body clears the
        /// session and retries once with a forced login. A second 403 then throws from
        /// EnsureSuccessStatusCode, and a second parse error propagates. A transport failure
        /// switches to HTTP and resets sessionRetried, so the HTTP attempt gets its own re-login.
        /// </summary>
        private async Task<JsonDocument> PostApiAsync(IEnumerable<KeyValuePair<string, string>> values,
            string? shareName = null, string? directory = null)
        {
            var sessionRetried = false;
            while (true)
            {
                await EnsureAuthenticatedAsync(force: sessionRetried);
                // Built after login so it carries the token from the newest login.
                var fields = new List<KeyValuePair<string, string>>
                {
                    new("csrf_token", _csrfToken)
                };
                fields.AddRange(values);
              try
              {
                using var response = await _http.PostAsync(BuildApiUri(shareName, directory),
                    new FormUrlEncodedContent(fields));
                // The body is read before the status check, so a 403 is seen here and is not
                // turned into an exception.
                var text = await response.Content.ReadAsStringAsync();
                if (response.StatusCode == HttpStatusCode.Forbidden && !sessionRetried)
                {
                    _authenticated = false;
                    sessionRetried = true;
                    continue;
                }

                response.EnsureSuccessStatusCode();
                try
                {
                    return JsonDocument.Parse(text);
                }
                catch (JsonException) when (!sessionRetried)
                {
                    _authenticated = false;
                    sessionRetried = true;
                    continue;
                }
              }
              catch (Exception ex) when (CanFallbackToHttp() && IsTransportFailure(ex))
              {
                if (ConfirmHttpFallback?.Invoke() != true) throw;
                SwitchToHttpFallback();
                // No continue is needed. The loop restarts and EnsureAuthenticatedAsync logs in
                // over HTTP because the switch cleared the flag.
                sessionRetried = false;
              }
            }
        }

        /// <summary>
        /// A missing or null status counts as failure. The server's message is used when present,
        /// otherwise the caller's fallback text.
        /// </summary>
        private static void ThrowIfApiError(JsonElement root, string fallback)
        {
            var status = root.TryGetProperty("status", out var s) ? s.GetString() ?? string.Empty : string.Empty;
            if (string.Equals(status, "success", StringComparison.OrdinalIgnoreCase)) return;
            var message = root.TryGetProperty("message", out var m) ? m.GetString() ?? fallback : fallback;
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// A missing or non-array shares value gives an empty list, not an error. A missing today
        /// gives an empty string.
        /// </summary>
        public async Task<WebShareListResult> GetSharesAsync()
        {
            using var doc = await PostApiAsync(new[]
            {
                new KeyValuePair<string, string>("action", "get_webshares")
            });
            var root = doc.RootElement;
            ThrowIfApiError(root, Localization.L.T("웹공유 목록을 불러오지 못했습니다."));
            var result = new WebShareListResult
            {
                Today = root.TryGetProperty("today", out var today) ? today.GetString() ?? string.Empty : string.Empty
            };
            if (root.TryGetProperty("shares", out var shareArray) && shareArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in shareArray.EnumerateArray())
                {
                    result.Shares.Add(new WebShareItem
                    {
                        Token = GetString(item, "token"),
                        Name = GetString(item, "name"),
                        IsDirectory = GetBool(item, "is_dir"),
                        CreatedAt = GetString(item, "created_at"),
                        ExpiresDate = GetString(item, "expires_date"),
                        Expired = GetBool(item, "expired"),
                        Url = GetString(item, "url")
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Blank or null names are dropped, and each remaining name becomes a repeated items[]
        /// field. If every name is blank, the request is still sent with no items. A null expiry is
        /// sent as an empty value.
        /// </summary>
        public async Task<List<WebShareCreatedLink>> CreateSharesAsync(IEnumerable<string?> itemNames,
            string? expiresDate, string? shareName, string? directory)
        {
            var fields = new List<KeyValuePair<string, string>>
            {
                new("action", "create_webshare"),
                new("expires_date", expiresDate ?? string.Empty)
            };
            foreach (var name in itemNames.Where(x => !string.IsNullOrWhiteSpace(x)))
                fields.Add(new KeyValuePair<string, string>("items[]", name!));

            using var doc = await PostApiAsync(fields, shareName, directory);
            var root = doc.RootElement;
            ThrowIfApiError(root, Localization.L.T("웹공유 링크 생성에 실패했습니다."));
            var links = new List<WebShareCreatedLink>();
            if (root.TryGetProperty("links", out var linkArray) && linkArray.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in linkArray.EnumerateArray())
                {
                    links.Add(new WebShareCreatedLink
                    {
                        Name = GetString(item, "name"),
                        ExpiresDate = GetString(item, "expires_date"),
                        Url = GetString(item, "url")
                    });
                }
            }
            return links;
        }

        /// <summary>
        /// Null arguments are posted as empty strings, and whether that is accepted depends on the
        /// server's reply.
        /// </summary>
        public async Task UpdateExpiryAsync(string token, string expiresDate)
        {
            using var doc = await PostApiAsync(new[]
            {
                new KeyValuePair<string, string>("action", "update_webshare_expiry"),
                new KeyValuePair<string, string>("token", token ?? string.Empty),
                new KeyValuePair<string, string>("expires_date", expiresDate ?? string.Empty)
            });
            ThrowIfApiError(doc.RootElement, Localization.L.T("웹공유 만료일 변경에 실패했습니다."));
        }

        /// <summary>
        /// A null token is posted as empty, and the server's status decides the outcome.
        /// </summary>
        public async Task DeleteShareAsync(string token)
        {
            using var doc = await PostApiAsync(new[]
            {
                new KeyValuePair<string, string>("action", "delete_webshare"),
                new KeyValuePair<string, string>("token", token ?? string.Empty)
            });
            ThrowIfApiError(doc.RootElement, Localization.L.T("웹공유 해제에 실패했습니다."));
        }

        /// <summary>
        /// Absent properties give an empty string. Non-string values use their JSON text, so the
        /// number 42 becomes "42".
        /// </summary>
        private static string GetString(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out var value)) return string.Empty;
            return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
        }

        /// <summary>
        /// Accepts several encodings: 1 and 2 give true, 0 gives false, and a string "TRUE" or "1"
        /// gives true. "yes" gives false, as does 1.5 because TryGetInt32 fails.
        /// </summary>
        private static bool GetBool(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out var value)) return false;
            return value.ValueKind switch
            {
                JsonValueKind.True => true,
                JsonValueKind.False => false,
                JsonValueKind.Number => value.TryGetInt32(out var n) && n != 0,
                JsonValueKind.String => string.Equals(value.GetString(), "true", StringComparison.OrdinalIgnoreCase) || value.GetString() == "1",
                _ => false
            };
        }

        /// <summary>
        /// Ends the session for this instance. Later API calls use a disposed client.
        /// </summary>
        public void Dispose()
        {
            _http.Dispose();
        }
    }

}
