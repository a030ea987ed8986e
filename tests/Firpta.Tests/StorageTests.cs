/*
 * Saves and loads matters and the firm profile on disk, then checks flags, ownership, the upgrade
 * of an old schema, refusal of a DTD and the fallback for a malformed profile. The firm profile
 * tests write to Storage.FirmProfilePath itself, which is shared by every run.
 */
using System;
using System.IO;
using Xunit;

namespace Lanreria.Firpta.Tests
{
    public class StorageTests
    {
        static string TempFile(string text)
        {
            string path = Path.GetTempFileName();
            // GetTempFileName has already created an empty file, so null leaves it empty for a
            // save to overwrite.
            if (text != null) File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void SavedMatterOpensWithItsPartiesAndFlags()
        {
            var m = new Matter { MatterName = "Round Trip", AmountRealized = 410000m, BuyerWillUseAsResidence = true, Form8288Amended = true };
            m.Buyers.Add(new Party { Name = "Buyer One", IsForeignPerson = false });
            m.Buyers.Add(new Party { Name = "Buyer Two", IsForeignPerson = true, IsWithholdingAgent = true });
            m.Sellers.Add(new Party { Name = "Domestic Seller", IsForeignPerson = false, OwnershipPercent = 25m });
            string path = TempFile(null);
            Storage.SaveMatter(m, path);
            Matter back = Storage.LoadMatter(path);
            Assert.Equal("Round Trip", back.MatterName);
            Assert.Equal(410000m, back.AmountRealized);
            Assert.True(back.BuyerWillUseAsResidence && back.Form8288Amended);
            Assert.Equal(new[] { "Buyer One", "Buyer Two" }, back.Buyers.ConvertAll(p => p.Name));
            // A buyer saved without the agent flag must load without it, so the flag is kept per
            // party.
            Assert.False(back.Buyers[0].IsWithholdingAgent);
            Assert.True(back.Buyers[1].IsForeignPerson && back.Buyers[1].IsWithholdingAgent);
            Assert.False(back.Sellers[0].IsForeignPerson);
            Assert.Equal(25m, back.Sellers[0].OwnershipPercent);
        }

        [Fact]
        public void VersionOneMatterTakesItsFlagsFromEachRole()
        {
            string path = TempFile("<?xml version=\"1.0\"?><Matter><SchemaVersion>1</SchemaVersion>" +
                "<Buyers><Party><Name>First Buyer</Name></Party><Party><Name>Second Buyer</Name></Party></Buyers>" +
                "<Sellers><Party><Name>Old Seller</Name><IsForeignPerson>false</IsForeignPerson></Party></Sellers></Matter>");
            // A version 1 file comes back as schema 3. The first buyer becomes the withholding
            // agent and the second does not. The seller loads as foreign with EntityType
            // Individual, even though the file says false.
            Matter m = Storage.LoadMatter(path);
            Assert.Equal(3, m.SchemaVersion);
            Assert.True(m.Buyers[0].IsWithholdingAgent);
            Assert.False(m.Buyers[1].IsWithholdingAgent);
            Assert.False(m.Buyers[0].IsForeignPerson || m.Buyers[1].IsForeignPerson);
            Assert.True(m.Sellers[0].IsForeignPerson);
            Assert.Equal("Individual", m.Sellers[0].EntityType);
        }

        [Fact]
        public void MatterWithADtdIsRefused()
        {
            string path = TempFile("<?xml version=\"1.0\"?><!DOCTYPE Matter [<!ENTITY name \"Injected\">]><Matter><MatterName>&name;</MatterName></Matter>");
            // The load fails with an InvalidOperationException wrapping an XmlException, instead
            // of expanding the entity into the name.
            var ex = Assert.ThrowsAny<InvalidOperationException>(() => Storage.LoadMatter(path));
            Assert.IsType<System.Xml.XmlException>(ex.InnerException);
        }

        [Fact]
        public void FirmProfileRoundTripsAndAMalformedFileGivesABlankProfile()
        {
            Storage.SaveFirmProfile(new FirmProfile { FirmName = "Lanreria Law", PreparerName = "Pat Preparer", Zip = "33131" });
            FirmProfile back = Storage.LoadFirmProfile();
            Assert.Equal("Lanreria Law", back.FirmName);
            Assert.Equal("Pat Preparer", back.PreparerName);
            Assert.Equal("33131", back.Zip);
            // A truncated file makes LoadFirmProfile return a profile whose FirmName is an empty
            // string, not null and not an exception.
            File.WriteAllText(Storage.FirmProfilePath, "<FirmProfile><FirmName>unclosed");
            Assert.Equal("", Storage.LoadFirmProfile().FirmName);
        }
    }
}
