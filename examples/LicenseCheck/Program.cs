/*
 * Shows the licence dialog until the user closes it, prints the flag the dialog reports, then
 * separately prints the licence state that LicenseManager reports afterwards.
 */
using System;
using System.Windows.Forms;
using Galtazo.Tool.Forms;
using Galtazo.Tool.Security;

namespace LicenseCheck
{
    // Does the host program's part: opens the licence dialog, then reports the licence state.
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            // Must run before any control is created, so the dialog picks up the system's visual
            // styles.
            Application.EnableVisualStyles();
            using (var form = new LicenseActivationForm())
            {
                // Blocks until the dialog closes, so LicenseActivated is read only after the user
                // has finished.
                Application.Run(form);
                Console.WriteLine($"LicenseActivated: {form.LicenseActivated}");
            }

            LicenseInfo info = LicenseManager.GetLicenseInfo();
            Console.WriteLine($"Licence valid: {info.IsValid}");
            Console.WriteLine($"Licence kind: {(info.IsTrialLicense ? "trial" : "full")}");
            Console.WriteLine($"Message: {info.ErrorMessage}");
        }
    }
}
