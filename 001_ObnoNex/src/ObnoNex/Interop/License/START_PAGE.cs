/*
 * Start pages passed to ILicenseUI2.Show. Each value is set explicitly and the values leave gaps,
 * so they must not be renumbered.
 */
namespace ObnoNex.Interop.License
{
    enum START_PAGE
    {
        ActivationSerial = 101,
        ActivationManual = 102,
        ActivationUsageNag = 113,
        ActivationPurchase = 114,
        ActivationUsageExpired = 115,
        Deactivation = 116,
        ActivationCodesOtherComputer = 125,
        ActivationCodesThisComputer = 126,
        ActivationCodesPhone = 127
    }
}
