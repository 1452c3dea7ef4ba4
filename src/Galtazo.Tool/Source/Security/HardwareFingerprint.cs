/*
 * Builds a short machine identifier by hashing the machine name, processor count, OS platform and
 * OS bitness with SHA-256. The same machine and setup yield the same string, and changing any of
 * those values almost surely yields a different one.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Galtazo.Tool.Security
{
    public static class HardwareFingerprint
    {
        public static string GenerateFingerprint()
        {
            string machineData = string.Join("|",
                Environment.MachineName,
                Environment.ProcessorCount,
                Environment.OSVersion.Platform,
                Environment.Is64BitOperatingSystem);

            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(machineData));
                // Keeps only the first 8 of the 32 hash bytes, as 16 uppercase hex digits with the
                // dashes removed; for example, 1A2B3C4D5E6F7081 becomes 1A2B-3C4D-5E6F-7081.
                string hex = BitConverter.ToString(hash, 0, 8).Replace("-", "");
                return string.Join("-", hex.Substring(0, 4), hex.Substring(4, 4), hex.Substring(8, 4), hex.Substring(12, 4));
            }
        }
    }
}
