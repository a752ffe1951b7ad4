using System.ComponentModel;
using System.ServiceProcess;

namespace Sollaza.MediaSOS.RemovableDiskService
{
	public partial class ProjectInstaller
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.RemovableDiskServiceProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
			this.RemovableDiskServiceInstaller = new System.ServiceProcess.ServiceInstaller();

			this.RemovableDiskServiceProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.RemovableDiskServiceProcessInstaller.Password = null;
			this.RemovableDiskServiceProcessInstaller.Username = null;

			this.RemovableDiskServiceInstaller.DelayedAutoStart = true;
			this.RemovableDiskServiceInstaller.Description = "Recognizes and analyzes removable disks for Media SOS";
			this.RemovableDiskServiceInstaller.ServiceName = "Media SOS removable disk service";
			this.RemovableDiskServiceInstaller.StartType = ServiceStartMode.Automatic;

			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
										this.RemovableDiskServiceProcessInstaller,
										this.RemovableDiskServiceInstaller});
		}

		#endregion
		private System.ServiceProcess.ServiceProcessInstaller RemovableDiskServiceProcessInstaller;
		private System.ServiceProcess.ServiceInstaller RemovableDiskServiceInstaller;
	}
}
