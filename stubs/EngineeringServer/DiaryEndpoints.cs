// Stand-in for the engineering collaboration host server, for local runs and tests.
// Diary export, built from the stored diary: GET /api/projects/{id}/diary-export-plan?record[&version]
// [&submission] names what can be chosen (the filled fields, the linked originals) under a token that
// changes with the content; GET .../diary-export?…&selection={token, bodyFormat, sections,
// attachmentIds, includeManifest} answers the chosen body alone (a plain docx, or a pdf in the
// standard STSong-Light CJK font) or, when any original or the manifest is chosen, a zip of them,
// with X-Content-SHA256.
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

static class DiaryEndpoints {
    sealed record Content(JsonObject Diary, string Label, JsonObject Fields, JsonObject[] Files, string Token);

    public static void Map(WebApplication app, ServerState state) {
        app.MapGet("/api/projects/{id}/diary-export-plan", (HttpContext context, string id, string? record, string? version, string? submission) => {
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                var content = Read(ProjectEndpoints.Member(state, id, user), record, version, submission);
                return new JsonObject { ["title"] = Diaries.Title(content.Diary), ["versionLabel"] = content.Label, ["token"] = content.Token,
                    ["bodyFields"] = new JsonArray(content.Fields.Select(f => (JsonNode)new JsonObject { ["key"] = f.Key, ["label"] = f.Key }).ToArray()),
                    ["attachments"] = new JsonArray(content.Files.Select(f => (JsonNode)new JsonObject { ["id"] = Http.Text(f, "id"), ["category"] = Category(Http.Text(f, "name")),
                        ["name"] = Http.Text(f, "name"), ["size"] = f["size"]?.DeepClone() }).ToArray()) };
            }
        });
        app.MapGet("/api/projects/{id}/diary-export", (HttpContext context, string id, string? record, string? version, string? submission, string? selection) => {
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                var content = Read(ProjectEndpoints.Member(state, id, user), record, version, submission);
                JsonObject chosen;
                try { chosen = JsonNode.Parse(selection ?? "") as JsonObject ?? throw new JsonException(); } catch (JsonException) { throw new Refusal(400, "BAD_SELECTION", "导出选择无效。"); }
                if (Http.Text(chosen, "token") != content.Token) throw new Refusal(409, "EXPORT_CHANGED", "日志内容已变化，请重新选择导出。");
                var format = chosen["bodyFormat"]?.ToString();
                var sections = (chosen["sections"] as JsonArray ?? new JsonArray()).Select(x => x?.ToString() ?? "").ToArray();
                var ids = (chosen["attachmentIds"] as JsonArray ?? new JsonArray()).Select(x => x?.ToString() ?? "").ToArray();
                bool manifest = Http.Flag(chosen, "includeManifest");
                if (format != null && format != "docx" && format != "pdf") throw new Refusal(400, "BAD_FORMAT", "正文格式无效。");
                if ((format == null) != (sections.Length == 0)) throw new Refusal(400, "SECTIONS_REQUIRED", "请选择需要导出的正文栏目。");
                if (sections.Distinct().Count() != sections.Length || ids.Distinct().Count() != ids.Length) throw new Refusal(400, "DUPLICATE_SELECTION", "导出选择重复。");
                if (sections.Any(s => !content.Fields.ContainsKey(s)) || ids.Any(i => content.Files.All(f => Http.Text(f, "id") != i))) throw new Refusal(400, "NOT_IN_PLAN", "所选内容不属于本次可见版本。");
                if (format == null && ids.Length == 0 && !manifest) throw new Refusal(400, "NOTHING_CHOSEN", "请选择至少一项导出内容。");
                var lines = new List<string> { Diaries.Title(content.Diary), content.Label };
                foreach (var key in sections) { lines.Add("【" + key + "】"); lines.AddRange(Lines(Http.Text(content.Fields, key))); }
                byte[]? body = format == null ? null : format == "pdf" ? Pdf(lines) : Docx(lines);
                byte[] bytes; string type;
                if (ids.Length == 0 && !manifest) (bytes, type) = (body!, format == "pdf" ? "application/pdf" : "application/vnd.openxmlformats-officedocument.wordprocessingml.document");
                else {
                    var entries = new List<(string, byte[])>();
                    if (body != null) entries.Add(("施工日志正文." + format, body));
                    var files = content.Files.Where(f => ids.Contains(Http.Text(f, "id"))).ToArray();
                    foreach (var f in files) {
                        var path = "原件/" + Http.Text(f, "name");
                        if (entries.Any(e => e.Item1 == path)) path = "原件/" + Http.Text(f, "id") + "-" + Http.Text(f, "name");
                        entries.Add((path, File.ReadAllBytes(Path.Combine(FileEndpoints.Store(state), Http.Text(f, "id")))));
                    }
                    if (manifest) entries.Add(("附件清单.json", JsonSerializer.SerializeToUtf8Bytes(new JsonArray(files.Select(f => (JsonNode)new JsonObject { ["name"] = Http.Text(f, "name"),
                        ["category"] = Category(Http.Text(f, "name")), ["size"] = f["size"]?.DeepClone(), ["sha256"] = Http.Text(f, "hash") }).ToArray()), ExportEndpoints.Indented)));
                    (bytes, type) = (Zip(entries), "application/zip");
                }
                context.Response.Headers["X-Content-SHA256"] = Secrets.Sha256(bytes);
                return Results.File(bytes, type);
            }
        });
    }

    /// <summary>The live diary, one of its versions, or a submission's frozen copy; the token hashes what is read.</summary>
    static Content Read(Project project, string? record, string? version, string? submission) {
        var diary = Records.Find(project, "diaries", record ?? "");
        JsonObject source = diary; string label = "当前内容 V" + diary["current"];
        if (!string.IsNullOrEmpty(submission)) {
            var sent = Records.List(project, "submissions").OfType<JsonObject>().FirstOrDefault(s => Http.Text(s, "id") == submission && Http.Text(s, "source") == record)
                ?? throw new Refusal(404, "SUBMISSION_NOT_FOUND", "固定提交不存在。");
            source = sent["snapshot"] as JsonObject ?? new JsonObject(); label = "甲方固定提交 V" + source["version"];
        } else if (!string.IsNullOrEmpty(version)) {
            source = ((JsonArray)diary["versions"]!).OfType<JsonObject>().FirstOrDefault(v => v["n"]?.ToString() == version) ?? throw new Refusal(404, "VERSION_NOT_FOUND", "历史版本不存在。");
            label = "历史 V" + version;
        }
        var fields = source["fields"] as JsonObject ?? new JsonObject();
        var links = (source["files"] as JsonArray ?? new JsonArray()).Select(x => x?.ToString()).ToHashSet();
        var files = project.Files.OfType<JsonObject>().Where(f => links.Contains(Http.Text(f, "id"))).ToArray();
        var token = Secrets.Sha256(string.Join("\n", record, version, submission, fields.ToJsonString(), string.Join(",", files.Select(f => Http.Text(f, "id") + ":" + Http.Text(f, "hash")))));
        return new Content(diary, label, fields, files, token);
    }

    /// <summary>The category the client sorts originals by (extension, case ignored).</summary>
    static string Category(string name) {
        var x = Path.GetExtension(name).ToLowerInvariant();
        if (new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp", ".heic" }.Contains(x)) return "图片";
        if (new[] { ".mp4", ".mov", ".webm", ".3gp", ".mkv" }.Contains(x)) return "视频";
        if (new[] { ".docx", ".doc", ".xlsx", ".xls", ".pdf", ".txt", ".csv", ".pptx", ".md", ".json" }.Contains(x)) return "文档";
        return "其他";
    }

    /// <summary>A field's text as lines; a table (a JSON list of rows) gives one line per row.</summary>
    static IEnumerable<string> Lines(string value) {
        try {
            if (JsonNode.Parse(value) is JsonArray rows && rows.All(r => r is JsonObject))
                return rows.Select(r => string.Join("；", ((JsonObject)r!).Select(p => p.Key + "：" + p.Value)));
        } catch (JsonException) { }
        return value.Replace("\r", "").Split('\n').Select(l => new string(l.Where(c => c >= ' ' || c == '\t').ToArray()));
    }

    /// <summary>A plain Word body, a paragraph a line.</summary>
    public static byte[] Docx(List<string> lines) => Zip(new() {
        ("[Content_Types].xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>")),
        ("_rels/.rels", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>")),
        ("word/document.xml", Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"
            + string.Concat(lines.Select(l => "<w:p><w:r><w:t xml:space=\"preserve\">" + SecurityElement.Escape(l) + "</w:t></w:r></w:p>")) + "</w:body></w:document>")) });

    /// <summary>A4 pages of 45 lines of at most 40 characters, in UTF-16 codes (UniGB-UCS2-H).</summary>
    static byte[] Pdf(List<string> lines) {
        var pages = lines.SelectMany(l => l.Length == 0 ? new[] { "" } : Enumerable.Range(0, (l.Length + 39) / 40).Select(i => l.Substring(i * 40, Math.Min(40, l.Length - i * 40)))).Chunk(45).ToArray();
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => (6 + 2 * i) + " 0 R")) + "] /Count " + pages.Length + " >>",
            "<< /Type /Font /Subtype /Type0 /BaseFont /STSong-Light /Encoding /UniGB-UCS2-H /DescendantFonts [4 0 R] >>",
            "<< /Type /Font /Subtype /CIDFontType0 /BaseFont /STSong-Light /CIDSystemInfo << /Registry (Adobe) /Ordering (GB1) /Supplement 2 >> /FontDescriptor 5 0 R >>",
            "<< /Type /FontDescriptor /FontName /STSong-Light /Flags 6 /FontBBox [-25 -254 1000 880] /ItalicAngle 0 /Ascent 880 /Descent -120 /CapHeight 880 /StemV 93 >>" };
        for (int i = 0; i < pages.Length; i++) {
            var text = "BT /F1 11 Tf 16 TL 50 790 Td " + string.Concat(pages[i].Select(l => "<" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(l)) + "> Tj T* ")) + "ET";
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents " + (7 + 2 * i) + " 0 R >>");
            objects.Add("<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++) { offsets.Add(pdf.Length); pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n"); }
        int xref = pdf.Length;
        pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
        pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    static byte[] Zip(List<(string Name, byte[] Bytes)> entries) {
        using var buffer = new MemoryStream();
        using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (var (name, bytes) in entries) { using var stream = zip.CreateEntry(name).Open(); stream.Write(bytes); }
        return buffer.ToArray();
    }
}
