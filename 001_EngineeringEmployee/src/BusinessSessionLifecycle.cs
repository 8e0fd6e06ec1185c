/*
 * Clears the saved password only when forget is true, then clears the session even if that throws.
 * It returns whether the forget choice was applied.
 */
using System;

namespace Engineering.Employee
{
    internal static class BusinessSessionLifecycle
    {
        internal static bool Finish(bool forget, Action clearSaved, Action clearSession)
        {
            bool cleared = !forget;
            try
            {
                if (forget)
                {
                    clearSaved();
                    cleared = true;
                }
            }
            catch
            {
                cleared = false;
            }
            finally
            {
                // Runs in finally, so a failing clearSaved cannot skip session cleanup.
                clearSession();
            }
            return cleared;
        }
    }
}
