/*
 * Builds and caches the access settings for creating named events, such as those opened by
 * DcAgentEventWaitHandle. The shared instance is reached through Default, which stays null until a
 * caller assigns it.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace LibDcAgent
{
    public class SecurityHelp
    {
        public enum SecurableObjectType
        {
            Event = 1,
            File = 2,
            Pipe = 3,
            RegistryKey = 4,
            Process = 5,
        }

        private EventWaitHandleSecurity _evwh;
        private static SecurityHelp _default;

        public SecurityHelp() { }

        public static SecurityHelp Default
        {
            get { return _default; }
            set { _default = value; }
        }

        public EventWaitHandleSecurity GetEventWaitHandleSecurity()
        {
            // Built once and then reused, so every caller gets the same object; it grants full
            // control to the world (Everyone) SID.
            if (_evwh == null)
            {
                EventWaitHandleSecurity ev = new EventWaitHandleSecurity();
                addEventWaitHandlePrincipal(ev, new SecurityIdentifier(WellKnownSidType.WorldSid, null));
                _evwh = ev;
            }
            return _evwh;
        }

        private static bool addEventWaitHandlePrincipal(EventWaitHandleSecurity sec, IdentityReference account)
        {
            bool success = false;
            try
            {
                EventWaitHandleAccessRule rule;
                // Any exception from building or adding the rule is swallowed and shows only as a
                // false return, which GetEventWaitHandleSecurity ignores.
                rule = new EventWaitHandleAccessRule(
                        account, EventWaitHandleRights.FullControl, AccessControlType.Allow);
                sec.AddAccessRule(rule);
                success = true;
            }
            catch
            {                
            }
            return success;
        }
    }
}
