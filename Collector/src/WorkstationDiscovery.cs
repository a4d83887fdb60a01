using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Net; 
using LibDcAgent;

/// <summary>
/// Receive NBTSTAT or DNS data, resolve to a workstation name using DNS if needed, assign
/// session state.  In the case of DNS name lookup, we're resolving back to a session reference
/// and assigning the workstation name asynchronously when the lookup completes.
/// </summary>
namespace Collector
{
  /// <summary>
  /// Pending sessions are queued by DNS callbacks on thread-pool threads and drained by a pulse, so
  /// every access to _resultQueue and _candidateCount goes through lock(_resultQueue).
  /// </summary>
  internal class WorkstationDiscovery
  {
    // These members are updated asynchronously
    protected int _candidateCount = 0;
    private LibDcAgent.QMailBox         _inbox = new LibDcAgent.QMailBox("Collector.MachineDiscovery", false);
		private Regex                       _rgxIpAddr = new Regex("([0-9]{1,3}\\.){3}[0-9]{1,3}");
    protected LibDcAgent.CollectorEventStream _collectorIntake;
    protected LibDcAgent.SessionTable _sessionTable;
    protected List<Session> _resultQueue = new List<Session>();
    

    public WorkstationDiscovery(SessionTable sessionTable)
    {
      _sessionTable = sessionTable;

      _collectorIntake = new CollectorEventStream();
      _collectorIntake.Initialize(Environment.MachineName);

      Pulse.Register(pulseMailcheck, null);
      Pulse.Register(pulseDrainResultQueue, null);
    }

    public void Close()
    {
      _collectorIntake.FlushQueue();
    }

    private bool pulseDrainResultQueue(object unused, int elapsed)
    {
      // Draining happens only after more than ten seconds of pulse time and only when a lookup has
      // queued something. Returning true here is taken to reset the elapsed count.
      if (elapsed > 10000 && _candidateCount > 0)
      {
        drainResultQueue();
        return true;
      }
      else return false;
    }
    private void drainResultQueue()
    {
      lock (_resultQueue)
      {
        // A failure on one session is logged and skipped, so the rest of the batch is still sent
        // and the queue is still cleared.
        foreach (Session aSession in _resultQueue)
        {
          try
          {
            aSession.SetLogoff(Session.UpdateSourceType.Discovery);
            MyTrace(TraceHelp.EXTREMELY_DETAILED, "WorkstationDiscovery.drainResultQueue\tWorkstation found\t{0} @{1}", aSession.WorkstationName, aSession.IpAddress);

            _collectorIntake.Send(aSession.FormatSE());
          }
          catch (Exception x)
          {
            MyTrace(TraceHelp.ERROR, "WorkstationDiscovery.drainResultQueue\tException caught\t{0}", x.ToString());
          }
        }

        // Clearing while the lock is still held means a callback cannot add a session between the
        // send loop and the clear and then lose it.
        _resultQueue.Clear();
        _candidateCount = 0;
      }
    }

