/*
 * xUnit tests that drive LicenseManager and LicenseActivationForm against the real per-user
 * registry and app-data folder. Parallel runs are turned off for the whole assembly because every
 * case shares that machine state. Cases seed state by writing registry values or files directly,
 * then assert what LicenseManager reads back, clears, expires or logs, and what the form shows.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Galtazo.Tool.Forms;
using Galtazo.Tool.Security;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galtazo.Tool.Tests
{
    // Each case starts and ends with none of what LicenseManager stores: its registry key and its app-data folder.
    public abstract class LicenseStateTest : IDisposable
    {
        /// <summary>
        /// Lives under HKEY_CURRENT_USER, so writing and deleting it needs no administrator rights.
        /// </summary>
        protected const string RegistryKeyPath = @"SOFTWARE\Galtazo\Tool";
        protected static readonly string StateDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Galtazo", "Tool");

        /// <summary>
        /// xUnit builds a new instance for each case and disposes it afterwards, so these two calls
        /// bracket every test.
        /// </summary>
        protected LicenseStateTest() => ResetLicenseState();

        public void Dispose() => ResetLicenseState();

        private static void ResetLicenseState()
        {
            // Passing false makes a missing key a no-op, so cleanup also works on a clean machine.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryKeyPath, false);
            if (Directory.Exists(StateDir)) Directory.Delete(StateDir, true);
        }

        /// <summary>
        /// Creates the key if it is absent. The explicit kind matters: TrialStart is written as a
        /// QWord holding DateTime.ToBinary.
        /// </summary>
        protected static void StoreValue(string name, object value, RegistryValueKind kind)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath))
            {
                key.SetValue(name, value, kind);
            }
        }
    }

    public class LicenseManagerTests : LicenseStateTest
    {
        [Fact]
        public void LicenseGateStartsTrialOnCleanState()
        {
            // On a clean state, this first call starts the trial and reports the licence as valid.
            Assert.True(LicenseManager.IsLicenseValid());

            LicenseInfo info = LicenseManager.GetLicenseInfo();
            Assert.True(info.IsValid);
            Assert.True(info.IsTrialLicense);
            Assert.True(info.TrialInfo.IsActive);
            // Compares only the dates, so the time elapsed during the run cannot fail the check;
            // the expected end is 30 days from today.
            Assert.Equal(DateTime.Now.AddDays(30).Date, info.TrialInfo.EndDate.Value.Date);
        }

        [Fact]
        public void StoredKeyThatFailsValidationIsClearedFromFileFallbackAndTrialTakesOver()
        {
            Directory.CreateDirectory(StateDir);
            // The file fallback holds the key base64-encoded, and no registry value exists, so
            // GetStoredLicenseKey must read this file and decode it.
            File.WriteAllText(Path.Combine(StateDir, "license.lic"), Convert.ToBase64String(Encoding.UTF8.GetBytes("stale-key")));
            Assert.Equal("stale-key", LicenseManager.GetStoredLicenseKey());

            // "stale-key" fails the format check, yet the call still returns true because the
            // stored key is cleared and a trial takes over.
            Assert.True(LicenseManager.IsLicenseValid());

            Assert.Null(LicenseManager.GetStoredLicenseKey());
            Assert.True(LicenseManager.GetTrialInfo().IsActive);
        }

        [Fact]
        public void TrialStartedMoreThanThirtyDaysAgoHasExpired()
        {
            // Puts the trial start 31 days back, one day past the 30-day trial.
            StoreValue("TrialStart", DateTime.Now.AddDays(-31).ToBinary(), RegistryValueKind.QWord);

            Assert.False(LicenseManager.IsTrialValid());
            TrialInfo trial = LicenseManager.GetTrialInfo();
            Assert.True(trial.IsExpired);
            Assert.False(trial.IsActive);
            Assert.Equal("Trial period has been used and expired", LicenseManager.GetTrialInfo().Message);
            Assert.False(LicenseManager.IsLicenseValid());
        }

        [Fact]
        public void HardwareChangeEndsTrialAndIsLogged()
        {
            LicenseManager.StartTrial();
            // Replaces the fingerprint saved when the trial began, so it no longer matches this
            // machine's fingerprint.
            StoreValue("Fingerprint", "0000-0000-0000-0000", RegistryValueKind.String);

            Assert.False(LicenseManager.IsLicenseValid());

            Assert.True(LicenseManager.GetTrialInfo().IsExpired);
            Assert.Contains("Hardware change detected", File.ReadAllText(Path.Combine(StateDir, "deactivation.log")));
        }

        [Fact]
        public void DeactivationClearsLicenseEndsTrialAndLogsReason()
        {
            // Seeds a stored licence directly, bypassing validation, so deactivation has something
            // to clear.
            StoreValue("License", "stored-key", RegistryValueKind.String);

            LicenseManager.DeactivateLicense("Moved to a new computer");

            Assert.Null(LicenseManager.GetStoredLicenseKey());
            Assert.False(LicenseManager.IsTrialValid());
            Assert.Contains("Moved to a new computer", File.ReadAllText(Path.Combine(StateDir, "deactivation.log")));
        }

        [Fact]
        public void ActivationRefusesKeysWithoutVendorSignatureAndStoresNothing()
        {
            // The key has the correct shape, this machine's fingerprint and a future date, but
            // signature bytes that were never produced by signing. It therefore passes every
            // format check and can only fail at the signature.
            string forgedKey = $"buyer@example.com|{LicenseManager.GetHardwareFingerprint()}|2099-12-31|{Convert.ToBase64String(new byte[256])}";
            string formatError = LicenseManager.ValidateAndStoreLicense("").ErrorMessage;
            // An empty key and a key with bad base64 share one message, which serves as the
            // baseline showing that the unsigned key fails for a different reason.
            Assert.Equal(formatError, LicenseManager.ValidateAndStoreLicense("a@b.c|FP|2099-12-31|not base64!").ErrorMessage);

            LicenseValidationResult forged = LicenseManager.ValidateAndStoreLicense(forgedKey);
            Assert.False(forged.IsValid);
            Assert.NotEqual(formatError, forged.ErrorMessage);
            Assert.Contains("signature", forged.ErrorMessage);

            // A refused key must leave nothing in storage.
            Assert.Null(LicenseManager.GetStoredLicenseKey());
        }

        [Fact]
        public void FingerprintIsStableAndInGroupsOfFourHexDigits()
        {
            string fingerprint = LicenseManager.GetHardwareFingerprint();

            Assert.Equal(fingerprint, LicenseManager.GetHardwareFingerprint());
            // Uppercase only, matching what BitConverter produces.
            Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", fingerprint);
        }
    }

    public class LicenseActivationFormTests : LicenseStateTest
    {
        /// <summary>
        /// Searches nested controls too, and throws if no control has that name.
        /// </summary>
        private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

        [Fact]
        public void OpensWithFingerprintAndNoLicense()
        {
            using (var form = new LicenseActivationForm())
            {
                Assert.Equal(LicenseManager.GetHardwareFingerprint(), Find<TextBox>(form, "FingerprintTextBox").Text);
                Assert.StartsWith("Status: No License", Find<Label>(form, "CurrentLicenseLabel").Text);
                Assert.True(Find<Button>(form, "StartTrialButton").Enabled);
            }
        }

        [Fact]
        public void ShowsActiveTrial()
        {
            LicenseManager.StartTrial();

            using (var form = new LicenseActivationForm())
            {
                Assert.StartsWith("Status: Trial License Active", Find<Label>(form, "CurrentLicenseLabel").Text);
                Assert.False(Find<Button>(form, "StartTrialButton").Enabled);
            }
        }

        [Fact]
        public void ActivateShowsWhyAKeyIsRefused()
        {
            using (var form = new LicenseActivationForm())
            {
                // Showing the form makes its buttons visible, which PerformClick requires before
                // it raises Click.
                form.Show();
                Button activate = null;
                // Finds the button by its caption among the form's direct children only.
                foreach (Control control in form.Controls)
                {
                    if (control.Text == "Activate License") activate = (Button)control;
                }
                Label status = Find<Label>(form, "StatusLabel");

                // With the key box still empty, the form prompts for a key instead of attempting
                // validation.
                activate.PerformClick();
                Assert.Equal("Please enter a license key.", status.Text);

                // "garbage" splits into one part and fails the format check, so the failure reason
                // follows the prefix.
                Find<TextBox>(form, "LicenseTextBox").Text = "garbage";
                activate.PerformClick();
                Assert.StartsWith("Activation failed: ", status.Text);
                Assert.False(form.LicenseActivated);
            }
        }
    }
}
