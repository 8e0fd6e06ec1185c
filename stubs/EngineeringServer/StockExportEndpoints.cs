// Stand-in for the engineering collaboration host server, for local runs and tests.
// The stock view's CSV: GET /api/projects/{id}/export?format=csv&kind=material|stock&type&warehouse&q
// &handler&from&to, filtered as the client's stock view filters, with the range it covers first and
// the totals per direction and material last. It is taken before any other export endpoint runs, so
// a general export endpoint on the same path keeps every other kind and format (and single records).
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

static class StockExportEndpoints {
    public static void Map(WebApplication app, ServerState state) {
        app.Use(async (context, next) => {
            var query = context.Request.Query;
            var path = context.Request.Path.Value?.Split('/') ?? Array.Empty<string>();
            if (!HttpMethods.IsGet(context.Request.Method) || path.Length != 5 || path[1] != "api" || path[2] != "projects" || path[4] != "export"
                || query["format"] != "csv" || (query["kind"] != "material" && query["kind"] != "stock") || query.ContainsKey("record")) { await next(); return; }
            byte[] csv;
            lock (state) {
                var (_, user) = SessionEndpoints.Require(context, state, false);
                var project = ProjectEndpoints.Member(state, Uri.UnescapeDataString(path[3]), user);
                if (project.RolesOf(user.Id).Any(r => r.StartsWith("client_"))) throw new Refusal(403, "EXPORT_NOT_ALLOWED", "当前授权不允许导出库存。");
                csv = Csv(project, query["kind"] == "material", (string?)query["type"] ?? "all", (string?)query["warehouse"] ?? "all", (string?)query["q"] ?? "", (string?)query["handler"] ?? "", (string?)query["from"] ?? "", (string?)query["to"] ?? "");
            }
            context.Response.ContentType = "text/csv; charset=utf-8";
            await context.Response.Body.WriteAsync(csv);
        });
    }

    static byte[] Csv(Project project, bool materials, string type, string warehouse, string q, string handler, string from, string to) {
        if (type == "") type = "all";
        if (warehouse == "") warehouse = "all";
        if (!new[] { "all", "in", "out", "return", "labor" }.Contains(type)) throw new Refusal(400, "BAD_FILTER", "方向无效。");
        foreach (var day in new[] { from, to })
            if (day != "" && !DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) throw new Refusal(400, "BAD_FILTER", "日期须为 YYYY-MM-DD 或留空。");
        var warehouses = Records.List(project, "warehouses").OfType<JsonObject>().ToDictionary(w => Http.Text(w, "id"), w => Http.Text(w, "name"));
        var text = new StringBuilder();
        Line(text, "统计范围", "库房：" + (warehouse == "all" ? "全部库房" : warehouses.GetValueOrDefault(warehouse, warehouse)), "方向：" + (materials ? "当前库存" : type == "all" ? "全部出入库" : WarehouseCommands.Name(type)),
            "查询：" + q, "登记人员：" + handler, "日期：" + (from == "" ? "不限" : from) + " 至 " + (to == "" ? "不限" : to));
        var totals = new Dictionary<string, long>();
        if (materials) {
            Line(text, "物资名称", "规格型号", "单位", "库房", "当前库存");
            foreach (var material in Records.List(project, "materials").OfType<JsonObject>()) {
                if (warehouse != "all" && Http.Text(material, "warehouse") != warehouse) continue;
                if (q != "" && !(Http.Text(material, "name") + " " + Http.Text(material, "spec")).Contains(q)) continue;
                Line(text, Http.Text(material, "name"), Http.Text(material, "spec"), Http.Text(material, "unit"), warehouses.GetValueOrDefault(Http.Text(material, "warehouse"), Http.Text(material, "warehouse")), WarehouseCommands.Units(WarehouseCommands.Balance(material)));
                Add(totals, "当前库存", material, WarehouseCommands.Balance(material));
            }
        } else {
            Line(text, "日期", "单号", "方向", "库房", "物资名称", "规格型号", "单位", "数量", "登记人员", "确认人员", "状态", "关联单据");
            var documents = Records.List(project, "stockDocuments").OfType<JsonObject>().ToList();
            string Number(string id) => documents.FirstOrDefault(d => Http.Text(d, "id") == id) is JsonObject d ? Http.Text(d, "number") : id;
            foreach (var document in documents) {
                string date = Http.Text(document, "date"), kind = Http.Text(document, "type");
                if (type != "all" && kind != type) continue;
                if (warehouse != "all" && Http.Text(document, "warehouse") != warehouse) continue;
                if ((from != "" && string.CompareOrdinal(date, from) < 0) || (to != "" && string.CompareOrdinal(date, to) > 0)) continue;
                if (!Http.Text(document, "handler").Contains(handler)) continue;
                var items = (document["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
                var searched = string.Join(" ", new[] { "number", "handler", "confirmer", "returnOfNumber" }.Select(k => Http.Text(document, k)).Concat(items.SelectMany(i => new[] { Http.Text(i, "name"), Http.Text(i, "spec") })));
                if (q != "" && !searched.Contains(q)) continue;
                bool reversal = Http.Text(document, "reversalOf") != "";
                string state = Http.Text(document, "reversedBy") != "" ? "原单已冲销" : reversal ? "冲销单" : "已登记";
                string related = reversal ? "冲销 " + Number(Http.Text(document, "reversalOf")) : Http.Text(document, "returnOfNumber") != "" ? "退料原单 " + Http.Text(document, "returnOfNumber") : "";
                foreach (var item in items) {
                    long quantity = WarehouseCommands.Thousandths(item["quantity"]);
                    Line(text, date, Http.Text(document, "number"), WarehouseCommands.Name(kind), Http.Text(document, "warehouseName"), Http.Text(item, "name"), Http.Text(item, "spec"), Http.Text(item, "unit"),
                        WarehouseCommands.Units(quantity), Http.Text(document, "handler"), Http.Text(document, "confirmer"), state, related);
                    Add(totals, WarehouseCommands.Name(kind), item, reversal ? -quantity : quantity);
                }
            }
        }
        Line(text);
        Line(text, materials ? "分类合计" : "分类合计（冲销单按负数计）", "物资名称", "规格型号", "单位", "合计");
        foreach (var total in totals) Line(text, total.Key.Split('\n').Append(WarehouseCommands.Units(total.Value)).ToArray());
        return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text.ToString())).ToArray();
    }

    static void Add(Dictionary<string, long> totals, string category, JsonObject row, long quantity) {
        var key = string.Join('\n', category, Http.Text(row, "name"), Http.Text(row, "spec"), Http.Text(row, "unit"));
        totals[key] = totals.GetValueOrDefault(key) + quantity;
    }

    static void Line(StringBuilder text, params string[] cells) =>
        text.Append(string.Join(",", cells.Select(c => c.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c))).Append("\r\n");
}
