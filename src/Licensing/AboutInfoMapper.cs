/*
 * Returns the given LicenseInfo unchanged, as the same instance, with no mapping applied.
 */
namespace TelneVan.Licensing;

public static class AboutInfoMapper
{
    public static LicenseInfo FromStatus(LicenseInfo about) => about;
}
