/*
 * Binds a COM class, created with new in Program, to managed methods. Each method is an extern
 * internal call that the runtime forwards to the COM object rather than running managed code. The
 * two Show overloads match the ones declared on ILicenseUI and ILicenseUI2.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace ObnoNex.Interop.License
{
    [ComImport, ClassInterface(ClassInterfaceType.None), Guid("7FF86C9C-A218-4B3C-AC23-4A6C254F8AC2")]
    class LicenseUIClass : LicenseUI2
    {
        /// <summary>
        /// Subtext strings cross to COM as wide-character string pointers.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void TrialSubtext([MarshalAs(UnmanagedType.LPWStr), In]string subtext);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void ExpiredSubtext([MarshalAs(UnmanagedType.LPWStr), In]string subtext);
        
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Show(IntPtr hwndOwner, [In]ILicense license);
        
        /// <summary>
        /// Program reaches this overload through ILicenseUI2 and passes a start page.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Show(IntPtr hwndOwner, [In]ILicense license, START_PAGE startPage);
    }
}
