using System;
using System.IO;

using LibRemote;
using System.Diagnostics;

namespace LibDcAgent
{
	public class QMailListener
	{
		public void Start()
		{
			QMailMessageQueue qmq = new QMailMessageQueue();
			DCA_Registry dcr = new DCA_Registry();
			QMailMessageQueue.ServerCallback += new QMailMessageQueue.ServerCallbackHandler(IncomingHandler);
			string errMsg = "";
			// The port comes from the registry, with 8202 used as the default.
			if (BaseRemoteQueue<QMailMessageQueue>.ServerInitialize(qmq, dcr.RemoteQueuePort("8e6qmailRx", QMailMessageQueue.DefaultPort), ref errMsg))
			{
				MyTrace(TraceHelp.DETAILED, "QMailListener.Start\tQMailMessageQueue ready on port {0},{1}", BaseRemoteQueueCommon.Port, errMsg);
			} else {
				MyTrace(TraceHelp.DETAILED, "QMailListener.Start FAILED: {0}", errMsg);
			}
		}
		/// <summary>
		/// Handles incoming (e) mail requests from all clients.
		/// </summary>
		/// <param name="mail">Mail is sent to us using a nuts-and-bolts shell script, and isn't highly heirarchichal in terms of protocol</param>
		private string IncomingHandler(string mail)
		{
			// Every outcome, including exceptions, is returned to the caller as a status line
			// beginning with a numeric code.
			string result = "";
			try {
				result = processIncoming(mail);
			} catch (Exception ex) {
				result = string.Format("400\tException caught processing message\t{0}", ex.Message);
				MyTrace(TraceHelp.ERROR, "QMailListener.OnClientLineReceived\tException caught\t{0}", ex.Message);
			}
			return result;
		}
		private string processIncoming(string mail)
		{
			// begin by validating the mail: It should start with "Mailfor\t<msgid>\r\n" and end with "\r\n."
			if (!mail.StartsWith("Mailfor\t"))
				return string.Format("400\tExpected 'Mailfor', received '{0}'", mail);

			// Trailing whitespace is dropped first so a final newline after "." still passes the
			// check.
			mail = mail.TrimEnd();
			if (!mail.EndsWith("\n."))
				return string.Format("400\tExpected single line '.' to terminate message");

			// chomp off the MAILFOR line itself
			string[] lines = mail.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
			// Skips the first line and the last, the "Mailfor" line and the "." terminator; e.g. 5
			// lines give lines 1 to 3.
			return parseMsgText(StringHelp.Join(lines, 1, lines.Length - 2, "\r\n"));
		}

		private string parseMsgText(string text)
		{
			QMailMsg msg = new QMailMsg();

			// Convert to local message type

			if (!msg.Parse(text))
				return "401\tFatal error: Unable to parse message data";
			// MessageId reads an absent header as an empty id.
			if (msg.MessageId == "")
				return "401\tFatal error: missing Message-Id header";
			// A missing TargetRecipient header gives null and the Split below throws, reported as
			// a 400 by IncomingHandler.
			string tr = msg.TargetRecipient;

			// remove the domain from the recipient; use to determine the subdir
			string targetUser = tr.Split('@')[0];
			// Rejecting path characters and "."/".." keeps the mailbox inside BaseMailDirectory.
			if (!isSingleNameComponent(targetUser))
				return "401\tFatal error: invalid TargetRecipient header";
			if (!isSingleNameComponent(msg.MessageId))
				return "401\tFatal error: invalid Message-Id header";

			// for now, ensure the directory exists
			string subdir = QMail.BaseMailDirectory + "\\" + targetUser;
			if (!Directory.Exists(subdir))
			{
				Directory.CreateDirectory(subdir);
			}

			// write out the message to a new file in the mailbox
			string tempPath = string.Format("{0}\\{1}.qmsg", subdir, msg.MessageId);
			// A second message with the same Message-Id overwrites the earlier file.
			msg.Save(tempPath);

			// acknowledge/return status to caller
			string result = string.Format("200\tMessage {0} accepted for delivery to {1}", msg.MessageId, tr);
			MyTrace(TraceHelp.EXTREMELY_DETAILED, "Message accepted for {0} from {1}\t{2}", msg.TargetRecipient, msg.From, msg.MessageId);
			return result;
		}

		private void MyTrace(int level, string msg, params object[] vargs)
		{
			TraceHelp.Default.Write(TraceHelp.Channel.QMail, level, msg, vargs);
		}

		private static bool isSingleNameComponent(string name)
		{
			// Only file-name characters are checked, so an empty string passes.
			return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name != "." && name != "..";
		}

	}
	public class QMail_test
	{
		private static string _baseDir;
		private static void commonInit()
		{
			// Mailboxes for the test live under an "mbox" folder in the working directory.
			_baseDir = Environment.CurrentDirectory.TrimEnd('\\') + "\\mbox";
			SecurityHelp.Default = new SecurityHelp();
			TraceHelp.Default = new TraceHelp();
			TraceHelp.Default.Initialize(TraceHelp.ApplicationID.Monitor, null, true);
			TraceHelp.Default.Write("QMail_test in progress");
			Console.WriteLine("QMail test in progress, press any key to exit...");
		}
		public static void Main()
		{
			commonInit();
			QMail.InitializeApp(_baseDir, true);
			// Polls every 200 ms until a key is pressed, then shuts the mail system down.
			while (!Console.KeyAvailable)
			{
				System.Threading.Thread.Sleep(200);
			}
			QMail.Shutdown();

		}
		public static void Main(string[] args)
		{
			QMail.InitializeApp(_baseDir, true);
			QMailMsg msg = new QMailMsg();
			QMailBox main = new QMailBox("dummy", true);
			main.DeleteAll();
			msg.Body = "Hello world";
			msg.AddRecipient("dummy@localhost");
			QMail.Send(msg);
			msg = new QMailMsg();
			msg.Body = "Goodbye, world";
			msg.AddRecipient("dummy@localhost");
			QMail.Send(msg);

			if (main.MessageAvailable)
			{
				QMailMsgList mm = main.GetMessages();
				// Expects the mailbox to hold exactly the two messages sent above, since DeleteAll
				// emptied it first.
				Debug.Assert(mm.Count == 2);
				foreach (QMailMsg qm in mm)
				{
					Console.WriteLine("RX: {0}", qm.Date);
					main.DeleteMessage(qm);
				}
			}
		}
	}
}
