/*
 * Holds the host agents that work is allocated to: one per configured slave, plus a final local
 * agent created with no slave config and indexed under this machine's name. RebuildAll creates
 * them, sets per-agent ticket targets from the current session, DC and SWE counts, sorts them by
 * whether they have an IP filter, and restores saved state when given a state file element.
 * Allocation code then asks the context for agents by name or at random, clears tickets before
 * each pass, and serializes all agents into one element.
 */
using System;
using System.Collections.Generic;
using LibDcAgent;
using System.Xml;

namespace Collector
{
  public class WorkAllocationContext
  {
    #region variables
    public const string SaveTag = "workAllocContext";
    private HostAgent[] _hostAgents;
    private Dictionary<string, HostAgent> _hostAgentNameIndex;
    private List<HostAgent> _ipFilteredAgents, _ipUnfilteredAgents;
    SessionTable _sessionTable;
    Random _rand;
    int _enabledDcCount = -1;
    #endregion

    #region properties
    public HostAgent[] HostAgents { get { return _hostAgents; } }

    internal void RebuildAll(TeamConfig cfg, XmlElement root)
    {
      _hostAgents = new HostAgent[cfg.Slaves.Count+1];
      _hostAgentNameIndex = new Dictionary<string, HostAgent>();
      _ipFilteredAgents = new List<HostAgent>();
      _ipUnfilteredAgents = new List<HostAgent>();
      _rand = new Random(Environment.TickCount);
      _enabledDcCount = -1;

      // _sessionTable must be set before this call, as updateWac does. Example: 100 sessions, 3
      // slaves, 10 enabled DCs and 3 SWE hosts give 4 agents. The session target is 100/4+1=26
      // plus 26/5=5, so 31; the DC target is 10/4+2=4; the SWE target is 13/4+2=5.
      int targetSC = (int)((double)_sessionTable.Count / (double) _hostAgents.Length) + 1;
      targetSC += targetSC / 5; // 20% headroom

      int dcCount = getEnabledDcCount(cfg.Domains);
      int targetDC = dcCount / _hostAgents.Length + 2;
      int sweCount = cfg.NetscanConfiguration.SweHosts == null? 0:cfg.NetscanConfiguration.SweHosts.Split(new char[] {' '}).Length;
      int targetSWE = (dcCount + sweCount) / _hostAgents.Length + 2;

      MyTrace(TraceHelp.DETAILED, "WorkAllocationContext.RebuildAll\t{0} host agents, {1} sessions, session book target={2}, logscan book target={3}, SWE book target={4}",
        _hostAgents.Length, _sessionTable.Count, targetSC, targetDC, targetSWE);
      for (int x = 0; x < cfg.Slaves.Count; x++)
      {
        _hostAgents[x] = new HostAgent(cfg.Slaves[x]);
        _hostAgents[x].SessionTicketTarget = targetSC;
        _hostAgents[x].DCTicketTarget = targetDC;
        _hostAgents[x].SweTicketTarget = targetSWE;
        // Dictionary.Add throws on a repeated machine name, including a slave named like the local
        // machine, under which the local agent is added below.
        _hostAgentNameIndex.Add(_hostAgents[x].MachineName, _hostAgents[x]);
        if (_hostAgents[x].HasIpFilter)
        {
          _ipFilteredAgents.Add(_hostAgents[x]);
        }
        else
        {
          _ipUnfilteredAgents.Add(_hostAgents[x]);
        }
      }

      // Make a ghost too
      _hostAgents[cfg.Slaves.Count] = new HostAgent(null);
      _hostAgents[cfg.Slaves.Count].SessionTicketTarget = targetSC;
      _hostAgents[cfg.Slaves.Count].SweTicketTarget = targetSWE;
      _hostAgents[cfg.Slaves.Count].DCTicketTarget = targetDC;
      _hostAgentNameIndex.Add(Environment.MachineName, _hostAgents[cfg.Slaves.Count]);
      _ipUnfilteredAgents.Add(_hostAgents[cfg.Slaves.Count]);

      if (root != null)
      {
        // Each agent is handed the saved context element in non-save mode.
        Serialize(root.SelectSingleNode(WorkAllocationContext.SaveTag) as XmlElement, false);
      }
    }
    public HostAgent GetHostAgentByName(string name)
    {
      // Returns null for a null or unknown name instead of throwing.
      if (name == null || !_hostAgentNameIndex.ContainsKey(name)) return null;
      return _hostAgentNameIndex[name];
    }

    private int getEnabledDcCount(DomainList doms)
    {
      // The count is computed once per rebuild and then cached; RebuildAll clears it.
      if (_enabledDcCount == -1)
      {
        _enabledDcCount = 0;
        foreach (DomainCfg cfg in doms)
        {
          if (cfg.Enabled)
          {
            _enabledDcCount += cfg.DCs.Count;
          }
        }
      }
      return _enabledDcCount;
    }
    public SessionTable SessionTable { get { return _sessionTable; } set { _sessionTable = value; } }
    public HostAgent MasterAgent { get { return _hostAgents[_hostAgents.Length - 1]; } }
    #endregion

    #region private helpers
    private void MyTrace(int level, string msg, params object[] vargs)
    {
      TraceHelp.Default.Write(TraceHelp.Channel.WorkDistribution, level, msg, vargs);
    }
    #endregion

    public HostAgent RandomSessionHost()
    {
      // Uniform pick among unfiltered agents, which may be the local one.
      int nTarget = _rand.Next(_ipUnfilteredAgents.Count);
      return _ipUnfilteredAgents[nTarget];
    }
    public List<HostAgent> IpFilteredHosts { get { return _ipFilteredAgents; } }
    public List<HostAgent> IpUnfilteredHosts { get { return _ipUnfilteredAgents; } }
    public HostAgent RandomLogscanHost()
    {
      // Picks only among slave agents: with 3 slaves, Length is 4 and Next(3) returns 0 to 2. With
      // no slaves it returns null.
      if (_hostAgents.Length <= 1) return null;
      int nTarget = _rand.Next(_hostAgents.Length - 1);
      return _hostAgents[nTarget];
    }
    public HostAgent RandomSweHost()
    {
      return RandomLogscanHost();
    }
    /// <summary>
    /// Both allocation passes call this before any item or session picks a host; it passes the
    /// global flag through to each agent.
    /// </summary>
    public void ReallocPrepare(bool global)
    {
      foreach (HostAgent aHost in _hostAgents)
      {
        aHost.ClearTickets(global);
      }
    }
    /// <summary>
    /// Every agent writes to or reads from the same element, depending on save.
    /// </summary>
    public void Serialize(XmlElement el, bool save)
    {
      foreach (HostAgent aHost in _hostAgents)
      {
        aHost.Serialize(el, save);
      }
    }
  }
}