    private bool pulseMailcheck(object unused, int elapsed)
    {
      // The mailbox is polled only after more than sixty seconds of pulse time.
      if (elapsed > 60000)
      {
        checkInbox();
        return true;
      }
      return false;
    }
    private void checkInbox()
    {
      QMailMsgList inboundMessages = _inbox.GetMessages();

      foreach (QMailMsg msg in inboundMessages)
      {
        try
        {
          processInboundMessage(msg);
        }
        catch (Exception x)
        {
          MyTrace(TraceHelp.ERROR, "WorkstationDiscovery.checkInbox\tException caught\t{0}", x.ToString());
        }
        finally
        {
          // Each message is deleted in finally, so a message that throws is dropped instead of
          // being retried on every poll.
          _inbox.DeleteMessage(msg);
        }
      }
    }
    private void processInboundMessage(QMailMsg msg)
    {
      string[] lines = msg.Body.Split(new char[] {'\n'});

      for (int x = 0; x < lines.Length; x++)
      {
        string aLine = lines[x];
        string[] cols = aLine.Split(new char[] {'\t'});

        // Lines that do not have exactly three tab-separated columns are skipped, including the
        // empty line after a trailing newline.
        if (cols.Length != 3) 
          continue;

        // A line with a wrong record type throws. This abandons the rest of the message, because
        // checkInbox deletes the message anyway.
        if (cols[0] != "@!CC.1.2")
          throw new Exception("Invalid record type:"+cols[0]);

        string machineID = cols[1];
        resolveMachineID(machineID);
      }

    }
    private void resolveMachineID(string machineID)
    {
      bool isIPAddress = false;
      // If we have a fully qualified domain name, resolve it.
      // If we have an ipaddress with a zero name, DNS resolve it.
      // Otherwise, if we can't resolve it (no dots... must be a workstation name) we resolve it
      // to an ipaddress
      if (machineID.IndexOf(".") >= 0)
      {
        // Any ID containing a dot is looked up as an IP address first. If a session already exists
        // for it, no DNS query is made.
        if (_sessionTable.FindBy_IPAddress(machineID) != null)
          return; // already in sessions (nbtstat smokin')
        // The regex is not anchored, so a name with a dotted-quad run inside it also matches.
        // Names without such a run go down the forward-lookup path.
        isIPAddress = _rgxIpAddr.IsMatch(machineID);
      }
      else
      {
        if (_sessionTable.FindBy_Workstation(machineID, null) != null)
          return;
      }

      if (isIPAddress)
      {
        // BeginGetHostbyAddr has a bug -- it seems to ignore machineID and corrolate based on the ip.  So, we pass
        // the IP separately
        Dns.BeginGetHostEntry(machineID, new AsyncCallback(dnsWorkstationLookupDone), machineID);

        // From what I've seen, the BeginGetHostByAddr works differently if the ip address is not
        // in DNS but has multiple netbios entries with it.  Since we want to use the netbios name
        // almost universally (user names and machine queries), we will let it go at the ip address
        // level
      }
      else
      {
        // The machine ID is passed as state so the callback can rebuild the workstation name.
        Dns.BeginGetHostAddresses(machineID, new AsyncCallback(dnsIpaddressLookupDone), machineID);
      }
    }
    private void dnsWorkstationLookupDone(IAsyncResult r)
    {
      try
      {
        IPHostEntry entry = Dns.EndGetHostEntry(r);
        lock (_resultQueue)
        {
          // We only get one back per query on entrygetname
          Session aSession = new Session();
          // The queried IP comes from AsyncState rather than from entry.AddressList.
          aSession.IpAddress = (string)r.AsyncState;
          // Only the first DNS label is kept, upper-cased. For example, "ws12.corp.local" becomes
          // "WS12".
          aSession.WorkstationName = entry.HostName.Split(new char[] {'.'}) [0].ToUpper();

          _candidateCount++;
          _resultQueue.Add(aSession);
        }
      }
      catch (Exception x)
      {
        MyTrace(TraceHelp.DETAILED, "WorkstationDiscovery.dnsWorkstationLookupDone\t{1}\tException caught\t{0}", x.ToString(), r.AsyncState);
      }
    }
    private void dnsIpaddressLookupDone(IAsyncResult r)
    {
      try
      {
        IPAddress[] addressList = Dns.EndGetHostAddresses(r);
        lock (_resultQueue)
        {
          // There may be multiple addresses per query on host name
          for (int x = 0; x < addressList.Length; x++)
          {
            Session aSession = new Session();
            aSession.WorkstationName = ((string)r.AsyncState).Split(new char[] {'.'}) [0].ToUpper();
            aSession.IpAddress = addressList[x].ToString();

            _candidateCount++;
            _resultQueue.Add(aSession);
          }
        }
      }
      catch (Exception x)
      {
        MyTrace(TraceHelp.DETAILED, "WorkstationDiscovery.dnsIpAddressLookupDone\t{1}\tException caught\t{0}", x.ToString(), r.AsyncState);
      }
    }

    #region private helpers
    private void MyTrace(int level, string msg, params object[] vargs)
    {
      TraceHelp.Default.Write(TraceHelp.Channel.Emergent, level, msg, vargs);
    }
    #endregion
  }
}
