/*
 * Starts one till per mode, retail or demo by command line, each with its own per-user folder and
 * shop.sqlite. Demo mode first seeds a missing ledger from a bundled file; the shop then backs the
 * Till form until it closes, and any exception is shown in an error box.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Privovik.Pos
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Brand.EnableCrispDpi();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                // Any other argument list, including extra arguments beside --demo, starts retail
                // mode.
                bool demo = args.Length == 1 && args[0] == "--demo";
                bool created;
                // Separate mutex names let a demo and a retail till run together, but not two of
                // either.
                using (var once = new System.Threading.Mutex(true, demo ? @"Local\TorriBexDemoTill" : @"Local\TorriBexRetailTill", out created))
                {
                    if (!created) { MessageBox.Show("The Privovik till is already open.", "TorriBex"); return; }
                    var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Privovik Biashara Duka Bora", demo ? "Demo Retail" : "Retail");
                    Directory.CreateDirectory(folder);
                    var path = Path.Combine(folder, "shop.sqlite");
                    if (demo && !File.Exists(path))
                    {
                        // Install the showroom ledger through a temporary copy before the till can open it.
                        var initial = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
                        // The copy must open and report Configured before it is moved into place,
                        // so a failed seed never leaves a shop.sqlite that would skip seeding next
                        // time.
                        try { File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Baraka-Demo.privovik"), initial); using (var seed = new Shop(initial, true)) if (!seed.Configured) throw new IOException("Demo data unavailable."); File.Move(initial, path); }
                        finally { if (File.Exists(initial)) File.Delete(initial); }
                    }
                    using (var shop = new Shop(path, demo)) using (var till = new Till(shop)) Application.Run(till);
                }
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "TorriBex", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }
}
