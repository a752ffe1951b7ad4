/*
 * Extends the expiration interface with usage-based expiry: read-only use count and limit, plus
 * IncrementUsageLimit, all reached through IUnknown vtable calls.
 */
using System;
using System.Runtime.InteropServices;

namespace ObnoNex.Interop.License
{
    [Guid("91CC1120-5BE8-4DA4-A721-80534518D581"), 
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ILicenseUsageExpiration : ILicenseExpiration
    {
        int UsageCount { get; }

        int UsageLimit { get; }

        void IncrementUsageLimit();
    }
}
