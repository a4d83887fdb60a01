using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Threading;

namespace LibDcAgent
{
	public class DcCfg
	{
		string _machineName;
		DomainCfg _domain;

		public string MachineName
		{
			get { return _machineName; }
			// Stored in upper case so comparisons with upper-cased lookup names match; a null
			// value throws.
			set { _machineName = value.ToUpper(); }
		}

		public void Load(System.Xml.XmlElement el)
		{
			MachineName = el.InnerText;
		}

		public void CopyTo(DcCfg target)
		{
			target.MachineName = _machineName;
			// A target already in a domain keeps its own back-reference; a new one shares this one's.
			if (target._domain == null)
				target._domain = _domain;
		}

		public DcCfg(string machineName, DomainCfg domain)
		{
			// Upper-cased by the MachineName setter, as Load does.
			MachineName = machineName;
			this._domain = domain;
		}

		public DomainCfg Domain
		{
			get
			{
				return _domain;
			}
			set
			{
				_domain = value;
			}
		}

		public DcCfg(DomainCfg domain)
		{
			_domain = domain;
		}
	}


	/// <summary>
	/// This is the top level object for domain configuration.
	/// </summary>
	public class DomainList : List<DomainCfg>, ICloneable
	{
		// mapping netbios <==> dns
		StringDictionary _nameMapCache = new StringDictionary();

		/// <summary>
		/// this method is safe to call even while being enumerated.
		/// normalize into netbios form in all uppercase.
		/// name passed in can be either dns form or netbios, or a dc name.
		/// returns the input if fails to normalize.
		/// </summary>
		public string NormalizeDomainName(string name)
		{
			// Null or empty is returned as is and never cached.
			if (name == null || name.Length == 0)
				return name;

			name = name.ToUpper();

			try
			{
				if (!_lockless)
					_nameCacheLock.AcquireReaderLock(-1);

				// try reading cache
				string s = _nameMapCache[name];
				if (s != null)
					return s;

				DomainCfg justincase;
				return normalizeInner(name, out justincase);
			}
			finally
			{
				// normalizeInner may have upgraded to a writer lock, so either kind of held lock
				// is released here.
				if (!_lockless && (_nameCacheLock.IsReaderLockHeld || _nameCacheLock.IsWriterLockHeld))
					_nameCacheLock.ReleaseLock();
			}
		}

		string normalizeInner(string name, out DomainCfg xdom)
		{
			// assume name was already converted to uppercase.
			string netbios = null;
			xdom = null;

			// A dot after the first character marks a DNS name. Otherwise the name is tried as a
			// NetBIOS name and then as a DC name.
			bool isDnsName = name.IndexOf('.') > 0;

			// scan
			foreach (DomainCfg dom in this)
			{
				if (isDnsName)
				{
					if (dom.DnsName == name)
					{
						// found
						xdom = dom;
						netbios = dom.NetbiosName;
						break;
					}
				}
				else
				{
					if (name == dom.NetbiosName)
					{
						xdom = dom;
						netbios = name;
						break;
					}

					// a SMALL chance it's a dc name
					foreach (DcCfg dc in dom.DCs)
					{
						if (dc.MachineName == name)
						{
							xdom = dom;
							netbios = dom.NetbiosName;
							break;
						}
					}
					if (netbios != null)
						break;
				}
			}

			// not found. the name is mapped to itself
			if (netbios == null)
			{
				if (TraceHelp.Default != null)
				{
					TraceHelp.Default.Write(TraceHelp.Channel.General, TraceHelp.DETAILED, "NormalizeDomainName cannot resolve name {0}, it will be mapped to itself.", name);
				}
				// Unresolved names are cached as mapping to themselves, so later calls skip the
				// scan. Domains added afterwards are not seen for that name.
				netbios = name;
			}

			// LAST STATEMENT we check to cache
			if (!_lockless)
				_nameCacheLock.UpgradeToWriterLock(-1);

			// The key may already be present if another thread added it during the upgrade.
			if (_nameMapCache.ContainsKey(name))
				_nameMapCache[name] = netbios; // replace
			else
				_nameMapCache.Add(name, netbios); // add

			return netbios;
		}

		ReaderWriterLock _nameCacheLock = new ReaderWriterLock();

		#region ICloneable Members
		public object Clone()
		{
			DomainList dlc = new DomainList();
			foreach (DomainCfg dc in this)
			{
				DomainCfg ndc = new DomainCfg();
				dc.CopyTo(ndc);
				dlc.Add(ndc);
			}
			return dlc;
		}
		#endregion

		/// <summary>
		/// can be null
		/// </summary>
		public DomainCfg FindByName(string name)
		{
			// Runs without a reader lock; the writer lock normalizeInner takes to write the cache is
			// released here.
			DomainCfg dom;
			try
			{
				normalizeInner(name.ToUpper(), out dom);
			}
			finally
			{
				if (!_lockless && _nameCacheLock.IsWriterLockHeld)
					_nameCacheLock.ReleaseLock();
			}
			return dom;
		}

		// if set to true, we bypass the locking, because locking might cause a deadlock
		// when a caller already holding a write lock waits for a read lock inside it.
		bool _lockless = false;
		public bool Lockless
		{
			get { return _lockless; }
			set { _lockless = value; }
		}
	}
}
