using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Privovik.Pos {
	/// <summary>
	/// Retail licence: the saved order, the vendor's licence portal and the activated lease. A lease
	/// is "base64(JSON).base64(signature)"; the JSON names device, plan and (unless one-off) due,
	/// and the signature is the vendor's RSA-SHA256 over the JSON bytes.
	/// </summary>
	internal static class RetailLicense {
		/// <summary>
		/// The vendor's public key. Only the vendor holds the private half.
		/// </summary>
		const string PublicKey = "<RSAKeyValue><Modulus>wYucYoPtfQlku0RKRKKIuEtRCzOXxc5WkjxPfdmRKhh7qGQ0a+zfMmFZx+kOS8itgRHtfdhTjl1J7DibEopVQVKqt9SU8xq80TqAUUzbdAr8ig5QVCFTg1zCt+JmG3PqwdobcysBOAN/vMYcmV8j1F5YTTqaH0Xdd7FsX9asUvtcZvDfUdWbEAJ2HbqfWfcDjKANTnyegNTGPYi936+tDBGF2jwKzhBnoq+UA+fN54JambBJe2lXx9W/AAgo+wDc903J5vUVylvvifh4CEf5I26Zos5ETVLsi/91FwET9aJIl6pSh2ArydXhkvpogIoquWGP+TiGRJWIt3th701TOw==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
		/// <summary>
		/// Days after the due date before the till locks, and days before it when the reminder starts.
		/// </summary>
		const int Grace = 2, Notice = 5;
		internal static readonly string[] PlanCodes = { "monthly", "yearly", "oneoff" };
		internal static readonly string[] PlanLabels = { "Monthly licence", "Yearly licence", "One-off licence (this computer)" };
		static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
		static string Folder { get { string f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Privovik Biashara Duka Bora"); Directory.CreateDirectory(f); return f; } }
		static string OrderPath { get { return Path.Combine(Folder, "licence-order.json"); } }
		static string LeasePath { get { return Path.Combine(Folder, "licence.privovik-licence"); } }

		internal static string PlanTitle(string code) { int i = Array.IndexOf(PlanCodes, code); return i < 0 ? code : PlanLabels[i]; }
		internal static string StrVal(Dictionary<string, object> order, string key) { object v; return order != null && order.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }
		internal static string NewSecret() { var bytes = new byte[32]; using (var rng = new RNGCryptoServiceProvider()) rng.GetBytes(bytes); return Hex(bytes); }
		static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

		/// <summary>
		/// Made once per computer account and kept beside the licence.
		/// </summary>
		internal static string MerchantId { get {
			string path = Path.Combine(Folder, "merchant.id");
			if (!File.Exists(path)) File.WriteAllText(path, Guid.NewGuid().ToString("N"));
			return File.ReadAllText(path).Trim();
		} }
		/// <summary>
		/// SHA-256 of the computer name: the same on every start of this computer.
		/// </summary>
		internal static string DeviceId { get { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes("device:" + Environment.MachineName.ToUpperInvariant()))).Substring(0, 32); } }
		/// <summary>
		/// Short code for people to read out, e.g. "3FA2-91C0".
		/// </summary>
		internal static string Device { get { string id = DeviceId.ToUpperInvariant(); return id.Substring(0, 4) + "-" + id.Substring(4, 4); } }

		/// <summary>
		/// The saved order, or null when there is none or it cannot be read.
		/// </summary>
		internal static Dictionary<string, object> LoadOrder() {
			try { return File.Exists(OrderPath) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(OrderPath)) : null; } catch { return null; }
		}
		internal static void SaveOrder(Dictionary<string, object> order) { File.WriteAllText(OrderPath, Json.Serialize(order)); }
		internal static void ClearOrder() { File.Delete(OrderPath); }

		/// <summary>
		/// POSTs the payload as JSON to the portal named in App.config, with the order secret as
		/// bearer token. A refusal or a failed connection becomes InvalidOperationException with
		/// the portal's message.
		/// </summary>
		internal static Dictionary<string, object> CallPortal(string secret, Dictionary<string, object> payload) {
			string url = ConfigurationManager.AppSettings["LicencePortalUrl"];
			if (string.IsNullOrEmpty(url)) throw new InvalidOperationException("No licence portal is configured.");
			try {
				var request = (HttpWebRequest)WebRequest.Create(url);
				request.Method = "POST";
				request.ContentType = "application/json";
				request.Timeout = 15000;
				request.Headers[HttpRequestHeader.Authorization] = "Bearer " + secret;
				byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(payload));
				using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
				using (var response = request.GetResponse()) {
					var answer = ReadJson(response);
					if (answer == null) throw new InvalidOperationException("The licence portal gave no answer.");
					if (StrVal(answer, "error") != "") throw new InvalidOperationException(StrVal(answer, "error"));
					return answer;
				}
			} catch (WebException ex) {
				string message = "The licence portal could not be reached. Check the internet connection and try again.";
				if (ex.Response != null) using (ex.Response) { try { string error = StrVal(ReadJson(ex.Response), "error"); if (error != "") message = error; } catch { } }
				throw new InvalidOperationException(message, ex);
			}
		}
		static Dictionary<string, object> ReadJson(WebResponse response) {
			using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return Json.Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
		}

		/// <summary>
		/// Stores the lease once it is signed by the vendor, names this computer and is still in force.
		/// </summary>
		internal static void Activate(string lease) {
			bool oneOff; DateTime? due;
			if (!Read(lease, out oneOff, out due)) throw new InvalidOperationException("This is not a valid licence for this computer (device " + Device + ").");
			if (!InForce(due, DateTime.Today)) throw new InvalidOperationException("This licence has expired. Renew it to continue.");
			File.WriteAllText(LeasePath, lease.Trim());
		}
		internal static bool Active() { bool oneOff; DateTime? due; return Status(out oneOff, out due); }
		/// <summary>
		/// Re-checks the stored lease. Active until the due date plus the grace days; a one-off
		/// licence has no due date.
		/// </summary>
		internal static bool Status(out bool oneOff, out DateTime? leaseExpiry) {
			string lease = File.Exists(LeasePath) ? File.ReadAllText(LeasePath) : "";
			return Read(lease, out oneOff, out leaseExpiry) && InForce(leaseExpiry, DateTime.Today);
		}
		/// <summary>
		/// A message when an active lease is due within the notice days or is in grace, else null.
		/// </summary>
		internal static string CheckRenewalReminder(DateTime today) {
			bool oneOff; DateTime? due;
			if (!Status(out oneOff, out due) || oneOff || !InForce(due, today)) return null;
			DateTime day = due.Value.ToLocalTime().Date;
			string text = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			if (today.Date > day) return "Your TorriBex licence was due on " + text + ". The till locks on " + day.AddDays(Grace).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".";
			if (today.Date >= day.AddDays(-Notice)) return "Your TorriBex licence is due on " + text + ".";
			return null;
		}
		static bool InForce(DateTime? due, DateTime today) { return due == null || today.Date < due.Value.ToLocalTime().Date.AddDays(Grace); }

		/// <summary>
		/// Checks the vendor's signature, then the device and plan. A plan other than one-off
		/// must carry a due date (UTC).
		/// </summary>
		static bool Read(string lease, out bool oneOff, out DateTime? due) {
			oneOff = false; due = null;
			try {
				string[] parts = (lease ?? "").Trim().Split('.');
				if (parts.Length != 2) return false;
				byte[] data = Convert.FromBase64String(parts[0]), signature = Convert.FromBase64String(parts[1]);
				using (var rsa = new RSACryptoServiceProvider()) {
					rsa.FromXmlString(PublicKey);
					if (!rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signature)) return false;
				}
				var fields = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
				string plan = StrVal(fields, "plan");
				if (StrVal(fields, "device") != DeviceId || Array.IndexOf(PlanCodes, plan) < 0) return false;
				if (plan == "oneoff") { oneOff = true; return true; }
				due = DateTime.Parse(StrVal(fields, "due"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
				return true;
			} catch { oneOff = false; due = null; return false; }
		}

		/// <summary>
		/// Writes the page to a temporary file and opens it in the default browser.
		/// </summary>
		internal static void OpenHtmlDocument(string html, string name) {
			foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
			string path = Path.Combine(Path.GetTempPath(), name + ".html");
			File.WriteAllText(path, html, Encoding.UTF8);
			OpenOnDesktop(path);
		}

		/// <summary>
		/// Hands a link or a file to the desktop: the shell on Windows; elsewhere xdg-open, with the
		/// target as its one argument, because Mono's shell execute no longer opens either there.
		/// </summary>
		internal static void OpenOnDesktop(string target) {
			if (Environment.OSVersion.Platform == PlatformID.Win32NT) Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
			else Process.Start(new ProcessStartInfo("xdg-open", "\"" + target.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"") { UseShellExecute = false });
		}
	}

	/// <summary>
	/// Retail only: reads the vendor's update feed off the UI thread and shows a tray notice when
	/// a newer release is published. No answer means no notice; the till works offline.
	/// </summary>
	internal static class AutoUpdater {
		internal static void CheckInBackground(Form form, NotifyIcon tray, bool demo) {
			if (demo) return;
			string url = ConfigurationManager.AppSettings["UpdateFeedUrl"], current = Application.ProductVersion;
			if (string.IsNullOrEmpty(url)) return;
			ThreadPool.QueueUserWorkItem(delegate {
				try {
					var request = WebRequest.Create(url);
					request.Timeout = 5000;
					Dictionary<string, object> feed;
					using (var response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
						feed = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(reader.ReadToEnd());
					Version published = Parse(RetailLicense.StrVal(feed, "version"));
					if (published == null || published <= Parse(current)) return;
					if (!form.IsDisposed && form.IsHandleCreated) form.BeginInvoke((Action)delegate {
						tray.Visible = true;
						tray.ShowBalloonTip(15000, "TorriBex update", "Version " + published + " is available. Ask your supplier for the update.", ToolTipIcon.Info);
					});
				} catch { }
			});
		}
		/// <summary>
		/// Leading "1.2.3" of a version text such as "1.0.0+abc"; null when there is none.
		/// </summary>
		static Version Parse(string text) { var m = Regex.Match(text ?? "", @"^\d+(\.\d+){1,3}"); return m.Success ? new Version(m.Value) : null; }
	}
}
