/*
 * Represents a named mailbox as a directory under QMail.BaseMailDirectory, holding one .qmsg file
 * per message. The directory path is resolved lazily on the first read of InboxPath. That read
 * creates the folder, or empties it once if it already exists and purging was requested.
 * GetMessages parses the .qmsg files into a QMailMsgList sorted by Date, and the newest and oldest
 * messages are picked from that list. Deletion removes a message's file, located by its
 * loaded-filename header or by its message id.
 */
namespace LibDcAgent
{
    public class QMailBox
    {
        private string _name;
        private string _inboxPath;
        /// <summary>
        /// Applied only once, on the first InboxPath read of this instance, and only when the
        /// directory already exists.
        /// </summary>
        private bool _purgeOldOnStartup;

        public QMailBox (string name, bool purgeOldMessages)
        {
            _name = name;
            _purgeOldOnStartup = purgeOldMessages;
        }

        public string Name
        {
            get { return _name; }
        }

        public string InboxPath
        {
            get
            {
                // The path is computed once per instance; later reads return the cached value
                // without touching the disk.
                if (_inboxPath == null)
                {
                    // Assigned before the purge so that DeleteAll's own InboxPath read sees a
                    // non-null path and returns at once instead of re-entering this block.
                    _inboxPath = QMail.BaseMailDirectory + @"\" + _name;
                    if (!System.IO.Directory.Exists(_inboxPath))
                        System.IO.Directory.CreateDirectory(_inboxPath);
                    else if (_purgeOldOnStartup)
                    {
                        DeleteAll();
                    }
                }
                return _inboxPath;
            }
        }

        /// <summary>
        /// Deletes a previously retrieved message.
        /// </summary>
        /// <param name="msg">The message to delete.</param>
        public void DeleteMessage(QMailMsg msg )
        {
            try
            {
                // Messages loaded from disk carry the file name they came from; without that
                // header the name is rebuilt from the message id.
                if (msg.Headers.ContainsKey ("Loaded-From-Filename"))
                {
                    System.IO.File.Delete(this.InboxPath + @"\" + msg.Headers["Loaded-From-Filename"]); 
                }
                else
                    DeleteMessage(msg.MessageId);
            }
            catch (System.Exception ex)
            {
                // Failures are logged and swallowed here, so callers get no signal that the file
                // may remain.
                TraceHelp.Default.Write("QMailBox.DeleteMessage\tException caught\tMsgid={0}\t{1}", msg.MessageId, ex.ToString());
            }
        }

        /// <summary>
        /// Deletes a previously retrieved message.
        /// </summary>
        /// <param name="msgid">The message Id to delete.</param>
        public void DeleteMessage( string msgid )
        {
            // Unlike the overload above, exceptions from this call are not caught here. For msgid
            // "abc" the file removed is InboxPath\abc.qmsg.
            System.IO.File.Delete (this.InboxPath + @"\" + msgid + ".qmsg");
        }

        public void DeleteAll()
        {
            string inbox = this.InboxPath;
            QMail.PurgeMailboxPath (inbox);
        }

        /// <summary>
        /// Returns whether there are any messages in the mailbox.
        /// </summary>
        public bool MessageAvailable
        {
            get
            {
                // Only top-level files ending in .qmsg count; subfolders and other extensions are
                // ignored.
                string[] msgfiles = System.IO.Directory.GetFiles (this.InboxPath, "*.qmsg", System.IO.SearchOption.TopDirectoryOnly);
                return (msgfiles.Length > 0);
            }
        }

        /// <summary>
        /// Gets all the messages in the mailbox and returns them in a <see cref="QMailMsgList"/>.
        /// </summary>
        public QMailMsgList GetMessages()
        {
            string[] msgfiles = System.IO.Directory.GetFiles (this.InboxPath, "*.qmsg", System.IO.SearchOption.TopDirectoryOnly);

            QMailMsgList msgs = new QMailMsgList();

            foreach (string msgfile in msgfiles)
            {
                QMailMsg msg = new QMailMsg();
                try
                {
                    // A false return with no ParseError leaves the file on disk and the message
                    // out of the list; only a parse error causes the file to be deleted.
                    if (msg.Read (msgfile))
                    {
                        msgs.Add (msg);
                    }
                    else if (msg.ParseError != null)
                    {
                        TraceHelp.Default.Write ("Bad message in mailbox {0}, discarding; id={1}, sender={2}", this._name, msgfile, msg.From);
                        System.IO.File.Delete (msgfile);
                    }
                }
                finally
                {
                }
            }
            // Ascending by Date, so the earliest-dated message comes first.
            msgs.Sort ((x1, x2) => x1.Date.CompareTo (x2.Date));
            return msgs;
        }

        /// <summary>
        /// Processes current mailbox and only returns the newest message
        /// </summary>
        public QMailMsg GetNewestMessage()
        {
            QMailMsgList msgs = GetMessages();
            if (msgs.Count == 0)
                return null;
            QMailMsg nmsg = msgs[0];
            // Scans on DateUtc rather than relying on the Date sort above; because the comparison
            // is strict, ties keep the earlier message in the list.
            for (int i = 1; i < msgs.Count; i++)
            {
                if (nmsg.DateUtc < msgs[i].DateUtc)
                {
                    nmsg = msgs[i];
                }
            }
            return nmsg;
        }

        /// <summary>
        /// Processes current mailbox and only returns the oldest message
        /// </summary>
        public QMailMsg GetOldestMessage()
        {
            QMailMsgList msgs = GetMessages();
            if (msgs.Count == 0)
                return null;
            QMailMsg omsg = msgs[0];
            // Same scan as GetNewestMessage with the comparison reversed; ties again keep the
            // earlier message in the list.
            for (int i = 1; i < msgs.Count; i++)
            {
                if (omsg.DateUtc > msgs[i].DateUtc)
                {
                    omsg = msgs[i];
                }
            }
            return omsg;
        }
    }
}
