/*
 * Parse turns a JSON null into an empty record, ToJson writes indented JSON, and a record without
 * switchedAtUtc reads as the default DateTimeOffset.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belrotec.LogiMaster.Deploy.Pointers;

/// <summary>
/// <c>current</c> 指针的元数据：当前版本、上一版本与切换时间。
/// </summary>
public sealed class PointerFile
{
    [JsonPropertyName("current")]
    public string? Current { get; set; }

    [JsonPropertyName("previous")]
    public string? Previous { get; set; }

    [JsonPropertyName("switchedAtUtc")]
    public DateTimeOffset SwitchedAtUtc { get; set; }

    public static PointerFile Parse(string json)
    {
        return JsonSerializer.Deserialize<PointerFile>(json) ?? new PointerFile();
    }

    public string ToJson()
    {
        return JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
    }
}
