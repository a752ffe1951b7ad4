/*
 * Adds IncrementUsageCount to the usage expiration interface under its own COM GUID.
 */
using System;
using System.Runtime.InteropServices;

namespace ObnoNex.Interop.License
{
    [Guid("39619618-3B1C-4C66-A2A1-9070AB1A56CC")]
    interface ILicenseUsageExpiration2 : ILicenseUsageExpiration
    {
        void IncrementUsageCount();
    }
}
