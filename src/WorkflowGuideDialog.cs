/*
 * Displays a fixed, read-only text guide to the application's numbered steps and to registration,
 * with one Close button that dismisses it. Nothing is read from or written to other code, so the
 * wording must be kept in step with the screens it describes by hand.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Lanreria.Firpta
{
    public class WorkflowGuideDialog : Form
    {
        public WorkflowGuideDialog()
        {
            Text = "FIRPTA Workflow Guide";
            ClientSize = new Size(780, 610);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            BackColor = Color.White;

            Label title = new Label();
            title.Text = "FIRPTA Withholding Software - Workflow Guide";
            title.Font = new Font("Segoe UI", 16, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(24, 20);
            Controls.Add(title);

            // AutoSize is off and the size is fixed at 720 by 38, so the text wraps inside that
            // box and anything that does not fit is clipped.
            Label intro = new Label();
            intro.Text = "Complete the software in this order. Step 0 is normally entered once and reused for future matters.";
            intro.AutoSize = false;
            intro.Size = new Size(720, 38);
            intro.Location = new Point(26, 58);
            Controls.Add(intro);

            // A RichTextBox lets the long guide scroll inside a fixed area; ReadOnly blocks edits
            // but still allows selecting and copying the text.
            RichTextBox guide = new RichTextBox();
            guide.ReadOnly = true;
            guide.BorderStyle = BorderStyle.FixedSingle;
            guide.BackColor = Color.White;
            guide.Location = new Point(26, 98);
            guide.Size = new Size(728, 446);
            guide.Font = new Font("Segoe UI", 10);
            // The text is one concatenated literal in which each section ends with a doubled CRLF
            // and the headings are plain capitals without formatting, so a new step needs its own
            // heading and paragraph inserted in order. The registration paragraph names the
            // Register Software and Copy Installation ID buttons, so renaming those buttons leaves
            // this text out of step.
            guide.Text =
"STEP 0 - FIRM SETTINGS\r\n" +
"Enter the law firm/preparer information once. These values are saved on this computer and reused where preparer information is needed.\r\n\r\n" +
"STEP 1 - TRANSACTION\r\n" +
"Enter the matter name/number, property address and description, transfer date, amount realized, and the applicable residence/certificate information.\r\n\r\n" +
"STEP 2 - BUYERS / TRANSFEREES\r\n" +
"Enter the buyer or other transferee responsible for withholding. Include the U.S. TIN and address information needed for Form 8288.\r\n\r\n" +
"STEP 3 - SELLERS / TRANSFERORS\r\n" +
"Enter each foreign seller separately. Include the seller TIN, foreign address, entity type, country code, amount-realized allocation, and withholding-credit allocation.\r\n\r\n" +
"STEP 4 - WITHHOLDING CALCULATOR\r\n" +
"Review the calculated FIRPTA withholding. The common Section 1445(a) calculation is based on the transaction information entered in Steps 1-3. Review any withholding-certificate information before proceeding.\r\n\r\n" +
"STEP 5 - GENERATE IRS FORMS\r\n" +
"Generate Form 8288 and one Form 8288-A for each foreign seller. Generate Form 8288-B only when a withholding certificate application is being prepared. Review every completed PDF before filing.\r\n\r\n" +
"STEP 6 - FILING PACKAGE\r\n" +
"Create the filing package containing the prepared IRS forms, FIRPTA summary, deadline information, and filing checklist.\r\n\r\n" +
"REGISTRATION\r\n" +
"Registration is optional during the evaluation period. When ready, click Register Software, copy the Installation ID, obtain the matching one-time passcode from LANRERIA Incorporated, and enter it in the registration window.";
            Controls.Add(guide);

            Button close = new Button();
            close.Text = "Close";
            close.Size = new Size(100, 32);
            close.Location = new Point(654, 558);
            // Setting DialogResult on the button closes the modal form when it is clicked, with no
            // Click handler needed.
            close.DialogResult = DialogResult.OK;
            Controls.Add(close);
            // Accept and cancel both point to the Close button, so Enter and Escape each dismiss
            // the guide with OK.
            AcceptButton = close;
            CancelButton = close;
        }
    }
}
