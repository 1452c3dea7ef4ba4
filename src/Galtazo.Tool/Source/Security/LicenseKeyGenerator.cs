/*
 * Checks licence keys offline. The key's email, fingerprint and date must carry an RSA signature
 * that verifies against the embedded public key, must name this machine's fingerprint, and must
 * not be past its date. The checks run in a fixed order (format, signature, machine, expiry), so
 * the message names the first check that fails. Every outcome, including unexpected exceptions, is
 * returned as a LicenseValidationResult instead of being thrown.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Galtazo.Tool.Security
{
    public static class LicenseKeyGenerator
    {
        // The vendor's public key; licence keys are signed with its private half, which the vendor alone holds.
        private const string PUBLIC_KEY_XML =
            "<RSAKeyValue><Modulus>szXP/8GN3uIi86oRdvMdVi7Gy1gAv0Lf1kQjwbCiMrNq3JzbOeyKmBNMgtb4Hxv8RH4GvJmF2SVj0ZdLZeg6mzYEA7Dywc3xPlPkMBnjoxgb5H50Og8cuWD8csSrmQg36lZ6abqjD6w4M940dKJ1wNrgaF2Chtuld/w2lGLhhat/r0mr86oHMaQf65brS9ZUYqSbAxNJRhy531Xs6lutW5XcI1Oi1yATY4y5sWTW4za0JceMbrIo4+qiRoquwqkZsFNijxGM6XKrhXHi/Zf3C1GiHWLtvjwJIIA8M/NEcs6BhRvTnnI/lsrRvN38BnfVu3DNBHWRMBThQ98aJ4bAgw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Parsed exactly with the invariant culture, so a date such as 31/12/2099 fails as a
        /// format error.
        /// </summary>
        private const string DATE_FORMAT = "yyyy-MM-dd";

        // Key format: email|fingerprint|yyyy-MM-dd|base64 RSA-SHA256 signature of "email|fingerprint|yyyy-MM-dd"
        public static LicenseValidationResult ValidateLicenseKey(string licenseKey, string fingerprint)
        {
            try
            {
                // A null key becomes empty and surrounding whitespace is dropped. An email that
                // contains '|' splits into more than four parts and fails the format check.
                string[] parts = (licenseKey ?? "").Trim().Split('|');
                if (parts.Length != 4 ||
                    !DateTime.TryParseExact(parts[2], DATE_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expirationDate))
                {
                    return Failed("License key is empty or not in the correct format");
                }

                // Rebuilds the exact signed text from the first three parts, so any change to the
                // email, fingerprint or date, even in letter case, breaks the signature.
                byte[] signedData = Encoding.UTF8.GetBytes(string.Join("|", parts[0], parts[1], parts[2]));
                byte[] signature;
                // Bad base64 returns the same message as a wrong part count, so callers cannot
                // tell the two apart.
                try
                {
                    signature = Convert.FromBase64String(parts[3]);
                }
                catch (FormatException)
                {
                    return Failed("License key is empty or not in the correct format");
                }

                // The signature is checked before the machine and the date, so a key carrying this
                // machine's fingerprint but signed by no one fails here.
                if (!VerifySignature(signedData, signature))
                {
                    return Failed("License key signature is invalid");
                }

                // Ordinal, case-sensitive comparison. A null fingerprint argument fails here for
                // any correctly signed key.
                if (parts[1] != fingerprint)
                {
                    return Failed("License key was issued for another machine");
                }

                // The expiry day itself still validates. A key dated 2030-05-10 passes on that day
                // and fails from 2030-05-11, measured by local date.
                if (expirationDate < DateTime.Today)
                {
                    return Failed($"License key expired on {expirationDate:yyyy-MM-dd}");
                }

                return new LicenseValidationResult
                {
                    IsValid = true,
                    ExpirationDate = expirationDate,
                    CustomerEmail = parts[0]
                };
            }
            catch (Exception ex)
            {
                // Catches whatever the explicit checks did not, so callers never see an exception
                // from this method.
                return Failed($"Error validating license: {ex.Message}");
            }
        }

        private static bool VerifySignature(byte[] data, byte[] signature)
        {
            try
            {
                // A fresh provider on each call loads only the public half, so it can verify
                // signatures but never create them.
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PUBLIC_KEY_XML);
                    // Hashes the data with SHA-256 and checks the signature against it using
                    // PKCS#1 v1.5 padding.
                    return rsa.VerifyData(data, "SHA256", signature);
                }
            }
            catch (CryptographicException)
            {
                // Cryptographic errors count as a failed verification rather than propagating.
                return false;
            }
        }

        private static LicenseValidationResult Failed(string message)
        {
            return new LicenseValidationResult
            {
                IsValid = false,
                ErrorMessage = message
            };
        }
    }

    /// <summary>
    /// ExpirationDate and CustomerEmail are filled only on success; ErrorMessage is filled only on
    /// failure.
    /// </summary>
    public class LicenseValidationResult
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string CustomerEmail { get; set; }
    }
}
