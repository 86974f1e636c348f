using System;
using System.Text;
using Xunit;

namespace Privovik.Pos.Tests {
	public class LicenceTests {
		[Fact]
		public void MadeUpLeasesAreRefusedAndNothingIsActive() {
			Assert.False(RetailLicense.Active());
			Assert.Null(RetailLicense.CheckRenewalReminder(DateTime.Today));
			string fields = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"device\":\"" + RetailLicense.DeviceId + "\",\"plan\":\"oneoff\"}"));
			foreach (string lease in new[] { "", "not a licence", fields + "." + Convert.ToBase64String(new byte[256]) })
				Assert.Throws<InvalidOperationException>(() => RetailLicense.Activate(lease));
			bool oneOff;
			DateTime? due;
			Assert.False(RetailLicense.Status(out oneOff, out due));
			Assert.False(oneOff);
		}
	}
}
