using System;
using System.Timers;

using LibRemote;

namespace LibDcAgent
{
	/// <summary>
	/// The collector event stream handles logging the various messages that each filtering service 
	/// needs to send to its collector when something happens (i.e. a web request, new client session,
	/// etc.).
	/// </summary>
	/// <remarks>
	/// The collector event stream sends the log record to the collector server.
	/// 
	/// When the collector event stream object is initialized, the _collectorServerName should be
	/// initialized by calling Initialize().
	/// 
	/// When a new record is sent, we use the member _collQueue, which either remains null or holds an
	/// open collector intake queue client. If it is null and _lastFailedConnectAttempt is more than
	/// 5 minutes old, we try to open a connection to the collector. If that fails with any exception we
	/// set _lastFailedConnectAttempt and keep the record in a qmail message instead.
	/// 
	/// When a connection is successfully made, we look at _pendingQmail. If it is not null (meaning there
	/// are records waiting because they could not be sent immediately) we send it and then set
	/// _pendingQmail back to null.
	/// 
	/// If _pendingQMail is null, we create it the first time there is a record to keep. We also start the _qmailFlushTimer
	/// to send the qmail message every 2 minutes. This is just in case we don't ever reestablish a connection - we don't
	/// want hundreds of records to get trapped in one or more messages.
	/// 
	/// The qmail message is an object of the class QMailMsg.
	/// </remarks>
	public class CollectorEventStream : IDisposable
	{
		/// <summary>
		/// Initialize() sets the collectors server name. Here we simply save it, assuming it is a valid
		/// server name and on the correct network node.
		/// </summary>
		/// <param name="collectorServerName"></param>
		public void Initialize(string collectorServerName)
		{
			// The name is stored without any check, and every later connect and qmail address uses
			// it as given.
			_collectorServerName = collectorServerName;
			MyTrace(TraceInfo, "CollectorEventStream\tinitializing; collector is {0}.", _collectorServerName);

			// attempt a connection to the collector
			connect();
		}

		/// <summary>
		/// Attempts to open a connection to the collector. If it works, send pending data if there is any.
		/// If it fails, set _lastFailedConnectAttempt to DateTime.Now, which will prevent subsequent connect
		/// attempts to the collector for at least 5 minutes, and send any pending data via qmail.
		/// </summary>
		void connect()
		{
			// Only one intake client is kept. While one is open, nothing here runs.
			if (_collQueue != null)
				return;

			// With the pipe disabled, _collQueue stays null, so every record goes into the qmail
			// message instead.
			if (!_enablePipe)
				return;

			try
			{
				// open a new collector intake queue connection
				_collQueue = Remote_aid.CreateCollectorIntakeQueueClient(_collectorServerName);

				MyTrace(TraceInfo, "CollectorIntakeQueue opened at tcp://{0}:{1}/{2}"
					, _collectorServerName, BaseRemoteQueueCommon.Port, "8e6CollectorIntake");				

				// Pending records are flushed only after the client has been created. Records kept
				// while the pipe was down therefore go out by qmail, not through the new
				// connection.
				if (_pendingQmail != null)
				{
					// flush the pending data
					QMail.Send(_pendingQmail);
					MyTrace(TraceInfo, "CollectorEventStream\tSending queued session events via qmail (broken pipe)");
					_pendingQmail = null;

					// stop the flush timer
					_qmailFlushTimer.Stop();
				}
			}
			catch (Exception e)
			{
				MyTrace(TraceError, "CollectorEventStream.connect\tConnect to {0} failed\t{1}"
					, "8e6CollectorIntake", e.ToString());
				// sendInner will not call connect again until this time is more than 5 minutes
				// old. The field starts at DateTime.MinValue, so the first attempt is always
				// allowed.
				_lastFailedConnectAttempt = DateTime.Now;

				// send whatever is pending via qmail and start a fresh one
				if (_pendingQmail != null && _pendingQmail.Body.Length > 0)
				{
					QMail.Send(_pendingQmail);
					MyTrace(TraceInfo, "CollectorEventStream\tSending queued session events via qmail (broken pipe)");
					_pendingQmail = null;
					createNewQMail();
				}
			}
		}

		/// <summary>
		/// Gets the EnablePipe property. This can be used to enable or disable to pipe putting the content
		/// into the queue. Recommended for testing purposes only.
		/// </summary>
		/// <remarks name="EnablePipe">
		/// 
		/// This is useful for testing purposes. When it is false, the filter will not open a connection
		/// to the collector.
		/// </remarks>
		public bool EnablePipe
		{
			get { return _enablePipe;}
			set { _enablePipe = value;}
		}

