// Stand-in for ServiceConfig, the QueryServiceConfig/ChangeServiceConfig wrapper of the service
// control manager: the logon account of a service in host\services.txt (ServiceTable.cs).
using System;

public class ServiceConfig
{
	public class QUERY_SERVICE_CONFIG
	{
		public string lpServiceStartName;
	}

	const string NOT_INSTALLED = "The specified service does not exist as an installed service.";

	string _serviceName;
	QUERY_SERVICE_CONFIG _config;
	string _lastError;

	public ServiceConfig(string serviceName)
	{
		_serviceName = serviceName;
	}

	public QUERY_SERVICE_CONFIG Config { get { return _config; } }
	public string LastError { get { return _lastError; } }

	public bool QueryConfig()
	{
		string[] service = ServiceControlManager.ServiceTable.Find(_serviceName);
		if (service == null)
		{
			_lastError = NOT_INSTALLED;
			return false;
		}
		_config = new QUERY_SERVICE_CONFIG();
		_config.lpServiceStartName = service[1];
		return true;
	}

	/// <summary>
	/// Sets Config's logon account for the service; the password is only handed on, the service
	/// manager checks it when the service logs on.
	/// </summary>
	public bool ChangeConfig(string password)
	{
		if (ServiceControlManager.ServiceTable.Set(_serviceName, 1, _config.lpServiceStartName ?? ""))
			return true;
		_lastError = NOT_INSTALLED;
		return false;
	}
}
