/*
 * Models a FIRPTA matter (preparing firm, buyer and seller parties, transfer and certificate
 * details) and computes its withholding through a static calculator. Calculate first takes the
 * foreign sellers' share of the amount realized from ForeignAmountRealized, then an estimated gain
 * and a filing deadline. It then picks the rate by precedence: nonforeign certification, IRS
 * certificate amount, the residence-use price bands, and finally the general 15% rate. The
 * calculator only reads the Matter and its Sellers and returns a new CalculationResult, so no
 * state is shared between calls.
 */
using System;
using System.Collections.Generic;

namespace Lanreria.Firpta
{
    [Serializable]
    public class FirmProfile
    {
        public string FirmName { get; set; }
        public string PreparerName { get; set; }
        public string FirmEin { get; set; }
        public string Ptin { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Zip { get; set; }
        public string Phone { get; set; }
        public string Email { get; set; }

        /// <summary>
        /// Every string starts empty rather than null, so FullAddress can read Address1.Length and
        /// City.Length without null checks on a freshly built profile.
        /// </summary>
        public FirmProfile()
        {
            FirmName = "";
            PreparerName = "";
            FirmEin = "";
            Ptin = "";
            Address1 = "";
            Address2 = "";
            City = "";
            State = "";
            Zip = "";
            Phone = "";
            Email = "";
        }

        /// <summary>
        /// Street parts are joined with ", ", and city, state and zip form a second line joined to
        /// the first by CRLF; blank parts and their separators are skipped. Address1 "1 Main St",
        /// City "Springfield", State "IL", Zip "62701" gives "1 Main St\r\nSpringfield, IL 62701",
        /// and with no street only the second line is returned.
        /// </summary>
        public string FullAddress()
        {
            var address = Address1;
            if (!string.IsNullOrWhiteSpace(Address2)) address += (address.Length > 0 ? ", " : "") + Address2;
            var line2 = City;
            if (!string.IsNullOrWhiteSpace(State)) line2 += (line2.Length > 0 ? ", " : "") + State;
            if (!string.IsNullOrWhiteSpace(Zip)) line2 += (line2.Length > 0 ? " " : "") + Zip;
            if (line2.Length > 0) address += (address.Length > 0 ? "\r\n" : "") + line2;
            return address;
        }
    }

    [Serializable]
    public class Party
    {
        public string Name { get; set; }
        public string Tin { get; set; }
        public string Address { get; set; }
        public string CityStateZip { get; set; }
        public string MailingAddress { get; set; }
        public decimal OwnershipPercent { get; set; }
        public decimal WithholdingCreditPercent { get; set; }
        public string EntityType { get; set; }
        public string CountryCode { get; set; }
        public bool IsForeignPerson { get; set; }
        public bool IsWithholdingAgent { get; set; }

        /// <summary>
        /// A new party defaults to a foreign individual with zero ownership, so
        /// ForeignAmountRealized falls back to counting foreign sellers until percentages are
        /// entered.
        /// </summary>
        public Party()
        {
            Name = "";
            Tin = "";
            Address = "";
            CityStateZip = "";
            MailingAddress = "";
            OwnershipPercent = 0;
            WithholdingCreditPercent = 0;
            EntityType = "Individual";
            CountryCode = "";
            IsForeignPerson = true;
            IsWithholdingAgent = false;
        }

        /// <summary>
        /// Address is null-coalesced, and CityStateZip is appended after ", " only when it is not
        /// blank, giving a single-line address.
        /// </summary>
        public string FullAddress()
        {
            var a = Address ?? "";
            if (!string.IsNullOrWhiteSpace(CityStateZip)) a += (a.Length > 0 ? ", " : "") + CityStateZip;
            return a;
        }
    }

    [Serializable]
    public class Matter
    {
        public int SchemaVersion { get; set; }
        public string MatterName { get; set; }
        public string MatterNumber { get; set; }
        public string PropertyAddress { get; set; }
        public string PropertyDescription { get; set; }
        public DateTime TransferDate { get; set; }
        public decimal AmountRealized { get; set; }
        public bool BuyerWillUseAsResidence { get; set; }
        public bool SellerProvidedNonForeignCertification { get; set; }
        public bool IrsWithholdingCertificateIssued { get; set; }
        public decimal CertificateWithholdingAmount { get; set; }
        public DateTime WithholdingCertificateDate { get; set; }
        public bool WithholdingCertificateApplicationPending { get; set; }
        public DateTime WithholdingCertificateApplicationDate { get; set; }
        public bool WithholdingCertificateNoticeReceived { get; set; }
        public DateTime WithholdingCertificateNoticeDate { get; set; }
        public decimal SellerAdjustedBasis { get; set; }
        public decimal SellingExpenses { get; set; }
        public string Notes { get; set; }
        public List<Party> Buyers { get; set; }
        public List<Party> Sellers { get; set; }

