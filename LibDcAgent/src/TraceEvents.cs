using System;
using System.Diagnostics;
using System.Xml;

// Code to work with the Windows Event Log. Most code that calls into this should
// use its own static class to remap all the texts to real error messages, if possible.

namespace LibDcAgent {
	/// <summary>
	/// Wraps either a live EventLogEntry or an XML element written by Save. Each property reads
	/// from the live entry when there is one, and otherwise from the child element of that name.
	/// </summary>
	public class EventLogEntryShell {
		private EventLogEntry _liveLog;
		private XmlElement _el;

		public EventLogEntryShell () {}

		public EventLogEntryShell (EventLogEntry liveLog) {
			_liveLog = liveLog;
		}

		public EventLogEntryShell (XmlElement e) {
			_el = e;
		}

		public string Category { get { if (_liveLog != null) return _liveLog.Category; else return getXmlField("Category"); } }
		public Int16 CategoryNumber { get { if (_liveLog != null) return _liveLog.CategoryNumber; else return getXmlField("CategoryNumber", (Int16)0); } }
		/// <summary>
		/// Data is only available from a live entry; a shell built from XML returns null here.
		/// </summary>
		public byte[] Data { get { if (_liveLog != null) return _liveLog.Data; return null; } }
		public EventLogEntryType EntryType { 
			get {
				if (_liveLog != null) return _liveLog.EntryType;
				string value = getXmlField("EntryType");
				return (EventLogEntryType)Enum.Parse(typeof(EventLogEntryType), value);
			}
		}
		/// <summary>
		/// Stored as text, parsed as Int64, then narrowed to int.
		/// </summary>
		public int EventID { get { if (_liveLog != null) return _liveLog.EventID; return (int)getXmlField("EventID", 0L); } }
		public int Index { get { if (_liveLog != null) return _liveLog.Index; return (int)getXmlField("Index", 0L); } }
		public long InstanceId { get { if (_liveLog != null) return _liveLog.InstanceId; return getXmlField("InstanceId", 0L); } }
		public string MachineName { get { if (_liveLog != null) return _liveLog.MachineName; return getXmlField("MachineName"); } }
		public string Message { get { if (_liveLog != null) return _liveLog.Message; return getXmlField("Message"); } }
		public string[] ReplacementStrings { get { if (_liveLog != null) return _liveLog.ReplacementStrings; return getXmlField("ReplacementStrings", new string[0]); } }
		public string Source { get { if (_liveLog != null) return _liveLog.Source; return getXmlField("Source"); } }
		public DateTime TimeGenerated { get { if (_liveLog != null) return _liveLog.TimeGenerated; return getXmlField("TimeGenerated", DateTime.MinValue); } }
		public DateTime TimeWritten { get { if (_liveLog != null) return _liveLog.TimeWritten; return getXmlField("TimeWritten", DateTime.MinValue); } }
		public string UserName { get { if (_liveLog != null) return _liveLog.UserName; return getXmlField("UserName"); } }

		/// <summary>
		/// Only a live entry can compare equal; an XML-backed shell always returns false.
		/// </summary>
		public bool Equals (EventLogEntry otherEntry) { if (_liveLog != null) return _liveLog.Equals(otherEntry); return false; }
		
		/// <summary>
		/// Writes one "badEvent" element with one child per property, named as the getters look
		/// them up. The parent must sit inside an XmlDocument, because OwnerDocument is null for
		/// the document itself.
		/// </summary>
		public void Save (XmlNode parent) {
			XmlElement root = parent.OwnerDocument.CreateElement("badEvent");
			root.SetAttribute("source_machine", Environment.MachineName);
			root.SetAttribute("capture_time_z", DateTime.UtcNow.ToString());
			parent.AppendChild(root);

			addUnparseableEventField(root, "Category", Category);
			addUnparseableEventField(root, "CategoryNumber", CategoryNumber);
			addUnparseableEventField(root, "Data", Data);
			addUnparseableEventField(root, "EntryType", EntryType);
			addUnparseableEventField(root, "EventID", EventID);
			addUnparseableEventField(root, "Index", Index);
			addUnparseableEventField(root, "InstanceId", InstanceId);
			addUnparseableEventField(root, "MachineName", MachineName);
			addUnparseableEventField(root, "Message", Message);
			addUnparseableEventField(root, "ReplacementStrings", ReplacementStrings);
			addUnparseableEventField(root, "Source", Source);
			addUnparseableEventField(root, "TimeGenerated", TimeGenerated);
			addUnparseableEventField(root, "TimeWritten", TimeWritten);
			addUnparseableEventField(root, "UserName", UserName);
		}

		/// <summary>
		/// Returns the text of the first descendant with this tag, or null when there is no XML or
		/// no such tag. A present but empty element gives "", so a null string saved by Save reads
		/// back as "".
		/// </summary>
		private string getXmlField (string fieldName) {
			if (_el == null) return null;
			XmlNodeList children = _el.GetElementsByTagName(fieldName);
			if (children == null || children.Count == 0) return null;
			return children[0].InnerText;
		}

		private Int16 getXmlField (string name, Int16 defaultValue) {
			string valueString = getXmlField(name);
			if (valueString == null) return defaultValue;
			return Int16.Parse(valueString);
		}

		private Int64 getXmlField (string name, Int64 defaultValue) {
			string valueString = getXmlField(name);
			if (valueString == null) return defaultValue;
			return Int64.Parse(valueString);
		}

		private byte[] getXmlField (string name, byte[] defaultValue) {
			string valueString = getXmlField(name);
			if (valueString == null) return defaultValue;
			return Convert.FromBase64String(valueString);
		}

