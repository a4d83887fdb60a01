using System;
using System.ServiceProcess;	// ref: System.ServiceProcess
using ServiceController = ServiceControlManager.ServiceController;	// the stand-in (stubs/ServiceControlManager): Mono has no service control manager

namespace LibDcAgent
{
	public class DcAgentServiceControl
	{
		private ServiceController _dcAgentService;
		private string _errMsg;
		public string ErrorMessage { get { return _errMsg; } }

		private ServiceController Service
		{
			get
			{
				// The controller is found once by service name and reused afterwards.
				if (_dcAgentService != null) return _dcAgentService;	// cached
				ServiceController[] sc = ServiceController.GetServices();
				foreach (ServiceController cc in sc)
				{
					if (cc.ServiceName == "8e6dcagent")
					{
						_dcAgentService = cc;
						return _dcAgentService;
					}
				}
				// service not found
				return null;
			}
		}


		public bool IsRunning
		{
			get
			{
				// Refresh is needed because ServiceController caches Status from its last query.
				Service.Refresh();
				return Service.Status == ServiceControllerStatus.Running;
			}
		}
		public bool IsStopped
		{
			get
			{
				Service.Refresh();
				return Service.Status == ServiceControllerStatus.Stopped;
			}
		}
		public ServiceControllerStatus Status { get { return Service.Status; } }
		public void Refresh()
		{
			Service.Refresh();
		}
		/// <summary>
		/// False when no service named "8e6dcagent" is installed; the other members then throw on
		/// null.
		/// </summary>
		public bool Connected { get { return (Service != null); } }
		public bool Start()
		{
			_errMsg = null;
			bool r = false;
			try
			{
				Service.Start();
				r = true;
			} catch (Exception ex) {
				_errMsg = ex.Message;
			}
			return r;
		}
		public bool Stop()
		{
			_errMsg = null;
			try
			{
				Service.Stop();
				return true;
			} catch (Exception ex) {
				_errMsg = ex.Message;
			}
			return false;
		}
		public void Restart()
		{
			// Only issues the stop or start; the background poll then restarts a stopped service.
			nextStep();
			System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(startThread));
		}
		public void StartSync()
		{
			startThread(null);
		}
		private void nextStep()
		{
			// a running service is stopped first; a stopped one is started right away
			if (IsRunning)
				Stop();
			else if (IsStopped)
				Start();
		}
		private void startThread(object unused)
		{
			// poll once a second until the service is running again, for at most 45 tries
			for (int tries = 0; tries < 45; tries++)
			{
				System.Threading.Thread.Sleep(1000);
				// Once the service reaches Stopped it is started; a failed start ends the polling.
				if (IsStopped && !Start())
					return;
				if (IsRunning)
					return;
			}
		}
	}
}
