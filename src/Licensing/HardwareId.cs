/*
 * Builds a per-machine identifier. It takes the physical address of the first up, non-loopback
 * network adapter, or a fixed marker if enumeration throws or finds none, appends a suffix,
 * uppercases the text, hashes it with SHA-256 and returns a short hex prefix of the hash.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace TorsaNix.Licensing
{
    internal static class HardwareId
    {
        public static string Read()
        {
            string mac = "NOMAC";
            try
            {
                var all = NetworkInterface.GetAllNetworkInterfaces();
                for (int i = 0; i < all.Length; i++)
                {
                    var n = all[i];
                    if (n.OperationalStatus != OperationalStatus.Up) continue;
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    var pa = n.GetPhysicalAddress();
                    if (pa == null) continue;
                    mac = pa.ToString();
                    // An empty address still overwrites the marker, and the search then moves on,
                    // so if every candidate is empty the hashed text starts with an empty address.
                    if (!string.IsNullOrEmpty(mac)) break;
                }
            }
            catch { }

            string s = (mac + "|C").ToUpperInvariant();
            try
            {
                using (var sha = SHA256.Create())
                {
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(s));
                    var sb = new StringBuilder();
                    // Keeping 12 of the 32 hash bytes, each written as two uppercase hex digits,
                    // gives a 24-character result; for example, a byte of 10 becomes 0A.
                    for (int i = 0; i < 12 && i < hash.Length; i++)
                        sb.Append(hash[i].ToString("X2"));
                    return sb.ToString();
                }
            }
            catch { return "HW-UNKNOWN"; }
        }
    }
}
