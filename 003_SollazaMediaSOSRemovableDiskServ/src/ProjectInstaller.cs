/*
 * Install tools find this installer through RunInstaller(true), and the designer part sets the
 * service to run as LocalSystem with delayed automatic start.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Sollaza.MediaSOS.RemovableDiskService
{
	[RunInstaller(true)]
	public partial class ProjectInstaller : Installer
	{
		public ProjectInstaller()
		{
			InitializeComponent();
		}
	}
}
