using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections.Specialized;
using System.Net.Sockets;

/// email 'mailbox' implementation, that allows messages to be queued until a process
/// can come along and pick it up and deal with it.
///
/// Instead of using single files for each mailbox this implementation converts each
/// message into a file and places it into a target directory.  Under this model the
/// mailbox may contain varying number of file-istantiated messages (qmsg).
///
/// Specially-named mailboxes (those beginning with a "__" by convention, but this
/// code does not actually check for that) are handled specially and do not get
/// stored as a qmsg file.
///
/// The file-based mailbox always exists, so the presence or absence of messages or
/// mailboxes doesn't matter.  

namespace LibDcAgent {
    /// <summary>
    /// File-based mail queue: local recipients get a .qmsg file in their mailbox directory, and
    /// remote ones go into __outbound__ for the dispatch thread to forward.
    /// </summary>
    public class QMail {
        /// <summary>
        /// A resolver returns true when it handles the address; the first one that returns true
        /// wins.
        /// </summary>
        public delegate bool AliasResolver(string address, out string[] result);
        public static List<AliasResolver> AliasResolvers = new List<AliasResolver>();
        static QMailListener _listener = new QMailListener();
        static string _baseMailDir=null;
        static string _pipeToken = "";
        static Thread _sendDispatchThread = null;
        static StringDictionary _pendingMessageList = null;
        static bool _exitReq = false;

        static int _outboundMailPollInterval = 30000;

        public static int OutboundMailPollInterval {
            set { _outboundMailPollInterval = value; }
            get { return _outboundMailPollInterval; }
        }

        public static void Send(QMailMsg msg) {
            string[] recipient_list = msg.Recipients;
            foreach(string recipient in recipient_list) {
                Send(msg,recipient);
            }
        }

        /// <summary>
        /// An address containing '!' is resolved as a logical alias first; a result with several
        /// addresses sends once to each of them, and an unresolved alias is dropped after a trace.
        /// </summary>
        public static void Send(QMailMsg msg, string recipient) {
            // message identifier must be unique, and the rfc822 
            // headers in the message itself must reflect that.
            
            // first, map logical addresses to real addresses.
            if(recipient.IndexOf('!')>=0) {
                object o = mapLogicalAddress(recipient);
                if(o is string)
                    recipient = (string)o;
                else if(o==null) {
                    MyTrace(TraceHelp.ERROR,"QMail\tDiscarding message to {0}, could not resolve alias",recipient);
                    return;
                }else {
                    string[] list = (string[])o;
                    foreach(string s in list) {
                        Send(msg,s);
                    }
                    return;
                }
            }
           
            // local?
            string host_part=null;
            string user_part;
            // Text after a second '@' is ignored; an address with no '@' is delivered locally.
            string[] msg_parts = recipient.Split('@');
            user_part = msg_parts[0];
            if(msg_parts.Length>1)
                host_part = msg_parts[1];
            // No host, this machine's name in any case, "." or an empty host all count as local
            // delivery.
            if(host_part==null
                || host_part.ToUpper() == System.Environment.MachineName.ToUpper()
                || host_part == "."
                || host_part == ""
                ) {
                    host_part = "localhost";
            }
            msg.TargetRecipient = recipient;
            // The same msg object is changed for every recipient, so each file gets a new id and
            // date but the object keeps the values from the last send.
            msg.MessageId = Guid.NewGuid().ToString();

            // set the message date
            msg.Date = TimeHelp.FormatRFC822(DateTime.UtcNow);

            // create target directory if it doesn't exist
            string msg_target_dir=null;
            bool is_outbound = false;
            if(host_part == "localhost") 
                msg_target_dir = _baseMailDir + "\\" + user_part;
            else {
                msg_target_dir = outboundDir;
                is_outbound=true;
            }
            if(!Directory.Exists(msg_target_dir))
                Directory.CreateDirectory(msg_target_dir);

            // save the message out.
            msg.Save(msg_target_dir+"\\"+msg.MessageId+".qmsg");

            // Wakes the dispatch thread at once instead of waiting for the next poll.
            if(is_outbound)
                _outboundMessageQueuedSignal.Set();
        }

        static string outboundDir {
            get {
                return _baseMailDir + "\\__outbound__";
            }
        }

        /// <summary>
        /// Converts a logical address into a real one using whatever methods are available.
        /// If there is no extra resolver logic or databases available, internal addresses will
        /// resolve to themselves and external addresses will return null.
        /// </summary>
        /// <param name="alias"></param>
        /// <returns>a string for single address mappings, a string[] for multiple addresses, or null if the alias was not found.</returns>
        private static object mapLogicalAddress(string alias) {
            if(alias.IndexOf('!') < 0) {
                return alias;
            }
            string[] result=null;
            foreach(AliasResolver r in AliasResolvers) {
                if(r(alias,out result)) {
                    return result;
                }
            }
            return null;
        }

