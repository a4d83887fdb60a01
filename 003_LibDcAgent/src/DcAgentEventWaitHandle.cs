using System.Threading;
using System.Security.AccessControl;

namespace LibDcAgent
{
    public class DcAgentEventWaitHandle : EventWaitHandle
    {
        private static bool _unused;

        public DcAgentEventWaitHandle(string eventName)
            : base(false, EventResetMode.ManualReset, eventName,
                    out _unused, SecurityHelp.Default.GetEventWaitHandleSecurity())
        { }
    }
}
