/*
 * Declares the second COM license dialog interface, whose Show also takes a start page; Program
 * passes Deactivation through it.
 */
using System;
using System.Runtime.InteropServices;

namespace ObnoNex.Interop.License
{
    [Guid("31E92DD9-8DE6-4644-B6D5-7FB97CCFAE92"), 
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ILicenseUI2
    {
        void Show(IntPtr hwndOwner,
            [In]ILicense license,
            START_PAGE startPage);
    }
}
