#region Includes and Namespace
using System;
using System.Xml;
using System.Collections.Generic;
#endregion

namespace LibDcAgent
{
    /// <summary>
    /// Defines one domain in monitor mode configuration
    /// </summary>
    public class DomainCfg
    {

        #region Fields


        private string _netbiosName;
        private string _dnsName;

        /// <summary>
        /// The specified domain is monitored for logons if true.
        /// </summary>
        private bool _enabled;
        private string _parentName;
        /// <summary>
        /// List of DCs that are candidates for NET SHARE queries, etc.
        /// </summary>
        private List<DcCfg> _dcList = new List<DcCfg>();


        #endregion

        #region Constructor
        public DomainCfg() { }

        /// <summary>
        /// Each DC gets a back-reference to this domain. Passing null for DCs throws in the
        /// foreach.
        /// </summary>
        public DomainCfg(string dnsName, string netBiosName, string parentName, string[] DCs)
        {
            _netbiosName = netBiosName;
            _dnsName = dnsName;
            _parentName = parentName;
            foreach (string dc in DCs)
            {
                _dcList.Add(new DcCfg(dc, this));
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Netbios Domain name
        /// </summary>
        public string NetbiosName
        {
            get { return _netbiosName; }
        }

        /// <summary>
        /// DNS Domain name
        /// </summary>
        public string DnsName
        {
            get { return _dnsName; }
        }

        /// <summary>
        /// If true, DCAgent is configured to monitor the domain for logons.
        /// </summary>
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        /// <summary>
        /// This domain's parent, according to current topological view of the forest.
        /// May change over time as other domains are added or trust relationships change.
        /// </summary>
        public string ParentName
        {
            get { return _parentName; }
        }

        #endregion

        #region Methods

        public void Load(XmlElement el)
        {
            _netbiosName = el.Attributes["name"].Value;
            _dnsName = el.Attributes["dns"].Value;

            // A missing parentName is stored as null.
            if (el.HasAttribute("parentName"))
                _parentName = el.Attributes["parentName"].Value;
            else
                _parentName = null;

            // A missing enabled attribute means monitored. A domain built by the constructors
            // starts with Enabled false instead.
            if (el.HasAttribute("enabled"))
            {
                _enabled = Convert.ToBoolean(el.Attributes["enabled"].Value);
            }
            else
                _enabled = true; // default 

            XmlNodeList dcNodes;
            dcNodes = el.SelectNodes("dc");
            // Each <dc> is merged into an existing DcCfg with the same machine name rather than
            // added twice. DCs already in the list but absent from the XML are kept.
            foreach (XmlElement dcNode in dcNodes)
            {
                DcCfg dc = new DcCfg(this);
                dc.Load(dcNode);
                // find the existing matching DcCfg:
                DcCfg existingDC = FindDC(dc.MachineName);
                if (existingDC != null)
                {
                    dc.CopyTo(existingDC);
                }
                else
                    _dcList.Add(dc);

            }
        }

        /// <summary>
        /// DomainCfg is a collection of DcCfg objects. This method is the list of DC objects each with one DC instance
        /// in this domain.
        /// </summary>
        public List<DcCfg> DCs
        {
            get { return _dcList; }
        }

        /// <summary>
        /// Find an existing DC in this domain.
        /// </summary>
        /// <param name="machineName"></param>
        /// <returns></returns>
        public DcCfg FindDC(string machineName)
        {
            // Only the argument is upper-cased. Stored names are compared as they are, so a stored
            // name in lower case never matches. A null argument throws.
            machineName = machineName.ToUpper();
            foreach (DcCfg dc in _dcList)
            {
                if (dc.MachineName == machineName) return dc;
            }
            return null;
        }

        /// <summary>
        /// Copy this DomainCfg instance to another DomainCfg instance.
        /// </summary>
        /// <param name="target"></param>
        public void CopyTo(DomainCfg target)
        {
            // Scalar fields are overwritten first, then the DC lists are merged and pruned so that
            // target ends up with the same DC names as this.
            target._dnsName = _dnsName;
            target._netbiosName = _netbiosName;
            target._enabled = _enabled;
            target._parentName = _parentName;

            DcCfg existingDC = null;
            // at this point, target and this should be the same domain. But still
            // need to match DC instances, and also delete DCs that are not in this.
            foreach (DcCfg dc in _dcList)
            {
                if ((existingDC = target.FindDC(dc.MachineName)) != null)
                {
                    // merge
                    dc.CopyTo(existingDC);
                }
                else
                {
                    // make a copy
                    DcCfg newDC = new DcCfg(null);
                    dc.CopyTo(newDC);
                    newDC.Domain = target;
                    target._dcList.Add(newDC);
                }
            }

            // remove DCs not in this:
            for (int i = 0; i < target._dcList.Count; i++)
            {
                string mn = target._dcList[i].MachineName;
                // The lookup runs against this, so any DC that target has and this lacks is
                // removed.
                if (FindDC(mn) == null)
                {
                    // Decrementing i makes the element that shifted into slot i get checked on the
                    // next pass.
                    target._dcList.RemoveAt(i--);
                }
            }
        }
        #endregion
    }
}
