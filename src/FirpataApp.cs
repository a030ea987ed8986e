/*
 * Starts the desktop application and stores its data as XML: a firm profile at a fixed per-user
 * location, and matter files at paths the caller chooses. Program sets up Windows Forms rendering
 * and calls the trial-license step before it opens the main form. Loading a matter runs
 * NormalizeMatter, which fills missing values and upgrades records written under schema versions
 * below 2. Every save stamps version 3, so a reloaded file is not upgraded twice.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;

namespace Lanreria.Firpta
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread for dialogs and
        /// clipboard access.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Both rendering defaults must be set before any window is created, so they run ahead
            // of Application.Run.
            Application.SetCompatibleTextRenderingDefault(false);
            LicenseManager.LoadAndIncrementTrial();
            Application.Run(new MainForm());
        }
    }

    public static class Storage
    {
        public static string AppDataDirectory
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANRERIA", "FIRPTA Withholding Software");
                // Each read of this property creates the folder if it is absent, so any path built
                // from it can be written to straight away.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string FirmProfilePath { get { return Path.Combine(AppDataDirectory, "FirmProfile.xml"); } }

        public static FirmProfile LoadFirmProfile()
        {
            try
            {
                // A missing file, unreadable XML or any other exception gives an empty default
                // profile instead of an error.
                if (!File.Exists(FirmProfilePath)) return new FirmProfile();
                XmlSerializer ser = new XmlSerializer(typeof(FirmProfile));
                using (FileStream fs = File.OpenRead(FirmProfilePath)) return (FirmProfile)ser.Deserialize(fs);
            }
            catch
            {
                return new FirmProfile();
            }
        }

        public static void SaveFirmProfile(FirmProfile p)
        {
            XmlSerializer ser = new XmlSerializer(typeof(FirmProfile));
            using (FileStream fs = File.Create(FirmProfilePath)) ser.Serialize(fs, p);
        }

        public static Matter LoadMatter(string path)
        {
            XmlSerializer ser = new XmlSerializer(typeof(Matter));
            Matter m;
            // DTDs are rejected and no external resources are resolved, so a matter file that
            // contains a DOCTYPE throws instead of loading.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (FileStream fs = File.OpenRead(path))
            using (XmlReader reader = XmlReader.Create(fs, settings))
                m = (Matter)ser.Deserialize(reader);
            NormalizeMatter(m);
            return m;
        }

        public static void SaveMatter(Matter m, string path)
        {
            m.SchemaVersion = 3;
            XmlSerializer ser = new XmlSerializer(typeof(Matter));
            using (FileStream fs = File.Create(path)) ser.Serialize(fs, m);
        }

        public static void NormalizeMatter(Matter m)
        {
            if (m.Buyers == null) m.Buyers = new System.Collections.Generic.List<Party>();
            if (m.Sellers == null) m.Sellers = new System.Collections.Generic.List<Party>();
            // This test is taken before the version is raised to 3 at the end, because the raise
            // would otherwise hide the old-schema case.
            bool oldSchema = m.SchemaVersion < 2;
            foreach (Party p in m.Buyers)
            {
                if (string.IsNullOrWhiteSpace(p.EntityType)) p.EntityType = "Individual";
                if (p.MailingAddress == null) p.MailingAddress = "";
                if (p.CountryCode == null) p.CountryCode = "";
                if (oldSchema) p.IsForeignPerson = false;
            }
            foreach (Party p in m.Sellers)
            {
                if (string.IsNullOrWhiteSpace(p.EntityType)) p.EntityType = "Individual";
                if (p.MailingAddress == null) p.MailingAddress = "";
                if (p.CountryCode == null) p.CountryCode = "";
                if (oldSchema) p.IsForeignPerson = true;
            }
            // For an old file with buyers A and B and seller C, A and B become non-foreign and C
            // becomes foreign. Only A is flagged as withholding agent.
            if (oldSchema && m.Buyers.Count > 0) m.Buyers[0].IsWithholdingAgent = true;
            if (string.IsNullOrWhiteSpace(m.CertificateApplicantType)) m.CertificateApplicantType = "Transferor";
            if (string.IsNullOrWhiteSpace(m.CertificateReason)) m.CertificateReason = "Maximum tax liability is less than required withholding";
            if (string.IsNullOrWhiteSpace(m.PropertyUse)) m.PropertyUse = "Rental or commercial";
            if (string.IsNullOrWhiteSpace(m.InterestType)) m.InterestType = "Real property";
            if (m.CertificateMailingAddress == null) m.CertificateMailingAddress = "";
            if (m.CertificatePhone == null) m.CertificatePhone = "";
            if (m.PriorTaxReturnsDetails == null) m.PriorTaxReturnsDetails = "";
            if (m.PriorTaxesPaidDetails == null) m.PriorTaxesPaidDetails = "";
            m.SchemaVersion = 3;
        }
    }
}
