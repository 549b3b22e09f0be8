/*
 * Holds the one-line JSON printed by the OS info scripts and derives server time, distribution
 * family and CPU architecture from it. Parse cuts the JSON out of the surrounding output and
 * deserializes it. The derived properties are JsonIgnore, so they are computed on access and never
 * serialized.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belrotec.LogiMaster.Deploy.Platforms;

/// <summary>系统信息脚本的输出：一行 JSON。</summary>
public sealed class OsInfo
{
    [JsonPropertyName("family")]
    public string Family { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("version")]
    public string Version { get; set; } = string.Empty;

    [JsonPropertyName("build")]
    public string Build { get; set; } = string.Empty;

    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("idLike")]
    public string IdLike { get; set; } = string.Empty;

    [JsonPropertyName("arch")]
    public string Arch { get; set; } = string.Empty;

    [JsonPropertyName("hostname")]
    public string Hostname { get; set; } = string.Empty;

    [JsonPropertyName("time")]
    public string Time { get; set; } = string.Empty;

    [JsonPropertyName("user")]
    public string User { get; set; } = string.Empty;

    /// <summary>远端是否以管理员身份运行。</summary>
    [JsonPropertyName("isAdmin")]
    public bool IsAdmin { get; set; }

    /// <summary>远端 glibc 版本（ldd --version），Windows 或取不到时为空。</summary>
    [JsonPropertyName("glibc")]
    public string Glibc { get; set; } = string.Empty;

    /// <summary>
    /// Unparseable or empty text gives null instead of throwing.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? ServerTime =>
        DateTimeOffset.TryParse(Time, null, System.Globalization.DateTimeStyles.RoundtripKind, out var value) ? value : null;

    /// <summary>
    /// The match is a case-insensitive substring test against ID and ID_LIKE, so an ID_LIKE of
    /// "rhel centos fedora" also counts.
    /// </summary>
    [JsonIgnore]
    public bool IsRhelFamily => Contains(Id, "rhel", "centos", "rocky", "almalinux", "fedora", "openeuler", "kylin", "anolis") ||
                                Contains(IdLike, "rhel", "fedora", "centos");

    /// <summary>
    /// x86_64 passes, while aarch64 and arm64 contain 64 but are excluded by the arm checks.
    /// </summary>
    [JsonIgnore]
    public bool IsX64 => Arch.Contains("64") && !Arch.Contains("arm", StringComparison.OrdinalIgnoreCase) && !Arch.Contains("aarch", StringComparison.OrdinalIgnoreCase);

    [JsonIgnore]
    public bool IsArm64 => Arch.Contains("aarch64", StringComparison.OrdinalIgnoreCase) || Arch.Contains("arm64", StringComparison.OrdinalIgnoreCase);

    private static bool Contains(string value, params string[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (value.Contains(candidate, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    public static OsInfo Parse(string json)
    {
        var text = json.Trim();
        // Taking the first { through the last } drops banners or shell noise around the JSON;
        // having no braces, or a } before the {, throws FormatException.
        var begin = text.IndexOf('{');
        var end = text.LastIndexOf('}');
        if (begin < 0 || end <= begin)
        {
            throw new FormatException("OS info output is not JSON: " + json);
        }
        return JsonSerializer.Deserialize<OsInfo>(text[begin..(end + 1)]) ?? throw new FormatException("OS info JSON is empty");
    }
}
