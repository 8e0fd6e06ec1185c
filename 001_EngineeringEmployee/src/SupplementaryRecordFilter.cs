using System;

namespace Engineering.Employee
{
    /// <summary>
    /// One list's filter state, kept per account, project and collection; "all" matches any value.
    /// </summary>
    internal sealed class SupplementaryFilters
    {
        internal string Query = "", Discipline = "all", Status = "all";
    }
    /// <summary>
    /// Pure filter for a row of the library/safety/cost list grids. Kept free of
    /// WinForms state so the matching contract is exercised without a host: both
    /// conditions must hold (discipline and status by exact equality, "all" matches
    /// any), then the trimmed-by-caller query must match against the concatenated
    /// searchable text when one is given.
    /// </summary>
    internal static class SupplementaryRecordFilter
    {
        internal static bool Matches(
            string query,
            string discipline, string status,
            string title, string name, string date, string owner, string id,
            string recordDiscipline, string recordStatus)
        {
            // Matching is exact and case-sensitive. A null discipline is not "all" and matches
            // only a null record value.
            if (discipline != "all" && discipline != recordDiscipline) return false;
            if (status != "all" && status != recordStatus) return false;
            if (string.IsNullOrEmpty(query)) return true;
            // Fields are joined with spaces, so a query can span neighbours, e.g. title "Pump" and
            // name "Room" match "pump room". Null fields count as empty.
            return string.Join(" ", new string[] { title ?? "", name ?? "", date ?? "", owner ?? "", id ?? "" })
                .ToLowerInvariant().Contains(query.ToLowerInvariant());
        }
    }
}
