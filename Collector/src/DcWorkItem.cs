/*
 * Decides which host agent scans one domain controller and keeps that choice so the next
 * allocation can renew it. ChooseHostAgent tries four steps in order: an explicit assignment, the
 * previously assigned host if it still has room, random slave draws, and finally the master.
 * Serialize with save=false reads the DC's earlier host from saved state. It must run before
 * ChooseHostAgent for the renewal step to work. With save=true it writes the DC name and its new
 * host.
 */
using System;
using LibDcAgent;
using System.Xml;

namespace Collector
{
  public class DcWorkItem
  {
    private DcCfg _dc;
    /// <summary>
    /// Filled only by Serialize(false). It stays null when no saved entry matches, which skips
    /// renewal.
    /// </summary>
    private string _prevAssignedHost;
    /// <summary>
    /// Set by every branch of ChooseHostAgent, and written back by Serialize(true).
    /// </summary>
    private string _assignedHost;

    public DcWorkItem(DcCfg dc)
    {
      _dc = dc;
    }

    public void ChooseHostAgent(WorkAllocationContext wac)
    {
      // Yes!  If it's explicitly specified "agenthosts" attribute, use that preferentially
      foreach (HostAgent aHost in wac.HostAgents)
      {
        if (aHost.IsServerAssigned(_dc.MachineName))
        {
          MyTrace(TraceHelp.DETAILED, "DC {0} assigned to {1}\t(explicit)", _dc.MachineName, aHost.MachineName);
          aHost.GrantTicket(this);
          _assignedHost = aHost.MachineName;
          return;
        }
      }

      // If not, First see if it was associated for rehashing
      HostAgent affiliation = wac.GetHostAgentByName(_prevAssignedHost);
      // A host is reused only while its booked ratio is below 1.0.
      if (affiliation != null && affiliation.DCsBookedRatio < 1.0d)
      {
        MyTrace(TraceHelp.DETAILED, "DC {0} assigned to {1}\t(renewal)", _dc.MachineName, affiliation.MachineName);
        affiliation.GrantTicket(this);
        _assignedHost = affiliation.MachineName;
      }
      else
      {

        // Alternatively, allocate randomly defaulting to master host in desperation
        int targetTrials = Math.Min(10, wac.HostAgents.Length - 1);
        // Draws are capped at ten and at the slave count. For example, 2 slaves plus the ghost
        // gives 2 draws. With no slaves there are none, and the master takes the DC.
        for (int z = 0; z < targetTrials; z++)
        {
          HostAgent aHost = wac.RandomLogscanHost();
          if (aHost != null && aHost.DCsBookedRatio < 1.0)
          {
            aHost.GrantTicket(this);
            _assignedHost = aHost.MachineName;
            MyTrace(TraceHelp.DETAILED, "DC {0} assigned to {1}\t(random)", _dc.MachineName, aHost.MachineName);
            return;
          }
        }
        // The master is granted the DC without checking its ratio.
        wac.MasterAgent.GrantTicket(this);
        _assignedHost = wac.MasterAgent.MachineName;
        MyTrace(TraceHelp.DETAILED, "DC {0} assigned to {1}\t(last resort)", _dc.MachineName, wac.MasterAgent.MachineName);
      }
    }

    public string FormatDC()
    {
      return string.Format("@!DC.1.3\t{0}\t{1}\t{2}", _dc.MachineName, _dc.Domain.DnsName, _dc.Domain.NetbiosName);
    }
    private void MyTrace(int level, string msg, params object[] vargs)
    {
      TraceHelp.Default.Write(TraceHelp.Channel.WorkDistribution, msg, vargs);
    }

    public void Serialize(XmlElement el, bool save)
    {
      if (save)
      {
        el.SetAttribute("dcName", _dc.MachineName);
        el.SetAttribute("prevAssignedHost", _assignedHost);
      }
      else
      {
        // The DC name is placed into the XPath without escaping, so a name containing a quote
        // breaks the query.
        XmlElement prevAssign = el.SelectSingleNode("dcWorkItem[@dcName='"+_dc.MachineName+"']") as XmlElement;
        if (prevAssign != null)
        {
          _prevAssignedHost = prevAssign.Attributes["prevAssignedHost"].Value;
        }
        else _prevAssignedHost = null;
      }
    }
  }
}
