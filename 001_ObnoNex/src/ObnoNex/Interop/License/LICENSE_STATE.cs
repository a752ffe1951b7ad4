/*
 * License states, where zero is active and negative values mark invalid or expired.
 */
namespace ObnoNex.Interop.License
{
    enum LICENSE_STATE
    {
        LicenseState_Expired = -2,
        LicenseState_Invalid = -1,
        LicenseState_Active = 0
    }
}
