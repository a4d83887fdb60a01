// Stand-in for System.ServiceProcess.ServiceController, whose service control manager Mono does
// not have on Linux: the services installed in host\services.txt (ServiceTable.cs) with their
// state. Start and Stop change the state kept there; they run and end nothing.
using System;
using System.ServiceProcess;

namespace ServiceControlManager
{
	public class ServiceController
	{
		string _name;
		ServiceControllerStatus _status;

		ServiceController(string[] service)
		{
			_name = service[0];
			_status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), service[2], true);
		}

		public static ServiceController[] GetServices()
		{
			return ServiceTable.Read().ConvertAll(delegate(string[] s) { return new ServiceController(s); }).ToArray();
		}

		public string ServiceName { get { return _name; } }

		/// <summary>
		/// As last read; Refresh reads it again.
		/// </summary>
		public ServiceControllerStatus Status { get { return _status; } }

		public void Refresh()
		{
			string[] service = ServiceTable.Find(_name);
			if (service == null)
				throw new InvalidOperationException("Service " + _name + " was not found on computer '.'.");
			_status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), service[2], true);
		}

		public void Start()
		{
			Refresh();
			if (_status != ServiceControllerStatus.Stopped)
				throw new InvalidOperationException("An instance of the service is already running.");
			ServiceTable.Set(_name, 2, ServiceControllerStatus.Running.ToString());
		}

		public void Stop()
		{
			Refresh();
			if (_status == ServiceControllerStatus.Stopped)
				throw new InvalidOperationException("The service has not been started.");
			ServiceTable.Set(_name, 2, ServiceControllerStatus.Stopped.ToString());
		}
	}
}
