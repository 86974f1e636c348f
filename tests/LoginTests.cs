using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Privovik.Pos.Tests {
	public class LoginTests {
		private static T Find<T>(Control root) where T : Control {
			return root.Controls.OfType<T>().FirstOrDefault() ?? root.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(c => c != null);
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
					Assert.Equal(new[] { "Cashier", "Owner", "Amina" }, accounts.Items.Cast<object>().Select(a => a.ToString()).ToArray());
					accounts.SelectedIndex = 2;
					Find<TextBox>(login).Text = "3333";
					login.Unlock.PerformClick();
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
