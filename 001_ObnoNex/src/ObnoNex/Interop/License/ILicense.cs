using System;
using System.Runtime.InteropServices;

namespace ObnoNex.Interop.License
{
    /// <summary>
    /// An opened licence; it is only handed back to the component, so no members are declared.
    /// ComImport lets the runtime cast the pointer that OpenLicense returns to this interface.
    /// </summary>
    [ComImport, Guid("E8092DA7-D21D-4813-A96D-BB52C1A957E0"), 
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ILicense
    {
    }
}
