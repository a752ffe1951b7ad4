/*
 * Opens the license dialog on its deactivation page. GetLicense opens a license through a COM
 * factory and releases the factory. Main then creates the dialog object and shows it for that
 * license. Nested finally blocks release the dialog object first and the license last.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using ObnoNex.Interop.License;

namespace DeactivateApplication
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The license is opened before the outer try, so if opening throws there is nothing to
            // release.
            var license = GetLicense();

            try
            {
                ILicenseUI2 licenseUI = new LicenseUIClass();

                try
                {
                    licenseUI.Show(Process.GetCurrentProcess().MainWindowHandle, license, START_PAGE.Deactivation);
                }
                finally
                {
                    Marshal.ReleaseComObject(licenseUI);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(license);
            }
        }

        private static ILicense GetLicense()
        {
            ILicenseFactory licenseFactory = new LicenseFactoryClass();

            try
            {
                var licenseGuid = Guid.Parse("{C59F36E5-6924-4561-9A41-7BB8C8DA0CCE}");
                return licenseFactory.OpenLicense("mediasos.1", ref licenseGuid);
            }
            finally
            {
                // The returned license is a separate COM reference, and Main releases it itself.
                Marshal.ReleaseComObject(licenseFactory);
            }
        }
    }
}
