/*
 * Keeps the team configuration for DCAgent, read from and written to the XML file at ConfigPath,
 * along with helpers for domains, per-machine options, retention settings and service restarts.
 * Load reads the file section by section into fields and nested config objects, then raises
 * Reloaded. Save re-reads the file from disk, rewrites the sections it manages and writes it back,
 * so elements it does not touch keep whatever the file already held. DomainConfigLoader merges the
 * domain topology from Active Directory into the Domains list of a TeamConfig. The directory
 * properties all derive from BaseDir, and ConfigPath is fixed the first time it is read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Net.Sockets;
using System.Reflection;


namespace LibDcAgent
{
	public class TeamConfig 
	{
        public const string ServiceAccountName = "dcagent_service";

		private string _teamName, _productVersion;
		private int _schemaVer, _dataVersion;

		private TeamOptions _teamOptions;
		public string TeamName {get {return _teamName;} set {_teamName = value;}}
		public int SchemaVersion {get {return _schemaVer;} set {_schemaVer = value;}}
		public int DataVersion {get {return _dataVersion;} set {_dataVersion = value;}}
		public string ProductVersion {
			get {
				if (_productVersion == null) {
					AssemblyName name = Assembly.GetExecutingAssembly().GetName();
					_productVersion = String.Format("{0}.{1}",name.Version.Major, name.Version.Minor);
				}
				return _productVersion;
			}
			set {_productVersion = value;}

		}
		public TeamOptions TeamOptions { get { return _teamOptions; }}

		/// <summary>
		/// Raised at the end of Load, with null event arguments, only after every section has been
		/// read.
		/// </summary>
		public event EventHandler Reloaded;

        private string _masterServer;
        private List<SlaveConfig> _slaves;
        private bool _enableLogAlarms;
        private bool _testMode;
        private LogscanConfig _logscanCfg;
        private NetscanConfig _netscanCfg;
        private AppliancesConfig _appliancesConfig;
        private NotificationConfig _notificationCfg;
        private MachineOptionList _machineOptions;

		/// <summary>
		/// The name is stored upper-cased so MasterMode can compare it with
		/// Environment.MachineName; this machine's own name is stored as Environment.MachineName
		/// spells it (lower case on Linux). A null value throws here.
		/// </summary>
		public string MasterServer {get{return _masterServer;} set {_masterServer = String.Compare(value, Environment.MachineName, true) == 0 ? Environment.MachineName : value.ToUpper(); }}
        /// <summary>
        /// Ordinal comparison; it holds on the master because MasterServer and Load store this
        /// machine's own name spelled exactly as Environment.MachineName.
        /// </summary>
        public bool MasterMode { get { return _masterServer == Environment.MachineName; } }
        public List<SlaveConfig> Slaves { get { return _slaves; } set { _slaves = value; } }
        public bool EnableLogAlarms { get { return _enableLogAlarms; } set { _enableLogAlarms = value; } }
        public bool TestMode { get { return _testMode; } set { _testMode = value; } }
        public LogscanConfig LogscanConfiguration { get { return _logscanCfg; } }
        public NetscanConfig NetscanConfiguration { get { return _netscanCfg; } }
        public AppliancesConfig AppliancesConfig { get { return _appliancesConfig; } set { _appliancesConfig = value; } }
        public NotificationConfig NotificationConfiguration { get { return _notificationCfg; } set { _notificationCfg = value; } }
        public MachineOptionList MachineOptions { get { return _machineOptions; } }

        private string _baseDir;
		/// <summary>
		/// Derived lazily from the working directory: trailing backslashes are trimmed, then a
		/// final "\bin" is cut off. For example C:\DcAgent\bin\ becomes C:\DcAgent\bin and then
		/// C:\DcAgent, so the service can run from either the base or the bin folder.
		/// </summary>
		public string BaseDir {get
            {
                if (_baseDir == null)
                {
                    _baseDir = Environment.CurrentDirectory.TrimEnd('\\');
                    if (_baseDir.EndsWith("\\bin"))
                    {
                        _baseDir = _baseDir.Substring(0, _baseDir.LastIndexOf("\\bin"));   
                    }
                }
                return _baseDir;
            }
            set
            {
                _baseDir = value;
            }

        }

        /// <summary>
        /// ConfigDir and BinDir resolve to the same folder, BaseDir\bin.
        /// </summary>
        public string ConfigDir { get {return this.BaseDir + @"\bin";}}
        public string SpoolDir { get {return this.BaseDir + @"\spool";}}
        public string LogDir { get{return this.BaseDir + @"\log";}}
        public string MailDir { get{return this.BaseDir + @"\mbox";}}
        public string BinDir { get{return this.BaseDir + @"\bin";}}
        public string HelpDir { get{return this.BaseDir + @"\help";}}
        public string HtmlDir { get { return HelpDir; } }

        string _configPath;
        DomainList _domains = new DomainList();
        /// <summary>
        /// Cached on first read, so a later change to BaseDir does not move the config file.
        /// </summary>
        public string ConfigPath { get { if (_configPath == null) _configPath = this.ConfigDir + @"\dcagent.config"; return _configPath; } }
        public DomainList Domains { get { return _domains; } set { _domains = value; } }

        public TeamConfig()
        {
            _netscanCfg = new NetscanConfig();
            _logscanCfg = new LogscanConfig();
            _appliancesConfig = new AppliancesConfig();
            _notificationCfg = new NotificationConfig();
            _slaves = new List<SlaveConfig>();
            _machineOptions = new MachineOptionList();
            _teamOptions = new TeamOptions();
        }

        public void BuildDomainList(DomainTable table)
        {
            // We no longer need to store detailed domain structure details like DCs in each 
            // domain. Now we just need to maintain an accurate complete list of known domains and DCs.
            _domains.Clear();
        }

		/// <summary>
		/// The file must already contain /team, /team/master/machineName, /team/slaves and
		/// /team/domains. If loadDom could not read it, the empty document makes the first of these
		/// writes throw, after _dataVersion has already been incremented.
		/// </summary>
		public void Save()
		{
            XmlDocument dom = loadDom();

			// Incremented before saveVersionInfo runs, so the file records the new data version.
			this._dataVersion++;
			saveVersionInfo(dom);
			serializeDomains(dom);

			XmlElement el = (XmlElement)dom.SelectSingleNode("/team/master/machineName");
			el.InnerText = _masterServer;
            saveSlaves(dom);
            _logscanCfg.save((XmlElement)dom.SelectSingleNode("/team/logscan"));
            this.saveNetscanCfg(dom);
            this.saveAppliancesCfg(dom);
            this.saveNotifications(dom);
			dom.Save(this.ConfigPath);
		}

        /// <summary>
        /// The text is parsed before anything is written, so malformed XML throws XmlException and
        /// leaves the file unchanged. In-memory fields are not updated; only a later Load reflects
        /// the new file.
        /// </summary>
        public void Save(string xmlText)
        {
            XmlDocument dom = new XmlDocument();
            dom.LoadXml(xmlText);
            dom.Save(this.ConfigPath);
        }

		private void saveSlaves(XmlDocument dom)
		{
			XmlElement parent = dom.SelectSingleNode("/team/slaves") as XmlElement;
			// RemoveAll drops the element's attributes as well as its children; slaves are then
			// written back in list order.
			parent.RemoveAll();
			foreach(SlaveConfig sl in _slaves)
			{
				XmlElement child = parent.OwnerDocument.CreateElement("slave");
				sl.Save(child);
				parent.AppendChild(child);
			}
		}

		private void saveVersionInfo(XmlDocument dom)
		{
			XmlElement el = dom.SelectSingleNode("/team") as XmlElement;
			el.SetAttribute("name", _teamName);
			el.SetAttribute("schemaVersion", _schemaVer.ToString());
			el.SetAttribute("dataVersion", _dataVersion.ToString());
		}

		private void saveNotifications(XmlDocument dom)
		{
            this.NotificationConfiguration.Save(dom.SelectSingleNode("/team/notifications") as XmlElement);
		}

		
		private void saveAppliancesCfg(XmlDocument dom)
		{
			XmlElement el = dom.SelectSingleNode("/team/transmit/filters") as XmlElement;
            //Version2.0++: the transmit filters element may not be present in the client config
            if (el != null)
            {
                this.AppliancesConfig.Save(el);
            }
		}

		private void serializeDomains(XmlDocument dom)
		{
			// Rewrites the whole domains element: each domain becomes a domain element with name,
			// dns, enabled ("True" or "False") and an optional parentName, and each DC becomes a
			// dc child holding the machine name.
			XmlElement parent = dom.SelectSingleNode("/team/domains") as XmlElement;
			parent.RemoveAll();
			foreach(DomainCfg domain in this.Domains)
			{
				serializeDomain(parent, domain);
			}
		}

		private void serializeDomain(XmlElement parent, DomainCfg domain)
		{
			XmlElement el = parent.OwnerDocument.CreateElement("domain");
			parent.AppendChild(el);
			el.SetAttribute("name", domain.NetbiosName);
			el.SetAttribute("dns", domain.DnsName);
			el.SetAttribute("enabled", domain.Enabled.ToString());
			if (domain.ParentName != null)
				el.SetAttribute("parentName", domain.ParentName);

			foreach(DcCfg dc in domain.DCs)
			{
				serializeDC(el, dc);
			}
		}

		private void serializeDC(XmlElement parent, DcCfg dc)
		{
			XmlElement el = parent.OwnerDocument.CreateElement("dc");
			el.InnerText = dc.MachineName;
			parent.AppendChild(el);
		}

		private void setDom(XmlDocument dom, string path, string value)
		{
			XmlNode node = dom.SelectSingleNode(path);
			if (node is XmlElement)
			{
				((XmlElement)node).InnerText = value;
			}
			else if (node is XmlAttribute)
			{
				((XmlAttribute)node).Value = value;
			}
		}

		/// <summary>
		/// Load errors are traced, not thrown, so the caller receives an empty document and fails
		/// later on the first required element.
		/// </summary>
		private XmlDocument loadDom()
		{
			XmlDocument dom = new XmlDocument();
			try {
				dom.Load(this.ConfigPath);
			}catch(Exception e){
				MyTrace(TraceHelp.ERROR, "Config.Load\tException caught loading {0}: {1}", this.ConfigPath, e.ToString());
			}
            return dom;
		}

		/// <summary>
		/// Requires a readable file whose /team element has name, schemaVersion and dataVersion
		/// attributes. A missing attribute throws NullReferenceException and a non-numeric version
		/// throws FormatException, in both cases before Reloaded is raised.
		/// </summary>
		public XmlDocument Load()
		{
			XmlDocument dom = loadDom();
			loadVersionInfo(dom);
			// Without a master element, "." is used as the master name. This machine's name in any
			// case is kept as Environment.MachineName spells it, so MasterMode holds on the master.
			_masterServer = getDom(dom, @"/team/master/machineName", ".");
			if (String.Compare(_masterServer, Environment.MachineName, true) == 0)
				_masterServer = Environment.MachineName;
			// Boolean settings default when absent or empty; text other than true or false (any
			// case) makes Convert.ToBoolean throw out of Load.
			_testMode = getDom(dom, @"/team/master/testmode", false);
			_enableLogAlarms = getDom(dom, @"/team/eventLog/storeAlarms", true);
			loadSlaves(dom);
			// Unlike slaves, the domain list is not cleared: entries from the file are merged into
			// existing domains, so domains absent from the file stay in memory.
			loadDomains(dom);
			loadLogscanCfg(dom);
			loadNetscanCfg(dom);
			loadAppliances(dom);
			loadNotifications(dom);
			loadMachineOptions(dom);
            loadTeamOptions(dom);

			if (this.Reloaded != null)
				this.Reloaded(this, null);

			return dom;
		}

		private void loadMachineOptions(XmlDocument dom)
		{
			// When the element is missing, the existing machine options are kept instead of
			// cleared.
			XmlElement el = dom.SelectSingleNode("/team/machineOptions") as  XmlElement;
			if (el != null)
				_machineOptions.Load(el);
		}

		private void loadSlaves(XmlDocument dom)
		{
			_slaves.Clear();
			XmlNodeList list = dom.SelectNodes("/team/slaves/slave");
			foreach(XmlElement el in list)
			{
				SlaveConfig sl = new SlaveConfig();
				sl.Load(el);
				_slaves.Add(sl);
			}
		}

		private void loadVersionInfo(XmlDocument dom)
		{
			XmlElement el = dom.SelectSingleNode("/team") as XmlElement;
			_teamName = el.Attributes["name"].Value;
			_schemaVer = Convert.ToInt32(el.Attributes["schemaVersion"].Value);
			_dataVersion = Convert.ToInt32(el.Attributes["dataVersion"].Value);
		}

		private void loadNotifications(XmlDocument dom)
		{
			this.NotificationConfiguration.Load(dom.SelectSingleNode("/team/notifications") as XmlElement);
		}

		private void loadAppliances(XmlDocument dom)
		{
			XmlElement el = dom.SelectSingleNode("/team/transmit/filters") as XmlElement;
            //Version2.0++: the transmit filters element may not be present in the client config
            if (el != null) 
            {
                this.AppliancesConfig.Load(el);
            }
		}

		private void loadNetscanCfg(XmlDocument dom)
		{
			// The new object is stored only after load returns, so an exception keeps the previous
			// netscan configuration. Callers that fetched NetscanConfiguration earlier keep the
			// old object.
			NetscanConfig netscanCfg =  new NetscanConfig();
			netscanCfg.load(dom.SelectSingleNode("/team/netscan") as XmlElement);
			_netscanCfg = netscanCfg;
		}

		private void saveNetscanCfg(XmlDocument dom)
		{
			_netscanCfg.save(dom.SelectSingleNode("/team/netscan") as XmlElement);
		}

		private void loadLogscanCfg(XmlDocument dom)
		{
			_logscanCfg = new LogscanConfig();
			_logscanCfg.load(dom.SelectSingleNode("/team/logscan") as XmlElement);
		}

        private void loadTeamOptions(XmlDocument dom)
        {
            // A missing teamOptions element leaves a fresh object with constructor defaults.
            _teamOptions = new TeamOptions();
            _teamOptions.Load(dom.SelectSingleNode("/team/teamOptions") as XmlElement);
        }


		private void loadDomain(XmlElement el)
		{
			DomainCfg domain = new DomainCfg();
			domain.Load(el);
            bool dummy;
			// FindDomain can also match on DNS name or a DC name, so an entry whose NetBIOS name
			// equals one of those updates that domain instead of adding a new one.
			DomainCfg existing = FindDomain(domain.NetbiosName, out dummy);
			if (existing != null)
			{
				domain.CopyTo(existing);
			}
			else
				_domains.Add(domain);
		}

		/// <summary>
		/// Domains are checked in list order, trying NetBIOS name, DNS name, then DC names; the
		/// first hit wins and isDcName is true only for a DC match. The search name is upper-cased
		/// and compared with ==, so only stored names already in upper case can match. A null
		/// search name throws, and no match returns null.
		/// </summary>
		public DomainCfg FindDomain(string searchName, out bool isDcName)
		{
            searchName = searchName.ToUpper();
            isDcName = false;
			foreach(DomainCfg domain in _domains)
			{
				if (domain.NetbiosName == searchName)
					return domain;
				if (domain.DnsName == searchName)
					return domain;
				if (domain.FindDC(searchName) != null)
                {
                    isDcName = true;
                    return domain;
                
                }
			}
			return null;
		}

		public DomainCfg FindDomain(string searchName)
		{
            bool dummy;
            return this.FindDomain(searchName, out dummy);
		}

		private void loadDomains(XmlDocument dom)
		{
			XmlNodeList nodes = dom.SelectNodes("/team/domains/domain");
			foreach(XmlElement el in nodes)
				loadDomain(el);
		}

		private bool getDom(XmlDocument dom, string path, bool defaultValue) 
		{
			string response = getDom(dom, path, "");
			if (response == "")
				return defaultValue;
			else
				return Convert.ToBoolean(response);
		}

		/// <summary>
		/// An element yields its InnerText and an attribute its value; any other node type, or a
		/// missing node, yields defaultValue. Exceptions such as a bad XPath are traced and also
		/// yield defaultValue.
		/// </summary>
		private string getDom(XmlDocument dom, string path, string defaultValue)
		{
			try {
				XmlNode node = dom.SelectSingleNode(path);
				if (node == null)
					return defaultValue;
				else if (node is XmlElement)
					return ((XmlElement)node).InnerText;
				else if (node is XmlAttribute)
					return ((XmlAttribute)node).Value.ToString();
				else 
					return defaultValue;
			} catch(Exception e) {
				MyTrace(TraceHelp.ERROR, "Config.getDom\tException reading path {0}: {1}", path, e.ToString());
			}
			return defaultValue;
		}

		private void MyTrace(int level, string msg, params object[] vargs)
		{
			TraceHelp.Default.Write(TraceHelp.Channel.General, msg, vargs);
		}

	}

	#region DomainConfigLoader
	/// <summary>
	/// DomainConfigLoader updates the TeamConfig object to add or update each of the domains
	/// defined in the GetAllDomains call (which reads the domain topology from AD).
	/// </summary>
	public class DomainConfigLoader
	{
		/// <summary>
		/// Each AD domain is looked up by DNS name and either updated in place or appended. Domains
		/// missing from AD are not removed and nothing is saved here. An exception ends the loop,
		/// but domains already processed stay changed.
		/// </summary>
		static public void UpdateTeamDomains(TeamConfig config)
		{
			try {
				DomainTable domains = DomainTable.GetAllDomains();
				foreach(Domain domain in domains)
				{
					DomainCfg cfgDom = config.FindDomain(domain.DnsName);
					if (cfgDom != null)
						updateDomain(domain, cfgDom);
					else 
						addDomain(domain, config);
				}
			}
			catch (Exception e)
			{
				MyTrace(TraceHelp.ERROR, "UpdateTeamDomains\tException caught in GetAllDomains()\t{0}", e.ToString());
			}
		}

		static private void addDomain(Domain dom, TeamConfig config) 
		{
			// A root domain has no parent, so parentName stays null and serializeDomain omits that
			// attribute.
			DomainCfg cfg = new DomainCfg(dom.DnsName, dom.NetbiosName, dom.Parent == null ? null : dom.Parent.DnsName, dom.DomainControllers);
			config.Domains.Add(cfg);
		}
		
		static private void updateDomain(Domain dom, DomainCfg domCfg)
		{
			// Copying into the existing DomainCfg keeps references held elsewhere pointing at the
			// updated data.
			DomainCfg cfg = new DomainCfg(dom.DnsName, dom.NetbiosName, dom.Parent == null ? null : dom.Parent.DnsName, dom.DomainControllers);
			cfg.CopyTo(domCfg);
		}

		static private void MyTrace(int level, string msg, params object[] vargs)
		{
			// Skips tracing when no default trace helper has been created yet.
			if (TraceHelp.Default != null)
				TraceHelp.Default.Write(TraceHelp.Channel.General, level, msg, vargs);
		}

	}
	#endregion

	#region MachineOption
	/// <summary>
	/// MachineOption encapsulates the options in a machine options configuration item. This
	/// tells DCAgent to do things to or not do things to a specific workstation.
	/// </summary>
	public class MachineOption : ICloneable
	{
		string _machineName;
		bool _noscan;

		public string MachineName {get {return _machineName;} set {_machineName = value;}}
		public bool NoScan {get {return _noscan;} set {_noscan = value;}}

		public object Clone()
		{
			MachineOption mo = new MachineOption();
			mo._machineName = _machineName;
			mo._noscan = _noscan;
			return mo;
		}

		/// <summary>
		/// GetAttribute returns "" for a missing attribute, so with no noscan attribute
		/// Convert.ToBoolean throws, the exception is swallowed and NoScan stays false while the
		/// name is kept.
		/// </summary>
		public void Load(XmlElement el)
		{
			try {
				_machineName= el.GetAttribute("name");
				_noscan = Convert.ToBoolean(el.GetAttribute("noscan"));
			} catch {
			}
		}
	}

	/// <summary>
	/// MachineOptionList is a Dictionary of machine options, indexed by machine name.
	/// </summary>
	public class MachineOptionList : SortedDictionary<string, MachineOption>
	{
		/// <summary>
		/// Clears and then adds one entry per machine child. A repeated name throws
		/// ArgumentException from Add, so two nameless entries (both keyed "") fail too.
		/// </summary>
		public void Load(XmlElement el)
		{
			Clear();
			XmlNodeList list = el.SelectNodes("machine");
			foreach(XmlElement child in list)
			{
				MachineOption mo = new MachineOption();
				mo.Load(child);
				this.Add(mo.MachineName, mo);
			}
		}

		/// <summary>
		/// Lookup uses the dictionary's default string comparer, which is case-sensitive; unlisted
		/// machines are scanned. A null name throws ArgumentNullException.
		/// </summary>
		public bool IsScanDisabled(string workstationName)
		{
			if (this.ContainsKey(workstationName))
			{
				return this[workstationName].NoScan;
			}
			return false;
		}

	}
	#endregion

	public class TeamOptions
	{
		private int _badEventsRetentionDays;
		private int _logRetentionMB;
		private int _logRetentionDays;
		private int _statsRetentionDays;
		private int _userHistoryRetentionDays;

		public int BadEventRetentionDays { get { return _badEventsRetentionDays; } set { _badEventsRetentionDays = value; }}
		public int LogRetentionMB { get { return _logRetentionMB; } set { _logRetentionMB = value; } }
		public int LogRetentionDays {get {return _logRetentionDays; } set { _logRetentionDays = value; }}
		public int StatsRetentionDays {get {return _statsRetentionDays; } set { _statsRetentionDays = value;}}
		public int UserHistoryRetentionDays {get {return _userHistoryRetentionDays; } set { _userHistoryRetentionDays = value; }}

		/// <summary>
		/// Defaults that remain when the teamOptions element or its attributes are missing.
		/// </summary>
		public TeamOptions()
		{
			this._logRetentionDays = 45;
			this._statsRetentionDays = 180;
			this._userHistoryRetentionDays = 365;
            this._badEventsRetentionDays = 10;
            this._logRetentionMB = 100;
		}

		public void Load(XmlElement el)
		{
            if (el == null)
                return;

            // Attributes are parsed in order and the first missing or non-numeric one ends the
            // block. For example, if statsRetentionDays is absent, logRetentionDays comes from the
            // file and the other three keep their defaults.
            try {
                _logRetentionDays = int.Parse(el.GetAttribute("logRetentionDays"));
                _statsRetentionDays = int.Parse(el.GetAttribute("statsRetentionDays"));
                _userHistoryRetentionDays = int.Parse(el.GetAttribute("userHistoryRetentionDays"));
                _badEventsRetentionDays = int.Parse(el.GetAttribute("badEventsRetentionDays"));
                _logRetentionMB = int.Parse(el.GetAttribute("logRetentionMB"));
            } catch {}
		}
	}

	public class ServiceRestart
	{
		string _serviceName;
		/// <summary>
		/// The single-argument constructor leaves "." as the machine name, which is passed as is to
		/// svcmgr.exe.
		/// </summary>
		string _machineName = ".";

		public ServiceRestart(string serviceName, string machineName)
		{
			_serviceName = serviceName;
			_machineName = machineName;
		}

		public ServiceRestart(string serviceName)
		{
			_serviceName = serviceName;
		}

		/// <summary>
		/// Starts BinDir\svcmgr.exe without waiting for it; new ServiceRestart("dcagent") passes
		/// "." "dcagent" /RESTART. Close only releases the process handle, and Process.Start may
		/// return null when no new process is started.
		/// </summary>
		public void Restart() 
		{
			ProcessStartInfo psi = new ProcessStartInfo(DCAgentApp.Current.Config.BinDir + @"\svcmgr.exe", String.Format(@" {0} {1} /RESTART", quoteArg(_machineName), quoteArg(_serviceName)));
			Process p = Process.Start(psi);
			if (p != null)
				p.Close();		
		}

		/// <summary>
		/// Wraps the value in double quotes after removing any embedded quotes, so a null argument
		/// becomes "".
		/// </summary>
		private static string quoteArg(string arg)
		{
			return "\"" + (arg ?? "").Replace("\"", "") + "\"";
		}
	}
}
