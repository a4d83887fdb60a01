// Stand-in for the Win32Security library (namespace Microsoft.Win32.Security), the wrapper of the
// Windows ACL functions: an object's access control list is kept in host\acl.txt, one entry a line
// ("object TAB account TAB access TAB flags"; objects are "file:<path>", "reg:HKLM\<key>",
// "srv:\\<machine>\<service>"). Only the members the set-up wizard calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace Microsoft.Win32.Security
{
	public enum SECURITY_INFORMATION : uint
	{
		OWNER_SECURITY_INFORMATION = 1,
		GROUP_SECURITY_INFORMATION = 2,
		DACL_SECURITY_INFORMATION = 4,
		SACL_SECURITY_INFORMATION = 8
	}

	public enum AccessType : uint
	{
		GENERIC_ALL = 0x10000000,
		GENERIC_EXECUTE = 0x20000000,
		GENERIC_WRITE = 0x40000000,
		GENERIC_READ = 0x80000000
	}

	[Flags]
	public enum AceFlags : byte
	{
		OBJECT_INHERIT_ACE = 1,
		CONTAINER_INHERIT_ACE = 2,
		NO_PROPAGATE_INHERIT_ACE = 4,
		INHERIT_ONLY_ACE = 8
	}

	public class Sid
	{
		string _accountName;

		public Sid(string accountName)
		{
			_accountName = accountName;
		}

		public string AccountName { get { return _accountName; } }
	}

	public class AceAccessAllowed
	{
		internal Sid Sid;
		internal AccessType Access;
		internal AceFlags Flags;

		public AceAccessAllowed(Sid sid, AccessType access, AceFlags flags)
		{
			Sid = sid;
			Access = access;
			Flags = flags;
		}
	}

	public class Dacl
	{
		internal List<string[]> Entries = new List<string[]>();

		/// <summary>
		/// An entry already present for the same account, access and flags is not added twice.
		/// </summary>
		public void AddAce(AceAccessAllowed ace)
		{
			string[] e = new string[] { ace.Sid.AccountName, ace.Access.ToString(), ace.Flags.ToString() };
			foreach (string[] x in Entries)
				if (String.Join("\t", x) == String.Join("\t", e))
					return;
			Entries.Add(e);
		}
	}

	public class SecurityDescriptor
	{
		string _object;
		Dacl _dacl;

		SecurityDescriptor(string obj)
		{
			_object = obj;
			_dacl = new Dacl();
			foreach (string[] r in AclFile.Read())
				if (r[0] == obj)
					_dacl.Entries.Add(new string[] { r[1], r[2], r[3] });
		}

		public Dacl Dacl { get { return _dacl; } }

		public void SetDacl(Dacl dacl)
		{
			_dacl = dacl;
		}

		public static SecurityDescriptor GetFileSecurity(string pathname, SECURITY_INFORMATION info)
		{
			if (!File.Exists(pathname) && !Directory.Exists(pathname))
				throw new Win32Exception(2);
			return new SecurityDescriptor("file:" + Path.GetFullPath(pathname));
		}

		public void SetFileSecurity(string pathname, SECURITY_INFORMATION info)
		{
			save("file:" + Path.GetFullPath(pathname));
		}

		public static SecurityDescriptor GetRegistryKeySecurity(IntPtr key, SECURITY_INFORMATION info)
		{
			return new SecurityDescriptor("reg:" + Win32.KeyName(key));
		}

		public void SetRegistryKeySecurity(IntPtr key, SECURITY_INFORMATION info)
		{
			save("reg:" + Win32.KeyName(key));
		}

		void save(string obj)
		{
			List<string[]> all = new List<string[]>();
			foreach (string[] r in AclFile.Read())
				if (r[0] != obj)
					all.Add(r);
			foreach (string[] e in _dacl.Entries)
				all.Add(new string[] { obj, e[0], e[1], e[2] });
			AclFile.Write(all);
		}
	}

	public static class Win32Consts
	{
		public static readonly IntPtr HKEY_LOCAL_MACHINE = new IntPtr(unchecked((int)0x80000002));
	}

	/// <summary>
	/// Registry handles are kept in a table of open keys; a key that does not exist in the registry
	/// gives ERROR_FILE_NOT_FOUND, as RegOpenKey does.
	/// </summary>
	public static class Win32
	{
		const int ERROR_FILE_NOT_FOUND = 2;
		const int ERROR_INVALID_HANDLE = 6;

		static Dictionary<IntPtr, string> _openKeys = new Dictionary<IntPtr, string>();
		static int _nextHandle = 0x100;
		[ThreadStatic] static uint _lastError;

		public static int RegOpenKey(IntPtr hKey, string subKey, out IntPtr result)
		{
			result = IntPtr.Zero;
			if (hKey != Win32Consts.HKEY_LOCAL_MACHINE)
				return ERROR_INVALID_HANDLE;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
			{
				if (key == null)
					return ERROR_FILE_NOT_FOUND;
			}
			lock (_openKeys)
			{
				result = new IntPtr(_nextHandle++);
				_openKeys[result] = "HKLM\\" + subKey;
			}
			return 0;
		}

		public static int RegCloseKey(IntPtr hKey)
		{
			lock (_openKeys)
				return _openKeys.Remove(hKey) ? 0 : ERROR_INVALID_HANDLE;
		}

		public static void SetLastError(uint error)
		{
			_lastError = error;
		}

		public static void ThrowLastError()
		{
			throw new Win32Exception((int)_lastError);
		}

		internal static string KeyName(IntPtr hKey)
		{
			lock (_openKeys)
			{
				string name;
				if (!_openKeys.TryGetValue(hKey, out name))
					throw new Win32Exception(ERROR_INVALID_HANDLE);
				return name;
			}
		}
	}

	internal static class AclFile
	{
		static string path
		{
			get
			{
				Directory.CreateDirectory("host");
				return Path.Combine("host", "acl.txt");
			}
		}

		internal static List<string[]> Read()
		{
			List<string[]> records = new List<string[]>();
			if (File.Exists(path))
				foreach (string line in File.ReadAllLines(path))
					if (line.Length > 0)
						records.Add(line.Split('\t'));
			return records;
		}

		internal static void Write(List<string[]> records)
		{
			List<string> lines = new List<string>();
			foreach (string[] r in records)
				lines.Add(String.Join("\t", r));
			File.WriteAllLines(path, lines.ToArray());
		}
	}
}
