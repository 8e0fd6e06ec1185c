/*
 * Reads the revision from a restore-list response. It accepts the value only when the response is
 * a dictionary that names the expected project and holds a whole-number revision.
 */
using System;
using System.Collections.Generic;

namespace Engineering.Employee {
// Restore must use the revision from its own list response.
internal static class DeletedRecordSnapshot {
    internal static long Revision(object response, string projectId) {
        var data = response as Dictionary<string, object>;
        object raw;
        if (data == null || Api.Str(data, "projectId") != projectId || !data.TryGetValue("revision", out raw) || !(raw is int || raw is long))
            throw new Exception("恢复列表的项目与版本无法核对，请更新程序并重新读取列表。");
        var value = Convert.ToInt64(raw);
        // Both negative values and values above 2^53−1 are refused here.
        if (value < 0 || value > 9007199254740991L) throw new Exception("恢复列表版本无效，本次未发送。");
        return value;
    }
}}
