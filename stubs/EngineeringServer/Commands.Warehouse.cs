// Stand-in for the engineering collaboration host server, for local runs and tests.
// The warehouse: warehouses {name, active}, materials {name, spec, unit, warehouse, balance} and
// stock documents {number, type, warehouse, warehouseName, date, handler, confirmer, items, ...}.
// Quantities and balances are kept in thousandths; a document moves the balances of its materials
// and a reversal document undoes one once.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static class WarehouseCommands {
    static readonly string[] Writers = { "warehouse", "manager" };

    [CommandAction("stock.warehouse.create")]
    static JsonNode? CreateWarehouse(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, Writers);
        var record = Records.New(project, user, new JsonObject { ["name"] = WarehouseName(project, payload, ""), ["active"] = true });
        Records.Log(record, user, "建立库房");
        return Added(project, "warehouses", record);
    }

    [CommandAction("stock.warehouse.rename")]
    static JsonNode? RenameWarehouse(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, Writers);
        var warehouse = Records.Find(project, "warehouses", Http.Text(payload, "id"));
        var note = Records.Required(payload, "note", "请填写调整原因。");
        var name = WarehouseName(project, payload, Http.Text(warehouse, "id"));
        Records.Log(warehouse, user, "库房改名", Http.Text(warehouse, "name") + " → " + name + "：" + note);
        warehouse["name"] = name;
        return Records.Saved(warehouse);
    }

    [CommandAction("stock.warehouse.active")]
    static JsonNode? SetWarehouseActive(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, Writers);
        var warehouse = Records.Find(project, "warehouses", Http.Text(payload, "id"));
        var note = Records.Required(payload, "note", "请填写调整原因。");
        bool active = Http.Flag(payload, "active");
        if (!active && Materials(project, Http.Text(warehouse, "id")).Any(m => Balance(m) != 0))
            throw new Refusal(409, "WAREHOUSE_HAS_STOCK", "该库房仍有库存，不可停用。请先核对并办理实际出入库。");
        warehouse["active"] = active;
        Records.Log(warehouse, user, active ? "重新启用库房" : "停用库房", note);
        return Records.Saved(warehouse);
    }

    [CommandAction("material.create")]
    static JsonNode? CreateMaterial(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, "ledger", "manager");
        var warehouse = ActiveWarehouse(project, Http.Text(payload, "warehouse"));
        string name = Records.Required(payload, "name", "请填写物资名称。"), spec = Http.Text(payload, "spec").Trim(), unit = Records.Required(payload, "unit", "请填写计量单位。");
        if (name.Length > 120 || spec.Length > 100 || unit.Length > 20) throw new Refusal(400, "FIELD_TOO_LONG", "物资名称、规格或单位过长。");
        if (Materials(project, Http.Text(warehouse, "id")).Any(m => Http.Text(m, "name") == name && Http.Text(m, "spec") == spec && Http.Text(m, "unit") == unit))
            throw new Refusal(409, "MATERIAL_EXISTS", "该库房已有同名、同规格、同单位的物资档案。");
        var record = Records.New(project, user, new JsonObject { ["name"] = name, ["spec"] = spec, ["unit"] = unit, ["warehouse"] = Http.Text(warehouse, "id"), ["balance"] = 0L });
        Records.Log(record, user, "建立物资档案");
        return Added(project, "materials", record);
    }

    /// <summary>
    /// An in, out, return or labor document of 1 to 50 lines. Out and labor may not take more than
    /// the balance; a return names its out or labor source and may not give back more of a material
    /// than the source issued less the returns already recorded against it.
    /// </summary>
    [CommandAction("stock.create")]
    static JsonNode? CreateStock(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, Writers);
        var type = Http.Text(payload, "type");
        if (!new[] { "in", "out", "return", "labor" }.Contains(type)) throw new Refusal(400, "BAD_TYPE", "登记方向无效。");
        var warehouse = ActiveWarehouse(project, Http.Text(payload, "warehouse"));
        var date = Http.Text(payload, "date");
        if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) || day > DateTime.Today)
            throw new Refusal(400, "BAD_DATE", "日期须为 YYYY-MM-DD，且不晚于今天。");
        string handler = Records.Required(payload, "handler", "请填写登记人员。"), confirmer = Records.Required(payload, "confirmer", "请填写确认人员。");
        var lines = payload["items"] as JsonArray ?? new JsonArray();
        if (lines.Count == 0 || lines.Count > 50) throw new Refusal(400, "BAD_ITEMS", "请登记 1 至 50 行物资。");
        JsonObject? source = null;
        if (type == "return") {
            source = Records.Find(project, "stockDocuments", Http.Text(payload, "returnOf"));
            if (!new[] { "out", "labor" }.Contains(Http.Text(source, "type")) || Http.Text(source, "reversedBy") != "" || Http.Text(source, "reversalOf") != "" || Http.Text(source, "warehouse") != Http.Text(warehouse, "id"))
                throw new Refusal(409, "BAD_RETURN_SOURCE", "退料须关联本库房未冲销的出库或劳保发放单。");
        }
        var items = new JsonArray();
        foreach (var line in lines.OfType<JsonObject>()) {
            var material = Records.Find(project, "materials", Http.Text(line, "material"));
            if (Http.Text(material, "warehouse") != Http.Text(warehouse, "id")) throw new Refusal(400, "MATERIAL_ELSEWHERE", "物资不属于所选库房。");
            if (items.Any(i => Http.Text((JsonObject)i!, "material") == Http.Text(material, "id"))) throw new Refusal(400, "DUPLICATE_LINE", "同一物资请合并数量。");
            var text = line["quantity"]?.ToString() ?? "";
            if (!Regex.IsMatch(text, @"^\d{1,7}(\.\d{1,3})?$") || decimal.Parse(text, CultureInfo.InvariantCulture) <= 0) throw new Refusal(400, "BAD_QUANTITY", "数量须为正数，最多三位小数。");
            long quantity = (long)(decimal.Parse(text, CultureInfo.InvariantCulture) * 1000);
            if ((type == "out" || type == "labor") && quantity > Balance(material))
                throw new Refusal(409, "INSUFFICIENT_STOCK", "库存不足：" + Http.Text(material, "name") + " 当前库存 " + Units(Balance(material)) + "。");
            if (type == "return" && quantity > Returnable(project, source!, Http.Text(material, "id")))
                throw new Refusal(409, "RETURN_EXCEEDS_ISSUE", "退料超过原领用单剩余可退数量：" + Http.Text(material, "name") + " 剩余可退 " + Units(Returnable(project, source!, Http.Text(material, "id"))) + "。");
            material["balance"] = Balance(material) + (type == "in" || type == "return" ? quantity : -quantity);
            items.Add(new JsonObject { ["material"] = Http.Text(material, "id"), ["name"] = Http.Text(material, "name"), ["spec"] = Http.Text(material, "spec"), ["unit"] = Http.Text(material, "unit"), ["quantity"] = quantity });
        }
        var fields = new JsonObject {
            ["number"] = Number(project, type), ["type"] = type, ["warehouse"] = Http.Text(warehouse, "id"), ["warehouseName"] = Http.Text(warehouse, "name"),
            ["date"] = date, ["handler"] = handler, ["confirmer"] = confirmer, ["task"] = Http.Text(payload, "task"), ["note"] = Http.Text(payload, "note"),
            ["items"] = items, ["status"] = "posted" };
        if (source != null) { fields["returnOf"] = Http.Text(source, "id"); fields["returnOfNumber"] = Http.Text(source, "number"); }
        var record = Records.New(project, user, fields);
        Records.Log(record, user, "登记" + Name(type), Http.Text(payload, "note"));
        return Added(project, "stockDocuments", record);
    }

    /// <summary>
    /// Reverses a whole document once: a reversal document of the same lines moves the balances
    /// back. An issue with unreversed returns against it, or a reversal that would leave a balance
    /// below zero, is refused.
    /// </summary>
    [CommandAction("stock.reverse")]
    static JsonNode? ReverseStock(ServerState state, Project project, User user, JsonObject payload) {
        Records.Need(project, user, Writers);
        var original = Records.Find(project, "stockDocuments", Http.Text(payload, "id"));
        var note = Records.Required(payload, "note", "请填写冲销原因。");
        if (Http.Text(original, "reversedBy") != "") throw new Refusal(409, "ALREADY_REVERSED", "该单据已冲销，不能重复冲销。");
        if (Http.Text(original, "reversalOf") != "") throw new Refusal(409, "REVERSAL_DOCUMENT", "冲销单不能再冲销。");
        var documents = Records.List(project, "stockDocuments").OfType<JsonObject>().ToList();
        if (documents.Any(d => Http.Text(d, "returnOf") == Http.Text(original, "id") && Http.Text(d, "reversedBy") == ""))
            throw new Refusal(409, "HAS_RETURNS", "该领用单已有退料，请先冲销退料单。");
        string type = Http.Text(original, "type");
        foreach (var item in (original["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()) {
            var material = Records.Find(project, "materials", Http.Text(item, "material"));
            long quantity = Thousandths(item["quantity"]);
            long balance = Balance(material) + (type == "in" || type == "return" ? -quantity : quantity);
            if (balance < 0) throw new Refusal(409, "INSUFFICIENT_STOCK", "冲销后库存为负：" + Http.Text(material, "name") + " 当前库存 " + Units(Balance(material)) + "。");
            material["balance"] = balance;
        }
        var fields = new JsonObject {
            ["number"] = Number(project, "reversal"), ["type"] = type, ["warehouse"] = Http.Text(original, "warehouse"), ["warehouseName"] = Http.Text(original, "warehouseName"),
            ["date"] = DateTime.Today.ToString("yyyy-MM-dd"), ["handler"] = user.Name, ["confirmer"] = user.Name, ["note"] = note,
            ["items"] = original["items"]?.DeepClone(), ["status"] = "posted", ["reversalOf"] = Http.Text(original, "id") };
        var reversal = Records.New(project, user, fields);
        Records.Log(reversal, user, "整单冲销 " + Http.Text(original, "number"), note);
        original["reversedBy"] = Http.Text(reversal, "id");
        Records.Log(original, user, "已冲销（" + Http.Text(reversal, "number") + "）", note);
        return Added(project, "stockDocuments", reversal);
    }

    static JsonObject Added(Project project, string collection, JsonObject record) {
        Records.List(project, collection).Add(record);
        return Records.Saved(record);
    }

    /// <summary>What of the material the issue document may still take back, in thousandths.</summary>
    static long Returnable(Project project, JsonObject source, string material) {
        long Lines(JsonObject document) => (document["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(i => Http.Text(i, "material") == material).Sum(i => Thousandths(i["quantity"]));
        return Lines(source) - Records.List(project, "stockDocuments").OfType<JsonObject>()
            .Where(d => Http.Text(d, "returnOf") == Http.Text(source, "id") && Http.Text(d, "reversedBy") == "").Sum(Lines);
    }

    static string WarehouseName(Project project, JsonObject payload, string self) {
        var name = Records.Required(payload, "name", "请填写库房名称。");
        if (name.Length > 80) throw new Refusal(400, "FIELD_TOO_LONG", "库房名称最多 80 字。");
        if (Records.List(project, "warehouses").OfType<JsonObject>().Any(w => Http.Text(w, "name") == name && Http.Text(w, "id") != self))
            throw new Refusal(409, "WAREHOUSE_EXISTS", "已有同名库房。");
        return name;
    }

    static JsonObject ActiveWarehouse(Project project, string id) {
        var warehouse = Records.Find(project, "warehouses", id);
        if (warehouse["active"] is not JsonValue value || !value.TryGetValue(out bool active) || !active) throw new Refusal(409, "WAREHOUSE_INACTIVE", "库房已停用，请先重新启用。");
        return warehouse;
    }

    static IEnumerable<JsonObject> Materials(Project project, string warehouse) =>
        Records.List(project, "materials").OfType<JsonObject>().Where(m => Http.Text(m, "warehouse") == warehouse);

    public static long Balance(JsonObject material) => Thousandths(material["balance"]);

    public static long Thousandths(JsonNode? node) => long.TryParse(node?.ToString(), out var value) ? value : 0;

    public static string Units(long thousandths) => (thousandths / 1000m).ToString("0.###", CultureInfo.InvariantCulture);

    public static string Name(string type) => type switch { "in" => "入库", "out" => "出库", "return" => "退料", "labor" => "劳保发放", _ => type };

    /// <summary>A prefix of the kind and the next number among the project's documents, e.g. CK-0003.</summary>
    static string Number(Project project, string kind) =>
        (kind switch { "in" => "RK", "out" => "CK", "return" => "TL", "labor" => "LB", _ => "CX" }) + "-" + (Records.List(project, "stockDocuments").OfType<JsonObject>()
            .Select(d => int.TryParse(Http.Text(d, "number").Split('-').Last(), out var n) ? n : 0).DefaultIfEmpty().Max() + 1).ToString("D4");
}
