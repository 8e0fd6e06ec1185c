/*
 * Read opens the bytes as a zip and uses Chosen to keep only the text-bearing parts for the
 * extension. It copies each part under size limits, strips its XML to text and appends the entry
 * name followed by the text. Any problem throws IOException with a user-facing message, so no
 * partial text is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
namespace Engineering.Employee {
// Extracts preview text from a fully loaded OOXML container; other formats are rejected.
internal static class OfficePreviewText {
    /// <summary>
    /// Limits are per-entry decompressed bytes (2 MiB), decompressed bytes across chosen entries (8
    /// MiB) and characters of output text.
    /// </summary>
    const int EntryLimit = 2 * 1024 * 1024, TotalLimit = 8 * 1024 * 1024, TextLimit = 600000;
    /// <summary>
    /// Extensions are compared case-sensitively, so ".DOCX" reaches the throw on the first entry
    /// examined.
    /// </summary>
    static bool Chosen(string name, string ext) {
        if (ext == ".docx") return name == "word/document.xml";
        if (ext == ".xlsx") return name == "xl/sharedStrings.xml" || Regex.IsMatch(name, "^xl/worksheets/sheet[0-9]+\\.xml$");
        if (ext == ".pptx") return Regex.IsMatch(name, "^ppt/slides/slide[0-9]+\\.xml$");
        throw new IOException("此格式不能提取 Office 预览文字。");
    }
    internal static string Read(byte[] bytes, string ext) {
        // Names are compared case-insensitively, so "Word/document.xml" alongside
        // "word/document.xml" counts as a duplicate.
        StringBuilder result = new StringBuilder(); int total = 0; HashSet<string> allNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (MemoryStream input = new MemoryStream(bytes, false))
        using (ZipArchive zip = new ZipArchive(input, ZipArchiveMode.Read)) {
            if (zip.Entries.Count > 2000) throw new IOException("文档条目过多，请下载原件查看。");
            foreach (ZipArchiveEntry e in zip.Entries) {
                // Duplicate entry names are rejected.
                if (!allNames.Add(e.FullName)) throw new IOException("文档内存在重复条目，未生成预览。");
                if (!Chosen(e.FullName, ext)) continue;
                // Declared sizes are checked before decompressing anything.
                if (e.Length < 0 || e.Length > EntryLimit || total + e.Length > TotalLimit) throw new IOException("文档预览内容过大，请下载原件查看。");
                using (Stream st = e.Open())
                using (MemoryStream ms = new MemoryStream()) {
                    byte[] b = new byte[8192]; int n;
                    while ((n = st.Read(b, 0, b.Length)) > 0) {
                        // Bytes actually read are checked against the declared length as they
                        // arrive, so an entry that expands past its header stops early.
                        if (ms.Length + n > e.Length || ms.Length + n > EntryLimit || total + n > TotalLimit) throw new IOException("文档展开大小异常，未生成预览。");
                        ms.Write(b, 0, n); total += n;
                    }
                    if (ms.Length != e.Length) throw new IOException("文档条目不完整，未生成预览。");
                    string xml = new UTF8Encoding(false, true).GetString(ms.ToArray());
                    // Closing paragraph, row, string and cell tags become line breaks before tags
                    // are stripped. Entities are decoded last, so "&lt;" survives as "<".
                    string text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(xml, "</(?:w:p|a:p|row|si|c)>", "\r\n"), "<[^>]*>", ""));
                    // The extra 4 covers the two "\r\n" pairs written by AppendLine.
                    if (result.Length + text.Length + e.FullName.Length + 4 > TextLimit) throw new IOException("文档文字超过预览上限，请下载原件查看。");
                    result.AppendLine(e.FullName); result.AppendLine(text);
                }
            }
        }
        // Also reached when the archive has no matching entries.
        if (result.Length == 0) throw new IOException("未提取到可预览文字；请下载原件查看完整排版。");
        return result.ToString();
    }
}
}
