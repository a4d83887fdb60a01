/*
 * Runs a monitor as a console program, unless the first argument is "/qm", which runs a mail test
 * instead. Main starts a worker thread and waits for it to end. The worker creates and starts the
 * monitor, then polls the keyboard and a termination check until it stops the monitor.
 */
using System;
using System.Diagnostics;
using LibDcAgent;
using System.ServiceProcess;
using System.Threading;
using System.Configuration.Install;
using System.IO;
using Monitor;


namespace ConsoleShell
{
    class ConsoleShell_main
    {
        /// <summary>
        /// Stored so the worker thread can pass the arguments to monitor.Start, since ThreadStart
        /// takes none.
        /// </summary>
        private static String[] _args;

        static void Main(string[] args)
        {
            _args = args;

            if (args.Length > 0)
            {
                // ToLower makes the match case-insensitive, so "/QM" also works.
                switch (args[0].ToLower())
                {
                    case "/qm":
                        LibDcAgent.QMail_test.Main();
                        return;
                }
            }


            Thread mainThread;

            mainThread = new Thread(new ThreadStart(mainThread_));

            mainThread.Start();
            // Polling once a second keeps the process alive until the worker returns.
            while (mainThread.IsAlive)
            {
                Thread.Sleep(1000);
            }
        }



        private static void mainThread_()
        {
            MonitorMainBase monitor = MonitorMainBase.Create();

            EventLog log = EventLogHelp.GetLog("Application");


            // If Start returns false, the worker simply ends, and Main returns with it.
            if (!monitor.Start(log, _args, MonitorMainBase.ShellType.Console))
            {
               
            }
            else
            {
                Console.WriteLine("Monitor running, hit Q to exit...");

                while (true)
                {
                    bool shouldExit = false;

                    Thread.Sleep(500);

                    // Checking KeyAvailable first keeps ReadKey from blocking, so the termination
                    // check still runs on each pass.
                    if (Console.KeyAvailable)
                    {
                        ConsoleKeyInfo key = Console.ReadKey();

                        char ch = key.KeyChar;

                        if (ch == 'q' || ch == 'Q')
                        {
                            shouldExit = true;
                        }
                    }

                    // A q or Q key press, or a true result from TerminateSignalWait(0), leads to
                    // shutdown.
                    if (shouldExit || DCAgentApp.TerminateSignalWait(0))
                        shouldExit = true;

                    if (shouldExit)
                    {
                        Console.WriteLine("\nQuit in progress...");

                        // Stop is called once, just before the break ends the worker thread.
                        monitor.Stop();
                        break;
                    }

                }
            }
        }
    }
}