		/// <summary>
		/// createNewQMail() creates a fresh _pendingQmail addressed to the collector and starts the
		/// timer that flushes it.
		/// </summary>
		void createNewQMail()
		{
			// configure a new _pendingQmail
			_pendingQmail = new QMailMsg();
			_pendingQmail.AddRecipient("Collector.Intake@" + _collectorServerName);
			_pendingQmail.Subject = "Session events queued when collector intake pipe was broken";
			_pendingQmail.ContentType = "text/tab-separated-values";
			_pendingQmail.From = "CollectorEventStream@" + Environment.MachineName;

			// make sure the qmail is flushed every 2 minutes
			_qmailFlushTimer.Elapsed -= new ElapsedEventHandler(_qmailFlushTimer_Elapsed);
			_qmailFlushTimer.Elapsed += new ElapsedEventHandler(_qmailFlushTimer_Elapsed);
			_qmailFlushTimer.Start();
		}

		/// <summary>
		/// System.Timers.Timer raises this on a thread-pool thread, so FlushQueue takes the same
		/// lock as Send.
		/// </summary>
		void _qmailFlushTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			FlushQueue();
		}

		public void FlushQueue()
		{
			lock (this)
			{
				// An empty message is left in place and the timer keeps running. A non-empty one
				// is sent and replaced, which also restarts the 2-minute timer.
				if (_pendingQmail != null && _pendingQmail.Body.Length > 0)
				{
					QMail.Send(_pendingQmail);
					MyTrace(TraceInfo, "CollectorEventStream\tSending queued session events via qmail (broken pipe)");
					createNewQMail();
				}	
			}

		}

		/// <summary>
		/// Send accepts a string as its only argument and passes it on as a line of structured data to the
		/// connected collector.
		/// </summary>
		/// <remarks name="Send">
		/// Send() is a wrapper around sendInner(). It takes a lock on this because it manages a connection
		/// that needs protection, and also because we use the _pendingQmail member - which is not
		/// thread safe.
		/// </remarks>
		/// <param name="record"></param>
		public void Send(string record)
		{
			lock (this)
				sendInner(record);
		}

		void sendInner(string record)
		{
			// if _collQueue is null, see if we can reconnect at this time
			if (_collQueue == null)
				if (_lastFailedConnectAttempt.AddMinutes(5) < DateTime.Now)
					connect();

			// if still not null, enqueue the record, otherwise write it to qmail
			if (_collQueue != null)
			{
				try
				{
					_collQueue.Enqueue(record);
					return; // done!
				}
				catch(Exception e)
				{
					MyTrace(TraceError, "CollectorEventStream.Send\tSend failed\t{0}", e.ToString());
					// _lastFailedConnectAttempt is not updated here. The next Send therefore tries
					// to reconnect right away if the last failure was more than 5 minutes ago.
					_collQueue = null;
					// The record that failed to enqueue falls through and is appended to this
					// fresh message.
					createNewQMail();
				}
			}

			// if _pendingQmail is null, we need to create a message to send
			if (_pendingQmail == null)
				createNewQMail();

			// attach the data to the qmail
			_pendingQmail.AppendBodyLine(record);
		}

		#region Misc utility methods

		/// <summary>
		/// Contains a helper to simplify the trace calls. The procedure defined here simply passes in a
		/// pre-defined trace channel rather than having to set it in each call.
		/// </summary>
		/// <param name="level"></param>
		/// <param name="msg"></param>
		/// <param name="vargs"></param>
		void MyTrace(int level, string msg, params object[] vargs)
		{
			TraceHelp.Default.Write(TraceHelp.Channel.CollectorIntake, level, msg, vargs);
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Defines the Dispose method from IDisposable. This flushes qmail and drops the collector
		/// connection.
		/// </summary>
		public void Dispose()
		{
			FlushQueue();
			_qmailFlushTimer.Dispose();
			// Only the reference is dropped. FlushQueue runs first so the queued records are not
			// lost.
			_collQueue = null;
		}

		#endregion

		#region Member data declarations

		const int              TraceError   = 2;
		const int              TraceInfo    = 3;

		DCA_Registry           _reg         = new DCA_Registry();
		QMailMsg               _pendingQmail;
		bool                   _enablePipe  = true;
		string                 _collectorServerName;
		DateTime               _lastFailedConnectAttempt;
		/// <summary>
		/// 120*1000 ms = 120 s, which sets the qmail flush period.
		/// </summary>
		Timer                  _qmailFlushTimer = new Timer(120*1000);  // 2 minutes

		CollectorIntakeQueue  _collQueue;
		#endregion
	}
}
