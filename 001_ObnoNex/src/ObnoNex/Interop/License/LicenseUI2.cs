using System;
using System.Runtime.InteropServices;

namespace ObnoNex.Interop.License
{
    /// <summary>
    /// Joins both dialog interfaces for LicenseUIClass; it declares no members of its own.
    /// </summary>
    [Guid("97D19E41-2EC0-4EAC-8D4E-C54F71FF1179"), 
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface LicenseUI2 : ILicenseUI2, ILicenseUI
    {
    }
}
