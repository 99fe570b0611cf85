using System.ServiceProcess;

namespace IM.Service.UpdateServiceHost
{
	static class Service
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main()
		{
			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[] 
			{ 
				new UpdateServiceHost()
			};
			// Blocks until the service control manager stops the hosted service.
			ServiceBase.Run(ServicesToRun);
		}
	}
}
