/*
 * Entry point that hands one Service1 instance to the Windows service control manager.
 */
using TorlaRiaSVC;
using System.ServiceProcess;


namespace TorlaRiaSVC {
static class Program {
	static void Main() {
		ServiceBase.Run(new ServiceBase[] {
			new Service1()
		});
	}
}
} // TorlaRiaSVC
