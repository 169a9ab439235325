using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using VelneVik.Helpers;

namespace VelneVik.Services;

/// <summary>
/// 授权验证结果。Only an answer parsed from the server is authoritative; network and parse
/// failures are not, so the feature gate can tell "refused" from "could not ask".
/// </summary>
public class AuthResult
{
    public bool IsAuthenticated { get; init; }
    public bool IsAuthoritative { get; init; }
    public DateTime ExpireTime { get; init; } = DateTime.MinValue;
    public string Token { get; init; } = string.Empty;
    public string NetbarName { get; init; } = string.Empty;
    public bool IsNewNetbar { get; init; }
    public string? Message { get; init; }
}

/// <summary>
/// 管理服务端的授权与网吧名称接口。
/// </summary>
public class AuthService
{
    private readonly string _serverUrl;
    /// <summary>
    /// One client for the whole run: the start loop and the heartbeat call it every few seconds
    /// or minutes, and a client per request would leave sockets behind.
    /// </summary>
    private readonly HttpClient _client = new() { Timeout = TimeSpan.FromSeconds(15) };
    // 最近一次授权返回的 Token，上报名称时使用
    private string _token = string.Empty;

    public AuthService(string serverUrl)
    {
        _serverUrl = serverUrl.TrimEnd('/');
    }

    public string GetServerUrl() => _serverUrl;

    /// <summary>
    /// MainWindow's start loop retries only while Message contains "网络连接失败" or "连接超时",
    /// so those two phrases are kept for the failures that a later retry can cure. A bad status or
    /// an unreadable body gets another message and no retry. Never throws.
    /// </summary>
    public async Task<AuthResult?> CheckAuthorizationAsync(string userName, string? hwid)
    {
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.0.3";
        try
        {
            using var response = await _client.PostAsJsonAsync($"{_serverUrl}/api/client/auth",
                new { userName, hwid, version });
            if (!response.IsSuccessStatusCode)
            {
                return new AuthResult { Message = $"服务器返回错误（{(int)response.StatusCode}），请稍后重试" };
            }

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // An answer without a boolean "success" is not a licence answer, so it does not count.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("success", out var successProp) ||
                (successProp.ValueKind != JsonValueKind.True && successProp.ValueKind != JsonValueKind.False))
            {
                return new AuthResult { Message = "服务器响应格式错误" };
            }

            var token = GetString(root, "token");
            if (!string.IsNullOrEmpty(token)) _token = token;

            // DateTime.TryParse as in MainWindow's licence renewal; an unreadable date stays
            // MinValue, which the gate treats as expired.
            var expireTime = DateTime.MinValue;
            var expireText = GetString(root, "expireTime");
            if (!string.IsNullOrEmpty(expireText)) DateTime.TryParse(expireText, out expireTime);

            return new AuthResult
            {
                IsAuthoritative = true,
                IsAuthenticated = successProp.GetBoolean(),
                ExpireTime = expireTime,
                Token = token,
                NetbarName = GetString(root, "netbarName"),
                IsNewNetbar = root.TryGetProperty("isNewNetbar", out var newProp) && newProp.ValueKind == JsonValueKind.True,
                Message = root.TryGetProperty("message", out var messageProp) && messageProp.ValueKind == JsonValueKind.String
                    ? messageProp.GetString()
                    : null
            };
        }
        catch (TaskCanceledException)
        {
            // HttpClient 超时以取消的形式抛出
            return new AuthResult { Message = "连接超时，请检查网络" };
        }
        catch (HttpRequestException ex)
        {
            return new AuthResult { Message = $"网络连接失败：{ex.Message}" };
        }
        catch (JsonException)
        {
            return new AuthResult { Message = "服务器响应格式错误" };
        }
        catch (Exception ex)
        {
            return new AuthResult { Message = $"授权验证异常：{ex.Message}" };
        }
    }

    /// <summary>
    /// Sent with the token of the last licence answer. A failure is only logged: the new name is
    /// already shown locally and the caller does not wait on the server.
    /// </summary>
    public async Task UpdateNetbarNameAsync(string name, string hwid)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{_serverUrl}/api/client/name")
            {
                Content = JsonContent.Create(new { name, hwid })
            };
            if (!string.IsNullOrEmpty(_token))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
            using var response = await _client.SendAsync(request);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            RuntimeDiagnostics.WriteException(ex);
        }
    }

    private static string GetString(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString() ?? string.Empty
            : string.Empty;
    }
}
