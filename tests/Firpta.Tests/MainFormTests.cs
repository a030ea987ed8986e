/*
 * Drives a real MainForm through its controls. Buttons are found by their caption and clicked,
 * text boxes are found by their current text, and the private sellers list is reached through
 * reflection. Steps are chosen by clicking the navigation buttons, so the captions used here must
 * match the form's labels exactly.
 */
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Lanreria.Firpta.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Searches the control tree depth first and returns the first match in that order, or null
        /// when nothing matches.
        /// </summary>
        static T Find<T>(Control root, System.Func<T, bool> match) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                T t = c as T;
                if (t != null && match(t)) return t;
                T inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        static void Navigate(MainForm f, string step)
        {
            // If no button carries this caption, Find returns null and the test fails with a
            // NullReferenceException.
            Find<Button>(f, b => b.Text == step).PerformClick();
        }

        static BindingList<Party> Sellers(MainForm f)
        {
            // Reads the private field named sellers, so renaming that field or changing its type
            // breaks these tests.
            return (BindingList<Party>)typeof(MainForm).GetField("sellers", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        [Fact]
        public void StartsOnANewMatter()
        {
            using (var f = new MainForm()) Assert.EndsWith("New FIRPTA Matter", f.Text);
        }

        [Fact]
        public void NewMatterDropsTheTransactionScreenOfTheOldMatter()
        {
            using (var f = new MainForm())
            {
                // Button.PerformClick raises Click only when the button can be selected, which
                // needs a visible form. That is why the form is shown first.
                f.Show();
                Navigate(f, "1. Transaction");
                // The name box is located by its default text, so this depends on the transaction
                // screen showing the matter name.
                Find<TextBox>(f, t => t.Text == "New FIRPTA Matter").Text = "Old Matter";
                // Leaving the screen commits the edit, which the window title then reflects.
                Navigate(f, "Dashboard / Workflow");
                Assert.EndsWith("Old Matter", f.Text);
                ToolStripItem newMatter = f.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text == "File").DropDownItems.OfType<ToolStripItem>().First(i => i.Text == "New Matter");
                newMatter.PerformClick();
                Assert.EndsWith("New FIRPTA Matter", f.Text);
                Navigate(f, "1. Transaction");
                // This edit is left uncommitted on the screen. New Matter must discard it rather
                // than carry it into the new matter's title.
                Find<TextBox>(f, t => t.Text == "New FIRPTA Matter").Text = "Edited Matter";
                newMatter.PerformClick();
                Assert.EndsWith("New FIRPTA Matter", f.Text);
            }
        }

        [Fact]
        public void SellersScreenShowsTheMattersSellers()
        {
            using (var f = new MainForm())
            {
                f.Show();
                var sellers = Sellers(f);
                // Rows are added straight to the bound list before the screen opens, so the grid
                // must pick them up from the binding.
                sellers.Add(new Party { Name = "Garcia International, Ltd.", OwnershipPercent = 60m });
                sellers.Add(new Party { Name = "Elena Garcia", OwnershipPercent = 40m });
                Navigate(f, "3. Sellers / Transferors");
                // Takes the first grid found, which is assumed to be the sellers grid on this
                // screen.
                DataGridView grid = Find<DataGridView>(f, g => true);
                Assert.Equal("Elena Garcia", grid.Rows[1].Cells[0].Value);
                Assert.Equal(DataGridViewAutoSizeColumnsMode.DisplayedCells, grid.AutoSizeColumnsMode);
            }
        }

        [Fact]
        public void BlankSellerRowsAreNotCountedAsSellers()
        {
            using (var f = new MainForm())
            {
                f.Show();
                var sellers = Sellers(f);
                sellers.Add(new Party { Name = "Hans Mueller", OwnershipPercent = 60m });
                // A default Party with no name is a blank row.
                sellers.Add(new Party());
                Navigate(f, "3. Sellers / Transferors");
                Navigate(f, "5. Form 8288");
                // The trailing newline makes the match exact, so a count such as 10 cannot satisfy
                // it.
                Assert.Contains("count as one form per seller): 1" + System.Environment.NewLine, Find<TextBox>(f, t => t.Multiline).Text);
            }
        }
    }
}
