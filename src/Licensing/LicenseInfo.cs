/*
 * Holds license details. A new instance reads as TRIAL, with empty names and no expiry date.
 */
namespace TelneVan.Licensing
{
    public class LicenseInfo
    {
        public string Status { get; set; } = "TRIAL";
        public string RegisteredTo { get; set; } = "";
        public string Company { get; set; } = "";
        public System.DateTime? ExpiryDate { get; set; }
        public string? ServerTimeUtc { get; set; }
    }
}
