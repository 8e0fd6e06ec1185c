/*
 * Plain data holders: a format-numbered envelope wrapping a list of string-field pending operation
 * records.
 */
using System.Collections.Generic;
namespace Engineering.Employee {
// Account- and host-scoped pending operation records.
internal sealed class PendingOperation {
    public string account, host, project, action, requestId, digest;
}
internal sealed class PendingEnvelope {
    public int format = 1;
    public List<PendingOperation> operations = new List<PendingOperation>();
}
}
