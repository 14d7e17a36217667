using System.ServiceProcess;
using System.Threading;
using Timer = System.Threading.Timer;


namespace TorlaRiaSVC {
partial class Service1 {
	private System.ComponentModel.IContainer components;

	protected override void Dispose( bool disposing ) {
		if( disposing && (components != null) ) {
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent() {
		this.components = new System.ComponentModel.Container();
		this.ServiceName = "Service1";
	}
}
} // TorlaRiaSVC
