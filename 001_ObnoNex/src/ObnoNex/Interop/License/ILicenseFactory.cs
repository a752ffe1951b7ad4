using System;
using System.Runtime.InteropServices;

namespace ObnoNex.Interop.License
{
    /// <summary>
    /// Opens a licence by product name and GUID; vtable order must stay fixed.
    /// </summary>
    [Guid("6D05E4DF-A0DF-4F49-AA5D-106926946958"), 
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ILicenseFactory
    {
        ILicense OpenLicense([MarshalAs(UnmanagedType.LPWStr), In]string productName,
            ref Guid licenseGuid);
    }
}
