using System;
using System.IO;
using System.Threading;
using LibDcAgent;

namespace Monitor
{
	/// <summary>
	/// Purges spool and log files on launch and then about once a day, by file age and by total
	/// size per file mask.
	/// </summary>
	public class LogCleanup
	{
		private int _logRetentionDays;
		private int _logRetentionMB;
		private int _statsRetentionDays;
		private int _userHistoryRetentionDays;
		private int _badEventsRetentionDays;

        public void Initialize(TeamOptions opt)
        {
			_logRetentionDays = opt.LogRetentionDays;
			_statsRetentionDays = opt.StatsRetentionDays;
			_userHistoryRetentionDays = opt.UserHistoryRetentionDays;
			_logRetentionMB = opt.LogRetentionMB;
            _badEventsRetentionDays = opt.BadEventRetentionDays;
            
            Pulse.Register(new Pulse.PulseHandler(onPulse), null);
        }

        private bool _firstPass = true;

        /// <summary>
        /// Returning true tells Pulse that the interval restarts, so elapsed counts from
        /// the last cleanup; 24 * 60 * 60 * 1000 is 86,400,000 ms.
        /// </summary>
        private bool onPulse(object o, int elapsed) 
        {
            //do first cleanup pass on launch since the machine might have been down for a while
            //else every 24 hrs thereafter
            if (_firstPass || elapsed >= 24 * 60 * 60 * 1000)
            {
                _firstPass = false;
                launchCleanup();
                return true;
            }
            return false;
        }

        private void launchCleanup()
        {
            // Runs on a pool thread so slow deletes never hold up the pulse callback.
            ThreadPool.QueueUserWorkItem(new WaitCallback(cleanupThread));
        }

        private void cleanupThread(object unused)
        {
		    int status = 0;

			status += doAgeCleanup(_statsRetentionDays, "spool\\machine_status*.txt");
			status += doAgeCleanup(_userHistoryRetentionDays, "spool\\user_history_*.txt");

            // Custom Report files cleanup: always remove after 90 days
            status += doAgeCleanup(90, "log\\DCAgent-Composite-*.txt");
			status += doAgeCleanup(90, "log\\DCAgent-Composite-*.xls");
			status += doAgeCleanup(90, "log\\Session-Table*.xls");

			// Size runs before age so the newest files within the byte limit are kept, then
			// anything older than the retention days goes too.
			status += doSizeCleanup(_logRetentionMB, "log\\*.log");
			status += doAgeCleanup(_logRetentionDays, "log\\*.log");
            status += doAgeCleanup(_badEventsRetentionDays, "spool\\badEvents\\*.xml");
            //the bad event spool is always limited to 20mb total, whatever the configured retention
            status += doSizeCleanup(20, "spool\\badEvents\\*.xml");
        }

		private struct FileInfoDateCompare : System.Collections.IComparer
		{
			public int Compare(Object x, Object y)
			{
				// Arguments are swapped (y before x) so the sort is newest first by creation time.
				return System.DateTime.Compare(((FileInfo) y).CreationTime, ((FileInfo) x).CreationTime);
			}
		}

		/// <summary>
		/// Keeps the newest files whose running total stays under maxMB and deletes the rest.
		/// Returns the count deleted; a file that can't be deleted is skipped.
		/// </summary>
		private int doSizeCleanup(int maxMB, string filemask)
		{
			int status = 0;

			try
			{
				// 1. Get list of files used for rotation, and their sizes
				string[] filenames = getFiles(filemask);
				FileInfo[] infos = new FileInfo[filenames.Length];
				for (int i = 0; i < filenames.Length; i++)
				{
					infos[i] = new System.IO.FileInfo(filenames[i]);
				}

				// Sort by descending date, newest first
				Array.Sort(infos, new FileInfoDateCompare());

				// 2. starting with the newest files, add them to our running total until we
				// pass the # of bytes we are retaining.  Remember this as our cutoff.
				long runningTotal = 0;
				// Cast to long before multiplying so large maxMB values do not overflow int; 20 MB
				// gives 20,971,520 bytes.
				long maxBytes = (long) maxMB * 1024 * 1024;
				int cutoff = infos.Length;	// assume all will be kept, reduce later as needed
				for (int i = 0; i < infos.Length; i++)
				{
					runningTotal += infos[i].Length;
					// The file that reaches the limit is itself deleted. With limits of 10 MB and
					// newest files of 6 MB and 5 MB, cutoff is 1 and only the 6 MB file stays;
					// maxMB of 0 deletes every file.
					if (runningTotal >= maxBytes)
					{
						cutoff = i;
						break;
					}
				}

				// 3. Purge all of our array at or above the cutoff index
				for (int i = cutoff; i < infos.Length; i++)
				{
					try
					{
						File.Delete(infos[i].FullName);
						status++;
					}
					catch
					{
					}
				}
			}
			catch
			{}	// ignore rude exceptions during purging

			MyTrace(TraceHelp.DETAILED, "Log cleanup status (by size): {0} files purged for mask {1}", status, filemask);
			return status;
		}

		/// <summary>
		/// Deletes files whose last write time is older than age days. A failure on one file skips
		/// only that file.
		/// </summary>
		private int doAgeCleanup(int age, string filemask)
		{
			int status = 0;

			try
			{
				// 1. Get list of file names to investigate
				string[] filenames = getFiles(filemask);

				// 2. Determine date cutoff
				DateTime cutoff = DateTime.Now.AddDays(-age);

				// 3. check every one
				foreach(string fn in filenames)
				{
					try
					{
						DateTime writeTime = File.GetLastWriteTime(fn);
						if (writeTime < cutoff)
						{
							File.Delete(fn);
							status++;
						}
					}
					catch
					{
					}
				}
			}
			catch {}

			MyTrace(TraceHelp.DETAILED, "Log cleanup status (by date): {0} files purged for mask {1}", status, filemask);
			return status;
		}

		/// <summary>
		/// The masks are relative to the base folder; they are split at the last backslash, which
		/// Path.GetDirectoryName does not take for a separator everywhere.
		/// </summary>
		private static string[] getFiles(string filemask)
		{
			int split = filemask.LastIndexOf('\\');
			return Directory.GetFiles(DCAgentApp.Current.Config.BaseDir + "\\" + filemask.Substring(0, split), filemask.Substring(split + 1));
		}

		private void MyTrace(int level, string msg, params object[] vargs)
		{
			TraceHelp.Default.Write(TraceHelp.Channel.Monitor, level, msg, vargs);
		}
    }
}
