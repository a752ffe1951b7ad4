/*
 * Runs the service process by passing a single RemovableDiskService instance to ServiceBase.Run.
 */
using System.ServiceProcess;

namespace Sollaza.MediaSOS.RemovableDiskService
{
	static class Program
	{
		static void Main()
		{
			ServiceBase[] services = new ServiceBase[] { new RemovableDiskService() };
			ServiceBase.Run(services);
		}
	}
}
