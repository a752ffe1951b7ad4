using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ObnoNex.Interop.License
{
    /// <summary>
    /// ComImport with this CLSID makes new create the COM object; the method has no managed body.
    /// </summary>
    [ComImport, ClassInterface(ClassInterfaceType.None), Guid("F5AF5C21-EF27-4290-959F-DD367B9D29AF")]
    class LicenseFactoryClass : ILicenseFactory
    {
        /// <summary>
        /// The product name is marshalled as a wide null-terminated string for the call only.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern ILicense OpenLicense([MarshalAs(UnmanagedType.LPWStr), In]string productName, ref Guid licenseGuid);
    }
}
