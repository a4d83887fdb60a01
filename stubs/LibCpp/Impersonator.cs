// Stand-in for Impersonator, the LogonUser/WindowsIdentity.Impersonate wrapper: the logon is
// checked against host\accounts.txt ("DOMAIN\user TAB password"); a service logon also needs the
// SeServiceLogonRight in host\rights.txt. A refused logon throws Win32Exception as LogonUser does.
using System;
using System.ComponentModel;
using System.Security.Principal;

public class Impersonator : IDisposable
{
	public enum LogonType
	{
		LOGON32_LOGON_INTERACTIVE = 2,
		LOGON32_LOGON_NETWORK = 3,
		LOGON32_LOGON_BATCH = 4,
		LOGON32_LOGON_SERVICE = 5
	}

	const int ERROR_LOGON_FAILURE = 1326;
	const int ERROR_LOGON_TYPE_NOT_GRANTED = 1385;

	string _user, _domain;

	public Impersonator(string userName, string domainName, string password, LogonType logonType)
	{
		string account = domainName + "\\" + userName;
		string known = LibCpp.HostState.PasswordOf(account);
		if (known == null || known != password)
			throw new Win32Exception(ERROR_LOGON_FAILURE);
		if (logonType == LogonType.LOGON32_LOGON_SERVICE && !LibCpp.Security.HasRight(account, "SeServiceLogonRight"))
			throw new Win32Exception(ERROR_LOGON_TYPE_NOT_GRANTED);
		_user = userName;
		_domain = domainName;
	}

	/// <summary>
	/// The identity of the account logged on, by its user principal name.
	/// </summary>
	public WindowsIdentity Identity
	{
		get { return new WindowsIdentity(_user + "@" + _domain); }
	}

	public void Dispose()
	{
	}
}
