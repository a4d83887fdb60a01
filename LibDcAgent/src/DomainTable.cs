using System;
using System.DirectoryServices;
using System.Diagnostics;
using System.Collections.Generic;

namespace LibDcAgent
{
	/// <summary>
	/// Represents an NT domain.
	/// </summary>
	public class Domain {

		ADHelp.DS_DOMAIN_TRUSTS _trust;
		public ADHelp.DS_DOMAIN_TRUSTS Trust { get { return _trust; } }

		/// <summary>
		/// Add the name of a domain controller belonging to this domain.
		/// </summary>
		public void AddDC(string dcName) {
			// Each call reallocates the array. This is fine for the small number of controllers in
			// a domain.
			Array.Resize(ref _dcs,_dcs.Length+1);
			_dcs[_dcs.Length-1]=dcName;
		}

		string[] _dcs= new string[0];
		public string[] DomainControllers { get { return _dcs;} }
		public string DnsName { get { return _trust.DnsDomainName; } }
		public string NetbiosName { get { return _trust.NetbiosDomainName; } }
		
		Domain _parent;	// null if this is top-level domain
		public Domain Parent { get { return _parent; } set { _parent= value; } }

		public Domain(ADHelp.DS_DOMAIN_TRUSTS trust)
		{
			_trust= trust;
			// Both names are upper-cased, and a null name would throw here. DNS and NetBIOS names
			// are then compared without regard to case.
			_trust.DnsDomainName = _trust.DnsDomainName.ToUpper();
			_trust.NetbiosDomainName = _trust.NetbiosDomainName.ToUpper();
			_parent= null;
		}
	}

	/// <summary>
	/// Maintains a registry of all NT domains discovered to exist by the GetAllDomains function.
	/// </summary>
	public class DomainTable : List<Domain> {

		public static DomainTable GetAllDomains()
		{
			DomainTable domainTable= new DomainTable();

			// step 1: Get the names of all trusted domains.
			foreach( ADHelp.DS_DOMAIN_TRUSTS trust in ADHelp.GetTrustedDomains() ) {
				domainTable.Add( new Domain(trust) );
			}

			// step 2: Map the parent/child relations between the domains, using the ParentIndex fields in DSDOMAIN_TRUST.
			for( int i=0; i < domainTable.Count; ++i )
			{
				// ParentIndex is an index into the list of trusts returned by GetTrustedDomains.
				// It maps correctly only because step 1 added every trust in that same order
				// without skipping any.
				if ( ! domainTable[i].Trust.IsTreeRoot )
					domainTable[i].Parent= domainTable[ (int)domainTable[i].Trust.ParentIndex ];
			}

			// step 3: Drill down into each domain's LDAP to get the names of the domain controllers.
			for( int i=0; i < domainTable.Count; ++i )
			{
				// A domain whose controllers cannot be listed is kept with an empty controller
				// list, and the error goes only to debug output.
				try {
					loadDcs( domainTable[i] );
				}
				catch(Exception ex) {
					Debug.WriteLine(ex.ToString());
				}
			}

			return domainTable;
		}


		/// <summary>
		/// Query LDAP to get the names of the domain controllers.
		/// </summary>
		static void loadDcs(Domain domain)
		{
			string dot_domain= ADHelp.SplitDnsName( domain.DnsName );
			// SplitDnsName's result is used as the distinguished-name suffix under the Domain
			// Controllers organizational unit.
			DirectoryEntry de= new DirectoryEntry( "LDAP://OU=Domain Controllers," + dot_domain );

			try
			{
				foreach( DirectoryEntry dce in de.Children )
				{
					// Child names look like "CN=name". A name containing a second '=' splits into
					// more than two tokens and aborts the whole domain's list.
					string[] tokens= dce.Name.Split('='); // CN=xxxx
					if ( tokens.Length != 2 ) {
						throw new Exception("loadDcs\tInvalid domain controller name component: "+dce.Name);
					}
					string name= tokens[1];
					domain.AddDC( name.ToUpper() );
					dce.Dispose();
				}
			}
			catch( Exception ex ) 
			{
				throw new Exception("loadDcs\tException loading DCs for "+de.Path, ex );
			}			
			finally
			{
				de.Dispose();
			}
		}

		public static void Main(string[] args)
		{
			DomainTable domainTable= GetAllDomains();
			foreach( Domain domain in domainTable ) {
				Console.WriteLine("Domain found: {0} / {1}", domain.DnsName, domain.NetbiosName );
				foreach( string dc in domain.DomainControllers ) {
					Console.WriteLine("\tDC={0}", dc );
				}
			}

		}

	}
}
