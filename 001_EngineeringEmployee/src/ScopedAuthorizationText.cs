/*
 * Turns authorization payloads (string-keyed dictionaries whose nested lists are object arrays)
 * into multi-line display text. Label translates resource, operation and role keys through static
 * lookup tables and shows any unknown key as is. Map, Text and Rows read entries softly, giving an
 * empty dictionary, an empty string or an empty array for absent or wrongly typed values.
 * Assignment formats one role assignment with its scope path and validity times; Permissions lists
 * the effective permissions of a scope with the grants and grant chains behind each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Engineering.Employee
{
    internal static class ScopedAuthorizationText
    {
        // Labels are resolved locally; any unknown key is displayed as its raw name.
        internal static Dictionary<string, Dictionary<string, string>> Labels =
            new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// Fills three categories, resources, operations and roles, that Label looks up by name.
        /// </summary>
        static ScopedAuthorizationText()
        {
            Labels["resources"] = new Dictionary<string, string>(){
              {"task","事项"},{"diary","施工日志"},{"template","模板"},{"document","资料"},
              {"acceptance","验收"},{"library","资料库／影像"},{"person","安全档案"},{"material","物资"},
              {"movement","出入库"},{"stock","库存"},{"client","甲方协同"},{"finance","财务"},
              {"allocation","小项目分配"},
            };
            Labels["operations"] = new Dictionary<string, string>(){
              {"view","查看"},{"create","新增"},{"edit-own","修改本人记录"},{"edit-others","修改他人记录"},
              {"review","审核"},{"download","下载"},{"export","导出"},{"delete-own","删除本人记录"},
              {"delete-others","删除他人记录"},{"restore","恢复记录"},{"manage-members","管理成员"},
            };
            Labels["roles"] = new Dictionary<string, string>(){
              {"manager","项目经理"},{"project_lead","负责人"},{"group_member","小组成员"},
              {"executor","执行人员"},{"reviewer","内部复核"},{"viewer","只读成员"},
              {"template_admin","模板管理员"},{"safety","安全档案人员"},{"warehouse","仓库人员"},
              {"finance","财务人员"},{"finance_view","财务查看"},{"finance_entry","财务录入"},
              {"finance_review","财务复核"},{"finance_publish","财务发布"},{"finance_summary","财务汇总"},
              {"budgeter","预算人员"},{"cashier","出纳"},
              {"allocation_entry","分配录入"},{"allocation_review","分配复核"},
              {"allocation_view","分配查看"},{"allocation_export","分配导出"},
              {"finance_export","财务导出"},
              {"client_review","甲方复核"},{"client_accept","甲方验收"},{"client_view","甲方查看"},
            };
        }

        internal static string Label(string category, string key)
        {
            Dictionary<string, string> names;
            string value;
            // Both lookups must succeed; an unknown category or key returns the key itself, so
            // Label("roles", "auditor") gives "auditor".
            return Labels.TryGetValue(category, out names) && names.TryGetValue(key, out value) ? value : key;
        }

        private static Dictionary<string, object> Map(object value)
        {
            // Anything that is not a string-keyed object dictionary, null included, becomes a new
            // empty dictionary, so later lookups find nothing instead of throwing.
            return value as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static string Text(Dictionary<string, object> row, string key)
        {
            object value;
            return row.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }

        private static object[] Rows(Dictionary<string, object> row, string key)
        {
            object value;
            // Only a real object[] counts as a list; any other value gives an empty array, so the
            // loops over it do nothing.
            return row.TryGetValue(key, out value) && value is object[] ? (object[])value : new object[0];
        }

        internal static string Assignment(object value)
        {
            Dictionary<string, object> row = Map(value);
            // The row must have a "scope" key; the indexer throws when it is absent, though a null
            // value just maps to an empty scope.
            Dictionary<string, object> scope = Map(row["scope"]);
            var roles = new List<string>();
            foreach (object role in Rows(row, "roles")) roles.Add(Label("roles", Convert.ToString(role)));
            var path = new List<string>();
            // The names along scopePath are joined with arrows; with no path, the scope's own name
            // is shown.
            foreach (object item in Rows(row, "scopePath")) path.Add(Text(Map(item), "name"));
            return "范围：" + (path.Count > 0 ? string.Join(" → ", path) : Text(scope, "name")) +
                   "\r\n范围标识：" + Text(scope, "id") +
                   "\r\n任职标识：" + Text(row, "id") +
                   "\r\n角色：" + string.Join("、", roles) +
                   "\r\n状态：" + (Convert.ToBoolean(row["activeNow"]) ? "有效" : "已结束或待生效") +
                   "\r\n生效：" + Time(row, "starts") + "\r\n截止：" + Time(row, "ends");
        }

        private static string Time(Dictionary<string, object> row, string key)
        {
            object value;
            if (row.TryGetValue(key, out value) && value != null)
                return DateTimeOffset.FromUnixTimeMilliseconds(Convert.ToInt64(value)).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            return "未设截止时间";
        }

        internal static string Permissions(object value)
        {
            Dictionary<string, object> payload = Map(value);
            // The payload must contain "scope", and each permission must contain "all"; the
            // indexers throw otherwise.
            Dictionary<string, object> scope = Map(payload["scope"]);
            var text = new StringBuilder(
                "主机当前有效权限 · " + Text(scope, "name") + "\r\n授权版本：" + Text(payload, "version") + "\r\n");
            object[] rows = Rows(payload, "permissions");
            // An empty permission list prints one explanatory line before the loop, which then
            // adds nothing.
            if (rows.Length == 0)
                text.AppendLine("此范围当前没有有效业务权限。");
            foreach (object item in rows)
            {
                Dictionary<string, object> permission = Map(item);
                text.AppendLine(Label("resources", Text(permission, "resource")) + " · " +
                                Label("operations", Text(permission, "operation")) + " · " +
                                (Convert.ToBoolean(permission["all"]) ? "此范围记录" : "仅本人记录"));
                // Each source grant is printed under its permission, with the links of its chain
                // indented one level deeper.
                foreach (object source in Rows(permission, "sources"))
                {
                    Dictionary<string, object> fact = Map(source);
                    text.AppendLine("  来源授权：" + Text(fact, "grantId"));
                    foreach (object link in Rows(fact, "chain"))
                    {
                        Dictionary<string, object> grant = Map(link);
                        text.AppendLine("    " + Text(grant, "person") + " · " + Text(grant, "scopeName") + " · " + Text(grant, "grantId"));
                    }
                }
            }
            return text.ToString();
        }
    }
}
