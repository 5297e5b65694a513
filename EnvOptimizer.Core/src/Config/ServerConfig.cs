/*
 * Holds server settings read from a JSON file, with nested sections for Alipay payments and SMTP
 * mail. Any property the file omits keeps its initializer default. Unlike the client settings,
 * loading refuses to fall back: a missing file or a `null` document throws.
 */
using System.Text.Json;

namespace EnvOptimizer.Core.Config;

public sealed class ServerConfig
{
    public string Listen { get; set; } = "http://127.0.0.1:8470";
    public string DataDir { get; set; } = "data";
    public int GraceHours { get; set; } = 24;
    public string AdminToken { get; set; } = string.Empty;
    public bool AllowSelfServiceSubscribe { get; set; }
    public int SessionMinutes { get; set; } = 30;
    public int ExecTokenSeconds { get; set; } = 120;
    public int DownloadTicketSeconds { get; set; } = 180;
    public int ConfirmTokenSeconds { get; set; } = 300;
    public string ServerVersion { get; set; } = "1.0.0";
    public bool RequireAuthToken { get; set; } = true;
    /// <summary>
    /// The access lifetime is in minutes (720 is 12 hours) and the refresh lifetime below it is in
    /// days, so the two settings use different units.
    /// </summary>
    public int AccountAccessMinutes { get; set; } = 720;
    public int AccountRefreshDays { get; set; } = 30;
    public AlipaySection Alipay { get; set; } = new();
    public SmtpSection Smtp { get; set; } = new();
    public string ConfirmSignKey { get; set; } = string.Empty;
    public string PublicBaseUrl { get; set; } = "http://127.0.0.1:8470";
    public int OrderTtlMinutes { get; set; } = 30;
    public string ClientVersion { get; set; } = "1.0.0";
    public string ClientDownloadUrl { get; set; } = string.Empty;
    public string ClientReleaseNotes { get; set; } = string.Empty;

    /// <summary>
    /// Throws `FileNotFoundException` carrying the path when the file is absent, and
    /// `InvalidOperationException` when the JSON is the literal `null`; other JSON errors propagate
    /// from the serializer.
    /// </summary>
    public static ServerConfig Load(string path)
    {
        if (!File.Exists(path))
            throw new FileNotFoundException("服务器配置缺失", path);
        return JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(path), JsonDefaults.Indented)
            ?? throw new InvalidOperationException("服务器配置无效");
    }
}

public sealed class AlipaySection
{
    public string AppId { get; set; } = string.Empty;
    public string AppPrivateKey { get; set; } = string.Empty;
    public string AlipayPublicKey { get; set; } = string.Empty;
    public string Gateway { get; set; } = "https://openapi.alipay.com/gateway.do";
    public string NotifyUrl { get; set; } = string.Empty;
    /// <summary>
    /// Prices are `decimal` so currency amounts stay exact; these defaults apply unless the config
    /// file overrides them.
    /// </summary>
    public decimal WeekPrice { get; set; } = 56m;
    public decimal MonthPrice { get; set; } = 240m;
}

public sealed class SmtpSection
{
    public string Host { get; set; } = "smtp.qq.com";
    public int Port { get; set; } = 587;
    public bool EnableSsl { get; set; } = true;
    public string User { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string FromName { get; set; } = "EnvOptimizer";
}
