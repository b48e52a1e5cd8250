using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TelneVan.Licensing
{
    /// <summary>
    /// Names this computer for the licence server: a SHA-256 hex of the Windows MachineGuid, or of
    /// the machine name where that cannot be read, so every call on one computer gives the same id.
    /// </summary>
    public static class MachineIdProvider
    {
        public static string GetMachineId()
        {
            string source = Environment.MachineName;
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    source = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string ?? source;
                }
                catch
                {
                    // an unreadable registry keeps the machine name
                }
            }
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)));
        }
    }
}
