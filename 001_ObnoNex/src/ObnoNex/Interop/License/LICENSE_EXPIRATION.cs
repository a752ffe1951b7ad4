/*
 * Ways a license can expire: none, by usage, by time, or unknown.
 */
namespace ObnoNex.Interop.License
{
    enum LICENSE_EXPIRATION
    {
        LicenseExpiration_Unknown = -1,
        LicenseExpiration_None = 0,
        LicenseExpiration_Usage = 1,
        LicenseExpiration_Timed = 2
    }
}
