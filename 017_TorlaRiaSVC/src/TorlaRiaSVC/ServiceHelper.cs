using System;
using System.Diagnostics;
using TorlaRia;


namespace TorlaRiaSVC {
/// <summary>
/// Settings the service needs once, on its first start (setting [TorlaRia] SetServiceInitialPrerequisites): the
/// service control manager restarts the service when it ends by failure, so the Processor stays watched.
/// </summary>
internal static class ServiceHelper {
	internal static void SetServiceInitials( LogEx log ) {
		try {
			var psi = new ProcessStartInfo("sc.exe", $"failure \"{App.FMSERVICE_NAME}\" reset= 86400 actions= restart/60000/restart/60000/restart/60000") {
				UseShellExecute = false,
				CreateNoWindow = true,
			};
			using( var p = Process.Start(psi) ) {
				p.WaitForExit();
				log.Info($"Service recovery set, sc.exe exit code {p.ExitCode}");
			}
		} catch( Exception e ) {
			log.Warning("Service recovery not set: " + e.Message);
		}
	}
}
} // TorlaRiaSVC
