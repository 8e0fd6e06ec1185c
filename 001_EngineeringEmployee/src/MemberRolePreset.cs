/*
 * Derives member-role selections from a memberships payload. Roles gathers the distinct roles of
 * one user in one project, InitialProject picks which project to start on, and Apply checks the
 * matching list items.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
namespace Engineering.Employee {
internal static class MemberRolePreset {
    /// <summary>
    /// Missing ids yield an empty array. Duplicate roles collapse in the set, so the result order
    /// is not guaranteed to follow the input.
    /// </summary>
    internal static string[] Roles(object data, string projectId, string userId) {
        if (string.IsNullOrEmpty(projectId) || string.IsNullOrEmpty(userId)) return new string[0];
        HashSet<string> roles = new HashSet<string>(StringComparer.Ordinal);
        foreach (object row in Api.Arr(Api.Obj(data)["memberships"])) {
            if (Api.Str(row, "project_id") != projectId || Api.Str(row, "user_id") != userId) continue;
            foreach (object role in Api.Arr(Api.Obj(row)["roles"])) roles.Add(Convert.ToString(role));
        }
        string[] result = new string[roles.Count]; roles.CopyTo(result); return result;
    }
    /// <summary>
    /// Keeps preferred if the user belongs to it, else the user's first listed project, else
    /// preferred anyway; with memberships A and B, preferred B gives B and preferred C gives A.
    /// </summary>
    internal static string InitialProject(object data, string userId, string preferred) {
        string firstOwn = "";
        foreach (object row in Api.Arr(Api.Obj(data)["memberships"])) {
            if (Api.Str(row, "user_id") != userId) continue;
            string project = Api.Str(row, "project_id");
            if (project == preferred) return preferred;
            if (firstOwn == "") firstOwn = project;
        }
        return firstOwn != "" ? firstOwn : preferred;
    }
    /// <summary>
    /// Every item is set explicitly, so items not in roles are unchecked and earlier checks are
    /// replaced.
    /// </summary>
    internal static void Apply(CheckedListBox list, string[] roles) {
        HashSet<string> wanted = new HashSet<string>(roles, StringComparer.Ordinal);
        for (int i = 0; i < list.Items.Count; i++) {
            Row row = list.Items[i] as Row;
            list.SetItemChecked(i, row != null && wanted.Contains(Convert.ToString(row.Data)));
        }
    }
}
}
