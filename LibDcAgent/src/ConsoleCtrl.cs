using System;

namespace LibDcAgent
{
	/// <summary>
	/// Reports the console's control events (Ctrl-C, Ctrl-Break) to the application.
	/// </summary>
	public class ConsoleCtrl
	{
		public enum ConsoleEvent { CtrlC = 0, CtrlBreak = 1, CtrlClose = 2, CtrlLogoff = 5, CtrlShutdown = 6 }

		public delegate void ControlEventHandler(ConsoleEvent consoleEvent);
		public event ControlEventHandler ControlEvent;

		public ConsoleCtrl()
		{
			Console.CancelKeyPress += new ConsoleCancelEventHandler(onCancelKeyPress);
		}

		void onCancelKeyPress(object sender, ConsoleCancelEventArgs e)
		{
			if (ControlEvent != null)
			{
				ControlEvent(e.SpecialKey == ConsoleSpecialKey.ControlBreak ? ConsoleEvent.CtrlBreak : ConsoleEvent.CtrlC);
				e.Cancel = true;
			}
		}
	}
}
