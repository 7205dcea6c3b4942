namespace CampusErrand.Services;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public interface IWeChatService
{
    Task<WeChatSessionResult> Code2SessionAsync(string code);

    string DecryptPhoneNumber(string sessionKey, string encryptedData, string iv);
}

public class WeChatSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SessionKey { get; set; }
    public string? OpenId { get; set; }
}

/// <summary>
/// Calls WeChat's jscode2session at WeChat:BaseUrl and decrypts the phone number the mini-program sends.
/// </summary>
public class WeChatService : IWeChatService
{
    private readonly HttpClient _httpClient;
    private readonly IConfiguration _configuration;

    public WeChatService(HttpClient httpClient, IConfiguration configuration)
    {
        _httpClient = httpClient;
        _configuration = configuration;
    }

    public async Task<WeChatSessionResult> Code2SessionAsync(string code)
    {
        var wx = _configuration.GetSection("WeChat");
        var url = $"{wx["BaseUrl"]?.TrimEnd('/')}/sns/jscode2session" +
                  $"?appid={Uri.EscapeDataString(wx["AppId"] ?? "")}" +
                  $"&secret={Uri.EscapeDataString(wx["AppSecret"] ?? "")}" +
                  $"&js_code={Uri.EscapeDataString(code ?? "")}" +
                  "&grant_type=authorization_code";

        try
        {
            using var doc = JsonDocument.Parse(await _httpClient.GetStringAsync(url));
            var root = doc.RootElement;
            if (root.TryGetProperty("errcode", out var errcode) && errcode.GetInt32() != 0)
            {
                var errmsg = root.TryGetProperty("errmsg", out var m) ? m.GetString() : null;
                return new WeChatSessionResult { Success = false, ErrorMessage = $"微信登录失败: {errmsg} ({errcode.GetInt32()})" };
            }

            return new WeChatSessionResult
            {
                Success = true,
                SessionKey = root.GetProperty("session_key").GetString(),
                OpenId = root.GetProperty("openid").GetString()
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            return new WeChatSessionResult { Success = false, ErrorMessage = "微信登录失败: " + ex.Message };
        }
    }

    public string DecryptPhoneNumber(string sessionKey, string encryptedData, string iv)
    {
        var key = Convert.FromBase64String(sessionKey);
        if (key.Length != 16)
            throw new CryptographicException("session_key is not a 128-bit key");

        using var aes = Aes.Create();
        aes.Key = key;
        var plain = aes.DecryptCbc(Convert.FromBase64String(encryptedData), Convert.FromBase64String(iv), PaddingMode.PKCS7);

        using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(plain));
        var root = doc.RootElement;
        var phone = root.TryGetProperty("phoneNumber", out var phoneNumber) ? phoneNumber.GetString()
                  : root.TryGetProperty("purePhoneNumber", out var purePhoneNumber) ? purePhoneNumber.GetString() : null;
        if (string.IsNullOrEmpty(phone))
            throw new InvalidOperationException("decrypted data holds no phone number");
        return phone;
    }
}
