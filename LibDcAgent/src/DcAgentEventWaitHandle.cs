using System.Threading;
using System.Security.AccessControl;
using System.Collections.Generic;
using System.IO;

namespace LibDcAgent
{
    /// <summary>
    /// A named manual-reset event shared by the agent's processes. Where named events do not leave
    /// their process (Mono), the state is also kept as a file in spool\events (present = set), and
    /// a timer brings every handle of this process in line with that file.
    /// </summary>
    public class DcAgentEventWaitHandle : EventWaitHandle
    {
        private static bool _unused;
        private static List<DcAgentEventWaitHandle> _open = new List<DcAgentEventWaitHandle>();
        private static Timer _sync;
        private string _path;

        public DcAgentEventWaitHandle(string eventName)
            : base(false, EventResetMode.ManualReset, eventName,
                    out _unused, SecurityHelp.Default.GetEventWaitHandleSecurity())
        {
            TeamConfig cfg = DCAgentApp.Current != null ? DCAgentApp.Current.Config : new TeamConfig();
            Directory.CreateDirectory(cfg.SpoolDir + @"\events");
            _path = cfg.SpoolDir + @"\events\" + eventName;
            syncFromFile();
            lock (_open)
            {
                _open.Add(this);
                if (_sync == null)
                    _sync = new Timer(syncAll, null, 100, 100);
            }
        }

        public new bool Set()
        {
            File.WriteAllText(_path, "");
            return base.Set();
        }

        public new bool Reset()
        {
            File.Delete(_path);
            return base.Reset();
        }

        protected override void Dispose(bool explicitDisposing)
        {
            lock (_open)
                _open.Remove(this);
            base.Dispose(explicitDisposing);
        }

        private void syncFromFile()
        {
            bool set = File.Exists(_path);
            if (set != WaitOne(0, false))
            {
                if (set) base.Set(); else base.Reset();
            }
        }

        private static void syncAll(object unused)
        {
            lock (_open)
            {
                foreach (DcAgentEventWaitHandle h in _open)
                {
                    try { h.syncFromFile(); } catch { }
                }
            }
        }
    }
}
