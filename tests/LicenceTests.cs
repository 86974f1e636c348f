using System;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Privovik.Pos.Tests {
	public class LicenceTests {
		[Fact]
		public void MadeUpLeasesAreRefusedAndNothingIsActive() {
			Assert.False(RetailLicense.Active());
			Assert.Null(RetailLicense.CheckRenewalReminder(DateTime.Today));
			string fields = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"device\":\"" + RetailLicense.DeviceId + "\",\"plan\":\"oneoff\"}"));
			// Even a lease whose fields name this device and a one-off plan is refused when its
			// signature part is made up.
			foreach (string lease in new[] { "", "not a licence", fields + "." + Convert.ToBase64String(new byte[256]) })
				Assert.Throws<InvalidOperationException>(() => RetailLicense.Activate(lease));
			bool oneOff;
			DateTime? due;
			Assert.False(RetailLicense.Status(out oneOff, out due));
			Assert.False(oneOff);
		}

		[Fact]
		public void InvoicePagesReachXdgOpenAsOneArgument() {
			string bin = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")), record = Path.Combine(bin, "record"), path = Environment.GetEnvironmentVariable("PATH");
			Directory.CreateDirectory(bin);
			// The script writes its argument count and then each argument on its own line, then
			// renames the temp file. The record therefore appears complete or not at all.
			File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nprintf '%s\\n' \"$#\" \"$@\" > \"$0.tmp\" && mv \"$0.tmp\" " + record + "\n");
			using (var chmod = System.Diagnostics.Process.Start("chmod", "+x \"" + bin + "/xdg-open\"")) chmod.WaitForExit();
			try {
				Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
				RetailLicense.OpenHtmlDocument("<html>\u2026</html>", "invoice \"X\"");
				// Polls for up to 10 seconds (100 × 100 ms), because the viewer may start without
				// being waited for.
				for (int i = 0; i < 100 && !File.Exists(record); i++) Thread.Sleep(100);
				// A count of 1 shows that a file name containing a space and quotes arrived as one
				// argument.
				Assert.Equal("1\n" + Path.Combine(Path.GetTempPath(), "invoice \"X\".html") + "\n", File.ReadAllText(record));
			} finally { Environment.SetEnvironmentVariable("PATH", path); Directory.Delete(bin, true); File.Delete(Path.Combine(Path.GetTempPath(), "invoice \"X\".html")); }
		}
	}
}
