/*
 * Explicit numbers keep each license state's value fixed regardless of member order.
 */
namespace TelneVan.Licensing
{
    public enum LicenseStatus
    {
        Perpetual = 0,
        TrialActive = 1,

        NeedActivation = 2,

        Expired = 3,
        Blocked = 4,

        InternetRequired = 5,
        Error = 6,

        Active = 7,
        TamperedOrReinstall = 8
    }
}
