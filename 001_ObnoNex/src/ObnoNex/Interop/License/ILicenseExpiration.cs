using System;
using System.Runtime.InteropServices;

namespace ObnoNex.Interop.License
{
    /// <summary>
    /// Base of the usage expiration interface; no members are declared since nothing calls any.
    /// </summary>
    [Guid("4CD1C2A5-EF95-4B63-A7F2-56993B3D6AE0"), 
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ILicenseExpiration
    {
    }
}