		private DateTime getXmlField (string name, DateTime defaultValue) {
			string valueString = getXmlField(name);
			if (valueString == null) return defaultValue;
			// Save writes dates in the round-trip format ("o"); files written before in the current
			// culture still parse.
			return DateTime.Parse(valueString, null, System.Globalization.DateTimeStyles.RoundtripKind);
		}

		private string[] getXmlField (string name, string[] defaultValue) {
			XmlNodeList rep_strings = _el.GetElementsByTagName(name);
			if (rep_strings == null || rep_strings.Count == 0) return defaultValue;
			// Items are collected from anywhere under the element, not only under the named field;
			// Save writes "item" children only for ReplacementStrings.
			XmlNodeList rep_items = _el.GetElementsByTagName("item");
			string[] rep_csharp = new string[rep_items.Count];
			for (int i = 0; i < rep_csharp.Length; i++) rep_csharp[i] = rep_items[i].InnerText;
			return rep_csharp;
		}

		/// <summary>
		/// The field element is always appended, even for null data. A string[] becomes one "item"
		/// child per string; any other array is cast to byte[] and written as Base64.
		/// </summary>
		private void addUnparseableEventField (XmlElement root, string fieldName, object data) {
			XmlElement field_xml = root.OwnerDocument.CreateElement(fieldName);
			root.AppendChild(field_xml);
			if (data == null) return;
			if (data.GetType().IsArray) {
				if (data.GetType().FullName == "System.String[]") {
					string[] stringArray = (string[])data;
					for (int i = 0; i < stringArray.Length; i++) {
						string value = stringArray[i];
						XmlElement item = field_xml.OwnerDocument.CreateElement("item");
						item.InnerText = value;
						field_xml.AppendChild(item);
					}
				} else {
					byte[] buffer = (byte[])data;
					field_xml.InnerText = Convert.ToBase64String(buffer);
				}
			} else if (data is DateTime) {
				field_xml.InnerText = ((DateTime)data).ToString("o");
			} else {
				field_xml.InnerText = data.ToString();
			}
		}
	}

	// API to read the event log. Searching through the system log can take quite a while, so it is recommended
	// that you do this in a background thread.
	// Be careful of anything that might trigger a log event when you are doing a search, such as mouse clicks.

	public class EventLogEntryList : System.Collections.Generic.List<EventLogEntry> {
		public EventLogEntryList () {}
	}

	public class EventLogHelp {

		/// <summary>
		/// The predicate sees entries newest first and returns DONE to end the scan early.
		/// </summary>
		public delegate PredicateResult QueryPredicate (EventLogEntry e, object appContext);
		public enum PredicateResult {
			FALSE = 0, // This log entry does not match the predicate
			TRUE = 1, // This log entry matches the predicate
			DONE = 2 // stop scanning, I already have all the matching log entries I will ever need and don't care about any past this point
		}

		public enum ScanDirection {
			SCAN_FWD = 1,
			SCAN_BACK = -1
		}	

		public const string TextLogRecordRegex = @"([^\t]*\t)*\""([^""]*)+\""";

		/* Scans the log from the newest entry backwards and collects the entries the predicate accepts. */
		public static EventLogEntryList QueryRecords (EventLog log, ScanDirection dir, QueryPredicate pred, object appContext, out int damagedRecords) {
			damagedRecords = 0;
			EventLogEntryCollection entries = log.Entries;
			EventLogEntryList accepted = new EventLogEntryList();
			// Only SCAN_BACK is supported; damagedRecords is already 0 when this throws.
			if (dir == ScanDirection.SCAN_FWD) throw new Exception("Unsupported ScanDirection");
			try {
				// The newest entry has the highest index, so counting down visits newest to
				// oldest.
				for (int i = entries.Count - 1; i >= 0; i--) {
					EventLogEntry entry = null;
					try { entry = entries[i]; } 
					// I hit a log entry that was corrupted, drop it
					catch (InvalidOperationException) { damagedRecords++; continue; }
					PredicateResult result = pred(entry, appContext);
					if (result == PredicateResult.TRUE) 
						accepted.Add(entry);
					else if (result == PredicateResult.DONE) 
						break;
				}
			}
			catch (Exception E) {
				// An ArgumentException ends the scan but is only traced, so the entries accepted
				// so far are still returned; any other exception propagates and the list is lost.
				if (E is ArgumentException) {
					TraceHelp.Default.Write(E.ToString());
				} else throw;
			}
			if (accepted.Count > 0) {
				TraceHelp.Default.Write(TraceHelp.Channel.General, TraceHelp.EXTREMELY_DETAILED, "QueryRecords\t{0} of {1} records were selected for further study", accepted.Count, entries.Count);
			}
			return accepted;
		}

		/* Gets the EventLog with the given log name on a server */
		public static EventLog GetLog (string serverName, string logCommonName) {
			// The name match is exact and case-sensitive; "." names the local machine.
			EventLog[] logs = System.Diagnostics.EventLog.GetEventLogs(serverName);
			for (int i = 0; i < logs.Length; i++) {
				if (logs[i].Log == logCommonName) {
					return logs[i];
				}
			}
			// this is not really an error, not all machines have all 3 logs
			return null;
		}

		public static EventLog GetLog (string logCommonName) {
			return GetLog(".", logCommonName);
		}

		public static EventLog GetSecurityLog () {
			return GetLog("Security");
		}

		public static EventLog GetSecurityLog (string serverName) {
			return GetLog(serverName, "Security");
		}

		public static EventLog GetApplicationLog (string serverName) {
			return GetLog(serverName, "Application");
		}

		public static EventLog GetApplicationLog () {
			return GetApplicationLog(".");
		}

		public static EventLog GetSystemLog (string serverName) {
			return GetLog(serverName, "System");
		}

		public static EventLog GetSystemLog () {
			return GetSystemLog(".");
		}
	}

}