        public static string BaseMailDirectory {
            get { return _baseMailDir; }
        }

        private static void MyTrace(int level, string msg, params object[] vargs) {
            TraceHelp.Default.Write(TraceHelp.Channel.General, level, msg, vargs);
        }

        /// <summary>
        /// Must be called before Send: _baseMailDir stays null until then, and the send signal
        /// handle is created at the end of this method.
        /// </summary>
        public static void InitializeApp( string baseDir, bool runServices) {
            _baseMailDir = baseDir;
            if(!Directory.Exists(_baseMailDir)) {
                Directory.CreateDirectory(_baseMailDir);
            }
            if(!Directory.Exists(outboundDir)) {
                Directory.CreateDirectory(outboundDir);
            }
            if (runServices) {
                _sendDispatchThread = new Thread(sendDispatchThread);
                _sendDispatchThread.Start();
                _listener.Start();
            }
            // The named handle matches the one the dispatch thread waits on, so Set here releases
            // that wait.
            _outboundMessageQueuedSignal = new DcAgentEventWaitHandle("8e6qmailSendSignal");
        }

        static DcAgentEventWaitHandle _outboundMessageQueuedSignal;

        private static void sendDispatchThread() {
            Thread.CurrentThread.Name = "QMail.sendDispatchThread";
            DcAgentEventWaitHandle sendSignal = new DcAgentEventWaitHandle("8e6qmailSendSignal");
            _pendingMessageList = new StringDictionary();
            do {
                // Also wakes each poll interval, 30000 ms by default, so files left behind by
                // failed sends are retried.
                sendSignal.WaitOne(_outboundMailPollInterval, false);   // either a signal or a timeout, either is useful
                // Reset is called before scanning, so a signal that arrives during the scan is
                // kept for the next round.
                sendSignal.Reset();
                if (_exitReq) {
                    break;
                }
                try {
                    scanAndDispatch();
                } catch (Exception e) {
                    //Sometimes the AppDomain it running in will unload, 
                    //and when that happens we can't call Trace *sniff sniff*
                    MyTrace(TraceHelp.ERROR, "sendDispatchThread\tException caught in scanAndDispatch()\t{0}", e.ToString());
                }
            } while(!_exitReq);
            sendSignal.Close();
        }

        public static int OutboundCount {
            get {
                string[] list = Directory.GetFiles(outboundDir,"*.qmsg");
                return list.Length;
            }
        }

        private static void scanAndDispatch() {
            string[] osFileNames = Directory.GetFiles(outboundDir, "*.qmsg");
            // A file stays in the pending list until its worker removes it, so each file has at
            // most one worker at a time across scans.
            lock (_pendingMessageList) {
                foreach (string filename in osFileNames) {
                    if (_pendingMessageList.ContainsKey(filename)) {
                        continue;
                    }
                    _pendingMessageList.Add(filename, null);
                    MyTrace(TraceHelp.EXTREMELY_DETAILED, "scanAndDispatch\tQueuing message {0} for xmit service", filename);
                    ThreadPool.QueueUserWorkItem(new WaitCallback(xmitMessageThread), filename);
                }
            }
        }