        // IRS Form 8288-B preparation / review fields
        public bool Prepare8288B { get; set; }
        public string CertificateApplicantType { get; set; }
        public string CertificateReason { get; set; }
        public string PropertyUse { get; set; }
        public string InterestType { get; set; }
        public string CertificateMailingAddress { get; set; }
        public string CertificatePhone { get; set; }
        public bool PriorTaxReturnsFiled { get; set; }
        public string PriorTaxReturnsDetails { get; set; }
        public bool PriorTaxesPaid { get; set; }
        public string PriorTaxesPaidDetails { get; set; }
        public bool HasUnsatisfiedWithholdingLiability { get; set; }
        public bool Form8288Amended { get; set; }

        /// <summary>
        /// Certificate and notice dates default to today, so they hold a real date even when the
        /// matching flag is false.
        /// </summary>
        public Matter()
        {
            SchemaVersion = 3;
            MatterName = "New FIRPTA Matter";
            MatterNumber = "";
            PropertyAddress = "";
            PropertyDescription = "";
            TransferDate = DateTime.Today;
            AmountRealized = 0;
            BuyerWillUseAsResidence = false;
            SellerProvidedNonForeignCertification = false;
            IrsWithholdingCertificateIssued = false;
            CertificateWithholdingAmount = 0;
            WithholdingCertificateDate = DateTime.Today;
            WithholdingCertificateApplicationPending = false;
            WithholdingCertificateApplicationDate = DateTime.Today;
            WithholdingCertificateNoticeReceived = false;
            WithholdingCertificateNoticeDate = DateTime.Today;
            SellerAdjustedBasis = 0;
            SellingExpenses = 0;
            Notes = "";
            Buyers = new List<Party>();
            Sellers = new List<Party>();
            Prepare8288B = false;
            CertificateApplicantType = "Transferor";
            CertificateReason = "Maximum tax liability is less than required withholding";
            PropertyUse = "Rental or commercial";
            InterestType = "Real property";
            CertificateMailingAddress = "";
            CertificatePhone = "";
            PriorTaxReturnsFiled = false;
            PriorTaxReturnsDetails = "";
            PriorTaxesPaid = false;
            PriorTaxesPaidDetails = "";
            HasUnsatisfiedWithholdingLiability = false;
            Form8288Amended = false;
        }
    }

    /// <summary>
    /// When FilingDeadlinePending is true, FilingDeadline holds DateTime.MinValue and only
    /// FilingDeadlineText carries meaning.
    /// </summary>
    public class CalculationResult
    {
        public decimal Rate { get; set; }
        public decimal AmountSubjectToWithholding { get; set; }
        public decimal Withholding { get; set; }
        public decimal EstimatedGain { get; set; }
        public DateTime FilingDeadline { get; set; }
        public bool FilingDeadlinePending { get; set; }
        public string FilingDeadlineText { get; set; }
        public string Reason { get; set; }

        public CalculationResult()
        {
            Reason = "";
            FilingDeadlineText = "";
        }
    }

