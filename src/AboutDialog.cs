/*
 * Builds a fixed-size, white modal information window from three labels and one OK button, with
 * every control placed at an absolute pixel position in the constructor. Nothing is read from or
 * written to other code.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lanreria.Firpta
{
    public class AboutDialog : Form
    {
        public AboutDialog()
        {
            Text = "About FIRPTA Withholding Software";
            ClientSize = new Size(520, 360);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;

            Label title = new Label();
            title.Text = "FIRPTA Withholding Software";
            title.Font = new Font("Segoe UI", 17, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(28, 28);
            Controls.Add(title);

            Label subtitle = new Label();
            subtitle.Text = "Section 1445 Real Estate • Forms 8288, 8288-A & 8288-B";
            subtitle.AutoSize = true;
            subtitle.Location = new Point(30, 68);
            Controls.Add(subtitle);

            Label info = new Label();
            // AutoSize is off and the size is fixed at 455 by 175, so text longer than that box is
            // clipped rather than enlarging the label or the window.
            info.Text = "Version 1.10.5\r\n\r\nCopyright © 2026 LANRERIA Incorporated\r\npublisher-site.example\r\n\r\nThis software assists with calculations and document preparation.\r\nThe preparer remains responsible for confirming filing requirements and current IRS instructions.";
            info.AutoSize = false;
            info.Size = new Size(455, 175);
            info.Location = new Point(30, 104);
            Controls.Add(info);

            Button ok = new Button();
            ok.Text = "OK";
            ok.Size = new Size(100, 32);
            ok.Location = new Point(390, 306);
            // The bottom-right anchor keeps the button in its corner if the client size is ever
            // changed.
            ok.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            ok.DialogResult = DialogResult.OK;
            Controls.Add(ok);
            // One button serves as both accept and cancel, so Enter, Escape and a click all close
            // the dialog with DialogResult.OK.
            AcceptButton = ok;
            CancelButton = ok;
        }
    }
}
