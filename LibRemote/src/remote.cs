using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

namespace LibRemote {
    /**********/
    // BaseRemote is used for the remote Queues only (CollectorIntakeQueue, QMailMessageQueue, MonitorAdminQueue)
    /**********/

    public class BaseRemoteQueueCommon : MarshalByRefObject {
        public static short Port = 0;                     // Every Queue in a server will use the SAME port, so all Queues can share the same TcpChannel!  Server side only.  Client handles independently.
        protected static TcpChannel _serverChannel = null;  // Server side only.  Client handles independently.
        protected static int _channelRefCount = 0;          // Server side only.  Client handles independently.
        protected static string _lock = "";                 // Server side only.  Client handles independently.
    }

    public class BaseRemoteQueue<T> : BaseRemoteQueueCommon
                where T: BaseRemoteQueueCommon, new()
    {
        public static Type QueueType = typeof(T);

        protected static MarshalByRefObject _serverSingleton = null;  // This needs to be unique across *DERIVED* classes, so it can't be part of the shared base class.  It is specific ONLY to the URL/Port, but those ARE unique to each derived class (so no issue).
        public static string QueueName = null;                      // This is set in each derived class.  It is the 'name' part of the Url...

        public static Queue<string> IncomingRecords = null;         // This needs to be unique across *DERIVED* classes, so it can't be part of the shared base class

        // Client-side Create Queue
        // Server is { '.' => {'localhost' or machine name}
        public static T ClientCreate(string serverName, string queueName, Int16 port) {
            Port = port;
            return (T)Activator.GetObject( QueueType, String.Format("tcp://{0}:{1}/{2}", serverName, port, queueName));
        }

        // Server-side Enqueue record (no need to worry about port--that's for inbound NETWORK activity only!)
        public virtual string Enqueue(string record) {
            lock (IncomingRecords) {
                _serverSingleton = this;
                IncomingRecords.Enqueue(record);
            }
            return null;
        }

        // Server-side Dequeue record (no need to worry about port--that's for inbound NETWORK activity only!)
        public static string Dequeue() {
            lock (IncomingRecords) {
                if (IncomingRecords.Count > 0)
                    return IncomingRecords.Dequeue();
                else
                    return null;
            }
        }

        // Server-side Initialization & Shutdown of Channel & Queue
        public static bool ServerInitialize(T tmp, Int16 port, ref string resultMsg) {
            resultMsg = String.Format("{0}:{1}", QueueName, port);
            int tries = 0;
            lock(_lock) {
                if (IncomingRecords == null)
                    IncomingRecords = new Queue<string>();

                if (_channelRefCount++ == 0) {  // post-increment ref count then use it
                    // ****** START PORT
                    Port = port;
                    resultMsg += "/C+";
                    for (; ; ) {   // Loop until Port available
                        try { 
                            TcpChannel c = new TcpChannel(port);
                            ChannelServices.RegisterChannel(c, false);  // Only reserve port once, then re-use
                            _serverChannel = c;
                            resultMsg += "D+";
                            break;
                        }
                        catch (System.Net.Sockets.SocketException) {  // "Only one usage of each socket address (protocol/network address/port)"
                            Thread.Sleep(1000);
                        }
                        catch (Exception eX) {
                            resultMsg += String.Format("E+{0}/{1}", eX.Message, eX.GetType());
                            break;
                        }
                        tries++;
                        if (!(tries < 60))
                            break;
                    }
                    // ****** END PORT
                    if (tries == 60) {  // timed out
                        _channelRefCount--;
                        resultMsg += "/FAIL";
                        return false;
                    }
                }
                RemotingConfiguration.RegisterWellKnownServiceType(tmp.GetType(), QueueName, WellKnownObjectMode.Singleton);
                resultMsg += String.Format("/F+{0}", tries);
            }
            return true;
        }

        public static void ServerShutdown(ref string result) {
            try {
                result = "A+";
                if (_serverSingleton != null) {
                    RemotingServices.Disconnect(_serverSingleton);
                    result += "B+";
                    _serverSingleton = null;
                }
                if (_serverChannel != null)
                    if (--_channelRefCount == 0) {   // pre-decrement then use result
                        ChannelServices.UnregisterChannel(_serverChannel);   // only shutdown channel when the last reference is let go
                        result += "C+";
                        _serverChannel = null;
                    }
            }
            catch (Exception eX) {
                result += String.Format("E{0}", eX.Message);
            }
        }
    }


    /**************************** DERIVED CLASSES *****************************/

    public class CollectorIntakeQueue : BaseRemoteQueue<CollectorIntakeQueue>
    {
        public new const string QueueName = "8e6CollectorIntake";  // Do not change this name!
        public const Int16 DefaultPort = 8203;

        static CollectorIntakeQueue() {
            BaseRemoteQueue<CollectorIntakeQueue>.QueueName = QueueName;
            CollectorIntakeQueue.Port = CollectorIntakeQueue.DefaultPort;
        }
    }

    public class QMailMessageQueue : BaseRemoteQueue<QMailMessageQueue>
    {
        public new const string QueueName = "8e6qmailRx";  // Do not change this name!
        public const Int16 DefaultPort = 8202;

        public delegate string ServerCallbackHandler(string record);
        public static event ServerCallbackHandler ServerCallback;

        static QMailMessageQueue() {
            BaseRemoteQueue<QMailMessageQueue>.QueueName = QueueName;
            QMailMessageQueue.Port = QMailMessageQueue.DefaultPort;
        }

        public override string Enqueue(string record) {
            _serverSingleton = this;
            if (ServerCallback != null)
            {
                return ServerCallback(record);
            }
            else
                return "400\tNo server callback handler is defined";
        }
    }


    public class MonitorAdminQueue : BaseRemoteQueue<MonitorAdminQueue>
    {
        public new const string QueueName = "8e6MonitorAdmin";  // Do not change this name!
        public const Int16 DefaultPort = 8202;

        public delegate string ServerCallbackHandler(string record);
        public static event ServerCallbackHandler ServerCallback;

        static MonitorAdminQueue() {
            BaseRemoteQueue<MonitorAdminQueue>.QueueName = QueueName;
            MonitorAdminQueue.Port = MonitorAdminQueue.DefaultPort;
        }

        public override string Enqueue(string record) {
            _serverSingleton = this;
            if (ServerCallback != null) {
                return ServerCallback(record);
            }
            else
                return "400\tNo server callback handler is defined";
        }
    }
}
