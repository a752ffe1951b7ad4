/*
 * Declares the first COM license dialog interface: two calls that take subtext strings, and Show,
 * which opens the dialog for a license under an owner window.
 */
using System;
using System.Runtime.InteropServices;

namespace ObnoNex.Interop.License
{
    [Guid("E1EFDE4B-DB5D-4E87-B78B-2AC69CAFD0AF"), 
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ILicenseUI
    {
        void TrialSubtext(string subtext);

        void ExpiredSubtext(string subtext);

        void Show(IntPtr hwndOwner,
            [In]ILicense license);
    }
}
