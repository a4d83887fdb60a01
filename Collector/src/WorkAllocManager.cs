/*
 * Decides which host agent handles each domain controller, each SWE host and each session, mails
 * each agent its share, and keeps the result in an XML state file in the spool directory. A global
 * allocation rebuilds the DC and SWE work items from the enabled domains and the configured SWE
 * host list, clears tickets in global mode, and has every item and every session pick a host
 * through the shared allocation context. An interim allocation places only the sessions queued in
 * the unallocated list; a pulse callback runs it once more than a minute has elapsed. Both paths
 * first load the state file and refresh the context through updateWac, so assignments saved by the
 * last global run can be folded back in. SendWorkAssignments must follow an allocation, because it
 * reads the context's host agents and a global send also writes the work item lists that only
 * DoGlobalAllocation fills.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Threading;
using System.IO;

using LibDcAgent;

namespace Collector
{
  public class WorkAllocManager
  {
    protected List<DcWorkItem>    _dcWorkItems;
    protected List<SweWorkItem>   _sweWorkItems;
    /// <summary>
    /// Sessions waiting for the next interim allocation; callers add to it through
    /// UnallocatedSessions, and both allocation paths empty it.
    /// </summary>
    protected List<Session>       _unallocatedSessions;
    protected SessionTable        _sessionTable;
    /// <summary>
    /// Set from the state file's lastGlobalAlloc attribute on each successful load, and set to the
    /// current time on each global save.
    /// </summary>
    protected DateTime            _lastGlobalAlloc;

    /// <summary>
    /// Created on the first updateWac call and null before it, so SendWorkAssignments and
    /// saveAssignmentState need an allocation to have run first.
    /// </summary>
    protected WorkAllocationContext _wac;
    protected TeamConfig _cfg;
    /// <summary>
    /// Config version the context was last rebuilt for, as "SchemaVersion.DataVersion". It starts
    /// empty, and a built version string always contains a dot, so the first updateWac always
    /// rebuilds.
    /// </summary>
    public string _wacConfigVer = "";

    /// <summary>
    /// Written into each global state file and compared as a string on load; a file with any other
    /// value is ignored.
    /// </summary>
    private const int CurrentStatefileSchemaVersion = 1;


    public WorkAllocManager()
    {
      _cfg = DCAgentApp.Current.Config;
      _unallocatedSessions = new List<Session>();
    }

    /// <summary>
    /// Stores the session table that every allocation reads, then registers the interim allocation
    /// callback.
    /// </summary>
    public void Initialize(SessionTable sessionTable)
    {
      _sessionTable = sessionTable;

      Pulse.Register(runUnallocatedSessions, null);
    }

    /// <summary>
    /// Returns true once more than 60 seconds have elapsed, whether or not any session was waiting,
    /// and false otherwise; with an empty queue nothing is loaded, allocated or sent.
    /// </summary>
    private bool runUnallocatedSessions(object unused, int elapsed)
    {
      // Allocate unassigned sessions every minute.
      if (elapsed > 60000)
      {
        if (_unallocatedSessions.Count > 0)
        {
          // DoInterimAllocation folds in the global wac from disk.  It should only be called if we have
          // unallocated sessions
          DoInterimAllocation();
          SendWorkAssignments(false);
        }
        return true;
      }
      return false;
    }

    /// <summary>
    /// Places only the queued sessions: tickets are cleared in non-global mode, each queued session
    /// picks a host through the context, then the queue is emptied and the table marked dirty. DC
    /// and SWE work items are not rebuilt here.
    /// </summary>
    private void DoInterimAllocation()
    {
      XmlDocument doc = loadStateFile();
      // The root of a loaded state file, or null when none could be loaded, is used only if the
      // context gets rebuilt.
      WorkAllocationContext wac = updateWac(_sessionTable, doc==null? null: doc.SelectSingleNode("/root") as XmlElement);
      wac.ReallocPrepare(false);

      foreach (Session aSession in _unallocatedSessions)
      {
        CollectorSessionState css = (CollectorSessionState)aSession.AppReference;
        css.ChooseHostAgent(wac);
      }

      _unallocatedSessions.Clear();
      _sessionTable.DirtyFlag = true;
    }

    /// <summary>
    /// DoGlobalAllocation - all previous state is erased and redistributed as new.  The result context
    ///   is then serialized to disk, and can be used by slave child processes.
    /// </summary>
    public void DoGlobalAllocation()
    {
      XmlDocument doc = loadStateFile();
      WorkAllocationContext wac = updateWac(_sessionTable, doc==null?null: doc.SelectSingleNode("/root") as XmlElement);
      // Global mode clears tickets, and both work item lists are rebuilt from scratch, so items
      // for a DC or SWE host no longer configured drop out.
      wac.ReallocPrepare(true);
      _dcWorkItems = new List<DcWorkItem>();
      _sweWorkItems = new List<SweWorkItem>();

      // Analyze every DC seen in stream
      XmlElement dcWorkItemEl = doc == null? null: doc.SelectSingleNode("/root/dcWorkItems") as XmlElement;
      foreach (DomainCfg aDomain in _cfg.Domains)
      {
        if (!aDomain.Enabled) continue; // skip this domain
        foreach (DcCfg aDC in aDomain.DCs)
        {
          // Each DC of an enabled domain becomes both a log scan work item and an SWE work item
          // named after its machine.
          DcWorkItem wi = new DcWorkItem(aDC);
          _sweWorkItems.Add(new SweWorkItem(aDC.MachineName));

          if (dcWorkItemEl != null)
          {
            // The saved dcWorkItems element is handed to each new item in non-save mode before it
            // picks a host; with no state file this step is skipped.
            wi.Serialize(dcWorkItemEl, false);
          }

          wi.ChooseHostAgent(wac);
          _dcWorkItems.Add(wi);
        }
      }

      // SWE hosts are space separated and empty entries are dropped, so "a  b" yields two items,
      // added after the DC-derived ones.
      string[] sweHostNames = _cfg.NetscanConfiguration.SweHosts.Split(new char[] {' '}, StringSplitOptions.RemoveEmptyEntries);
      foreach (string aName in sweHostNames)
      {
        _sweWorkItems.Add(new SweWorkItem(aName));
      }

      XmlElement sweWorkItemEl = doc == null? null: doc.SelectSingleNode("/root/sweWorkItems") as XmlElement;
      foreach (SweWorkItem swi in _sweWorkItems)
      {
        if (sweWorkItemEl != null) swi.Serialize(sweWorkItemEl, false);
        swi.ChooseHostAgent(wac);
      }

      // Analyze every session
      foreach (KeyValuePair<string,Session> aPair in _sessionTable)
      {
        // Every session in the table, not only the queued ones, picks a host again, which is why
        // the queue is cleared afterwards.
        CollectorSessionState css = (CollectorSessionState)aPair.Value.AppReference;
        css.ChooseHostAgent(wac);
      }

      _unallocatedSessions.Clear();
      _sessionTable.DirtyFlag = true;
    }

    /// <summary>
    /// Returns the parsed file only when it exists, loads, and its root's schemaVersion matches. A
    /// version mismatch yields null, and so does any exception, including one from a missing
    /// attribute. On success it also reads _lastGlobalAlloc from the file.
    /// </summary>
    private XmlDocument loadStateFile()
    {
      if (File.Exists(wamStateFile))
      {
        try
        {
          XmlDocument doc = new XmlDocument();
          doc.Load(wamStateFile);

          XmlElement root = doc.SelectSingleNode("/root") as XmlElement;
          if (root.Attributes["schemaVersion"].Value == CurrentStatefileSchemaVersion.ToString())
          {
            _lastGlobalAlloc = Convert.ToDateTime(root.Attributes["lastGlobalAlloc"].Value);
            return doc;
          }
        }
        catch {} // If we can't parse or open the file, just assume an empty set starting from last global alloc
      }
      return null;
    }

    /// <summary>
    /// Sends to every host agent in the context and counts only those that actually got a message,
    /// then saves state.
    /// </summary>
    public void SendWorkAssignments(bool global)
    {
      int hostCount = 0;
      string statList;

      // Deliver assignments to host agents
      foreach (HostAgent host in _wac.HostAgents)
      {
        if (sendWorkAssignment(host, global, out statList))
        {
          MyTrace(TraceHelp.EXTREMELY_DETAILED, "Work allocation report:\t{0}\t{1}", host.MachineName, statList);
          hostCount++;
        }
      }
      MyTrace(TraceHelp.DETAILED, "SendWorkAssignments\t{0} transmitted for {1} agent hosts", global?"Global assignments ":"Assignment updates", hostCount);

      // Save work assignment state
      saveAssignmentState(global);
    }

    public List<Session> UnallocatedSessions { get { return _unallocatedSessions; } }

    /// <summary>
    /// Global mode replaces the whole file with new DC items, SWE items and context, while an
    /// update reloads the file and replaces only the context element.
    /// </summary>
    private void saveAssignmentState(bool global)
    {
      XmlDocument doc = null;

      if (global)
      {
        doc = new XmlDocument();

        XmlElement root = doc.CreateElement("root");
        root.SetAttribute("schemaVersion", CurrentStatefileSchemaVersion.ToString());
        _lastGlobalAlloc = DateTime.Now;
        // Written in the current culture's date format, which Convert.ToDateTime in loadStateFile
        // also uses to read it back.
        root.SetAttribute("lastGlobalAlloc", _lastGlobalAlloc.ToString());
        doc.AppendChild(root);

        // write out the dc work items
        XmlElement dcWorkItemEl = doc.CreateElement("dcWorkItems");
        root.AppendChild(dcWorkItemEl);
        foreach (DcWorkItem w in _dcWorkItems)
        {
          XmlElement el = doc.CreateElement("dcWorkItem");
          w.Serialize(el, true);
          dcWorkItemEl.AppendChild(el);
        }

        XmlElement sweWorkItemEl = doc.CreateElement("sweWorkItems");
        root.AppendChild(sweWorkItemEl);
        foreach (SweWorkItem w in _sweWorkItems)
        {
          XmlElement el = doc.CreateElement("sweWorkItem");
          w.Serialize(el, true);
          sweWorkItemEl.AppendChild(el);
        }

        // The context is saved under SaveTag, the child element RebuildAll looks up when it is
        // given a state file root.
        XmlElement wacEl = doc.CreateElement(WorkAllocationContext.SaveTag);
        _wac.Serialize(wacEl, true);
        root.AppendChild(wacEl);
      }
      else
      {
        // An interim save rewrites only the context element inside the existing file; before
        // the first global save there is no file and nothing is saved.
        doc = loadStateFile();
        if (doc == null) return;
        _wac.Serialize(doc.SelectSingleNode("/root/"+WorkAllocationContext.SaveTag) as XmlElement, true);
      }

      doc.Save(wamStateFile);
    }

    private string wamStateFile
    {
      // Fixed file name under the configured spool directory, joined with a backslash.
      get { return _cfg.SpoolDir + @"\global_work_assign_state.xml"; }
    }
    /// <summary>
    /// sendWorkAssignment - returns false if there's no assignment
    /// </summary>
    private bool sendWorkAssignment(HostAgent host, bool global, out string statList)
    {
      statList = "";

      // An update is skipped for a host holding no sessions, but a global assignment is always
      // sent, even with an empty body.
      if (!global && host.TicketedSessions.Count == 0)
        return false;

      QMailMsg msg = new QMailMsg();
      // Global messages go to the agent's Monitor.WorkAssignment box and updates go to
      // NetScan.SessionUpdates, each addressed at the agent's machine name.
      if (global)
      {
        msg.AddRecipient("Monitor.WorkAssignment@"+host.MachineName);
        msg.Subject = "Global work assignment";
        msg.AddHeader("Type", "GlobalWorkAssignment");
      }
      else
      {
        msg.AddRecipient("NetScan.SessionUpdates@"+host.MachineName);
        msg.Subject = "Work assignment update";
        msg.AddHeader("Type", "WorkAssignUpdate");
      }
      msg.From = "WorkAllocManager@"+Environment.MachineName;
      msg.ContentType = "text/tab-delimited";
      
      // Dump the full SWE and DCs if this is a global allocation
      if (global)
      {
        foreach(DcWorkItem wi in host.TicketedDCs)
        {
          msg.AppendBodyLine(wi.FormatDC());
        }
        foreach(SweWorkItem swi in host.TicketedSWE)
        {
          msg.AppendBodyLine(swi.FormatSW());
        }
      }

      foreach (Session aSession in host.TicketedSessions)
      {
        msg.AppendBodyLine(aSession.FormatSE());
      }

      // Example: a global send to a host with 3 DCs, 4 SWE items and 10 sessions reports
      // "DC=3,SW=4,SE=10", while an update reports only "SE=10".
      if (global)
        statList = string.Format("DC={0},SW={1},SE={2}", host.TicketedDCs.Count, host.TicketedSWE.Count, host.TicketedSessions.Count);
      else
        statList = string.Format("SE={0}", host.TicketedSessions.Count);

      QMail.Send(msg);

      return true;
    }

    /// <summary>
    /// Points the shared context at the given session table and returns it. The context, with its
    /// host agents and targets, is rebuilt only on the first call or when the config version string
    /// changes; otherwise it is reused as is, and root is read only by a rebuild.
    /// </summary>
    private WorkAllocationContext updateWac(SessionTable tbl, XmlElement root)
    {
      bool ghostAppeared = false;

      // First time thru
      if (_wac == null)
      {
        _wac = new WorkAllocationContext();
        ghostAppeared = true; // sort of
      }

      _wac.SessionTable = tbl;

      // Rebuild if
      // a) config version changes
      // and/or
      // b) ghost appears or disappears
      // and/or
      // c) first time thru

      string configVer = _cfg.SchemaVersion + "." + _cfg.DataVersion;

      if (configVer != _wacConfigVer)
      {
        ghostAppeared = true;
      }

      if (ghostAppeared)
      {
        _wac.RebuildAll(_cfg, root);
        _wacConfigVer = configVer;
      }

      return _wac;
    }

    #region private helpers
    /// <summary>
    /// Writes to the WorkDistribution trace channel.
    /// </summary>
    private void MyTrace(int level, string msg, params object[] vargs)
    {
      TraceHelp.Default.Write(TraceHelp.Channel.WorkDistribution, level, msg, vargs);
    }
    #endregion
  }
}
