using System;

namespace LibDcAgent
{
	/// <summary>
	/// The rules by which an incoming event changes a stored session. Initialize picks the stored
	/// session, UpdateFrom applies the event to it and returns true when the stored session
	/// changed; ChangeClass and LogMessage then tell what was done.
	/// </summary>
	public class SessionUpdater
	{
		public enum UpdateContext { Collector }

		public enum UpdateType
		{
			Init_Add,			// a new session entered the table
			Refresh,			// same user state, newer event: a live update
			Logon,
			Logoff,
			ChangeUser,
			Update_Denied,		// the event is older than the stored state, or of lower quality
			Rule_137_Discard	// a probe contradicts an event-log state younger than the probe interval
		}

		private UpdateContext _context;
		private int _minProbeIntervalSeconds;
		private Session _target;
		private UpdateType _changeClass;
		private string _logMessage;

		public SessionUpdater(UpdateContext context, int minProbeIntervalSeconds)
		{
			_context = context;
			_minProbeIntervalSeconds = minProbeIntervalSeconds;
		}

		public SessionUpdater Initialize(Session target)
		{
			_target = target;
			_changeClass = UpdateType.Update_Denied;
			_logMessage = "";
			return this;
		}

		public UpdateType ChangeClass { get { return _changeClass; } }
		public string LogMessage { get { return _logMessage; } }

		public bool UpdateFrom(Session ev)
		{
			// an older event never overwrites a newer state
			if (ev.LastUpdate < _target.LastUpdate)
			{
				_changeClass = UpdateType.Update_Denied;
				_logMessage = string.Format("Update denied, event older than state: {0} < {1}", TimeHelp.FormatZ(ev.LastUpdate), TimeHelp.FormatZ(_target.LastUpdate));
				return false;
			}

			// an event of lower quality does not overturn a logged in session
			if (_target.LoggedIn && ev.Quality < _target.Quality)
			{
				_changeClass = UpdateType.Update_Denied;
				_logMessage = string.Format("Update denied, event quality {0} below state quality {1}", ev.Quality, _target.Quality);
				return false;
			}

			UpdateType change;
			if (!_target.LoggedIn)
				change = ev.LoggedIn ? UpdateType.Logon : UpdateType.Refresh;
			else if (!ev.LoggedIn)
				change = UpdateType.Logoff;
			else if (string.Compare(ev.FullUser, _target.FullUser, true) != 0)
				change = UpdateType.ChangeUser;
			else
				change = UpdateType.Refresh;

			// rule #137: a probe that changes the user of a session whose state came from the event
			// log less than the minimum probe interval before is discarded; the caller sends the
			// table's state back to the probing host
			if (change != UpdateType.Refresh
				&& (ev.UpdateSource == Session.UpdateSourceType.Probe_WMI || ev.UpdateSource == Session.UpdateSourceType.Probe_NWKSTA)
				&& _target.UpdateSource == Session.UpdateSourceType.EventLog
				&& (ev.LastUpdate - _target.LastUpdate).TotalSeconds < _minProbeIntervalSeconds)
			{
				_changeClass = UpdateType.Rule_137_Discard;
				_logMessage = string.Format("Rule #137: {0} by {1} discarded, event log state of {2}", change, ev.UpdateSource, TimeHelp.FormatZ(_target.LastUpdate));
				return false;
			}

			string oldUser = _target.FullUser;
			ev.CopyTo(_target);
			_changeClass = change;
			_logMessage = string.Format("{0}\t{1}\t{2}", change, oldUser, _target.FullUser);
			return true;
		}
	}
}
