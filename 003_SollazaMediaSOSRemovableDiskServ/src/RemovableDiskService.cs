/*
 * Runs as a Windows service that keeps one registry subkey under HKLM at _registryPath for each
 * ready removable drive. Each subkey holds the vendor, product, serial number and gzip-compressed
 * device XML, when the device query returns them. OnStart creates the wake event, registers for
 * volume interface notifications and starts a single worker thread. Each device event sets that
 * event, and the worker rescans every drive each time it wakes. OnStop unregisters, signals and
 * joins the worker, then removes all drive subkeys.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace Sollaza.MediaSOS.RemovableDiskService
{
	public class RemovableDiskService : ServiceBase
	{
		#region external structures

		private enum DBT_DEVTYP : int
		{
			DEVICEINTERFACE = 0x00000005
		}

		[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
		private struct DEV_BROADCAST_DEVICEINTERFACE
		{
			public int dbcc_size;
			public DBT_DEVTYP dbcc_devicetype;
			public int dbcc_reserved;
			public Guid dbcc_classguid;
			/// <summary>
			/// The fixed 255-character inline buffer makes Marshal.SizeOf count the name field, so
			/// dbcc_size matches the layout passed to RegisterDeviceNotification.
			/// </summary>
			[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
			public String dbcc_name;
		}

		[Flags]
		private enum DEVICE_NOTIFY : int
		{
			WINDOW_HANDLE = 0x00000000,
			SERVICE_HANDLE = 0x00000001,
			ALL_INTERFACE_CLASSES = 0x00000004
		}

		private static Guid GUID_DEVINTERFACE_VOLUME = new Guid("{53F5630D-B6BF-11D0-94F2-00A0C91EFB8B}");
		private static Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

		[DllImport("user32.dll", SetLastError = true)]
		private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, ref DEV_BROADCAST_DEVICEINTERFACE NotificationFilter, DEVICE_NOTIFY Flags);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool UnregisterDeviceNotification(IntPtr Handle);

		#endregion

		#region public methods and constructors

		public RemovableDiskService()
		{
			InitializeComponent();
		}

		#endregion

		#region protected methods

		protected override void OnStart(string[] args)
		{
			Trace.TraceInformation("RemovableDiskService: Starting service.");

			// Starts signaled, so the first WaitOne returns at once and a second scan follows the
			// startup scan. Made before registering, as a device event may come at once.
			_workerThreadWakeEvent = new AutoResetEvent(true);

			RegisterForNotifications();

			_workerThread = new Thread(WorkerThreadProc);
			_workerThread.Start();
		}

		protected override void OnCustomCommand(int command)
		{
			// Events that arrive while a scan is running collapse into one pending AutoResetEvent
			// signal, which gives just one more scan.
			if (command == SERVICE_CONTROL_DEVICEEVENT)
			{
				Trace.TraceInformation("RemovableDiskService: SERVICE_CONTROL_DEVICEEVENT.");
				_workerThreadWakeEvent.Set();
			}
			base.OnCustomCommand(command);
		}

		protected override void OnStop()
		{
			Trace.TraceInformation("RemovableDiskService: Stopping service.");

			UnregisterForNotifications();

			if (_workerThread != null)
			{
				// The flag is set before the wake so the loop test sees it after WaitOne returns,
				// and the worker exits without another scan; Join waits for any scan already
				// running.
				_workerThreadCancellationPending = true;
				_workerThreadWakeEvent.Set();
				_workerThread.Join();
			}

			// Clears every disk entry so none stay listed while the service is stopped; after the
			// worker has ended, so no scan of its writes them again.
			DeleteVolumeInformation();

			if (_workerThreadWakeEvent != null)
			{
				_workerThreadWakeEvent.Dispose();
				_workerThreadWakeEvent = null;
			}
		}

		#region private methods

		private void RegisterForNotifications()
		{
			// http://msdn.microsoft.com/en-us/library/aa363431(v=VS.85).aspx
			// http://www.pinvoke.net/default.aspx/Enums/DBTDEVTYP.html

			DEV_BROADCAST_DEVICEINTERFACE deviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();
			deviceInterface.dbcc_size = Marshal.SizeOf(deviceInterface);
			deviceInterface.dbcc_devicetype = DBT_DEVTYP.DEVICEINTERFACE;
			deviceInterface.dbcc_classguid = GUID_DEVINTERFACE_VOLUME;

			// The recipient is the service status handle, hence SERVICE_HANDLE. A zero result on
			// failure leaves the service relying on its own scans alone.
			_nativeNotificationHandle = RegisterDeviceNotification(this.ServiceHandle, ref deviceInterface, DEVICE_NOTIFY.SERVICE_HANDLE);
		}

		private void UnregisterForNotifications()
		{
			// Zero means nothing was registered or it was already released, so repeated or failed
			// calls make no native call.
			if (_nativeNotificationHandle != IntPtr.Zero)
			{
				UnregisterDeviceNotification(_nativeNotificationHandle);
				_nativeNotificationHandle = IntPtr.Zero;
			}
		}

		private void DeleteVolumeInformation()
		{
			// Only subkeys are deleted, so the parent's LastUpdated value stays.
			RegistryKey removableDisksKey = Registry.LocalMachine.OpenSubKey(_registryPath, true);
			if (removableDisksKey == null)
				return;
			try
			{
				foreach (string subkeyName in removableDisksKey.GetSubKeyNames())
					removableDisksKey.DeleteSubKey(subkeyName);
			}
			finally
			{
				removableDisksKey.Close();
			}
		}

		// https://msdn.microsoft.com/en-us/library/system.io.compression.gzipstream(v=vs.110).aspx
		private static byte[] Compress(Stream raw)
		{
			// leaveOpen keeps memory usable after gzip is disposed; the inner using must end
			// before ToArray, because disposing gzip writes its final block.
			using(MemoryStream memory = new MemoryStream())
			{
				using(GZipStream gzip = new GZipStream(memory, CompressionMode.Compress, true))
				{
					raw.CopyTo(gzip);
					gzip.Flush();
				}
				return memory.ToArray();
			}
		}

		private void WorkerThreadProc()
		{
			// A failed scan is only logged, and the worker keeps waiting for the next wake.
			while (!_workerThreadCancellationPending)
			{
				try
				{
					Trace.TraceInformation("RemovableDiskService: Updating volume information.");
					UpdateVolumeInformation();
				}
				catch (Exception error)
				{
					Trace.WriteLine(String.Format("Error updating volume information: {0}", error.Message));
				}

				// wait for more events to be received
				_workerThreadWakeEvent.WaitOne();
			}
		}

		private void UpdateVolumeInformation()
		{
			// The parent key is not created here; if it is missing, the whole scan is skipped.
			RegistryKey removableDisksKey = Registry.LocalMachine.OpenSubKey(_registryPath, true);
			if (removableDisksKey == null)
				return;
			try
			{
				HashSet<string> driveKeys = new HashSet<string>();

				// scan for mounted removable drives
				foreach (DriveInfo drive in DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Removable && drive.IsReady))
				{
					// For example, root E:\ becomes E:; any other backslash becomes an underscore,
					// since it would otherwise create nested keys.
					string driveKey = drive.RootDirectory.FullName.TrimEnd('\\').Replace('\\', '_');
					// The key is recorded before the registry writes, so a drive whose update
					// fails below keeps its subkey during cleanup.
					driveKeys.Add(driveKey);

					try
					{
						RegistryKey registryKey = removableDisksKey.CreateSubKey(driveKey);
						try
						{
							// query device-specific information
							using (DeviceInfo device = DeviceInfo.TryCreate(drive.RootDirectory.FullName))
							{
								// A null device leaves the subkey with no device values, and empty
								// strings are never written.
								if (device != null)
								{
									if (!String.IsNullOrEmpty(device.Vendor))
										registryKey.SetValue("Vendor", device.Vendor);
									if (!String.IsNullOrEmpty(device.Product))
										registryKey.SetValue("Product", device.Product);
									if (!String.IsNullOrEmpty(device.SerialNumber))
										registryKey.SetValue("SerialNumber", device.SerialNumber);

									// HKLM\SOFTWARE\Sollaza\Media SOS\CurrentVersion\RemovableDisks\<Drive>\iPodInfo

									if (device.DeviceXml != null)
									{
										using (MemoryStream stream = new MemoryStream())
										{
											device.DeviceXml.Save(stream);
											// Save leaves the position at the end, so without
											// rewinding, Compress would copy no XML bytes.
											stream.Position = 0;
											byte[] buffer = Compress(stream);
											registryKey.SetValue("iPodInfo", buffer);
										}
									}
								}
							}
						}
						finally
						{
							registryKey.Close();
						}
					}
					catch
					{
						// ignore this error
					}
				}

				// remove old entries
				foreach (string subkeyName in removableDisksKey.GetSubKeyNames())
				{
					// Any subkey not seen in this scan belongs to a drive that is gone or no
					// longer ready.
					if (!driveKeys.Contains(subkeyName))
						removableDisksKey.DeleteSubKey(subkeyName);
				}

				// update timestamp
				removableDisksKey.SetValue("LastUpdated", DateTime.UtcNow.ToString("s"));
			}
			finally
			{
				removableDisksKey.Close();
			}
		}
		#endregion
		#endregion
		#region IDisposable Members

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#endregion

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{ 
			this.ServiceName = "Media SOS removable disk service";
		}

		#endregion

		#region private data

		private const int SERVICE_CONTROL_DEVICEEVENT = 0x0000000B;
		private const string _registryPath = @"SOFTWARE\Sollaza\Media SOS\CurrentVersion\RemovableDisks";

		private IntPtr _nativeNotificationHandle = IntPtr.Zero;
		/// <summary>
		/// OnStop writes this on the service thread, and the worker reads it at every loop test.
		/// </summary>
		private bool _workerThreadCancellationPending = false;
		private Thread _workerThread = null;
		/// <summary>
		/// OnStop disposes this only after Join, so the worker never waits on a disposed event.
		/// </summary>
		private AutoResetEvent _workerThreadWakeEvent = null;
		private IContainer components = null;

		#endregion
	}

}
