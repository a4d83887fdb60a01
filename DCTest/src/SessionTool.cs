using System;
using System.ComponentModel;

using LibDcAgent;

namespace DCTest
{
	/// <summary>
	/// The sessions of the login simulator: edited in LoginSim's grid, then sent to the master's
	/// collector as logins.
	/// </summary>
	public class SessionTool
	{
		private BindingList<Session> _sessions = new BindingList<Session>();

		public SessionTool()
		{
			// Rows come from "Add session" only: the grid then shows no blank new-row that
			// would be sent as a session too.
			_sessions.AllowNew = false;
		}

		public BindingList<Session> Sessions
		{
			get { return _sessions; }
		}

		public void AddSession(Session ses)
		{
			_sessions.Add(ses);
		}

		TeamConfig Config
		{
			get { return DCAgentApp.Current.Config; }
		}

		public void SimulateLogin()
		{
			using (CollectorEventStream stream = new CollectorEventStream())
			{
				stream.Initialize(Config.MasterServer);

				foreach (Session ses in _sessions)
				{
					ses.SetLogin(ses.FullUser, Session.UpdateSourceType.EventLog);
					stream.Send(ses.FormatSE());
				}

				stream.FlushQueue();
			}
		}
	}
}
