/*
 * Shows this machine's installation ID read-only, lets the user copy it, and checks a typed
 * passcode through LicenseManager.Register, which saves the code only when it matches. A valid
 * code closes the dialog with DialogResult.OK, and an invalid one leaves it open with a warning so
 * the user can retry.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lanreria.Firpta
{
    public class RegisterDialog : Form
    {
        /// <summary>
        /// Held as a field because both the register click handler and the Shown handler read it
        /// after the constructor returns.
        /// </summary>
        private TextBox txtCode;

        public RegisterDialog()
        {
            Text = "Register FIRPTA Withholding Software";
            ClientSize = new Size(560, 285);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;

            Label title = new Label();
            title.Text = "Register Software";
            title.Font = new Font("Segoe UI", 16, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(24, 20);
            Controls.Add(title);

            Label info = new Label();
            info.Text = "Send the Installation ID below to LANRERIA Incorporated. Enter the one-time registration passcode you receive.";
            info.AutoSize = false;
            info.Size = new Size(500, 42);
            info.Location = new Point(26, 58);
            Controls.Add(info);

            Label l1 = new Label();
            l1.Text = "Installation ID";
            l1.AutoSize = true;
            l1.Location = new Point(26, 108);
            Controls.Add(l1);

            TextBox id = new TextBox();
            id.ReadOnly = true;
            // Computed once when the dialog is built; Register recomputes the ID from the same
            // machine inputs when checking the code.
            id.Text = LicenseManager.GetInstallationId();
            id.Location = new Point(26, 130);
            id.Width = 480;
            id.BackColor = Color.FromArgb(232, 242, 252);
            Controls.Add(id);

            Label l2 = new Label();
            l2.Text = "Registration Passcode";
            l2.AutoSize = true;
            l2.Location = new Point(26, 163);
            Controls.Add(l2);

            txtCode = new TextBox();
            txtCode.Location = new Point(26, 184);
            txtCode.Width = 300;
            Controls.Add(txtCode);

            Button copy = new Button();
            copy.Text = "Copy Installation ID";
            copy.Location = new Point(26, 228);
            copy.Width = 150;
            copy.Height = 32;
            copy.Click += delegate {
                // The copy keeps the dashes, which is harmless because ExpectedRegistrationCode
                // normalizes the ID before hashing.
                Clipboard.SetText(id.Text);
            };
            Controls.Add(copy);

            Button registerButton = new Button();
            registerButton.Text = "Register Software";
            registerButton.Location = new Point(330, 228);
            registerButton.Width = 176;
            registerButton.Height = 32;
            registerButton.BackColor = Color.FromArgb(31, 95, 62);
            registerButton.ForeColor = Color.White;
            registerButton.FlatStyle = FlatStyle.Flat;
            registerButton.Click += delegate {
                // Dashes, spaces and letter case in the typed passcode are ignored, and nothing is
                // written to the registry unless it matches.
                if (LicenseManager.Register(txtCode.Text))
                {
                    MessageBox.Show("Registration successful.", "FIRPTA Withholding Software", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Setting DialogResult before Close makes ShowDialog return OK, which is how
                    // the caller learns that registration succeeded.
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // The dialog stays open and the typed text is kept for correction.
                    MessageBox.Show("The registration passcode is not valid for this installation.", "Registration", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            Controls.Add(registerButton);

            // Focus is set in Shown rather than in the constructor because a control cannot take
            // focus until its form is visible.
            Shown += delegate {
                txtCode.Focus();
            };
        }
    }
}
