/*
 * Grants admin access only when the user is a string-keyed dictionary whose "admin" entry holds
 * boolean true; null or any other shape yields false.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Engineering.Employee {
    internal static class BusinessAdminAccess {
        internal static bool Allowed(object user) {
            var account = user as Dictionary<string, object>;
            object flag;
            return account != null && account.TryGetValue("admin", out flag) && flag is bool && (bool)flag;
        }
    }
}
