/*
 * Opens legacy ZIP archives read-only with a custom entry-name decoder, then lets the caller
 * reject any archive whose names still hold U+FFFD. OpenRead passes the decoder to ZipFile.Open,
 * and callers run EnsureReadableNames on the entries right after opening, as PackageAnalyzer does.
 * The nested encoding tries strict UTF-8, then the strict active ANSI code page, and only then
 * lenient UTF-8. A replacement character can therefore appear only when both strict attempts fail.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Belrotec.LogiMaster.Deploy.Packages;

/// <summary>
/// 以历史兼容编码打开旧 ZIP——ZIP 条目名的编码不由文件本身声明。
/// 未设 UTF-8 标志的条目名按打包机的活动代码页（中文区多为 GBK/936）写入，
/// 宽松的条目名解码会把它无声替换成 U+FFFD 再落盘成乱码文件名。
/// 条目名会推导出结构分析用的目录分组键，并作为补丁包根下的相对路径创建文件，
/// 任何一处写下替换字符都会破坏后续路径语义。历史兼容推断失败即报错。
/// </summary>
public static class LegacyZip
{
    /// <summary>
    /// Lenient decoders put this character in place of invalid bytes, so finding it in a name means
    /// neither strict decoder accepted those bytes.
    /// </summary>
    public const char ReplacementChar = '\uFFFD';

    /// <summary>用兼容编码打开 ZIP 文件（条目名解码绝不替换非法字节）。</summary>
    public static ZipArchive OpenRead(string path) =>
        ZipFile.Open(path, ZipArchiveMode.Read, EntryNames);

    /// <summary>
    /// 条目读取之后的把关：任何含替换字符的条目名都无法可靠地还原成相对路径，一律拒绝。
    /// </summary>
    public static void EnsureReadableNames(
        string archiveName, System.Collections.Generic.IEnumerable<ZipArchiveEntry> entries)
    {
        // Collects every offending name rather than stopping at the first, and passes them all to
        // the exception.
        var unreadable = entries
            .Select(e => e.FullName)
            .Where(n => n.Contains(ReplacementChar))
            .ToList();
        if (unreadable.Count > 0)
        {
            throw new PackageUnreadableEntryNameException(archiveName, unreadable);
        }
    }

    /// <summary>
    /// One shared instance; the strict encodings it relies on are static and built once, when the
    /// nested class is first used.
    /// </summary>
    private static readonly Encoding EntryNames = new EntryNameEncoding();

    /// <summary>
    /// 条目名解码器：严格解码优先，绝不替换。优先级为 UTF-8 严格 → 活动代码页严格 → UTF-8 宽松，
    /// 以便纯 ASCII 名始终可读，而未设 UTF-8 标志的非 ASCII 条目名解码为活动代码页的精确文本。
    /// </summary>
    private sealed class EntryNameEncoding : Encoding
    {
        public override string GetString(byte[] bytes, int index, int count)
            => Decode(bytes, index, count);

        /// <summary>
        /// Decodes fully just to count, so the count always matches what GetString and GetChars
        /// return for the same bytes.
        /// </summary>
        public override int GetCharCount(byte[] bytes, int index, int count)
            => Decode(bytes, index, count).Length;

        public override int GetChars(
            byte[] bytes, int byteIndex, int byteCount, char[] chars, int charIndex)
        {
            var text = Decode(bytes, byteIndex, byteCount);
            text.CopyTo(0, chars, charIndex, text.Length);
            return text.Length;
        }

        public override int GetMaxCharCount(int byteCount) => byteCount + 1;

        /// <summary>
        /// Encoding always goes straight to UTF-8; only decoding has the fallback chain.
        /// </summary>
        public override int GetByteCount(char[] chars, int index, int count) =>
            UTF8.GetByteCount(chars, index, count);

        public override int GetBytes(
            char[] chars, int charIndex, int charCount, byte[] bytes, int byteIndex) =>
            UTF8.GetBytes(chars, charIndex, charCount, bytes, byteIndex);

        public override int GetMaxByteCount(int charCount) => UTF8.GetMaxByteCount(charCount);

        private static string Decode(byte[] bytes, int index, int count)
        {
            // Example: bytes C4 E3 are not valid UTF-8, so strict UTF-8 throws; in a process whose
            // active code page is 936 the strict ANSI attempt then succeeds and its text is
            // returned.
            if (TryDecode(StrictUtf8, bytes, index, count, out var text)
                || (StrictAnsi != null && TryDecode(StrictAnsi, bytes, index, count, out text)))
            {
                return text;
            }

            // Reached only when both strict decoders fail or there is no ANSI encoding; this
            // lenient path is where U+FFFD enters names, and EnsureReadableNames then rejects
            // them.
            return UTF8.GetString(bytes, index, count);
        }

        private static bool TryDecode(
            Encoding encoding, byte[] bytes, int index, int count, out string text)
        {
            try
            {
                text = encoding.GetString(bytes, index, count);
                return true;
            }
            catch (DecoderFallbackException)
            {
                // The out value is meaningless on failure; Decode just moves on to the next
                // decoder.
                text = string.Empty;
                return false;
            }
        }

        private static Encoding CreateStrictAnsi()
        {
            // On .NET Core, legacy code pages such as 936 can be found by GetEncoding only after
            // this provider is registered.
            Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
            var ansiCodePage = CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
            if (ansiCodePage == 0 || ansiCodePage == 65001)
            {
                // 0 = 进程无活动 ANSI 代码页（意为以 UTF-8）；已经是 UTF-8 严格 → 此处复制无增益。
                return null;
            }

            try
            {
                return Encoding.GetEncoding(
                    ansiCodePage,
                    EncoderFallback.ExceptionFallback,
                    DecoderFallback.ExceptionFallback);
            }
            catch (System.Exception)
            {
                // 平台不支持此代码页——只剩 UTF-8 解码。
                return null;
            }
        }

        // 先以 UTF-8 严格解码：合法的 UTF-8 字节序列常常也能被 GBK 严格解码成乱码，反之则少见。
        private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

        // 活动 ANSI 代码页的严格编码；代码页提供程序须先注册，再查找该编码。
        // 进程以 UTF-8 为活动代码页或平台不支持该代码页时为 null。
        private static readonly Encoding StrictAnsi = CreateStrictAnsi();
    }
}
