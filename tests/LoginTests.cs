/*
 * Tests sign-in through real WinForms controls. One test goes from the till's gate through sign-in
 * to the stock page and checks how the pager and paging behave. The other drives a bare LoginView
 * inside a form. Find and All search the nested control tree, because the controls sit inside
 * columns, cards and panels.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Privovik.Pos.Tests {
	public class LoginTests {
		private static T Find<T>(Control root) where T : Control {
			// Checks the direct children first, then searches each child's subtree in order.
			// Returns null when nothing matches.
			return root.Controls.OfType<T>().FirstOrDefault() ?? root.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);
		}

		private static IEnumerable<Control> All(Control root) {
			return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
		}

		[Fact]
		public void StockPagerSitsBelowEveryTileOfThePage() {
			using (var shop = Temp.Shop(true)) {
				for (int i = 1; i <= 31; i++) Temp.Item(shop, "Item " + i, 100, 1);
				using (var till = new Till(shop)) {
					till.Show();
					// At the smallest window the first page scrolls furthest.
					till.Size = till.MinimumSize;
					till.Gate();
					// The first TextBox found is taken as the PIN box. 2222 is the cashier PIN
					// that Temp.Shop sets up.
					Find<TextBox>(till).Text = "2222";
					Find<LoginView>(till).Unlock.PerformClick();
					All(till).OfType<Button>().First(b => (string)b.Tag == "Stock").PerformClick();
					var catalogue = All(till).First(c => c.AccessibleName == "Stock catalogue");
					var next = All(till).OfType<Button>().First(b => b.Text == "Next");
					Assert.True(catalogue.Bottom <= next.Parent.Top);
					// From the foot of the first page, the second shows its 7 tiles apart.
					((ScrollableControl)catalogue).AutoScrollPosition = new Point(0, catalogue.DisplayRectangle.Height);
					next.PerformClick();
					// With 31 items, the second page holds 7 tiles. Distinct locations show that
					// the scroll offset left over from page one did not stack them on top of each
					// other.
					Assert.Equal(7, catalogue.Controls.Cast<Control>().Select(t => t.Location).Distinct().Count());
				}
			}
		}

		[Fact]
		public void PinSignsTheChosenAccountIn() {
			using (var shop = Temp.Shop()) {
				shop.SaveStaff("Amina", "3333");
				bool? owner = null;
				using (var form = new Form()) {
					var login = new LoginView(shop, isOwner => owner = isOwner);
					form.Controls.Add(login);
					form.Show();
					var accounts = Find<ListBox>(login);
					// The built-in accounts come first, then the staff account added above.
					Assert.Equal(new[] { "Cashier", "Owner", "Amina" }, accounts.Items.Cast<object>().Select(a => a.ToString()).ToArray());
					accounts.SelectedIndex = 2;
					Find<TextBox>(login).Text = "3333";
					login.Unlock.PerformClick();
					// Comparing against false rather than null also proves that the callback ran.
					Assert.Equal(false, owner);
					Assert.Equal("Amina", shop.Operator);
					accounts.SelectedIndex = 1;
					Find<TextBox>(login).Text = "1111";
					login.Unlock.PerformClick();
					Assert.Equal(true, owner);
					Assert.Equal("Owner", shop.Operator);
				}
			}
		}
	}
}
