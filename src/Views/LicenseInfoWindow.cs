/*
 * Holds license details for display, with defaults of a not-activated status, no expiry date, and
 * dashes for registrant, company and machine id.
 */
using System;
using System.Windows;

namespace TelneVan.Views
{
    public sealed class LicenseInfoWindow
    {
        public string Status { get; set; } = "NOT ACTIVATED";
        public DateTime? ExpiryDate { get; set; }
        public string RegisteredTo { get; set; } = "-";
        public string Company { get; set; } = "-";
        public string MachineId { get; set; } = "-";
    }
}
