/*
 * Splits command output into lines; null or empty text gives an empty list.
 */
using System;
using System.Collections.Generic;

namespace Belrotec.LogiMaster.Deploy.Channels;

/// <summary>命令输出的辅助方法。</summary>
public static class ShellOutputExtensions
{
    /// <summary>按行拆分输出（统一换行符，去掉空行）。</summary>
    public static IReadOnlyList<string> Lines(this string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return Array.Empty<string>();
        }
        // Only zero-length pieces are dropped, so lines holding just spaces stay.
        return text.Replace("\r\n", "\n").Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }
}
