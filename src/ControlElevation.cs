/*
 * Reports whether the current Windows identity is in the Administrators role; any exception, such
 * as on a host without Windows identities, counts as not elevated.
 */
using System.Security.Principal;

namespace Garsania.Setup
{
    /// <summary>Whether this process runs with administrator rights.</summary>
    public static class ControlElevation
    {
        public static bool IsElevated()
        {
            try
            {
                using (var id = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }
    }
}