    public static class FirptaCalculator
    {
        /// <summary>
        /// Prorates AmountRealized by the foreign sellers' share of ownership, rounded to cents
        /// away from zero. With 500000 realized and sellers at 60% foreign and 40% domestic, the
        /// result is 300000.
        /// </summary>
        public static decimal ForeignAmountRealized(Matter m)
        {
            // With no seller list, the whole amount realized is treated as foreign.
            if (m.Sellers == null || m.Sellers.Count == 0) return m.AmountRealized;

            decimal totalPercent = 0;
            decimal foreignPercent = 0;
            foreach (var s in m.Sellers)
            {
                // Negative ownership percentages count as zero, so they cannot shrink the total or
                // the foreign share.
                var pct = Math.Max(0m, s.OwnershipPercent);
                totalPercent += pct;
                if (s.IsForeignPerson) foreignPercent += pct;
            }

            // The ratio is taken against the entered total, not against 100. Two sellers at 30%
            // each, one foreign, still yield half the amount.
            if (totalPercent > 0)
                return Math.Round(m.AmountRealized * foreignPercent / totalPercent, 2, MidpointRounding.AwayFromZero);

            // When every percentage is zero, each seller counts equally. With 500000 realized and
            // 1 of 3 sellers foreign, the result is 166666.67.
            int foreignCount = 0;
            foreach (var s in m.Sellers) if (s.IsForeignPerson) foreignCount++;
            if (foreignCount == 0) return 0;
            return Math.Round(m.AmountRealized * foreignCount / m.Sellers.Count, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Deadline fields are filled before any early return, so every outcome carries a deadline
        /// or a pending note.
        /// </summary>
        public static CalculationResult Calculate(Matter m)
        {
            var r = new CalculationResult();
            r.AmountSubjectToWithholding = ForeignAmountRealized(m);
            // The gain uses the full amount realized, not the foreign share, and is floored at
            // zero.
            r.EstimatedGain = Math.Max(0m, m.AmountRealized - m.SellerAdjustedBasis - m.SellingExpenses);

            // A pending application with no notice yet has no computable date, so the sentinel and
            // the explanatory text are used instead.
            if (m.WithholdingCertificateApplicationPending && !m.WithholdingCertificateNoticeReceived)
            {
                r.FilingDeadlinePending = true;
                r.FilingDeadline = DateTime.MinValue;
                r.FilingDeadlineText = "Pending IRS decision - generally 20 days after IRS mails certificate/denial";
            }
            else if (m.WithholdingCertificateApplicationPending && m.WithholdingCertificateNoticeReceived)
            {
                // Once the IRS notice is received, the deadline runs 20 days from the notice date
                // instead of the transfer date.
                r.FilingDeadline = m.WithholdingCertificateNoticeDate.Date.AddDays(20);
                // The "MMMM d, yyyy" pattern renders the month name in the current culture.
                r.FilingDeadlineText = r.FilingDeadline.ToString("MMMM d, yyyy") + " (20 days after IRS notice)";
            }
            else
            {
                // The ordinary deadline is 20 days after transfer: a transfer on the 15th gives
                // the 5th of the next 30-day month.
                r.FilingDeadline = m.TransferDate.Date.AddDays(20);
                r.FilingDeadlineText = r.FilingDeadline.ToString("MMMM d, yyyy");
            }

            // A nonforeign certification overrides every later branch, including an entered
            // certificate amount.
            if (m.SellerProvidedNonForeignCertification)
            {
                r.Rate = 0m;
                r.Withholding = 0m;
                r.Reason = "No FIRPTA withholding calculated because the matter indicates that a valid nonforeign certification was furnished.";
                return r;
            }

            if (m.IrsWithholdingCertificateIssued)
            {
                // The rate is derived backward from the certificate amount, so 20000 on a 400000
                // foreign share gives 0.05. A zero foreign share gives 0 to avoid division by
                // zero.
                r.Rate = r.AmountSubjectToWithholding > 0 ? (m.CertificateWithholdingAmount / r.AmountSubjectToWithholding) : 0m;
                r.Withholding = Math.Max(0m, m.CertificateWithholdingAmount);
                r.Reason = "IRS withholding certificate amount entered by the preparer.";
                return r;
            }

            // The price bands test the total AmountRealized, but the rate is applied to the
            // foreign share. A residence sale at 800000 with a 50% foreign seller withholds 10% of
            // 400000, which is 40000.
            if (m.BuyerWillUseAsResidence && m.AmountRealized <= 300000m)
            {
                r.Rate = 0m;
                r.Withholding = 0m;
                r.Reason = "Residence-use selection with total amount realized of $300,000 or less.";
            }
            else if (m.BuyerWillUseAsResidence && m.AmountRealized <= 1000000m)
            {
                r.Rate = 0.10m;
                r.Withholding = Math.Round(r.AmountSubjectToWithholding * r.Rate, 2, MidpointRounding.AwayFromZero);
                r.Reason = "Residence-use selection with total amount realized over $300,000 and not more than $1,000,000.";
            }
            else
            {
                // This band catches both non-residence sales and residence sales above 1000000. A
                // 300000 foreign share withholds 45000.
                r.Rate = 0.15m;
                r.Withholding = Math.Round(r.AmountSubjectToWithholding * r.Rate, 2, MidpointRounding.AwayFromZero);
                r.Reason = "General Section 1445(a) withholding calculation.";
            }
            return r;
        }
    }
}
