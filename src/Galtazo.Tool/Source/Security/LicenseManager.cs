/*
 * Decides whether the tool may run, using either a stored license key tied to a hardware
 * fingerprint or a time-limited trial. All state lives as named values under one key in the
 * current user's registry hive, with each writer falling back to a small file under the roaming
 * AppData folder when the registry write throws. Readers try the registry first and then the file.
 * IsLicenseValid compares the stored fingerprint with the current one before anything else, then
 * checks the license through LicenseKeyGenerator, and falls back to the trial check whenever no
 * usable license remains.
 */
using System;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace Galtazo.Tool.Security
{
    public static class LicenseManager
    {
        /// <summary>
        /// Opened under Registry.CurrentUser by every reader and writer, so the state is per user
        /// rather than per machine.
        /// </summary>
        private const string REGISTRY_KEY = @"SOFTWARE\Galtazo\Tool";
        private const string LICENSE_VALUE_NAME = "License";
        private const string FINGERPRINT_VALUE_NAME = "Fingerprint";
        private const string TRIAL_START_VALUE_NAME = "TrialStart";
        private const string TRIAL_USED_VALUE_NAME = "TrialUsed";
        /// <summary>
        /// Trial length shared by IsTrialValid and GetTrialInfo; both measure it from the stored
        /// start time.
        /// </summary>
        private const int TRIAL_DAYS = 30;

        public static string GetStoredLicenseKey()
        {
            return GetStoredLicense();
        }

        /// <summary>
        /// The order of checks matters: a stored fingerprint that differs from the current one
        /// deactivates before the license is even read. DeactivateLicense clears the fingerprint
        /// and marks the trial used, so on the next call the fingerprint check is skipped, the
        /// license is empty, and IsTrialValid returns false because of the used flag.
        /// </summary>
        public static bool IsLicenseValid()
        {
            try
            {
                string storedLicense = GetStoredLicense();
                string storedFingerprint = GetStoredFingerprint();
                string currentFingerprint = HardwareFingerprint.GenerateFingerprint();

                // An empty stored fingerprint skips this check, which is the state before any
                // license or trial has been stored.
                if (!string.IsNullOrEmpty(storedFingerprint) && storedFingerprint != currentFingerprint)
                {
                    DeactivateLicense("Hardware change detected");
                    return false;
                }

                if (string.IsNullOrEmpty(storedLicense))
                {
                    return IsTrialValid();
                }

                LicenseValidationResult result = LicenseKeyGenerator.ValidateLicenseKey(
                    storedLicense, 
                    currentFingerprint);

                // A key that no longer validates is removed together with its fingerprint, but the
                // trial values are kept, so the trial can still allow use.
                if (!result.IsValid)
                {
                    ClearLicense();
                    return IsTrialValid();
                }

                return true;
            }
            catch
            {
                // Any exception while reading or validating drops to the trial rule instead of
                // failing outright.
                return IsTrialValid();
            }
        }

        /// <summary>
        /// Has a side effect: when no start time is stored, it records one and reports the trial as
        /// valid, so the first check starts the trial.
        /// </summary>
        public static bool IsTrialValid()
        {
            try
            {
                bool trialUsed = GetTrialUsed();
                if (trialUsed)
                {
                    return false;
                }

                // A start value of the wrong type in the registry, or an unreadable trial.dat,
                // also comes back as null here, which starts a new trial.
                DateTime? startDate = GetTrialStart();
                if (!startDate.HasValue)
                {
                    StartTrial();
                    return true;
                }

                // Compares local time with start plus 30 days inclusively, and does not set the
                // used flag when the period has run out.
                DateTime endDate = startDate.Value.AddDays(TRIAL_DAYS);
                return DateTime.Now <= endDate;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports trial state without starting a trial. Expiry is found by whole remaining days,
        /// and finding it sets the used flag as a side effect.
        /// </summary>
        public static TrialInfo GetTrialInfo()
        {
            try
            {
                bool trialUsed = GetTrialUsed();
                var startDate = GetTrialStart();

                // The used flag wins over any stored start date, so after deactivation the trial
                // reads as expired even if days remain.
                if (trialUsed)
                {
                    return new TrialInfo
                    {
                        IsActive = false,
                        IsExpired = true,
                        Message = "Trial period has been used and expired"
                    };
                }

                if (!startDate.HasValue)
                {
                    return new TrialInfo
                    {
                        IsActive = false,
                        IsExpired = false,
                        Message = "Trial not started",
                        RemainingDays = TRIAL_DAYS
                    };
                }

                DateTime endDate = startDate.Value.AddDays(TRIAL_DAYS);
                // The cast truncates toward zero: a start 29.5 days ago leaves 0.5 days, which
                // becomes 0 and takes the expired branch below, while IsTrialValid would still
                // return true at that moment.
                int remainingDays = (int)(endDate - DateTime.Now).TotalDays;

                if (remainingDays <= 0)
                {
                    MarkTrialAsUsed();
                    return new TrialInfo
                    {
                        IsActive = false,
                        IsExpired = true,
                        Message = "Trial period has expired"
                    };
                }

                // StartDate and EndDate are filled only in this active case; the other results
                // leave them null and RemainingDays at 0 unless set.
                return new TrialInfo
                {
                    IsActive = true,
                    IsExpired = false,
                    StartDate = startDate.Value,
                    EndDate = endDate,
                    RemainingDays = remainingDays,
                    Message = $"Trial active - {remainingDays} days remaining"
                };
            }
            catch
            {
                return new TrialInfo
                {
                    IsActive = false,
                    IsExpired = true,
                    Message = "Error checking trial status"
                };
            }
        }

        /// <summary>
        /// Stores the current fingerprint along with the start time, so a later IsLicenseValid on
        /// different hardware deactivates even without a license. Failures are swallowed.
        /// </summary>
        public static void StartTrial()
        {
            try
            {
                string fingerprint = HardwareFingerprint.GenerateFingerprint();
                StoreTrialStart(DateTime.Now);
                StoreFingerprint(fingerprint);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Removes the license and fingerprint, blocks the trial, then appends a timestamped line
        /// with the reason to deactivation.log. A failure at any step ends the method quietly and
        /// skips the remaining steps.
        /// </summary>
        public static void DeactivateLicense(string reason = "License deactivated")
        {
            try
            {
                ClearLicense();
                MarkTrialAsUsed();

                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string logDir = Path.Combine(appData, "Galtazo", "Tool");
                Directory.CreateDirectory(logDir);

                string logFile = Path.Combine(logDir, "deactivation.log");
                File.AppendAllText(logFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {reason}\n");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Validates against this machine's fingerprint and persists key and fingerprint only on
        /// success, so an invalid key leaves earlier state untouched.
        /// </summary>
        public static LicenseValidationResult ValidateAndStoreLicense(string licenseKey)
        {
            try
            {
                string fingerprint = HardwareFingerprint.GenerateFingerprint();
                LicenseValidationResult result = LicenseKeyGenerator.ValidateLicenseKey(licenseKey, fingerprint);

                if (result.IsValid)
                {
                    StoreLicense(licenseKey);
                    StoreFingerprint(fingerprint);
                }

                return result;
            }
            catch (Exception ex)
            {
                // Exceptions from fingerprinting, validation or storage all come back as an
                // invalid result carrying the exception message.
                return new LicenseValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"Error storing license: {ex.Message}"
                };
            }
        }

        public static string GetHardwareFingerprint()
        {
            return HardwareFingerprint.GenerateFingerprint();
        }

        /// <summary>
        /// Read-mostly status for display: unlike IsLicenseValid it does not compare with the
        /// stored fingerprint or clear an invalid key, though the trial path can still set the used
        /// flag through GetTrialInfo.
        /// </summary>
        public static LicenseInfo GetLicenseInfo()
        {
            try
            {
                string storedLicense = GetStoredLicense();
                string currentFingerprint = HardwareFingerprint.GenerateFingerprint();

                if (string.IsNullOrEmpty(storedLicense))
                {
                    var trialInfo = GetTrialInfo();
                    // For trials, IsValid mirrors IsActive, and the message is the fixed trial
                    // text only when the trial is active.
                    return new LicenseInfo
                    {
                        IsValid = trialInfo.IsActive,
                        ErrorMessage = trialInfo.IsActive ? "Using trial license" : trialInfo.Message,
                        HardwareFingerprint = currentFingerprint,
                        IsTrialLicense = true,
                        TrialInfo = trialInfo
                    };
                }

                LicenseValidationResult result = LicenseKeyGenerator.ValidateLicenseKey(storedLicense, currentFingerprint);

                return new LicenseInfo
                {
                    IsValid = result.IsValid,
                    ErrorMessage = result.ErrorMessage,
                    ExpirationDate = result.ExpirationDate,
                    CustomerEmail = result.CustomerEmail,
                    HardwareFingerprint = currentFingerprint,
                    IsTrialLicense = false
                };
            }
            catch (Exception ex)
            {
                return new LicenseInfo
                {
                    IsValid = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// On a registry failure the key goes to license.lic as Base64 of its UTF-8 bytes, the
        /// encoding GetStoredLicense reverses. An exception from the file write itself propagates
        /// to the caller.
        /// </summary>
        private static void StoreLicense(string licenseKey)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                {
                    key.SetValue(LICENSE_VALUE_NAME, licenseKey, RegistryValueKind.String);
                }
            }
            catch
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string licenseDir = Path.Combine(appData, "Galtazo", "Tool");
                Directory.CreateDirectory(licenseDir);

                string licenseFile = Path.Combine(licenseDir, "license.lic");
                File.WriteAllText(licenseFile, Convert.ToBase64String(Encoding.UTF8.GetBytes(licenseKey)));
            }
        }

        /// <summary>
        /// Same fallback scheme as StoreLicense, writing fp.dat.
        /// </summary>
        private static void StoreFingerprint(string fingerprint)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                {
                    key.SetValue(FINGERPRINT_VALUE_NAME, fingerprint, RegistryValueKind.String);
                }
            }
            catch
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string fingerprintDir = Path.Combine(appData, "Galtazo", "Tool");
                Directory.CreateDirectory(fingerprintDir);

                string fingerprintFile = Path.Combine(fingerprintDir, "fp.dat");
                File.WriteAllText(fingerprintFile, Convert.ToBase64String(Encoding.UTF8.GetBytes(fingerprint)));
            }
        }

        /// <summary>
        /// The file is consulted only when the registry key is missing or opening it throws. If the
        /// key exists, its License value is returned directly, which is null when the value is
        /// absent or not a string, even if license.lic exists.
        /// </summary>
        private static string GetStoredLicense()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        return key.GetValue(LICENSE_VALUE_NAME) as string;
                    }
                }
            }
            catch
            {
            }

            // A corrupt license.lic makes FromBase64String throw, which is swallowed and gives
            // null.
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string licenseFile = Path.Combine(appData, "Galtazo", "Tool", "license.lic");

                if (File.Exists(licenseFile))
                {
                    string encodedLicense = File.ReadAllText(licenseFile);
                    return Encoding.UTF8.GetString(Convert.FromBase64String(encodedLicense));
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Same lookup order and null results as GetStoredLicense, using the Fingerprint value and
        /// fp.dat.
        /// </summary>
        private static string GetStoredFingerprint()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        return key.GetValue(FINGERPRINT_VALUE_NAME) as string;
                    }
                }
            }
            catch
            {
            }

            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string fingerprintFile = Path.Combine(appData, "Galtazo", "Tool", "fp.dat");

                if (File.Exists(fingerprintFile))
                {
                    string encodedFingerprint = File.ReadAllText(fingerprintFile);
                    return Encoding.UTF8.GetString(Convert.FromBase64String(encodedFingerprint));
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// ToBinary keeps the DateTime kind along with the ticks, so the local start time comes
        /// back the same through FromBinary.
        /// </summary>
        private static void StoreTrialStart(DateTime startDate)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                {
                    key.SetValue(TRIAL_START_VALUE_NAME, startDate.ToBinary(), RegistryValueKind.QWord);
                }
            }
            catch
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string trialDir = Path.Combine(appData, "Galtazo", "Tool");
                Directory.CreateDirectory(trialDir);

                string trialFile = Path.Combine(trialDir, "trial.dat");
                // The fallback file holds the 8 bytes of the binary date in Base64, decoded with
                // BitConverter.ToInt64 in GetTrialStart.
                File.WriteAllText(trialFile, Convert.ToBase64String(BitConverter.GetBytes(startDate.ToBinary())));
            }
        }

        /// <summary>
        /// Unlike the string readers, a registry value that is present but not a long falls through
        /// to the trial.dat file rather than returning at once.
        /// </summary>
        private static DateTime? GetTrialStart()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(TRIAL_START_VALUE_NAME);
                        if (value is long binaryDate)
                        {
                            return DateTime.FromBinary(binaryDate);
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string trialFile = Path.Combine(appData, "Galtazo", "Tool", "trial.dat");

                if (File.Exists(trialFile))
                {
                    string encodedDate = File.ReadAllText(trialFile);
                    long binaryDate = BitConverter.ToInt64(Convert.FromBase64String(encodedDate), 0);
                    return DateTime.FromBinary(binaryDate);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Sets a flag that nothing in this class clears; the fallback marker file's presence alone
        /// means used.
        /// </summary>
        private static void MarkTrialAsUsed()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY))
                {
                    key.SetValue(TRIAL_USED_VALUE_NAME, true, RegistryValueKind.DWord);
                }
            }
            catch
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string trialDir = Path.Combine(appData, "Galtazo", "Tool");
                Directory.CreateDirectory(trialDir);

                string trialUsedFile = Path.Combine(trialDir, "trial_used.dat");
                File.WriteAllText(trialUsedFile, "1");
            }
        }

        /// <summary>
        /// A registry int decides directly, with any nonzero value meaning used. Otherwise the
        /// result is only whether trial_used.dat exists, whatever its content.
        /// </summary>
        private static bool GetTrialUsed()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(TRIAL_USED_VALUE_NAME);
                        if (value is int intValue)
                        {
                            return intValue != 0;
                        }
                    }
                }
            }
            catch
            {
            }

            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string trialUsedFile = Path.Combine(appData, "Galtazo", "Tool", "trial_used.dat");
                return File.Exists(trialUsedFile);
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Removes the license and fingerprint from both registry and files, leaving the trial
        /// start and used flag in place. DeleteValue with false does not throw for a value that is
        /// already absent.
        /// </summary>
        private static void ClearLicense()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY, true))
                {
                    if (key != null)
                    {
                        key.DeleteValue(LICENSE_VALUE_NAME, false);
                        key.DeleteValue(FINGERPRINT_VALUE_NAME, false);
                    }
                }
            }
            catch
            {
            }

            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string licenseDir = Path.Combine(appData, "Galtazo", "Tool");
                string licenseFile = Path.Combine(licenseDir, "license.lic");
                string fingerprintFile = Path.Combine(licenseDir, "fp.dat");

                if (File.Exists(licenseFile)) File.Delete(licenseFile);
                if (File.Exists(fingerprintFile)) File.Delete(fingerprintFile);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Result of GetLicenseInfo. ExpirationDate and CustomerEmail come only from a validated key,
    /// and TrialInfo is set only on the trial path.
    /// </summary>
    public class LicenseInfo
    {
        public bool IsValid { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string CustomerEmail { get; set; }
        public string HardwareFingerprint { get; set; }
        public bool IsTrialLicense { get; set; }
        public TrialInfo TrialInfo { get; set; }
    }

    /// <summary>
    /// Result of GetTrialInfo. IsActive and IsExpired are both false only when no trial has started
    /// yet.
    /// </summary>
    public class TrialInfo
    {
        public bool IsActive { get; set; }
        public bool IsExpired { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int RemainingDays { get; set; }
        public string Message { get; set; }
    }
}
