/*
 * Runs the main window of a FIRPTA withholding workflow. A left navigation column swaps screens
 * into one scrolling content panel, and each screen is built from controls filled from the current
 * Matter or the firm profile. Moving between screens first gathers the live controls' values into
 * the matter and then disposes them, so between screens the Matter object, not the controls, holds
 * all entered data. The dashboard, calculator, previews, single-PDF output and package export all
 * read that matter through FirptaCalculator and PdfForms. Storage loads and saves matter files and
 * the firm profile, and LicenseManager's state decides whether PDF or package output may run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel;
using System.Collections.Generic;
using System.Reflection;

namespace Lanreria.Firpta
{
    /// <summary>
    /// Holds exactly one matter at a time. New, Open and Prefill replace the whole matter, and each
    /// of them also rebuilds the buyer and seller bindings around the new matter's lists.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Shared palette for every screen. Green marks completed steps and primary actions, blue
        /// marks pending steps and secondary actions, lightBlue fills editable fields, and pale is
        /// the background behind cards.
        /// </summary>
        Color navy = Color.FromArgb(24,63,91);
        Color green = Color.FromArgb(31,95,62);
        Color blue = Color.FromArgb(43,126,177);
        Color lightBlue = Color.FromArgb(223,239,252);
        Color pale = Color.FromArgb(246,248,250);
        Color gold = Color.FromArgb(222,173,74);

        /// <summary>
        /// matter is the one in-memory record that every screen reads and GatherMatter writes. firm
        /// is loaded once at startup and changes only through the Firm Settings save button. An
        /// empty currentFile means the matter has no path yet, so Save falls through to the Save As
        /// dialog.
        /// </summary>
        Matter matter;
        FirmProfile firm;
        string currentFile;
        Panel content;
        Label matterLabel;
        ToolStripStatusLabel licenseLabel;
        /// <summary>
        /// These bindings are what the buyer and seller grids edit. GatherMatter copies them back
        /// into matter.Buyers and matter.Sellers, and the matter-replacing actions recreate them
        /// over the new matter's lists.
        /// </summary>
        BindingList<Party> buyers;
        BindingList<Party> sellers;

        /// <summary>
        /// Each screen reassigns its own group of these fields when it is built. After the user
        /// leaves that screen, the fields still reference the disposed controls, so GatherMatter
        /// tests IsDisposed before reading any group.
        /// </summary>
        TextBox txMatterName, txMatterNo, txPropertyAddress, txPropertyDescription, txNotes;
        DateTimePicker dtTransfer;
        NumericUpDown numAmount, numBasis, numSellingExpenses, numCertificateAmount;
        CheckBox chkResidence, chkNonForeign, chkCertificate, chkApplicationPending, chkNoticeReceived;
        DateTimePicker dtCertificateDate, dtApplicationDate, dtNoticeDate;
        DataGridView buyerGrid, sellerGrid;
        CheckBox chkForm8288Amended, chkPrepare8288B, chkPriorReturns, chkPriorTaxes, chkUnsatisfied;
        ComboBox cmbApplicantType, cmbReason, cmbPropertyUse, cmbInterestType;
        TextBox txCertificateMailing, txCertificatePhone, txPriorReturnsDetails, txPriorTaxesDetails;
        TextBox firmName, preparerName, firmEin, ptin, firmAddr1, firmAddr2, firmCity, firmState, firmZip, firmPhone, firmEmail;

        /// <summary>
        /// The matter and bindings must exist before BuildShell, because BuildShell's first screen
        /// (ShowDashboard) gathers into and reads the matter. UpdateTitle comes last so the header
        /// label it fills has been created.
        /// </summary>
        public MainForm()
        {
            Text = "FIRPTA Withholding Software";
            Width = 1380; Height = 900; MinimumSize = new Size(1120, 720);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.0f);
            BackColor = pale;
            ShowIcon = true;
            // If the executable's associated icon cannot be extracted, the exception is swallowed
            // and the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch {}
            firm = Storage.LoadFirmProfile();
            matter = new Matter();
            currentFile = "";
            // Wrapping the matter's own lists means rows added in a grid land directly in those
            // lists until GatherMatter replaces matter.Buyers and matter.Sellers with filtered
            // copies.
            buyers = new BindingList<Party>(matter.Buyers);
            sellers = new BindingList<Party>(matter.Sellers);
            BuildShell();
            ShowDashboard();
            UpdateTitle();
        }

        /// <summary>
        /// Builds the fixed frame once: menus, header, navigation column, content panel and status
        /// strip. Menu items, header buttons and navigation buttons all call the same Show methods,
        /// so every route to a screen goes through the same gather-then-rebuild path.
        /// </summary>
        void BuildShell()
        {
            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("File");
            fileMenu.DropDownItems.Add("New Matter", null, delegate { NewMatter(); });
            fileMenu.DropDownItems.Add("Open Matter...", null, delegate { OpenMatter(); });
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add("Save", null, delegate { SaveMatter(false); });
            fileMenu.DropDownItems.Add("Save As...", null, delegate { SaveMatter(true); });
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add("Exit", null, delegate { Close(); });

            ToolStripMenuItem toolsMenu = new ToolStripMenuItem("Tools");
            toolsMenu.DropDownItems.Add("Register Software", null, delegate { ShowRegister(); });
            toolsMenu.DropDownItems.Add("Registration Status", null, delegate { ShowRegistrationStatus(); });
            toolsMenu.DropDownItems.Add("Prefill Test Data", null, delegate { PrefillTestData(); });
            toolsMenu.DropDownItems.Add(new ToolStripSeparator());
            toolsMenu.DropDownItems.Add("Firm Settings", null, delegate { ShowFirmSettings(); });

            ToolStripMenuItem helpMenu = new ToolStripMenuItem("Help");
            helpMenu.DropDownItems.Add("Workflow Guide", null, delegate { ShowWorkflowGuide(); });
            helpMenu.DropDownItems.Add("About", null, delegate { using(AboutDialog ad=new AboutDialog()) ad.ShowDialog(this); });

            menu.Items.Add(fileMenu); menu.Items.Add(toolsMenu); menu.Items.Add(helpMenu);
            MainMenuStrip = menu; Controls.Add(menu);

            // Header layout is absolute: the title at the top left, the matter label under it, and
            // two buttons anchored to the right edge.
            Panel header = new Panel(); header.Dock = DockStyle.Top; header.Height = 76; header.BackColor = navy;
            Label title = new Label();
            title.Text = "FIRPTA  Withholding Software"; title.ForeColor = Color.White;
            title.Font = new Font("Segoe UI", 18, FontStyle.Bold); title.AutoSize = true; title.Location = new Point(24, 10);
            header.Controls.Add(title);
            matterLabel = new Label(); matterLabel.ForeColor = Color.FromArgb(220,230,238); matterLabel.AutoSize=true; matterLabel.Location=new Point(27,45); header.Controls.Add(matterLabel);
            Button reg = HeaderButton("Register Software", 1100); reg.Click += delegate { ShowRegister(); }; header.Controls.Add(reg);
            Button about = HeaderButton("About", 1230); about.Width = 90; about.Click += delegate { using(AboutDialog ad=new AboutDialog()) ad.ShowDialog(this); }; header.Controls.Add(about);
            // Docking is resolved by z-order, so bringing the header and later the content panel
            // to the front decides which docked control claims space first. The content panel ends
            // up filling whatever area the menu, header, navigation column and status strip leave.
            Controls.Add(header); header.BringToFront();

            // Navigation buttons are docked to the top in the order they are added here. The
            // indented labels for 8288-A and 8288-B are plain text in the button captions.
            Panel nav = new Panel(); nav.Dock = DockStyle.Left; nav.Width = 220; nav.BackColor = Color.White; nav.Padding = new Padding(12, 14, 12, 12);
            AddNav(nav, "Dashboard / Workflow", ShowDashboard);
            AddNav(nav, "0. Firm Settings", ShowFirmSettings);
            AddNav(nav, "1. Transaction", ShowTransaction);
            AddNav(nav, "2. Buyers / Transferees", ShowBuyers);
            AddNav(nav, "3. Sellers / Transferors", ShowSellers);
            AddNav(nav, "4. Withholding Calculator", ShowCalculator);
            AddNav(nav, "5. Form 8288", ShowForm8288);
            AddNav(nav, "   Forms 8288-A", ShowForm8288A);
            AddNav(nav, "   Form 8288-B (Optional)", ShowForm8288B);
            AddNav(nav, "6. Filing Package", ShowFilingPackage);
            Controls.Add(nav);

            // AutoScroll lets tall screens, such as the 8288-B form whose buttons sit below 700
            // pixels, scroll inside the panel rather than being clipped.
            content = new Panel(); content.Dock = DockStyle.Fill; content.BackColor = pale; content.Padding = new Padding(24); content.AutoScroll = true;
            Controls.Add(content); content.BringToFront();

            // licenseLabel must be assigned before RefreshLicenseText runs, because that method
            // writes to it without a null check.
            StatusStrip status = new StatusStrip(); licenseLabel = new ToolStripStatusLabel(); status.Items.Add(licenseLabel); Controls.Add(status);
            RefreshLicenseText();
        }

        /// <summary>
        /// Anchoring to the top and right keeps these buttons the same distance from the right edge
        /// as the window resizes. The x positions are given relative to the initial 1380-pixel
        /// width.
        /// </summary>
        Button HeaderButton(string text,int x)
        {
            return new Button{ Text=text, ForeColor=Color.White, BackColor=blue, FlatStyle=FlatStyle.Flat, FlatAppearance={BorderSize=0}, Width=120, Height=32, Anchor=AnchorStyles.Top|AnchorStyles.Right, Location=new Point(x,21) };
        }

        /// <summary>
        /// Each button docks to the top and is then brought to the front, so it is placed below the
        /// buttons added before it. The column therefore reads top to bottom in call order.
        /// </summary>
        void AddNav(Panel nav, string text, Action action)
        {
            Button b = new Button();
            b.Text = text; b.TextAlign = ContentAlignment.MiddleLeft; b.Height = 42; b.Dock = DockStyle.Top;
            b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; b.BackColor = Color.White;
            b.ForeColor = Color.FromArgb(45,58,68); b.Padding = new Padding(8,0,0,0);
            b.Click += delegate { action(); };
            nav.Controls.Add(b); b.BringToFront();
        }

        void ClearContent(string title,string subtitle)
        {
            // Gathers before clearing, because the old screen's controls are disposed here and
            // their values can no longer be read afterwards.
            GatherMatter();
            while(content.Controls.Count>0)content.Controls[0].Dispose(); content.AutoScrollPosition = new Point(0,0);
            // Every titled screen puts its heading at these fixed positions and starts its first
            // card at y=88, just below the subtitle.
            Label t = new Label(); t.Text=title; t.Font=new Font("Segoe UI",18,FontStyle.Bold); t.ForeColor=navy; t.AutoSize=true; t.Location=new Point(22,16); content.Controls.Add(t);
            Label s = new Label(); s.Text=subtitle; s.ForeColor=Color.FromArgb(89,106,118); s.AutoSize=true; s.Location=new Point(24,54); content.Controls.Add(s);
        }

        /// <summary>
        /// Card width follows the panel but never drops below 760. For example, a content client
        /// width of 1000 gives max(760, 940) = 940, while a width of 700 still gives 760, and the
        /// panel then scrolls horizontally.
        /// </summary>
        Panel Card(int top,int height)
        {
            Panel p = new Panel(); p.BackColor=Color.White; p.BorderStyle=BorderStyle.FixedSingle; p.Location=new Point(24,top); p.Width=Math.Max(760,content.ClientSize.Width-60); p.Height=height; p.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            content.Controls.Add(p); return p;
        }

        /// <summary>
        /// Places a caption with a text box 21 pixels below it. A null value shows as an empty box,
        /// so callers can pass unset matter or firm strings directly.
        /// </summary>
        TextBox Entry(Panel p,string label,int x,int y,int w,string value)
        {
            Label l = new Label(); l.Text=label; l.AutoSize=true; l.Location=new Point(x,y); p.Controls.Add(l);
            TextBox t = new TextBox(); t.Text=value??""; t.Location=new Point(x,y+21); t.Width=w; t.BackColor=lightBlue; p.Controls.Add(t); return t;
        }

        /// <summary>
        /// The incoming value is clamped into the control's 0 to 999,999,999,999 range before
        /// assignment, because NumericUpDown throws on a value outside Minimum and Maximum. A
        /// stored −5 shows as 0.00, and GatherMatter then writes 0 back.
        /// </summary>
        NumericUpDown MoneyEntry(Panel p,string label,int x,int y,int w,decimal value)
        {
            Label l = new Label(); l.Text=label; l.AutoSize=true; l.Location=new Point(x,y); p.Controls.Add(l);
            NumericUpDown n = new NumericUpDown(); n.DecimalPlaces=2; n.ThousandsSeparator=true; n.Maximum=999999999999; n.Minimum=0; n.Value=Math.Min(n.Maximum,Math.Max(0,value)); n.Location=new Point(x,y+21); n.Width=w; n.BackColor=lightBlue; p.Controls.Add(n); return n;
        }

        /// <summary>
        /// The dashboard clears the panel inline instead of calling ClearContent because it has no
        /// title or subtitle. It still gathers first, so returning here keeps what was typed on the
        /// previous screen.
        /// </summary>
        void ShowDashboard()
        {
            GatherMatter(); while(content.Controls.Count>0)content.Controls[0].Dispose(); content.AutoScrollPosition = new Point(0,0);
            // LoadHeroImage returns null when the embedded image is missing or unreadable, and the
            // PictureBox then just stays empty.
            PictureBox banner = new PictureBox(); banner.Location=new Point(24,18); banner.Size=new Size(Math.Max(760, content.ClientSize.Width-60),245); banner.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; banner.SizeMode=PictureBoxSizeMode.StretchImage; banner.Image=LoadHeroImage(); content.Controls.Add(banner);
            Button testBtn=new Button(); testBtn.Text="Prefill Test Data"; testBtn.Width=165; testBtn.Height=38; testBtn.Location=new Point(24,278); testBtn.BackColor=green; testBtn.ForeColor=Color.White; testBtn.FlatStyle=FlatStyle.Flat; testBtn.FlatAppearance.BorderSize=0; testBtn.Click+=delegate{PrefillTestData();}; content.Controls.Add(testBtn);
            // Anchored to the right edge, and its starting x never goes below 210, so on a narrow
            // panel it stays clear of the test-data button.
            Button regBtn=new Button(); regBtn.Text="Register Software"; regBtn.Width=165; regBtn.Height=38; regBtn.Location=new Point(Math.Max(210,content.ClientSize.Width-200),278); regBtn.Anchor=AnchorStyles.Top|AnchorStyles.Right; regBtn.BackColor=gold; regBtn.ForeColor=navy; regBtn.FlatStyle=FlatStyle.Flat; regBtn.FlatAppearance.BorderSize=0; regBtn.Font=new Font("Segoe UI",9,FontStyle.Bold); regBtn.Click+=delegate{ShowRegister();}; content.Controls.Add(regBtn);
            Label tl=new Label(); tl.Text="Use Prefill Test Data to load a complete sample matter for testing the calculation and PDF output."; tl.AutoSize=true; tl.ForeColor=Color.FromArgb(80,95,105); tl.Location=new Point(205,289); content.Controls.Add(tl);
            Label h = new Label(); h.Text = "Quick Start Workflow"; h.Font = new Font("Segoe UI",16,FontStyle.Bold); h.ForeColor=navy; h.AutoSize=true; h.Location=new Point(24,340); content.Controls.Add(h);
            Label intro = new Label(); intro.Text = "Start with Step 0 once for your firm, then complete the matter from left to right."; intro.AutoSize=true; intro.ForeColor=Color.FromArgb(80,95,105); intro.Location=new Point(26,374); content.Controls.Add(intro);
            // The steps card hosts seven step tiles in one row, with tile pitch and tile width
            // worked out separately.
            Panel steps = Card(403,175); steps.Padding=new Padding(10);
            // Horizontal pitch between tiles. A 1200-pixel card gives (1160)/7 = 165. A 940-pixel
            // card gives 128, which is raised to the 138 minimum.
            int cardW = Math.Max(138,(steps.Width-40)/7);
            AddWorkflowStep(steps,0,"Firm Settings","Set firm and preparer information once",IsFirmSettingsComplete(),8,ShowFirmSettings);
            AddWorkflowStep(steps,1,"Transaction","Property, closing date, amount realized",IsTransactionComplete(),8+cardW,ShowTransaction);
            AddWorkflowStep(steps,2,"Buyers","Withholding agent and transferees",IsBuyersComplete(),8+cardW*2,ShowBuyers);
            AddWorkflowStep(steps,3,"Sellers","Foreign transferors and allocation",IsSellersComplete(),8+cardW*3,ShowSellers);
            AddWorkflowStep(steps,4,"Calculate","0% / 10% / 15% or certificate",IsCalculationReady(),8+cardW*4,ShowCalculator);
            AddWorkflowStep(steps,5,"Generate PDFs","8288, 8288-A, optional 8288-B",IsCalculationReady(),8+cardW*5,ShowForm8288);
            // Steps 5 and 6 show as complete under the same condition as step 4, because all three
            // depend only on the transaction, buyer and seller checks.
            AddWorkflowStep(steps,6,"Filing Package","PDF forms, summary and instructions",IsCalculationReady(),8+cardW*6,ShowFilingPackage);

            // Calculates from the matter as it stands right after the gather above, so the metrics
            // reflect unsaved edits.
            CalculationResult cr = FirptaCalculator.Calculate(matter);
            Panel calc = Card(598,180);
            AddMetric(calc,"Amount Realized", matter.AmountRealized.ToString("C2"), 30);
            AddMetric(calc,"Subject to Withholding", cr.AmountSubjectToWithholding.ToString("C2"), 280);
            AddMetric(calc,"Calculated Withholding", cr.Withholding.ToString("C2"), 560);
            AddMetric(calc,"Filing Deadline", cr.FilingDeadlineText, 850);
            Label r = new Label(); r.Text = cr.Reason; r.Location=new Point(30,115); r.Size=new Size(calc.Width-60,48); r.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; r.ForeColor=Color.FromArgb(72,82,91); calc.Controls.Add(r);
        }


        /// <summary>
        /// Loads the embedded banner image. Any failure, including a missing resource, returns null
        /// instead of throwing.
        /// </summary>
        Image LoadHeroImage()
        {
            try
            {
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("FIRPTA_HERO"))
                {
                    if (stream == null) return null;
                    // Image.FromStream needs its stream kept open for the image's lifetime.
                    // Drawing into a new bitmap detaches the result, so both the stream and the
                    // source image can be disposed here.
                    using (Image source = Image.FromStream(stream))
                    {
                        Bitmap bitmap = new Bitmap(source.Width, source.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        using (Graphics g = Graphics.FromImage(bitmap))
                        using (System.Drawing.Imaging.ImageAttributes attr = new System.Drawing.Imaging.ImageAttributes())
                        {
                            // The new bitmap is cleared to white first, so transparent areas of
                            // the source come out white. The gamma adjustment is applied while the
                            // source is copied in.
                            g.Clear(Color.White);
                            attr.SetGamma(0.78f, System.Drawing.Imaging.ColorAdjustType.Bitmap);
                            g.DrawImage(source, new Rectangle(0,0,bitmap.Width,bitmap.Height), 0,0,source.Width,source.Height, GraphicsUnit.Pixel, attr);
                        }
                        return bitmap;
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds one clickable step tile. A completed step gets green tones, and the first
        /// incomplete step, as chosen by NextWorkflowStep, is labelled NEXT.
        /// </summary>
        void AddWorkflowStep(Panel p,int n,string title,string text,bool done,int x,Action action)
        {
            // Tile width is slightly narrower than the pitch chosen in ShowDashboard, which leaves
            // a gap between tiles. For a 1200-pixel card: (1138)/7 − 4 = 158 wide, placed every
            // 165 pixels. For a 940-pixel card both sizes hit their minimums, 132 and 138.
            int stepW = Math.Max(132,(p.Width-62)/7-4);
            Panel card=new Panel(); card.Location=new Point(x,12); card.Size=new Size(stepW,145); card.BackColor=done?Color.FromArgb(239,248,243):Color.FromArgb(248,250,252); card.BorderStyle=BorderStyle.FixedSingle; card.Cursor=Cursors.Hand;
            Label badge=new Label(); badge.Text=n.ToString(); badge.TextAlign=ContentAlignment.MiddleCenter; badge.ForeColor=Color.White; badge.BackColor=done?green:blue; badge.Font=new Font("Segoe UI",10,FontStyle.Bold); badge.Size=new Size(30,30); badge.Location=new Point(10,10); card.Controls.Add(badge);
            Label t=new Label(); t.Text=title; t.Font=new Font("Segoe UI",10,FontStyle.Bold); t.ForeColor=navy; t.Location=new Point(10,47); t.Size=new Size(stepW-20,25); card.Controls.Add(t);
            Label s=new Label(); s.Text=text; s.ForeColor=Color.FromArgb(75,85,95); s.Location=new Point(10,75); s.Size=new Size(stepW-20,45); card.Controls.Add(s);
            // NextWorkflowStep never returns more than 4, so steps 5 and 6 show either Complete or
            // Not complete and never NEXT.
            Label status=new Label(); status.Text=done?"Complete":(n==NextWorkflowStep()?"NEXT":"Not complete"); status.ForeColor=done?green:(n==NextWorkflowStep()?Color.FromArgb(193,108,0):Color.Gray); status.Font=new Font("Segoe UI",8,FontStyle.Bold); status.Location=new Point(10,121); status.Size=new Size(stepW-20,20); card.Controls.Add(status);
            // Labels take their own clicks rather than passing them to the parent panel, so the
            // same handler is attached to the card and to every child label.
            EventHandler go=delegate{action();}; card.Click+=go; badge.Click+=go; t.Click+=go; s.Click+=go; status.Click+=go;
            p.Controls.Add(card);
        }

        /// <summary>
        /// Returns the first failing check in workflow order, 0 through 3, and otherwise 4. Once
        /// firm, transaction, buyers and sellers are all complete, the calculator step is treated
        /// as next.
        /// </summary>
        int NextWorkflowStep()
        {
            if(!IsFirmSettingsComplete())return 0; if(!IsTransactionComplete())return 1; if(!IsBuyersComplete())return 2; if(!IsSellersComplete())return 3; return 4;
        }

        bool IsFirmSettingsComplete()
        {
            // Firm settings count as complete with just a firm name and a preparer name; the other
            // firm fields are not checked.
            return !string.IsNullOrWhiteSpace(firm.FirmName)&&!string.IsNullOrWhiteSpace(firm.PreparerName);
        }
        bool IsTransactionComplete()
        {
            // A transaction needs both a positive amount realized and a non-blank property
            // address. A 0.00 amount fails even if an address is present.
            return matter.AmountRealized>0M&&!string.IsNullOrWhiteSpace(matter.PropertyAddress);
        }
        bool IsBuyersComplete()
        {
            // One named buyer is enough. Whether any buyer is marked as withholding agent is not
            // checked here.
            foreach(Party p in matter.Buyers)if(!string.IsNullOrWhiteSpace(p.Name))return true;
            return false;
        }
        bool IsSellersComplete()
        {
            // Sellers are complete only when at least one seller is both marked foreign and named.
            // A list of only U.S. sellers never completes this step.
            foreach(Party p in matter.Sellers)if(p.IsForeignPerson&&!string.IsNullOrWhiteSpace(p.Name))return true;
            return false;
        }
        bool IsCalculationReady()
        {
            // Firm settings are not part of this check, so the calculation and PDF steps can show
            // as complete before step 0 is.
            return IsTransactionComplete()&&IsBuyersComplete()&&IsSellersComplete();
        }
        void AddMetric(Panel p,string caption,string value,int x)
        {
            Label c=new Label(); c.Text=caption; c.AutoSize=true; c.Location=new Point(x,25); c.ForeColor=Color.FromArgb(92,102,111); p.Controls.Add(c);
            // Value labels have a fixed 265-pixel width. The dashboard places metrics at x = 30,
            // 280, 560 and 850, so wide currency amounts can wrap onto a second line within the
            // 55-pixel height.
            Label v=new Label(); v.Text=value; v.Font=new Font("Segoe UI",15,FontStyle.Bold); v.ForeColor=navy; v.Location=new Point(x,52); v.Size=new Size(265,55); p.Controls.Add(v);
        }

        /// <summary>
        /// Each field is filled from the matter, and GatherMatter's first group reads them back.
        /// txMatterName stands guard for that whole group, so every control in it must be created
        /// on this screen.
        /// </summary>
        void ShowTransaction()
        {
            ClearContent("Step 1 - Transaction", "Enter the property and closing information once; these values flow into the withholding calculation and PDFs.");
            Panel p = Card(88, 520);
            txMatterName=Entry(p,"Matter Name",22,20,330,matter.MatterName);
            txMatterNo=Entry(p,"Matter / File Number",375,20,220,matter.MatterNumber);
            Label dl=new Label(); dl.Text="Transfer / Closing Date"; dl.AutoSize=true; dl.Location=new Point(620,20); p.Controls.Add(dl);
            // The transfer date is assigned without SafeDate, so the matter's TransferDate must
            // already lie within the picker's allowed range.
            dtTransfer=new DateTimePicker(); dtTransfer.Format=DateTimePickerFormat.Short; dtTransfer.Value=matter.TransferDate; dtTransfer.Location=new Point(620,41); dtTransfer.Width=160; p.Controls.Add(dtTransfer);
            txPropertyAddress=Entry(p,"U.S. Real Property Address",22,88,760,matter.PropertyAddress);
            txPropertyDescription=Entry(p,"Property Description / Parcel (optional)",22,156,760,matter.PropertyDescription);
            numAmount=MoneyEntry(p,"Amount Realized / Contract Price",22,224,235,matter.AmountRealized);
            chkResidence=new CheckBox(); chkResidence.Text="Buyer will acquire/use the property as a residence"; chkResidence.Checked=matter.BuyerWillUseAsResidence; chkResidence.AutoSize=true; chkResidence.Location=new Point(285,247); p.Controls.Add(chkResidence);
            chkNonForeign=new CheckBox(); chkNonForeign.Text="A valid nonforeign certification applies to this transaction"; chkNonForeign.Checked=matter.SellerProvidedNonForeignCertification; chkNonForeign.AutoSize=true; chkNonForeign.Location=new Point(22,300); p.Controls.Add(chkNonForeign);
            Label nl=new Label(); nl.Text="Matter Notes"; nl.AutoSize=true; nl.Location=new Point(22,344); p.Controls.Add(nl);
            txNotes=new TextBox(); txNotes.Multiline=true; txNotes.ScrollBars=ScrollBars.Vertical; txNotes.Text=matter.Notes; txNotes.Location=new Point(22,366); txNotes.Size=new Size(760,110); txNotes.BackColor=lightBlue; p.Controls.Add(txNotes);
            // AddNextButton gathers before moving on, and ShowBuyers gathers again through
            // ClearContent. The second gather does nothing for this screen because its controls
            // are disposed by then.
            AddNextButton("Next: Buyers / Transferees", 630, () => ShowBuyers());
        }

        /// <summary>
        /// Columns are declared by hand, with AutoGenerateColumns off in BaseGrid, so only these
        /// Party properties appear. Each DataPropertyName must match a Party property name for its
        /// cells to bind.
        /// </summary>
        DataGridView BuyerGrid(Panel p)
        {
            DataGridView g=BaseGrid(p);
            g.DataSource=buyers;
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="Name",HeaderText="Name"});
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="Tin",HeaderText="TIN / EIN"});
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="Address",HeaderText="Street Address"});
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="CityStateZip",HeaderText="City / State / ZIP"});
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="OwnershipPercent",HeaderText="Ownership %"});
            g.Columns.Add(new DataGridViewCheckBoxColumn{DataPropertyName="IsWithholdingAgent",HeaderText="Withholding Agent"});
            StyleGrid(g);
            return g;
        }

        /// <summary>
        /// Seller grid columns map to Party properties, just as the buyer grid's do. Seller-only
        /// fields such as the mailing address, credit percentage, entity type and country code
        /// appear only here.
        /// </summary>
        DataGridView SellerGrid(Panel p)
        {
            DataGridView g=BaseGrid(p);
            g.DataSource=sellers;
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="Name",HeaderText="Name"});
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="Tin",HeaderText="TIN / ITIN / EIN"});
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="Address",HeaderText="Foreign Street Address"});
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="CityStateZip",HeaderText="City / Province / Country / Postal"});
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="MailingAddress",HeaderText="Mailing Address (if different)"});
            // OwnershipPercent is captioned here as the amount-realized allocation, which
            // SellerAllocatedAmount uses. WithholdingCreditPercent drives
            // SellerAllocatedWithholding separately.
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="OwnershipPercent",HeaderText="Amount Realized Allocation %"});
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="WithholdingCreditPercent",HeaderText="Withholding Credit %"});
            // The entity type is stored as one of these literal strings on the Party.
            DataGridViewComboBoxColumn type=new DataGridViewComboBoxColumn(); type.DataPropertyName="EntityType"; type.HeaderText="Type"; type.Items.AddRange("Individual","Corporation","Partnership","Trust","Estate","Other"); g.Columns.Add(type);
            g.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName="CountryCode",HeaderText="Country Code"});
            g.Columns.Add(new DataGridViewCheckBoxColumn{DataPropertyName="IsForeignPerson",HeaderText="Foreign?"});
            StyleGrid(g);
            return g;
        }

        DataGridView BaseGrid(Panel p)
        {
            // AllowUserToAddRows leaves a blank new-row line in each grid. GatherMatter drops
            // unnamed parties from the matter copy, so blank or half-filled rows without a name
            // never reach the calculation or PDFs.
            DataGridView g=new DataGridView(); g.AutoGenerateColumns=false; g.AllowUserToAddRows=true; g.AllowUserToDeleteRows=true; g.RowHeadersVisible=false; g.BackgroundColor=Color.White; g.BorderStyle=BorderStyle.None; g.Dock=DockStyle.Fill;
            p.Controls.Add(g); return g;
        }
        /// <summary>
        /// DisplayedCells sizing fits columns to the visible rows. The first column, Name on both
        /// grids, is kept at least 180 pixels wide.
        /// </summary>
        void StyleGrid(DataGridView g){ g.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.DisplayedCells; foreach(DataGridViewColumn c in g.Columns) c.DefaultCellStyle.BackColor=lightBlue; if(g.Columns.Count>0)g.Columns[0].MinimumWidth=180; }

        void ShowBuyers()
        {
            ClearContent("Step 2 - Buyers / Transferees", "Enter each buyer. Mark the buyer that will appear as the withholding agent on Form 8288/8288-A.");
            Panel help=Card(88,64); Label h=new Label(); h.Text="Tip: if there are multiple buyers, normally select one as the withholding agent for the filing package. Enter ownership percentages if you want them retained with the matter."; h.Location=new Point(20,18); h.Size=new Size(help.Width-40,36); help.Controls.Add(h);
            // BuyerGrid binds to the current buyers binding, which is recreated whenever a
            // different matter is loaded, so rebuilding this screen always shows the active
            // matter's buyers.
            Panel grid=Card(168,390); grid.Padding=new Padding(12); buyerGrid=BuyerGrid(grid);
            AddNextButton("Next: Sellers / Transferors",585, () => ShowSellers());
        }

        void ShowSellers()
        {
            ClearContent("Step 3 - Sellers / Transferors", "Enter each transferor. Mark foreign persons and enter the capital-contribution/allocation percentage used to allocate amount realized. You may separately enter a withholding-credit percentage if the foreign sellers agree on a credit allocation.");
            Panel help=Card(88,78); Label h=new Label(); h.Text="For Form 8288-A, enter the seller's foreign address, entity type, two-letter country code, and TIN/ITIN/EIN when available. If both U.S. and foreign sellers exist, only the amount allocated to foreign sellers is included in the §1445(a) withholding base. If no withholding-credit percentages are entered, withholding is divided evenly among foreign sellers."; h.Location=new Point(20,15); h.Size=new Size(help.Width-40,50); help.Controls.Add(h);
            // Seller rows edited here reach the matter only when GatherMatter runs, which happens
            // on navigation, Next, Recalculate, previews, saving and output.
            Panel grid=Card(182,410); grid.Padding=new Padding(12); sellerGrid=SellerGrid(grid);
            AddNextButton("Next: Withholding Calculator",620, () => ShowCalculator());
        }

        /// <summary>
        /// Builds the basis and certificate inputs and a result label that redraws from a fresh
        /// gather and calculation. numBasis guards GatherMatter's second group, so all the controls
        /// in that group must be created here.
        /// </summary>
        void ShowCalculator()
        {
            ClearContent("Step 4 - Withholding Calculator", "Review the common Section 1445(a) calculation and any withholding-certificate timing.");
            Panel p=Card(88,565); 
            numBasis=MoneyEntry(p,"Seller Adjusted Basis (for 8288-B workpaper)",22,22,270,matter.SellerAdjustedBasis);
            numSellingExpenses=MoneyEntry(p,"Selling Expenses",315,22,210,matter.SellingExpenses);
            Label cert=new Label(); cert.Text="Withholding Certificate / Form 8288-B"; cert.Font=new Font("Segoe UI",11,FontStyle.Bold); cert.ForeColor=navy; cert.AutoSize=true; cert.Location=new Point(22,95); p.Controls.Add(cert);
            chkApplicationPending=new CheckBox(); chkApplicationPending.Text="An application for a withholding certificate was submitted on or before transfer"; chkApplicationPending.Checked=matter.WithholdingCertificateApplicationPending; chkApplicationPending.AutoSize=true; chkApplicationPending.Location=new Point(22,132); p.Controls.Add(chkApplicationPending);
            Label appDateLabel=new Label(); appDateLabel.Text="Application date"; appDateLabel.AutoSize=true; appDateLabel.Location=new Point(545,112); p.Controls.Add(appDateLabel);
            // The three certificate dates go through SafeDate, because an unset date in the matter
            // would not fit the picker. Once this screen has been shown, GatherMatter writes the
            // displayed date back, so an unset date becomes today's date in the matter.
            dtApplicationDate=new DateTimePicker(); dtApplicationDate.Format=DateTimePickerFormat.Short; dtApplicationDate.Value=SafeDate(matter.WithholdingCertificateApplicationDate); dtApplicationDate.Location=new Point(545,133); dtApplicationDate.Width=140; p.Controls.Add(dtApplicationDate);
            chkNoticeReceived=new CheckBox(); chkNoticeReceived.Text="IRS certificate/denial notice has been received"; chkNoticeReceived.Checked=matter.WithholdingCertificateNoticeReceived; chkNoticeReceived.AutoSize=true; chkNoticeReceived.Location=new Point(22,177); p.Controls.Add(chkNoticeReceived);
            Label noticeDateLabel=new Label(); noticeDateLabel.Text="IRS notice date"; noticeDateLabel.AutoSize=true; noticeDateLabel.Location=new Point(545,157); p.Controls.Add(noticeDateLabel);
            dtNoticeDate=new DateTimePicker(); dtNoticeDate.Format=DateTimePickerFormat.Short; dtNoticeDate.Value=SafeDate(matter.WithholdingCertificateNoticeDate); dtNoticeDate.Location=new Point(545,178); dtNoticeDate.Width=140; p.Controls.Add(dtNoticeDate);
            chkCertificate=new CheckBox(); chkCertificate.Text="IRS issued a withholding certificate with a reduced/adjusted amount"; chkCertificate.Checked=matter.IrsWithholdingCertificateIssued; chkCertificate.AutoSize=true; chkCertificate.Location=new Point(22,222); p.Controls.Add(chkCertificate);
            numCertificateAmount=MoneyEntry(p,"Approved withholding amount",22,255,240,matter.CertificateWithholdingAmount);
            Label dateLabel=new Label(); dateLabel.Text="Certificate date"; dateLabel.AutoSize=true; dateLabel.Location=new Point(290,255); p.Controls.Add(dateLabel);
            dtCertificateDate=new DateTimePicker(); dtCertificateDate.Format=DateTimePickerFormat.Short; dtCertificateDate.Value=SafeDate(matter.WithholdingCertificateDate); dtCertificateDate.Location=new Point(290,276); dtCertificateDate.Width=140; p.Controls.Add(dtCertificateDate);
            Button recalc=new Button(); recalc.Text="Recalculate"; recalc.Width=125; recalc.Height=34; recalc.Location=new Point(22,345); recalc.BackColor=green; recalc.ForeColor=Color.White; recalc.FlatStyle=FlatStyle.Flat; p.Controls.Add(recalc);
            Label result=new Label(); result.Font=new Font("Segoe UI",13,FontStyle.Bold); result.ForeColor=navy; result.AutoSize=false; result.Size=new Size(840,145); result.Location=new Point(175,336); p.Controls.Add(result);
            // Gathers before calculating, so the result reflects unsaved edits on this screen. The
            // rate is shown as a whole percent: 0.15 shows as "15%".
            Action refresh=delegate{ GatherMatter(); CalculationResult cr=FirptaCalculator.Calculate(matter); result.Text="Amount subject to withholding: "+cr.AmountSubjectToWithholding.ToString("C2")+"     Rate: "+cr.Rate.ToString("P0")+"\r\nCalculated withholding: "+cr.Withholding.ToString("C2")+"     Estimated gain workpaper: "+cr.EstimatedGain.ToString("C2")+"\r\nFiling deadline: "+cr.FilingDeadlineText+"\r\n"+cr.Reason; };
            // Called once immediately, so the result label is filled when the screen first appears
            // and not only after a Recalculate click.
            recalc.Click+=delegate{refresh();}; refresh();
            AddNextButton("Next: Generate Form 8288",680, () => ShowForm8288());
        }

        /// <summary>
        /// Dates before 2000 are replaced by today for display only. A default DateTime (year 1) is
        /// below the DateTimePicker's minimum date, and assigning it would throw.
        /// </summary>
        DateTime SafeDate(DateTime d) {
            return d.Year<2000 ? DateTime.Today : d;
        }

        /// <summary>
        /// Every Next button gathers before running its action, so the target screen sees values
        /// typed on the current one even when the action does not clear content itself.
        /// </summary>
        void AddNextButton(string text,int top,Action action)
        {
            Button b=new Button(); b.Text=text; b.Width=220; b.Height=36; b.Location=new Point(24,top); b.BackColor=green; b.ForeColor=Color.White; b.FlatStyle=FlatStyle.Flat; b.Click+=delegate{GatherMatter();action();}; content.Controls.Add(b);
        }

        /// <summary>
        /// Unlike ShowPdfForm, this screen adds an Amended checkbox whose changes update the matter
        /// and refresh the preview straight away.
        /// </summary>
        void ShowForm8288()
        {
            ClearContent("Step 5 - Form 8288", "Official IRS Form 8288 with the matter values overlaid on the original vector PDF.");
            Panel p=Card(88,98);
            Label text=new Label(); text.Text="Official IRS vector template: Form 8288 (Rev. January 2026)\r\nThe program preserves the original IRS PDF page and overlays only the entered values/check marks. No form artwork is recreated or rasterized."; text.Location=new Point(20,16); text.Size=new Size(p.Width-40,60); p.Controls.Add(text);
            // The checkbox and preview are added to the content panel directly, below the 98-pixel
            // card that starts at y=88, rather than inside a card.
            chkForm8288Amended=new CheckBox(); chkForm8288Amended.Text="Amended return"; chkForm8288Amended.Checked=matter.Form8288Amended; chkForm8288Amended.AutoSize=true; chkForm8288Amended.Location=new Point(24,190); content.Controls.Add(chkForm8288Amended);
            TextBox preview = new TextBox(); preview.Multiline=true; preview.ReadOnly=true; preview.ScrollBars=ScrollBars.Both; preview.WordWrap=false; preview.Font=new Font("Consolas",9); preview.Text=Build8288Preview(); preview.BackColor=Color.White; preview.Location=new Point(24,225); preview.Size=new Size(content.ClientSize.Width-60,315); preview.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; content.Controls.Add(preview);
            // Writes the flag straight into the matter as well as through GatherMatter.
            // Build8288Preview gathers again and reads the same checkbox, so both paths agree.
            chkForm8288Amended.CheckedChanged+=delegate{matter.Form8288Amended=chkForm8288Amended.Checked;preview.Text=Build8288Preview();};
            // The generator delegate reads the matter and firm fields when it is invoked, not when
            // it is created. It therefore uses whatever matter is current at click time, after
            // GenerateSinglePdf has gathered.
            Button genFile=new Button(); genFile.Text="Generate PDF..."; genFile.Width=150; genFile.Height=36; genFile.Location=new Point(24,560); genFile.BackColor=green; genFile.ForeColor=Color.White; genFile.FlatStyle=FlatStyle.Flat; genFile.Click+=delegate{GenerateSinglePdf(delegate(string path){PdfForms.GenerateForm8288(matter,firm,path);},"Form-8288.pdf",false);}; content.Controls.Add(genFile);
            Button open=new Button(); open.Text="Generate && Open PDF"; open.Width=175; open.Height=36; open.Location=new Point(185,560); open.BackColor=blue; open.ForeColor=Color.White; open.FlatStyle=FlatStyle.Flat; open.Click+=delegate{GenerateSinglePdf(delegate(string path){PdfForms.GenerateForm8288(matter,firm,path);},"Form-8288.pdf",true);}; content.Controls.Add(open);
        }

        void ShowForm8288A()
        {
            // The preview argument is evaluated before ShowPdfForm calls ClearContent.
            // Build8288APreview's own gather therefore reads the previous screen while its
            // controls are still alive, and the preview reflects those edits.
            ShowPdfForm("Step 5 - Forms 8288-A","The software generates Copies A, B and C for each foreign seller entered in the matter.","Form 8288-A (Rev. January 2023)",Build8288APreview(),delegate(string path){PdfForms.GenerateForm8288A(matter,path);},"Forms-8288-A.pdf");
        }

        /// <summary>
        /// Shared layout for forms whose screen has no editable fields: a note card, a read-only
        /// preview fixed at build time, and two output buttons that differ only in whether the
        /// finished PDF is opened.
        /// </summary>
        void ShowPdfForm(string heading,string subtitle,string revision,string preview,PdfGenerator gen,string fileName)
        {
            ClearContent(heading,subtitle);
            Panel p=Card(88,98);
            Label text=new Label(); text.Text="Official IRS vector template: "+revision+"\r\nThe program preserves the original IRS PDF page and overlays only the entered values/check marks. No form artwork is recreated or rasterized."; text.Location=new Point(20,16); text.Size=new Size(p.Width-40,60); p.Controls.Add(text);
            TextBox box = new TextBox(); box.Multiline=true; box.ReadOnly=true; box.ScrollBars=ScrollBars.Both; box.WordWrap=false; box.Font=new Font("Consolas",9); box.Text=preview; box.BackColor=Color.White; box.Location=new Point(24,205); box.Size=new Size(content.ClientSize.Width-60,330); box.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right; content.Controls.Add(box);
            Button genFile=new Button(); genFile.Text="Generate PDF..."; genFile.Width=150; genFile.Height=36; genFile.Location=new Point(24,555); genFile.BackColor=green; genFile.ForeColor=Color.White; genFile.FlatStyle=FlatStyle.Flat; genFile.Click+=delegate{GenerateSinglePdf(gen,fileName,false);}; content.Controls.Add(genFile);
            Button open=new Button(); open.Text="Generate && Open PDF"; open.Width=175; open.Height=36; open.Location=new Point(185,555); open.BackColor=blue; open.ForeColor=Color.White; open.FlatStyle=FlatStyle.Flat; open.Click+=delegate{GenerateSinglePdf(gen,fileName,true);}; content.Controls.Add(open);
        }

        /// <summary>
        /// Output is allowed when the installation is registered or has used at most 5 trial
        /// launches. At 6 launches the message appears, the status text is refreshed and false is
        /// returned, while the caller's screen stays usable for review.
        /// </summary>
        bool EnsureOutputAllowed()
        {
            LicenseState s = LicenseManager.GetState();
            if(s.IsRegistered || s.TrialLaunchesUsed <= 5)return true;
            MessageBox.Show("The 5-launch evaluation has ended.\r\n\r\nYou can continue to open and review the software. To generate PDFs or a filing package, click Register Software and enter the one-time passcode for this Installation ID.", "FIRPTA Withholding Software", MessageBoxButtons.OK, MessageBoxIcon.Information);
            RefreshLicenseText();
            return false;
        }
        /// <summary>
        /// Checks the license, gathers, asks for a destination and runs the generator. Cancelling
        /// the dialog returns quietly, and any exception from the generator is shown as an error
        /// message rather than propagating.
        /// </summary>
        void GenerateSinglePdf(PdfGenerator gen,string fileName,bool open)
        {
            if(!EnsureOutputAllowed())return;
            GatherMatter();
            using(SaveFileDialog dlg=new SaveFileDialog{Filter="PDF File (*.pdf)|*.pdf",FileName=fileName})
            {
                if(dlg.ShowDialog(this)!=DialogResult.OK)return;
                try
                {
                    gen(dlg.FileName);
                    // Process.Start with a file path opens it in the system's default handler for
                    // PDFs. Otherwise a confirmation shows the saved path.
                    if(open)System.Diagnostics.Process.Start(dlg.FileName); else MessageBox.Show("PDF created:\r\n"+dlg.FileName,"FIRPTA Withholding Software",MessageBoxButtons.OK,MessageBoxIcon.Information);
                }
                catch(Exception ex){ MessageBox.Show("Could not create the PDF.\r\n\r\n"+ex.Message,"PDF Error",MessageBoxButtons.OK,MessageBoxIcon.Error); }
            }
        }

        /// <summary>
        /// Builds the optional certificate-application inputs. chkPrepare8288B guards
        /// GatherMatter's fourth group, and the combos are read back by their Text, so the stored
        /// values are these display strings.
        /// </summary>
        void ShowForm8288B()
        {
            ClearContent("Form 8288-B - Optional Withholding Certificate", "Use this section only when the transferor/transferee is applying for an IRS withholding certificate to reduce or eliminate withholding.");
            Panel p=Card(88,590);
            chkPrepare8288B=new CheckBox(); chkPrepare8288B.Text="Prepare Form 8288-B for this matter"; chkPrepare8288B.Checked=matter.Prepare8288B; chkPrepare8288B.AutoSize=true; chkPrepare8288B.Location=new Point(22,22); p.Controls.Add(chkPrepare8288B);
            Label a=new Label(); a.Text="Applicant"; a.Location=new Point(22,65); a.AutoSize=true; p.Controls.Add(a);
            // A stored applicant type that is not in the list leaves SelectedIndex at −1, which is
            // then reset to the first entry. The reason combo below defaults to index 1 in the
            // same situation.
            cmbApplicantType=new ComboBox(); cmbApplicantType.DropDownStyle=ComboBoxStyle.DropDownList; cmbApplicantType.Items.AddRange(new object[]{"Transferor","Transferee"}); cmbApplicantType.SelectedItem=matter.CertificateApplicantType; if(cmbApplicantType.SelectedIndex<0)cmbApplicantType.SelectedIndex=0; cmbApplicantType.Location=new Point(22,86); cmbApplicantType.Width=190; p.Controls.Add(cmbApplicantType);
            Label b=new Label(); b.Text="Reason for certificate"; b.Location=new Point(240,65); b.AutoSize=true; p.Controls.Add(b);
            cmbReason=new ComboBox(); cmbReason.DropDownStyle=ComboBoxStyle.DropDownList; cmbReason.Items.AddRange(new object[]{"Transferor is exempt / nonrecognition applies","Maximum tax liability is less than required withholding","Special installment sale rules allow reduced withholding"}); cmbReason.SelectedItem=matter.CertificateReason; if(cmbReason.SelectedIndex<0)cmbReason.SelectedIndex=1; cmbReason.Location=new Point(240,86); cmbReason.Width=470; p.Controls.Add(cmbReason);
            Label c=new Label(); c.Text="Interest transferred"; c.Location=new Point(22,135); c.AutoSize=true; p.Controls.Add(c);
            cmbInterestType=new ComboBox(); cmbInterestType.DropDownStyle=ComboBoxStyle.DropDownList; cmbInterestType.Items.AddRange(new object[]{"Real property","Associated personal property","Domestic U.S. real property holding corporation"}); cmbInterestType.SelectedItem=matter.InterestType; if(cmbInterestType.SelectedIndex<0)cmbInterestType.SelectedIndex=0; cmbInterestType.Location=new Point(22,156); cmbInterestType.Width=330; p.Controls.Add(cmbInterestType);
            Label d=new Label(); d.Text="Use of property at time of sale"; d.Location=new Point(380,135); d.AutoSize=true; p.Controls.Add(d);
            cmbPropertyUse=new ComboBox(); cmbPropertyUse.DropDownStyle=ComboBoxStyle.DropDownList; cmbPropertyUse.Items.AddRange(new object[]{"Rental or commercial","Personal","Other"}); cmbPropertyUse.SelectedItem=matter.PropertyUse; if(cmbPropertyUse.SelectedIndex<0)cmbPropertyUse.SelectedIndex=0; cmbPropertyUse.Location=new Point(380,156); cmbPropertyUse.Width=250; p.Controls.Add(cmbPropertyUse);
            txCertificateMailing=Entry(p,"Certificate mailing address",22,210,600,matter.CertificateMailingAddress);
            txCertificatePhone=Entry(p,"Phone",650,210,200,matter.CertificatePhone);
            chkPriorReturns=new CheckBox(); chkPriorReturns.Text="U.S. income tax returns filed for the property during the prior 3 years"; chkPriorReturns.Checked=matter.PriorTaxReturnsFiled; chkPriorReturns.AutoSize=true; chkPriorReturns.Location=new Point(22,292); p.Controls.Add(chkPriorReturns);
            txPriorReturnsDetails=Entry(p,"When / where filed (if yes)",480,275,370,matter.PriorTaxReturnsDetails);
            chkPriorTaxes=new CheckBox(); chkPriorTaxes.Text="U.S. income taxes paid relating to the property during the prior 3 years"; chkPriorTaxes.Checked=matter.PriorTaxesPaid; chkPriorTaxes.AutoSize=true; chkPriorTaxes.Location=new Point(22,360); p.Controls.Add(chkPriorTaxes);
            txPriorTaxesDetails=Entry(p,"Amounts / years (if yes)",480,343,370,matter.PriorTaxesPaidDetails);
            chkUnsatisfied=new CheckBox(); chkUnsatisfied.Text="Transferor has an unsatisfied withholding liability under Section 1445"; chkUnsatisfied.Checked=matter.HasUnsatisfiedWithholdingLiability; chkUnsatisfied.AutoSize=true; chkUnsatisfied.Location=new Point(22,430); p.Controls.Add(chkUnsatisfied);
            Label note=new Label(); note.Text="Important: Form 8288-B requires supporting evidence/attachments depending on the reason selected. The software overlays the entered values on the official IRS Form 8288-B and prepares a party supplement when needed; the preparer must attach the supporting documents required by the current IRS instructions."; note.Location=new Point(22,475); note.Size=new Size(860,60); note.ForeColor=Color.FromArgb(130,70,0); p.Controls.Add(note);
            // Only gathers into the in-memory matter. Nothing is written to disk until File >
            // Save, which the message tells the user.
            Button save=new Button(); save.Text="Save 8288-B Settings"; save.Width=170; save.Height=36; save.Location=new Point(24,705); save.BackColor=green; save.ForeColor=Color.White; save.FlatStyle=FlatStyle.Flat; save.Click+=delegate{GatherMatter();MessageBox.Show("8288-B settings saved with the matter when you save the matter file.");}; content.Controls.Add(save);
            // Gathers explicitly, and GenerateSinglePdf gathers again after its license check.
            // Both read the same live controls, so the result is the same.
            Button genB=new Button(); genB.Text="Generate 8288-B PDF..."; genB.Width=180; genB.Height=36; genB.Location=new Point(205,705); genB.BackColor=blue; genB.ForeColor=Color.White; genB.FlatStyle=FlatStyle.Flat; genB.Click+=delegate{GatherMatter();GenerateSinglePdf(delegate(string path){PdfForms.GenerateForm8288B(matter,firm,path);},"Form-8288-B.pdf",false);}; content.Controls.Add(genB);
        }

        /// <summary>
        /// The package button itself does the license check, gathering and folder choice in
        /// ExportPackage; this screen only describes the contents.
        /// </summary>
        void ShowFilingPackage()
        {
            ClearContent("Step 6 - Filing Package", "Generate the complete FIRPTA PDF package and filing workpapers into one folder.");
            Panel p=Card(88,330);
            Label txt=new Label(); txt.Text="Package includes:\r\n\r\n• Official IRS Form 8288 PDF with entered values overlaid\r\n• Official IRS Forms 8288-A - Copies A, B and C for each foreign seller\r\n• Official IRS Form 8288-B with entered values overlaid when selected\r\n• FIRPTA filing-package summary PDF\r\n• Filing instructions / deadline workpaper\r\n\r\nThe program does not transmit these forms electronically. The current IRS workflow is a paper/payment filing process for these forms."; txt.Location=new Point(28,22); txt.Size=new Size(800,250); p.Controls.Add(txt);
            Button b=new Button(); b.Text="Create Complete Filing Package..."; b.Width=260; b.Height=38; b.Location=new Point(28,270); b.BackColor=green; b.ForeColor=Color.White; b.FlatStyle=FlatStyle.Flat; b.Click+=delegate{ExportPackage();}; p.Controls.Add(b);
        }

        /// <summary>
        /// Firm fields are read back only by GatherFirm, which runs only from this screen's Save
        /// button. Edits here that are not saved are dropped on navigation, and the profile keeps
        /// its previous values.
        /// </summary>
        void ShowFirmSettings()
        {
            ClearContent("Step 0 - Firm Settings", "Set this once for your firm. Firm/preparer information is stored globally on this computer and reused on Form 8288 preparer fields.");
            Panel p=Card(88,450);
            firmName=Entry(p,"Firm Name",20,20,320,firm.FirmName); preparerName=Entry(p,"Preparer Name",365,20,280,firm.PreparerName); firmEin=Entry(p,"Firm EIN",670,20,190,firm.FirmEin);
            ptin=Entry(p,"PTIN",20,88,220,firm.Ptin); firmAddr1=Entry(p,"Street Address",265,88,380,firm.Address1); firmAddr2=Entry(p,"Suite / Address 2",670,88,190,firm.Address2);
            firmCity=Entry(p,"City",20,156,300,firm.City); firmState=Entry(p,"State",345,156,130,firm.State); firmZip=Entry(p,"ZIP",500,156,160,firm.Zip);
            firmPhone=Entry(p,"Phone",20,224,300,firm.Phone); firmEmail=Entry(p,"Email",345,224,315,firm.Email);
            Button save=new Button(); save.Text="Save Firm Settings"; save.Width=170; save.Height=34; save.Location=new Point(20,315); save.BackColor=green; save.ForeColor=Color.White; save.FlatStyle=FlatStyle.Flat;
            // Copies the text boxes into the shared firm profile and persists it through Storage.
            // Later PDF generation uses this same firm object.
            save.Click+=delegate{GatherFirm();Storage.SaveFirmProfile(firm);MessageBox.Show("Firm settings saved.","FIRPTA Withholding Software");}; p.Controls.Add(save);
            AddNextButton("Next: Transaction",565, () => ShowTransaction());
        }

        /// <summary>
        /// If the firm screen has not been built, or has already been disposed, there is nothing to
        /// read and the profile is left as is.
        /// </summary>
        void GatherFirm()
        {
            if(firmName==null || firmName.IsDisposed)return;
            firm.FirmName=firmName.Text; firm.PreparerName=preparerName.Text; firm.FirmEin=firmEin.Text; firm.Ptin=ptin.Text; firm.Address1=firmAddr1.Text; firm.Address2=firmAddr2.Text; firm.City=firmCity.Text; firm.State=firmState.Text; firm.Zip=firmZip.Text; firm.Phone=firmPhone.Text; firm.Email=firmEmail.Text;
        }

        /// <summary>
        /// Copies whichever screen is currently built back into the matter. Each group is guarded
        /// by one of its controls, because only one screen's controls are alive at a time, and
        /// every other group's fields point at disposed controls.
        /// </summary>
        void GatherMatter()
        {
            try
            {
                // txMatterName stands in for the whole Transaction group. When it is alive, every
                // other control in the group was created in the same ShowTransaction call.
                if(txMatterName!=null && !txMatterName.IsDisposed)
                {
                    matter.MatterName=txMatterName.Text; matter.MatterNumber=txMatterNo.Text; matter.PropertyAddress=txPropertyAddress.Text; matter.PropertyDescription=txPropertyDescription.Text;
                    // .Date strips the time part, so the matter stores whole calendar dates.
                    matter.TransferDate=dtTransfer.Value.Date; matter.AmountRealized=numAmount.Value; matter.BuyerWillUseAsResidence=chkResidence.Checked;
                    matter.SellerProvidedNonForeignCertification=chkNonForeign.Checked; matter.Notes=txNotes.Text;
                }
                if(numBasis!=null && !numBasis.IsDisposed)
                {
                    matter.SellerAdjustedBasis=numBasis.Value; matter.SellingExpenses=numSellingExpenses.Value; matter.IrsWithholdingCertificateIssued=chkCertificate.Checked;
                    matter.CertificateWithholdingAmount=numCertificateAmount.Value; matter.WithholdingCertificateDate=dtCertificateDate.Value.Date;
                    matter.WithholdingCertificateApplicationPending=chkApplicationPending.Checked; matter.WithholdingCertificateApplicationDate=dtApplicationDate.Value.Date;
                    matter.WithholdingCertificateNoticeReceived=chkNoticeReceived.Checked; matter.WithholdingCertificateNoticeDate=dtNoticeDate.Value.Date;
                }
                // Set here as well as by the checkbox's own handler, so the flag is captured even
                // when the user leaves without toggling it.
                if(chkForm8288Amended!=null && !chkForm8288Amended.IsDisposed) { matter.Form8288Amended=chkForm8288Amended.Checked; }
                if(chkPrepare8288B!=null && !chkPrepare8288B.IsDisposed)
                {
                    matter.Prepare8288B=chkPrepare8288B.Checked; matter.CertificateApplicantType=cmbApplicantType.Text; matter.CertificateReason=cmbReason.Text;
                    matter.PropertyUse=cmbPropertyUse.Text; matter.InterestType=cmbInterestType.Text; matter.CertificateMailingAddress=txCertificateMailing.Text;
                    matter.CertificatePhone=txCertificatePhone.Text; matter.PriorTaxReturnsFiled=chkPriorReturns.Checked; matter.PriorTaxReturnsDetails=txPriorReturnsDetails.Text;
                    matter.PriorTaxesPaid=chkPriorTaxes.Checked; matter.PriorTaxesPaidDetails=txPriorTaxesDetails.Text; matter.HasUnsatisfiedWithholdingLiability=chkUnsatisfied.Checked;
                }
                // EndEdit commits a cell that is still being edited, so its value reaches the
                // bound Party before the lists are copied below.
                if(buyerGrid!=null && !buyerGrid.IsDisposed)buyerGrid.EndEdit();
                if(sellerGrid!=null && !sellerGrid.IsDisposed)sellerGrid.EndEdit();
                // Copies the grid-edited bindings back into the matter, leaving out parties with no
                // name (blank rows a grid leaves behind); ExportPackage, the previews and the
                // calculator read matter.Buyers and matter.Sellers, not the bindings.
                matter.Buyers=new List<Party>(buyers); matter.Sellers=new List<Party>(sellers); UpdateTitle();
                // The bindings keep wrapping the lists they were built over, so unnamed rows stay
                // visible in the grids for the rest of the session. Only the matter's copies omit
                // them.
                matter.Buyers.RemoveAll(p => string.IsNullOrWhiteSpace(p.Name)); matter.Sellers.RemoveAll(p => string.IsNullOrWhiteSpace(p.Name));
            }
            catch { }
        }

        /// <summary>
        /// Decides whether Prefill must ask before replacing the matter. Only the amount, address,
        /// matter number and party counts are checked, so a matter with just a name or notes is
        /// replaced without asking.
        /// </summary>
        bool MatterHasUserData()
        {
            if(matter==null)return false;
            if(matter.AmountRealized>0M)return true;
            if(!string.IsNullOrWhiteSpace(matter.PropertyAddress))return true;
            if(!string.IsNullOrWhiteSpace(matter.MatterNumber))return true;
            if(matter.Buyers!=null && matter.Buyers.Count>0)return true;
            if(matter.Sellers!=null && matter.Sellers.Count>0)return true;
            return false;
        }

        /// <summary>
        /// Gathers first, so text typed on the current screen counts as user data in the check
        /// below.
        /// </summary>
        void PrefillTestData()
        {
            GatherMatter();
            if(MatterHasUserData())
            {
                DialogResult confirm=MessageBox.Show("Prefill Test Data will replace the current matter with a complete sample FIRPTA transaction.\r\n\r\nContinue?","Prefill Test Data",MessageBoxButtons.YesNo,MessageBoxIcon.Question);
                if(confirm!=DialogResult.Yes)return;
            }

            // Sample matter: 650,000 amount realized, residence flag set, basis 350,000 and
            // selling expenses 25,000. It has 8288-B preparation turned on, so the package export
            // includes that form.
            Matter t=new Matter();
            t.MatterName="FIRPTA Test Matter - Miami Residence";
            t.MatterNumber="TEST-2026-001";
            t.PropertyAddress="789 Ocean Drive, Miami, FL 33139";
            t.PropertyDescription="Test condominium closing - sample data only";
            t.TransferDate=DateTime.Today;
            t.AmountRealized=650000M;
            t.BuyerWillUseAsResidence=true;
            t.SellerProvidedNonForeignCertification=false;
            t.SellerAdjustedBasis=350000M;
            t.SellingExpenses=25000M;
            t.Notes="TEST DATA ONLY. This sample matter is provided to exercise the calculation and PDF generation workflow.";
            t.Prepare8288B=true;
            t.CertificateApplicantType="Transferor";
            t.CertificateReason="Maximum tax liability is less than required withholding";
            t.PropertyUse="Personal";
            t.InterestType="Real property";
            t.CertificateMailingAddress="456 Calle Serrano, Madrid 28001, Spain";
            t.CertificatePhone="+34 91 555 0199";
            t.PriorTaxReturnsFiled=true;
            t.PriorTaxReturnsDetails="Sample prior U.S. return information for testing only.";
            t.PriorTaxesPaid=true;
            t.PriorTaxesPaidDetails="Sample prior tax-payment information for testing only.";
            t.HasUnsatisfiedWithholdingLiability=false;

            // One U.S. buyer, owning 100% and marked as withholding agent, so Build8288Preview
            // finds an agent by flag rather than by falling back to the first buyer.
            Party buyer=new Party();
            buyer.Name="Robert Taylor";
            buyer.Tin="999-99-9999";
            buyer.Address="123 Palm Avenue";
            buyer.CityStateZip="Miami, FL 33131";
            buyer.OwnershipPercent=100M;
            buyer.IsWithholdingAgent=true;
            buyer.IsForeignPerson=false;
            buyer.EntityType="Individual";
            buyer.CountryCode="US";
            t.Buyers.Add(buyer);

            // Two foreign sellers split 60/40 on both allocation and withholding credit.
            // SellerAllocatedAmount then gives 390,000.00 and 260,000.00 of the 650,000, and
            // withholding divides in the same 60/40 proportion.
            Party seller1=new Party();
            seller1.Name="Garcia International, Ltd.";
            seller1.Tin="99-9999991";
            seller1.Address="456 Calle Serrano";
            seller1.CityStateZip="Madrid 28001, Spain";
            seller1.MailingAddress="456 Calle Serrano, Madrid 28001, Spain";
            seller1.OwnershipPercent=60M;
            seller1.WithholdingCreditPercent=60M;
            seller1.EntityType="Corporation";
            seller1.CountryCode="ES";
            seller1.IsForeignPerson=true;
            t.Sellers.Add(seller1);

            Party seller2=new Party();
            seller2.Name="Elena Garcia";
            seller2.Tin="999-88-7777";
            seller2.Address="88 Avenida del Puerto";
            seller2.CityStateZip="Valencia 46021, Spain";
            seller2.MailingAddress="88 Avenida del Puerto, Valencia 46021, Spain";
            seller2.OwnershipPercent=40M;
            seller2.WithholdingCreditPercent=40M;
            seller2.EntityType="Individual";
            seller2.CountryCode="ES";
            seller2.IsForeignPerson=true;
            t.Sellers.Add(seller2);

            // Disposes the old screen so ShowDashboard does not gather its values into the sample
            // matter, then swaps that in and clears currentFile so the next Save prompts for a new
            // path rather than overwriting the file that was open.
            while(content.Controls.Count>0)content.Controls[0].Dispose();
            matter=t;
            currentFile="";
            buyers=new BindingList<Party>(matter.Buyers);
            sellers=new BindingList<Party>(matter.Sellers);
            UpdateTitle();
            ShowDashboard();

            // Recalculated after the swap so the message reports figures for the sample matter,
            // not for the one it replaced.
            CalculationResult cr=FirptaCalculator.Calculate(matter);
            MessageBox.Show("Test matter loaded.\r\n\r\nAmount realized: "+matter.AmountRealized.ToString("C2")+"\r\nResidence-rate test: "+cr.Rate.ToString("P0")+"\r\nCalculated withholding: "+cr.Withholding.ToString("C2")+"\r\n\r\nYou can now click through each workflow step and generate the PDFs.","Prefill Test Data",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }

        void UpdateTitle()
        {
            // The header shows the matter name, followed by a bullet and the matter number only
            // when the number is non-empty.
            if (matterLabel != null) matterLabel.Text = matter.MatterName + (matter.MatterNumber.Length>0 ? "  •  " + matter.MatterNumber : "");
            Text = "FIRPTA Withholding Software - " + matter.MatterName;
        }

        /// <summary>
        /// Replaces the matter without a prompt. Disposing the old screen first keeps
        /// ShowDashboard's gather from copying its values into the fresh matter, and clearing
        /// currentFile makes the next Save ask for a path.
        /// </summary>
        void NewMatter()
        {
            while(content.Controls.Count>0)content.Controls[0].Dispose();
            matter=new Matter(); currentFile=""; buyers=new BindingList<Party>(matter.Buyers); sellers=new BindingList<Party>(matter.Sellers); UpdateTitle(); ShowDashboard();
        }

        void OpenMatter()
        {
            // The filter also offers All Files, so any file can be chosen; anything
            // Storage.LoadMatter cannot read ends in the error message below.
            using(OpenFileDialog dlg=new OpenFileDialog{Filter="FIRPTA Matter (*.firpta)|*.firpta|All Files (*.*)|*.*"})
            {
                if(dlg.ShowDialog(this)==DialogResult.OK)
                {
                    // State changes only after LoadMatter succeeds, so a failed open leaves the
                    // current matter untouched; the old screen is disposed first so ShowDashboard
                    // does not gather its values into the loaded matter.
                    try{Matter loaded=Storage.LoadMatter(dlg.FileName);while(content.Controls.Count>0)content.Controls[0].Dispose();matter=loaded;currentFile=dlg.FileName;buyers=new BindingList<Party>(matter.Buyers);sellers=new BindingList<Party>(matter.Sellers);UpdateTitle();ShowDashboard();}
                    catch(Exception ex){MessageBox.Show("Could not open the matter.\r\n\r\n"+ex.Message,"Open Matter",MessageBoxButtons.OK,MessageBoxIcon.Error);}
                }
            }
        }

        /// <summary>
        /// Gathers so the saved file includes unsaved screen edits. Save As always prompts, and
        /// plain Save prompts only while no path is known.
        /// </summary>
        void SaveMatter(bool saveAs)
        {
            GatherMatter();
            if(saveAs || currentFile.Length==0)
            {
                using(SaveFileDialog dlg=new SaveFileDialog{Filter="FIRPTA Matter (*.firpta)|*.firpta", FileName=SafeFileName(matter.MatterName)+".firpta"})
                {
                    if(dlg.ShowDialog(this)!=DialogResult.OK)return;
                    // The path is kept as soon as the dialog returns OK, even if the save below
                    // then fails, so a retry with plain Save goes straight to the same path.
                    currentFile=dlg.FileName;
                }
            }
            try{Storage.SaveMatter(matter,currentFile);MessageBox.Show("Matter saved.","FIRPTA Withholding Software",MessageBoxButtons.OK,MessageBoxIcon.Information);}
            catch(Exception ex){MessageBox.Show("Could not save the matter.\r\n\r\n"+ex.Message,"Save Matter",MessageBoxButtons.OK,MessageBoxIcon.Error);}
        }

        /// <summary>
        /// Replaces every character that is invalid in a file name with an underscore, so "A/B"
        /// becomes "A_B". An empty name falls back to a default, which this method uses for both
        /// matter files and package folders.
        /// </summary>
        string SafeFileName(string s)
        {
            foreach(char c in Path.GetInvalidFileNameChars())s=s.Replace(c,'_');
            return s.Length==0?"FIRPTA-Matter":s;
        }

        /// <summary>
        /// Formats one numbered line per party. In seller mode each line adds the foreign flag and
        /// that seller's share of totalWithholding from SellerAllocatedWithholding. An empty list
        /// yields a single "(none entered)" line.
        /// </summary>
        string PartyLines(List<Party> list,bool sellersMode,decimal totalWithholding)
        {
            System.Text.StringBuilder sb=new System.Text.StringBuilder();
            for(int i=0;i<list.Count;i++)
            {
                Party p=list[i];
                decimal alloc=sellersMode ? SellerAllocatedWithholding(p,totalWithholding) : 0M;
                sb.AppendLine((i+1)+". "+p.Name+" | TIN: "+p.Tin+" | "+p.FullAddress()+" | %: "+p.OwnershipPercent.ToString("0.##")+(sellersMode?" | Foreign: "+(p.IsForeignPerson?"Yes":"No")+" | Allocated withholding: "+alloc.ToString("C2"):""));
            }
            if(list.Count==0)sb.AppendLine("(none entered)");
            return sb.ToString();
        }

        /// <summary>
        /// Splits total by OwnershipPercent across every seller, foreign or not, with negative
        /// percentages counted as 0. With 60 and 40 and a total of 650,000, the shares are
        /// 390,000.00 and 260,000.00.
        /// </summary>
        decimal SellerAllocatedAmount(Party seller,decimal total)
        {
            decimal pct=0; foreach(Party p in matter.Sellers)pct+=Math.Max(0,p.OwnershipPercent);
            if(pct>0)return Math.Round(total*Math.Max(0,seller.OwnershipPercent)/pct,2);
            // With no positive percentages, the total is split evenly over all sellers: 100 across
            // three gives 33.33 each. Rounding each share separately can leave the sum a cent off
            // the total.
            return matter.Sellers.Count>0 ? Math.Round(total/matter.Sellers.Count,2) : 0M;
        }

        /// <summary>
        /// The denominator sums WithholdingCreditPercent over foreign sellers only. With credits of
        /// 60 and 40 and a total of 1,000, the shares are 600.00 and 400.00.
        /// </summary>
        decimal SellerAllocatedWithholding(Party seller,decimal total)
        {
            decimal pct=0; int foreigners=0;
            foreach(Party p in matter.Sellers)if(p.IsForeignPerson){foreigners++;pct+=Math.Max(0,p.WithholdingCreditPercent);}
            if(pct>0)return Math.Round(total*Math.Max(0,seller.WithholdingCreditPercent)/pct,2);
            // With no positive credit percentages, the total is divided evenly among foreign
            // sellers: 100 across three foreign sellers gives 33.33 each. With no foreign sellers
            // the result is 0.
            return foreigners>0 ? Math.Round(total/foreigners,2) : 0M;
        }

        /// <summary>
        /// Gathers and recalculates on every call, so the preview matches the matter at that
        /// moment; the Amended checkbox relies on this when it rebuilds the preview.
        /// </summary>
        string Build8288Preview()
        {
            GatherMatter(); CalculationResult cr=FirptaCalculator.Calculate(matter);
            System.Text.StringBuilder sb=new System.Text.StringBuilder();
            // Picks the first buyer flagged as withholding agent. If none is flagged it falls back
            // to the first buyer, and with no buyers the agent stays null and prints as not
            // entered.
            Party agent=null; foreach(Party p in matter.Buyers){if(p.IsWithholdingAgent){agent=p;break;}} if(agent==null && matter.Buyers.Count>0)agent=matter.Buyers[0];
            sb.AppendLine("FORM 8288 - PDF MAPPING PREVIEW");
            sb.AppendLine(new string('=',78));
            sb.AppendLine("Amended return: "+(matter.Form8288Amended?"Yes":"No"));
            sb.AppendLine("Withholding agent: "+(agent==null?"(not entered)":agent.Name+" | "+agent.Tin));
            sb.AppendLine("Property: "+matter.PropertyAddress);
            sb.AppendLine("Transfer date: "+matter.TransferDate.ToShortDateString());
            sb.AppendLine("Amount subject to withholding (Line 6): "+cr.AmountSubjectToWithholding.ToString("C2"));
            sb.AppendLine("Rate / liability (Line 7): "+cr.Rate.ToString("P0")+" / "+cr.Withholding.ToString("C2"));
            sb.AppendLine("Amount withheld (Line 8): "+cr.Withholding.ToString("C2"));
            // Counts foreign sellers only, one per seller, matching the per-seller loop in
            // Build8288APreview.
            sb.AppendLine("Forms 8288-A attached (Copies A and B count as one form per seller): "+ForeignSellerCount());
            sb.AppendLine("Filing deadline: "+cr.FilingDeadlineText);
            sb.AppendLine();
            sb.AppendLine(cr.Reason);
            return sb.ToString();
        }

        int ForeignSellerCount()
        {
            int n=0; foreach(Party p in matter.Sellers)if(p.IsForeignPerson)n++; return n;
        }

        /// <summary>
        /// Lists one block per foreign seller, skipping U.S. sellers, with the allocated amount
        /// realized and the allocated withholding from the two allocation methods above.
        /// </summary>
        string Build8288APreview()
        {
            GatherMatter(); CalculationResult cr=FirptaCalculator.Calculate(matter);
            System.Text.StringBuilder sb=new System.Text.StringBuilder();
            sb.AppendLine("FORM 8288-A - PDF MAPPING PREVIEW");
            sb.AppendLine(new string('=',78));
            int n=0;
            foreach(Party p in matter.Sellers)
            {
                if(!p.IsForeignPerson)continue;
                n++;
                sb.AppendLine();
                sb.AppendLine("FOREIGN SELLER "+n+": "+p.Name);
                sb.AppendLine("TIN: "+p.Tin+" | Country code: "+p.CountryCode+" | Type: "+p.EntityType);
                sb.AppendLine("Foreign address: "+p.FullAddress());
                // The amount allocation uses every seller's OwnershipPercent, while the
                // withholding line uses only foreign sellers' credit percentages, so the two
                // shares need not match proportionally.
                sb.AppendLine("Allocated amount realized: "+SellerAllocatedAmount(p,matter.AmountRealized).ToString("C2"));
                sb.AppendLine("Allocated withholding: "+SellerAllocatedWithholding(p,cr.Withholding).ToString("C2"));
                sb.AppendLine("PDF output: Copy A + Copy B + Copy C");
            }
            // With no foreign sellers the preview still returns its heading, plus this single
            // notice line.
            if(n==0)sb.AppendLine("No foreign sellers entered.");
            return sb.ToString();
        }

        /// <summary>
        /// Writes the whole package into one named folder. The forms come first, then the summary
        /// PDF, then a text workpaper with the calculated withholding and a deadline note.
        /// </summary>
        void ExportPackage()
        {
            if(!EnsureOutputAllowed())return;
            GatherMatter();
            using(FolderBrowserDialog dlg=new FolderBrowserDialog{Description="Choose where to create the FIRPTA filing package folder."})
            {
                if(dlg.ShowDialog(this)!=DialogResult.OK)return;
                // The folder is named from the sanitised matter name, for example "Matter_1 -
                // FIRPTA Package" for a matter named "Matter/1".
                string folder=Path.Combine(dlg.SelectedPath, SafeFileName(matter.MatterName)+" - FIRPTA Package");
                // An existing folder is reused and same-named files in it are overwritten.
                try
                {
                    Directory.CreateDirectory(folder);
                    PdfForms.GenerateForm8288(matter,firm,Path.Combine(folder,"Form-8288.pdf"));
                    PdfForms.GenerateForm8288A(matter,Path.Combine(folder,"Forms-8288-A.pdf"));
                    // Form 8288-B is produced only when the matter is marked for preparing it on
                    // the 8288-B screen. The other forms and the summary are always written.
                    if(matter.Prepare8288B)PdfForms.GenerateForm8288B(matter,firm,Path.Combine(folder,"Form-8288-B.pdf"));
                    // If any step throws, the catch below reports the error, but files already
                    // written to the folder remain there.
                    PdfForms.GenerateSummary(matter,Path.Combine(folder,"FIRPTA-Package-Summary.pdf"));
                    CalculationResult cr=FirptaCalculator.Calculate(matter);
                    System.Text.StringBuilder s=new System.Text.StringBuilder();
                    s.AppendLine("FIRPTA FILING INSTRUCTIONS / WORKPAPER");
                    s.AppendLine();
                    s.AppendLine("Matter: "+matter.MatterName);
                    s.AppendLine("Property: "+matter.PropertyAddress);
                    s.AppendLine("Transfer date: "+matter.TransferDate.ToShortDateString());
                    s.AppendLine("Calculated withholding: "+cr.Withholding.ToString("C2"));
                    s.AppendLine("Calculated filing deadline: "+cr.FilingDeadlineText);
                    s.AppendLine();
                    // The deadline paragraph depends only on the pending-application flag; the
                    // notice and certificate dates do not change the wording here.
                    if(matter.WithholdingCertificateApplicationPending)
                        s.AppendLine("A withholding-certificate application is marked as pending. Under the current IRS instructions, withholding is still required, but Form 8288/payment generally need not be transmitted until the 20th day after the IRS mails the certificate or denial notice. Confirm current instructions before filing.");
                    else
                        s.AppendLine("For the common Section 1445(a) workflow, Form 8288 and payment are generally due by the 20th day after transfer. Confirm current instructions before filing.");
                    s.AppendLine();
                    s.AppendLine("Current IRS mailing address shown in the January 2026 instructions: Ogden Service Center, P.O. Box 409101, Ogden, UT 84409. Verify before mailing.");
                    s.AppendLine();
                    s.AppendLine("This software does not e-file or transmit the forms.");
                    // WriteAllText replaces any existing instructions file of the same name in the
                    // folder.
                    File.WriteAllText(Path.Combine(folder,"FIRPTA-Filing-Instructions.txt"),s.ToString());
                    MessageBox.Show("Complete filing package created:\r\n"+folder,"FIRPTA Withholding Software",MessageBoxButtons.OK,MessageBoxIcon.Information);
                }
                catch(Exception ex){MessageBox.Show("Could not create the filing package.\r\n\r\n"+ex.Message,"Filing Package",MessageBoxButtons.OK,MessageBoxIcon.Error);}
            }
        }

        void ShowWorkflowGuide()
        {
            // Modal and disposed on close; it reads no matter data from here.
            using(WorkflowGuideDialog wg=new WorkflowGuideDialog())wg.ShowDialog(this);
        }

        void ShowRegister()
        {
            using(RegisterDialog rd=new RegisterDialog())
            {
                rd.ShowDialog(this);
            }
            // Refreshed after the dialog closes, so a registration completed inside it shows in
            // the status strip straight away.
            RefreshLicenseText();
        }

        void ShowRegistrationStatus()
        {
            LicenseState s=LicenseManager.GetState();
            // Uses the same thresholds as EnsureOutputAllowed: registered, trial while at most 5
            // launches have been used, otherwise expired. The installation ID is appended in every
            // case.
            string msg=s.IsRegistered?"REGISTERED":s.TrialLaunchesUsed<=5?"TRIAL MODE\r\nLaunches used: "+s.TrialLaunchesUsed+" of "+5:"TRIAL EXPIRED";
            msg+="\r\nInstallation ID: "+s.InstallationId;
            MessageBox.Show(msg,"Registration Status",MessageBoxButtons.OK,MessageBoxIcon.Information);
        }

        void RefreshLicenseText()
        {
            LicenseState s=LicenseManager.GetState();
            // Same three-way check as the registration status dialog; the trial text shows the
            // used count against 5, such as "launch 3 of 5".
            if(s.IsRegistered)licenseLabel.Text="Registered";
            else if(s.TrialLaunchesUsed<=5)licenseLabel.Text="Trial mode - launch "+s.TrialLaunchesUsed.ToString()+" of "+5;
            else licenseLabel.Text="Trial expired - click Register Software";
        }

        /// <summary>
        /// Callback that writes one PDF to the given path. GenerateSinglePdf supplies the
        /// user-chosen path, and each caller decides which PdfForms method runs.
        /// </summary>
        delegate void PdfGenerator(string path);
    }
}
