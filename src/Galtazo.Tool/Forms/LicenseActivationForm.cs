/*
 * Shows a fixed-size dialog where the user sees the machine's hardware fingerprint, enters a
 * license key, starts a trial, saves a deactivation/transfer request or opens a purchase page.
 * InitializeComponent builds every control in code and names the ones that are later read or
 * updated. The handlers then find those controls again with Controls.Find by name instead of
 * keeping fields. All license state comes from the static LicenseManager, and after a successful
 * trial start or activation, LoadLicenseInfo re-reads it to refresh the info box and the trial and
 * deactivate buttons.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Galtazo.Tool.Security;

namespace Galtazo.Tool.Forms
{
    public class LicenseActivationForm : Form
    {
        /// <summary>
        /// Trial length in days, used only in the status text shown when a trial is still
        /// available.
        /// </summary>
        private const int TRIAL_DAYS = 30;
        /// <summary>
        /// Set true only after a key validates in ActivateButton_Click and reset to false after a
        /// failed attempt, so code outside the form can read the outcome.
        /// </summary>
        public bool LicenseActivated { get; private set; } = false;

        public LicenseActivationForm()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because LoadLicenseInfo looks its controls up by
            // name and would find none before they are added.
            LoadLicenseInfo();
        }

        /// <summary>
        /// Places controls at absolute pixel positions on a 546-wide form. The three action buttons
        /// are each 140 wide and sit at x = 30, 30 + 140 + 16 = 186 and 30 + 2 * (140 + 16) = 342.
        /// The fingerprint box is filled once here from LicenseManager and is read-only.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.Text = "Galtazo Tool - License Activation";
            this.Size = new System.Drawing.Size(546, 500);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = System.Drawing.Color.FromArgb(245, 247, 250);
            this.Padding = new Padding(0, 10, 0, 10);

            // Header
            var headerLabel = new Label
            {
                Text = "Galtazo Tool License Activation",
                Font = new System.Drawing.Font("Calibri", 16, System.Drawing.FontStyle.Bold),
                Location = new System.Drawing.Point(0, 18),
                Size = new System.Drawing.Size(546, 36),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                ForeColor = System.Drawing.Color.FromArgb(26, 35, 126)
            };
            this.Controls.Add(headerLabel);

            // Fingerprint row
            var fingerprintLabel = new Label
            {
                Text = "Hardware Fingerprint:",
                Location = new System.Drawing.Point(30, 70),
                Size = new System.Drawing.Size(140, 28),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = new System.Drawing.Font("Calibri", 10, System.Drawing.FontStyle.Regular)
            };
            this.Controls.Add(fingerprintLabel);

            var fingerprintTextBox = new TextBox
            {
                Name = "FingerprintTextBox",
                Location = new System.Drawing.Point(189, 70),
                Size = new System.Drawing.Size(241, 28),
                ReadOnly = true,
                BackColor = System.Drawing.Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Font = new System.Drawing.Font("Calibri", 10),
                Text = LicenseManager.GetHardwareFingerprint()
            };
            this.Controls.Add(fingerprintTextBox);

            var copyButton = new Button
            {
                Text = "Copy",
                Location = new System.Drawing.Point(441, 70),
                Size = new System.Drawing.Size(63, 28),
                BackColor = System.Drawing.Color.FromArgb(232, 240, 254),
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Calibri", 9, System.Drawing.FontStyle.Bold),
                ForeColor = System.Drawing.Color.FromArgb(26, 35, 126),
                FlatAppearance = { BorderSize = 0 }
            };
            copyButton.Click += (s, e) => {
                Clipboard.SetText(fingerprintTextBox.Text);
                MessageBox.Show("Hardware fingerprint copied to clipboard!", "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            this.Controls.Add(copyButton);

            // License key row
            var licenseLabel = new Label
            {
                Text = "License Key:",
                Location = new System.Drawing.Point(30, 120),
                Size = new System.Drawing.Size(140, 28),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = new System.Drawing.Font("Calibri", 10, System.Drawing.FontStyle.Regular)
            };
            this.Controls.Add(licenseLabel);

            var licenseTextBox = new TextBox
            {
                Name = "LicenseTextBox",
                Location = new System.Drawing.Point(189, 120),
                Size = new System.Drawing.Size(241, 28), // match width with fingerprint textbox
                Font = new System.Drawing.Font("Calibri", 10),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = System.Drawing.Color.White
            };
            this.Controls.Add(licenseTextBox);

            // Status label under license, spans full width
            var statusLabel = new Label
            {
                Name = "StatusLabel",
                Location = new System.Drawing.Point(30, 160),
                Size = new System.Drawing.Size(472, 40),
                TextAlign = System.Drawing.ContentAlignment.TopLeft,
                ForeColor = System.Drawing.Color.Red,
                Font = new System.Drawing.Font("Calibri", 9, System.Drawing.FontStyle.Regular)
            };
            this.Controls.Add(statusLabel);

            // License info group box
            var infoGroupBox = new GroupBox
            {
                Text = "Current License Information",
                Location = new System.Drawing.Point(30, 210),
                Size = new System.Drawing.Size(472, 90),   // width minus left/right margin
                Font = new System.Drawing.Font("Calibri", 10, System.Drawing.FontStyle.Bold),
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.FromArgb(26, 35, 126)
            };

            var licenseInfoLabel = new Label
            {
                Name = "CurrentLicenseLabel",
                Location = new System.Drawing.Point(10, 25),
                Size = new System.Drawing.Size(452, 55),
                TextAlign = System.Drawing.ContentAlignment.TopLeft,
                Font = new System.Drawing.Font("Calibri", 9, System.Drawing.FontStyle.Regular),
                ForeColor = System.Drawing.Color.Black,
                BackColor = System.Drawing.Color.White
            };
            infoGroupBox.Controls.Add(licenseInfoLabel);
            this.Controls.Add(infoGroupBox);

            // Buttons
            int buttonsTop = 320;
            int buttonHeight = 36;
            int margin = 16;
            int buttonWidth = 140;

            var startTrialButton = new Button
            {
                Name = "StartTrialButton",
                Text = "Start 30-Day Trial",
                Location = new System.Drawing.Point(30, buttonsTop),
                Size = new System.Drawing.Size(buttonWidth, buttonHeight),
                BackColor = System.Drawing.Color.FromArgb(0, 200, 83),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Calibri", 10, System.Drawing.FontStyle.Bold),
                FlatAppearance = { BorderSize = 0 }
            };
            startTrialButton.Click += StartTrialButton_Click;
            this.Controls.Add(startTrialButton);

            var activateButton = new Button
            {
                Text = "Activate License",
                Location = new System.Drawing.Point(30 + buttonWidth + margin, buttonsTop),
                Size = new System.Drawing.Size(buttonWidth, buttonHeight),
                BackColor = System.Drawing.Color.FromArgb(33, 150, 243),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Calibri", 10, System.Drawing.FontStyle.Bold),
                FlatAppearance = { BorderSize = 0 }
            };
            activateButton.Click += ActivateButton_Click;
            this.Controls.Add(activateButton);

            var deactivateButton = new Button
            {
                Name = "DeactivateButton",
                Text = "Deactivate/Transfer License",
                Location = new System.Drawing.Point(30 + 2 * (buttonWidth + margin), buttonsTop),
                Size = new System.Drawing.Size(buttonWidth, buttonHeight),
                BackColor = System.Drawing.Color.FromArgb(229, 57, 53),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new System.Drawing.Font("Calibri", 10, System.Drawing.FontStyle.Bold),
                FlatAppearance = { BorderSize = 0 }
            };
            deactivateButton.Click += DeactivateButton_Click;
            this.Controls.Add(deactivateButton);

            var buyLinkLabel = new LinkLabel
            {
                Name = "BuyLicenseLink",
                Text = "Buy License Online",
                Location = new System.Drawing.Point(30, 370),
                Size = new System.Drawing.Size(262, 24),
                LinkColor = System.Drawing.Color.FromArgb(33, 150, 243),
                Font = new System.Drawing.Font("Calibri", 11, System.Drawing.FontStyle.Underline),
                AutoSize = true
            };
            buyLinkLabel.Click += BuyLink_Click;
            this.Controls.Add(buyLinkLabel);

            var supportEmailLabel = new Label
            {
                Text = "For support or questions, contact: support@vendor.example",
                Location = new System.Drawing.Point(30, 410),
                Size = new System.Drawing.Size(472, 22),
                Font = new System.Drawing.Font("Calibri", 9, System.Drawing.FontStyle.Italic),
                ForeColor = System.Drawing.Color.FromArgb(80, 80, 80),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            this.Controls.Add(supportEmailLabel);

            this.ResumeLayout(false);
        }

        private void BuyLink_Click(object sender, EventArgs e)
        {
            // Both values start empty, so a missing control gives an empty query parameter rather
            // than passing null to EscapeDataString.
            string fingerprint = "";
            string email = "";
            var ctrl = this.Controls.Find("FingerprintTextBox", true);
            if (ctrl.Length > 0 && ctrl[0] is TextBox fpBox)
                fingerprint = fpBox.Text;

            // The text of the license-key box is what gets sent under the email parameter.
            var emailCtrl = this.Controls.Find("LicenseTextBox", true);
            if (emailCtrl.Length > 0 && emailCtrl[0] is TextBox licBox)
                email = licBox.Text;

            // Each value is percent-escaped so that characters such as & or spaces cannot split or
            // break the query string.
            string url = "https://license-buy.vendor.example?fingerprint="
                + Uri.EscapeDataString(fingerprint)
                + "&email=" + Uri.EscapeDataString(email)
                + "&price=50";
            try
            {
                // UseShellExecute lets the shell open the URL with its default handler; any
                // failure is shown in a message box rather than thrown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Failed to open browser: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sets the info text, its colour and the enabled state and label of the trial and
        /// deactivate buttons from LicenseManager's answers. It runs at construction and again
        /// after a successful trial start or activation.
        /// </summary>
        private void LoadLicenseInfo()
        {
            var deactivateButtonControl = this.Controls.Find("DeactivateButton", true);
            var currentLicenseLabelControl = this.Controls.Find("CurrentLicenseLabel", true);
            var startTrialButtonControl = this.Controls.Find("StartTrialButton", true);

            Button deactivateButton = (deactivateButtonControl.Length > 0) ? deactivateButtonControl[0] as Button : null;
            Label currentLicenseLabel = (currentLicenseLabelControl.Length > 0) ? currentLicenseLabelControl[0] as Label : null;
            Button startTrialButton = (startTrialButtonControl.Length > 0) ? startTrialButtonControl[0] as Button : null;

            var licenseInfo = LicenseManager.GetLicenseInfo();

            // If any of the three controls cannot be found, the whole refresh is skipped without a
            // message.
            if (deactivateButton != null && currentLicenseLabel != null && startTrialButton != null)
            {
                if (licenseInfo.IsValid)
                {
                    if (licenseInfo.IsTrialLicense)
                    {
                        // Trial license
                        var trialInfo = licenseInfo.TrialInfo;
                        deactivateButton.Enabled = false; // a trial can't be deactivated
                        // A null end date prints as empty text, because the ?. call yields null
                        // inside the interpolation.
                        currentLicenseLabel.Text =
                            "Status: Trial License Active\n" +
                            $"Remaining: {trialInfo.RemainingDays} days\n" +
                            $"Expires: {trialInfo.EndDate?.ToString("MMMM dd, yyyy")}";
                        currentLicenseLabel.ForeColor = System.Drawing.Color.Orange;
                        startTrialButton.Enabled = false;
                        startTrialButton.Text = "Trial Active";
                    }
                    else
                    {
                        // Full license
                        deactivateButton.Enabled = true;
                        currentLicenseLabel.Text =
                            "Status: Valid License\n" +
                            $"Expires: {licenseInfo.ExpirationDate?.ToString("MMMM dd, yyyy")}\n" +
                            $"Email: {licenseInfo.CustomerEmail}";
                        currentLicenseLabel.ForeColor = System.Drawing.Color.Green;
                        startTrialButton.Enabled = false;
                        startTrialButton.Text = "Licensed";
                    }
                }
                else
                {
                    // With no valid license, the trial record alone decides the trial button:
                    // expired disables it, never started enables it, and active-but-invalid leaves
                    // it disabled.
                    deactivateButton.Enabled = false;
                    // Check if trial is available
                    var trialInfo = LicenseManager.GetTrialInfo();
                    if (trialInfo.IsExpired)
                    {
                        currentLicenseLabel.Text =
                            $"Status: {licenseInfo.ErrorMessage}\n" +
                            $"Trial Status: {trialInfo.Message}";
                        currentLicenseLabel.ForeColor = System.Drawing.Color.Red;
                        startTrialButton.Enabled = false;
                        startTrialButton.Text = "Trial Expired";
                    }
                    else if (!trialInfo.IsActive)
                    {
                        currentLicenseLabel.Text =
                            "Status: No License\n" +
                            $"Trial Status: Available ({TRIAL_DAYS} days)";
                        currentLicenseLabel.ForeColor = System.Drawing.Color.Red;
                        startTrialButton.Enabled = true;
                        startTrialButton.Text = "Start 30-Day Trial";
                    }
                    else
                    {
                        // Trial in progress but license issue
                        currentLicenseLabel.Text =
                            $"Status: {licenseInfo.ErrorMessage}";
                        // The trial button text is not set in this branch, so it keeps whatever
                        // label the constructor or an earlier refresh gave it.
                        currentLicenseLabel.ForeColor = System.Drawing.Color.Red;
                        startTrialButton.Enabled = false;
                    }
                }
            }
        }

        private void DeactivateButton_Click(object sender, EventArgs e)
        {
            try
            {
                // The license is re-read here instead of relying on the button's enabled state;
                // only a valid non-trial license produces a request.
                var licenseInfo = LicenseManager.GetLicenseInfo();
                if (!licenseInfo.IsValid || licenseInfo.IsTrialLicense)
                {
                    MessageBox.Show("No valid license to deactivate.", "Deactivate License", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                string licenseKey = LicenseManager.GetStoredLicenseKey();

                // The anonymous object's property names become the JSON keys, and the timestamps
                // use local time.
                var req = new
                {
                    deactivationDate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    hardwareFingerprint = licenseInfo.HardwareFingerprint,
                    email = licenseInfo.CustomerEmail,
                    license = licenseKey,
                    message = "Request to deactivate/transfer license."
                };

                string json = Newtonsoft.Json.JsonConvert.SerializeObject(req, Newtonsoft.Json.Formatting.Indented);

                var saveDialog = new SaveFileDialog
                {
                    Title = "Save Deactivation/Transfer Request",
                    Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                    FileName = $"GaltazoLicenseTransfer_{DateTime.Now:yyyyMMdd_HHmmss}.json"
                };

                // Cancelling the dialog writes nothing, while WriteAllText replaces any existing
                // file with the chosen name.
                if (saveDialog.ShowDialog() == DialogResult.OK)
                {
                    System.IO.File.WriteAllText(saveDialog.FileName, json);
                    MessageBox.Show(
                        "Transfer/deactivation request file saved.\n\nPlease send this file to Galtazo support for license transfer.",
                        "Request Saved", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to generate transfer request: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void StartTrialButton_Click(object sender, EventArgs e)
        {
            try
            {
                // If StartTrial throws, neither the status label nor the info box changes and only
                // the error box appears.
                LicenseManager.StartTrial();
                // The status label is separate from the info box, which LoadLicenseInfo refreshes
                // next.
                var statusLabelControl = this.Controls.Find("StatusLabel", true)[0] as Label;
                if (statusLabelControl != null)
                {
                    statusLabelControl.Text = "30-day trial started successfully!";
                    statusLabelControl.ForeColor = System.Drawing.Color.Green;
                }
                LoadLicenseInfo();
                MessageBox.Show("30-day trial started successfully!",
                    "Trial Started", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to start trial: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void ActivateButton_Click(object sender, EventArgs e)
        {
            var licenseTextControl = this.Controls.Find("LicenseTextBox", true)[0] as TextBox;
            var statusLabelControl = this.Controls.Find("StatusLabel", true)[0] as Label;

            // Empty or whitespace-only input is rejected here and never reaches LicenseManager.
            if (string.IsNullOrWhiteSpace(licenseTextControl.Text))
            {
                statusLabelControl.Text = "Please enter a license key.";
                statusLabelControl.ForeColor = System.Drawing.Color.Red;
                return;
            }

            // ValidateAndStoreLicense both checks and persists the trimmed key, and its result
            // carries either the expiry date or an error message.
            var result = LicenseManager.ValidateAndStoreLicense(licenseTextControl.Text.Trim());

            if (result.IsValid)
            {
                statusLabelControl.Text = $"License activated successfully!\nExpires: {result.ExpirationDate?.ToString("MMMM dd, yyyy")}";
                statusLabelControl.ForeColor = System.Drawing.Color.Green;
                // The info box is refreshed only on success; a failure changes just the status
                // label and the flag.
                LicenseActivated = true;
                LoadLicenseInfo();
                MessageBox.Show("License activated successfully!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                statusLabelControl.Text = $"Activation failed: {result.ErrorMessage}";
                statusLabelControl.ForeColor = System.Drawing.Color.Red;
                LicenseActivated = false;
            }
        }
    }
}