        /// <summary>
        /// Normally a remote send must not divulge the recipient, because we might want to bounce only
        /// part of the recipient list.  The rfc821 connection we open to the target host will not permit
        /// the issuance of a RCPT TO command until the entire message is transmitted.  For whatever
        /// reason, we chose to give the qmail destination host a recipient in one shot, so we use the
        /// "MailFor" header as the target host's rcpt to.  The message must have a target (at least one)
        /// for us to read it in here.  Failure to do so is an assert, so don't forget: always set 
        /// TargetRecipient.
        /// </summary>
        /// <param name="_filename"></param>
        private static void xmitMessageThread(object _filename) {
            // The outer finally removes the file from the pending list even on failure, so a later
            // scan can queue it again.
            try {
                try {
                    if (Thread.CurrentThread.Name == null)
                        Thread.CurrentThread.Name = "xmitMessageThread." + _filename;
                    // Locks the shared static string, so only one outbound message is transmitted
                    // at a time.
                    lock (_pipeToken) {
                        QMailMsg msg = new QMailMsg();
                        if (msg.Read((string)_filename)) {
                            if (msg.TargetRecipient == null) {
                                throw new Exception("no TargetRecipient header in message " + msg.MessageId);
                            }
                            // Throws IndexOutOfRange when the recipient has no '@'; the catch
                            // below logs it and leaves the file for the next retry.
                            string targetHost = msg.TargetRecipient.Split('@')[1];
                            string sendMailFor = string.Format("Mailfor\t{0}\r\n", msg.TargetRecipient);

                            string strResp = null;
                            // The reply code is the first tab-separated field of the reply. 200
                            // and 401 delete the file; any other code keeps it for a retry.
                            switch (sendMessage(targetHost, sendMailFor + msg.ToString() + "\r\n.\r\n", out strResp)) {
                                case 200:  // message was accepted by something
                                    MyTrace(TraceHelp.DETAILED, "xmitMessageThread\tQMail message accepted by target host for {0}" + "\tMsgid {1}",
                                        msg.TargetRecipient, msg.MessageId);
                                    File.Delete((string)_filename);    // delete the qmsg from our queue
                                    break;
                                case 401:
                                    MyTrace(TraceHelp.ERROR, "xmitMessageThread\tQMail message rejected by target host with permanent fatal error for {0}" + "\t{1}" + "\tMsgId {2}",
                                        msg.TargetRecipient, strResp, msg.MessageId);
                                    File.Delete((string)_filename);
                                    break;
                                default:
                                    MyTrace(TraceHelp.ERROR, "xmitMessageThread\tError sending message for {0}" + "\t{1}" + "\tMsgid {2}",
                                        msg.TargetRecipient, strResp, msg.MessageId);
                                    break;
                            }
                        }
                    }//lock pipetoken
                } catch (Exception e) {
                    MyTrace(TraceHelp.ERROR, "xmitMessageThread\tException caught processing outbound message {0}" + "\t{1}", _filename, e.Message);
                }
            }
            finally {
                lock (_pendingMessageList) {
                   _pendingMessageList.Remove((string)_filename);
                }
            }
        }

        private static Dictionary<string, LibRemote.QMailMessageQueue> _targetHostQueues = new Dictionary<string, LibRemote.QMailMessageQueue>();
        /// <summary>
        /// Keeps one remote queue proxy per host. A send that fails drops that proxy, so the next
        /// attempt creates a new one.
        /// </summary>
        static private int sendMessage(string targetHost, string text, out string response) {
            LibRemote.QMailMessageQueue targetQueue = null;
            try {
                lock (_targetHostQueues) {
                    if (_targetHostQueues.ContainsKey(targetHost))
                        targetQueue = _targetHostQueues[targetHost];
                    else {
                        targetQueue = Remote_aid.GetQmailMessageQueue(targetHost);
                        _targetHostQueues.Add(targetHost, targetQueue);
                    }
                }
            } catch (Exception e) {
                response = string.Format("500\tCannot create target host queue proxy for {0}: {1}", targetHost, e.ToString());
                // 500 is not 200 or 401, so the caller keeps the file for a retry.
                return 500;
            }

            try {
                response = targetQueue.Enqueue(text);
                return int.Parse(response.Split('\t')[0]);
            } catch (Exception e) {
                response = string.Format("400\tError sending to QMail host at {0}: {1}", targetHost, e.Message);
                lock (_targetHostQueues) {
                    _targetHostQueues.Remove(targetHost);
                }
                return 400;
            }
        }

        /// <summary>
        /// Blocks until the dispatch thread stops, if InitializeApp started it; throws if InitializeApp
        /// was never called.
        /// </summary>
        public static void Shutdown() {
            _exitReq = true;
            string strResult = "";
            LibRemote.BaseRemoteQueue<LibRemote.QMailMessageQueue>.ServerShutdown(ref strResult);
            MyTrace(TraceHelp.EXTREMELY_DETAILED, "QMail.Shutdown\tMessage queue shutdown result = {0}", strResult);
            // Wakes the dispatch thread so it sees _exitReq without waiting out the poll interval.
            _outboundMessageQueuedSignal.Set();
            while (_sendDispatchThread != null && _sendDispatchThread.ThreadState != System.Threading.ThreadState.Stopped) {
                Thread.Sleep(100);
            }
        }

        public static void PurgeMailbox(string mailboxName) {
            PurgeMailboxPath(_baseMailDir + "\\" + mailboxName);
        }

        /// <summary>
        /// Deletes only .qmsg files. Errors such as a missing directory are traced and not thrown.
        /// </summary>
        public static void PurgeMailboxPath(string mailboxPath) {
            try {
                string[] files = Directory.GetFiles(mailboxPath, "*.qmsg");
                foreach (string s in files)
                    File.Delete(s);
            } catch (Exception e) {
                TraceHelp.Default.Write("QMail.PurgeMailboxPath\t{0}\tException caught:{1}", mailboxPath, e.ToString());
            }
        }
    }
}
