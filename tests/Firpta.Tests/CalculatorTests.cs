/*
 * Tests for the calculator's rate choice, the foreign share of the amount realized, the
 * certificate override and the filing deadline. Each test builds a Matter, calls
 * FirptaCalculator.Calculate or ForeignAmountRealized, and checks the result. The assembly
 * attribute makes every test in this project run one after another. That keeps the license tests
 * and the firm profile tests, which read and write persisted state, from interleaving.
 */
using System;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanreria.Firpta.Tests
{
    public class CalculatorTests
    {
        /// <summary>
        /// Sets OwnershipPercent and WithholdingCreditPercent to the same value, so each test
        /// controls both shares with one number.
        /// </summary>
        internal static Party Seller(string name, decimal pct, bool foreign)
        {
            return new Party { Name = name, OwnershipPercent = pct, WithholdingCreditPercent = pct, IsForeignPerson = foreign };
        }

        [Fact]
        public void GeneralRateIsFifteenPercentOfTheForeignShare()
        {
            // Two sellers at 30% each give a total of 60. The foreign seller's share is therefore
            // 30/60 of 500000, which is 250000, not 30% of it. At the general 15% rate that share
            // gives 37500.
            var m = new Matter { AmountRealized = 500000m };
            m.Sellers.Add(Seller("Foreign", 30, true)); m.Sellers.Add(Seller("Domestic", 30, false));
            var r = FirptaCalculator.Calculate(m);
            Assert.Equal(0.15m, r.Rate);
            Assert.Equal(250000m, r.AmountSubjectToWithholding);
            Assert.Equal(37500m, r.Withholding);
        }

        /// <summary>
        /// InlineData cannot hold decimals, so the values arrive as doubles and are cast. With half
        /// the amount foreign, 1000000 gives 0.10 × 500000 = 50000. One cent more switches to 15%:
        /// 0.15 × 500000.01 comes back as 75000, rounded to cents. The rate follows the total
        /// amount, not the foreign share.
        /// </summary>
        [Theory]
        [InlineData(300000, 0, 0)]
        [InlineData(1000000, 0.10, 50000)]
        [InlineData(1000000.02, 0.15, 75000)]
        public void ResidenceUseThresholdsTestTheTotalAmountRealized(double amount, double rate, double withholding)
        {
            var m = new Matter { AmountRealized = (decimal)amount, BuyerWillUseAsResidence = true };
            m.Sellers.Add(Seller("Foreign", 50, true)); m.Sellers.Add(Seller("Domestic", 50, false));
            var r = FirptaCalculator.Calculate(m);
            Assert.Equal((decimal)rate, r.Rate);
            Assert.Equal((decimal)withholding, r.Withholding);
        }

        [Fact]
        public void NonforeignCertificationWinsOverAnIssuedCertificate()
        {
            // No sellers are needed here. The non-foreign certification alone forces zero
            // withholding, even when a certificate amount is present.
            var m = new Matter { AmountRealized = 500000m, SellerProvidedNonForeignCertification = true, IrsWithholdingCertificateIssued = true, CertificateWithholdingAmount = 12000m };
            Assert.Equal(0m, FirptaCalculator.Calculate(m).Withholding);
            m.SellerProvidedNonForeignCertification = false;
            // Without the certification, the certificate amount becomes the withholding. The
            // reported rate is derived from it: 12000 / 500000 = 0.024.
            var r = FirptaCalculator.Calculate(m);
            Assert.Equal(12000m, r.Withholding);
            Assert.Equal(0.024m, r.Rate);
        }

        [Fact]
        public void DeadlineFollowsTransferPendingApplicationAndNotice()
        {
            // With no application pending, the deadline is 20 days after the transfer date, even
            // though a notice date is set.
            var m = new Matter { TransferDate = new DateTime(2026, 3, 1), WithholdingCertificateNoticeReceived = true, WithholdingCertificateNoticeDate = new DateTime(2026, 4, 10) };
            var r = FirptaCalculator.Calculate(m);
            Assert.Equal(new DateTime(2026, 3, 21), r.FilingDeadline);
            Assert.False(r.FilingDeadlinePending);
            // Once an application is pending, the deadline moves to 20 days after the notice date.
            m.WithholdingCertificateApplicationPending = true;
            Assert.Equal(new DateTime(2026, 4, 30), FirptaCalculator.Calculate(m).FilingDeadline);
            // A pending application with no notice received has no date yet. The result carries a
            // pending flag and text instead.
            m.WithholdingCertificateNoticeReceived = false;
            r = FirptaCalculator.Calculate(m);
            Assert.True(r.FilingDeadlinePending);
            Assert.StartsWith("Pending IRS decision", r.FilingDeadlineText);
        }

        [Fact]
        public void ForeignShareFallsBackToHeadCountThenToTheWholeAmount()
        {
            // With no sellers, the whole 600000 counts as foreign.
            var m = new Matter { AmountRealized = 600000m };
            Assert.Equal(600000m, FirptaCalculator.ForeignAmountRealized(m));
            // All percentages are zero, so the share falls back to head count: 2 foreign out of 3
            // sellers gives 400000.
            m.Sellers.Add(Seller("A", 0, true)); m.Sellers.Add(Seller("B", 0, true)); m.Sellers.Add(Seller("C", 0, false));
            Assert.Equal(400000m, FirptaCalculator.ForeignAmountRealized(m));
            // The percentages become 25, 0 and -50 (total -25). Here the result is the whole
            // 600000, not a percentage share or a head-count share.
            m.Sellers[2].OwnershipPercent = -50; m.Sellers[0].OwnershipPercent = 25; m.Sellers[1].OwnershipPercent = 0;
            Assert.Equal(600000m, FirptaCalculator.ForeignAmountRealized(m));
        }
    }
}
