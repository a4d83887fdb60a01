using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace LibDcAgent
{
    public class Pulse
    {
        public delegate bool PulseHandler(object appReference, int elapsedTicks);

        /// <summary>
        /// Holds one registration and the tick count at which its handler last returned true.
        /// </summary>
        class PulseItem
        {
            public PulseHandler handler;
            public object appReference;
            public int lastInvoke = 0; // ticks
        }

        /// <summary>
        /// Shared by all callers and not locked, so Register and Drive are expected to run on the
        /// same thread, as the UI timer does.
        /// </summary>
        static List<PulseItem> _handlers = new List<PulseItem>();

        static Timer _driveTimer = null;

        //
        // Caller is responsible for invoking Pulse.Drive() periodically
        //
        // You should use a mechanism that does not alter the thread context,
        // such as a System.Windows.Forms.Timer, spawning a thread,
        // or just a repeating background task.
        //
        public static void Drive()
        {
            int nowTicks = Environment.TickCount;

            // Handlers must not call Register from inside Drive, because adding to the list during
            // this loop throws.
            foreach ( PulseItem item in _handlers )
            {
                // lastInvoke starts at 0, so the first call reports ticks since system start. For
                // example, now 5000 and last 2000 gives 3000. The difference is taken as unsigned, as
                // TickCount wraps after about 25 days, and held to int.MaxValue.
                int elapsedTicks = (int)Math.Min((uint)(nowTicks - item.lastInvoke), int.MaxValue);

                bool bRecord = item.handler(item.appReference, elapsedTicks);

                // A handler returning false leaves lastInvoke unchanged, so its elapsed value
                // keeps growing until it accepts.
                if (bRecord)
                    item.lastInvoke = nowTicks;
            }
        }

        public static void Register(PulseHandler handler, Object appReference)
        {
            PulseItem item = new PulseItem();
            item.handler = handler;
            item.appReference = appReference;
            _handlers.Add(item);
        }

        //
        // Sets a Timer that calls LibDcAgent.Pulse.Drive
        //
        public static void RunTimer(int intervalMS)
        {
            // Only one timer is ever created; later calls just change its interval.
            if (_driveTimer == null)
            {
                _driveTimer = new Timer();
                _driveTimer.Tick += new EventHandler(_driveTimer_Tick);
                _driveTimer.Interval = intervalMS;
                _driveTimer.Start();
            }
            else
            {
                _driveTimer.Interval = intervalMS;
            }
        }

        static void _driveTimer_Tick(object sender, EventArgs e)
        {
            Pulse.Drive();
        }
    }
}
