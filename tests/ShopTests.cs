/*
 * Tests Shop through its public methods and through direct SQL on shop.Db. It covers setup and
 * PINs, demo and retail files, shifts, the basket and checkout, stock, money movements and
 * balances, staff, settings, backup and restore, and rollback. Temp builds every fixture, giving
 * each shop a new folder so no two shops share a file. Most actions need a shift opened with Start
 * first, and amounts are whole cents. Refusals throw InvalidOperationException, and tests then
 * query tables to show that nothing was written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

namespace Privovik.Pos.Tests {
	/// <summary>
	/// A fresh shop file in its own temporary folder, set up with owner PIN 1111 and cashier PIN
	/// 2222 unless told otherwise.
	/// </summary>
	internal static class Temp {
		internal static string Folder() {
			string folder = Path.Combine(Path.GetTempPath(), "privovik-tests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}
		internal static Shop Shop(bool demo = false, string owner = "1111", string cashier = "2222") {
			var shop = new Shop(Path.Combine(Folder(), "shop.sqlite"), demo);
			shop.Setup("Test Duka", owner, cashier);
			return shop;
		}
		internal static long Item(Shop shop, string name, long price, int stock, string kind = "Goods") {
			shop.AddProduct(name, kind, price, stock);
			// Looks the id up by name, so it relies on names being unique, which AddProduct
			// enforces.
			return long.Parse(shop.Db.One("SELECT id FROM product WHERE name=?", name));
		}
		/// <summary>
		/// Puts the items in the basket and checks out under a fresh attempt token.
		/// </summary>
		internal static long Sell(Shop shop, string method, long? given, string party, string reference, params long[] items) {
			// Each id adds one to its basket quantity, so passing sugar twice leaves 2 in the
			// basket.
			foreach (long id in items) shop.ChangeCart(id, shop.Cart().ContainsKey(id) ? shop.Cart()[id] + 1 : 1);
			// A new attempt token each time makes every call a separate sale. Reusing a token
			// returns the earlier sale instead.
			return shop.Checkout(Guid.NewGuid().ToString("N"), shop.Cart(), method, given, party, reference);
		}
	}

	public class ShopTests {
		[Fact]
		public void AmountAndMoneyFollowTheirExamples() {
			// Amount reads shillings text as cents: "12.5" gives 1250, and surrounding spaces are
			// trimmed. Three decimals, signs, thousands separators, empty text, letters and the
			// over-large value are all refused.
			Assert.Equal(1250, Shop.Amount("12.5"));
			Assert.Equal(99900, Shop.Amount(" 999 "));
			foreach (string bad in new[] { "1.005", "-1", "1,000", "", "abc", "1000000000" })
				Assert.Throws<InvalidOperationException>(() => Shop.Amount(bad));
			Assert.Equal("1,234.56", Shop.Money(123456));
			// Money groups thousands, and its string form treats the text as cents.
			Assert.Equal("0.05", Shop.Money("5"));
		}

		[Fact]
		public void SetupStoresPinsThatSignInAndMatchTheManagedHash() {
			using (var shop = Temp.Shop()) {
				Assert.True(shop.Configured);
				Assert.True(shop.Login(true, "1111"));
				Assert.True(shop.Login(false, "2222"));
				Assert.False(shop.Login(true, "2222"));
				Assert.Equal(new[] { "Cashier", "Owner" }, shop.LoginAccounts().Select(a => a.ToString()).ToArray());
				// The native PBKDF2 path gives the same hash as Rfc2898DeriveBytes for the same salt.
				byte[] salt = new byte[16];
				// A fixed seed gives the same salt on every run.
				new Random(7).NextBytes(salt);
				using (var derive = new Rfc2898DeriveBytes("4321", salt, 120000))
					Assert.True(Shop.MatchesPin(Convert.ToBase64String(salt) + "." + Convert.ToBase64String(derive.GetBytes(32)), "4321"));
				// Setup runs only once per shop.
				Assert.Throws<InvalidOperationException>(() => shop.Setup("Again", "3333", "4444"));
			}
		}

		[Fact]
		public void SetupRefusesBadNamesAndPins() {
			string folder = Temp.Folder();
			using (var shop = new Shop(Path.Combine(folder, "shop.sqlite"))) {
				Assert.Throws<InvalidOperationException>(() => shop.Setup(" ", "1111", "2222"));
				Assert.Throws<InvalidOperationException>(() => shop.Setup("Duka", "111", "2222"));
				Assert.Throws<InvalidOperationException>(() => shop.Setup("Duka", "1111", "12a4"));
				// A blank name, a three-digit PIN, a non-digit PIN and an owner PIN equal to the
				// cashier's are each refused, and the shop stays unconfigured.
				Assert.Throws<InvalidOperationException>(() => shop.Setup("Duka", "1111", "1111"));
				Assert.False(shop.Configured);
			}
			// A demo shop may share one PIN between both accounts.
			using (var demo = Temp.Shop(true, "1234", "1234")) Assert.True(demo.Login(false, "1234"));
		}

		[Fact]
		public void DemoFileTradesTheEarlierDemoPinsForTheNewOnceOnly() {
			string path;
			using (var shop = Temp.Shop(true, "4286", "1739")) path = shop.Db.PathName;
			using (var shop = new Shop(path, true)) {
				// Reopening this demo file as a demo makes 1234 the PIN for both accounts and
				// drops the owner PIN it was set up with.
				Assert.True(shop.Login(true, "1234") && shop.Login(false, "1234"));
				Assert.False(shop.Login(true, "4286"));
			}
			using (var shop = Temp.Shop(true, "5555", "6666")) path = shop.Db.PathName;
			// A demo file set up with these other PINs keeps them on reopening, so the switch
			// depends on which PINs the file held.
			using (var shop = new Shop(path, true)) Assert.True(shop.Login(true, "5555") && !shop.Login(true, "1234"));
			// A demo file never opens as retail.
			Assert.Throws<InvalidOperationException>(() => new Shop(path, false));
		}

		[Fact]
		public void ShiftOpensWithFloatAndClosesWithCountedCash() {
			using (var shop = Temp.Shop()) {
				long sugar = Temp.Item(shop, "Sugar", 18000, 10);
				// The basket refuses items until a shift is open.
				Assert.Throws<InvalidOperationException>(() => shop.ChangeCart(sugar, 1));
				shop.Start(10000);
				string shift = shop.OpenShift;
				Assert.NotEqual("", shift);
				Assert.Throws<InvalidOperationException>(() => shop.Start(0));
				Temp.Sell(shop, "Cash", null, "", "", sugar);
				// The 100.00 float plus one 180.00 cash sale makes 280.00 expected.
				Assert.Equal(28000, shop.Expected(shift));
				shop.ChangeCart(sugar, 1);
				// Closing is refused while the basket holds items.
				Assert.Throws<InvalidOperationException>(() => shop.Close(28000));
				shop.ClearCart();
				// A count 5.00 short of expected is still accepted and recorded.
				shop.Close(27500);
				string[] totals = shop.Totals(shift);
				Assert.Equal(new[] { "10000", "18000", "0", "27500" }, totals.Take(4).ToArray());
				Assert.NotEqual("", totals[4]);
				// An empty string means no shift is open.
				Assert.Equal("", shop.OpenShift);
			}
		}

		[Fact]
		public void ExpectedCashCountsOnlyCashMovements() {
			using (var shop = Temp.Shop()) {
				long item = Temp.Item(shop, "Oil", 250000, 10);
				shop.Start(100000);
				Temp.Sell(shop, "Cash", null, "", "", item);
				Temp.Sell(shop, "M-Pesa", null, "", "QWE123RTY", item);
				Temp.Sell(shop, "Credit", null, "Wanjiru", "", item);
				// A repayment naming the customer in other case with a trailing space still finds
				// the credit balance.
				shop.Movement("Repayment", "wanjiru ", "Cash", 20000);
				shop.Movement("Repayment", "Wanjiru", "M-Pesa", 5000);
				shop.Movement("Expense", "Transport", "Cash", 30000);
				shop.Receive(item, 1, "Bidco", 50000);
				shop.Movement("Supplier payment", "Bidco", "Cash", 10000);
				// The drawer total counts only cash. M-Pesa and credit sales, the M-Pesa repayment
				// and the supplier invoice from Receive leave it unchanged.
				Assert.Equal(100000 + 250000 + 20000 - 30000 - 10000, shop.Expected(shop.OpenShift));
			}
		}

		[Fact]
		public void HandoverPassesTheTillToAnotherAccountWithItsPin() {
			using (var shop = Temp.Shop()) {
				long item = Temp.Item(shop, "Bread", 7000, 5);
				shop.Start(5000);
				var cashier = shop.LoginAccounts().First(a => !a.IsOwner);
				var owner = shop.LoginAccounts().First(a => a.IsOwner);
				// The wrong PIN for the incoming account is refused, and so is handing over to the
				// owner, who already holds the till.
				Assert.Throws<InvalidOperationException>(() => shop.Handover(cashier, "1111", 5000));
				Assert.Throws<InvalidOperationException>(() => shop.Handover(owner, "1111", 5000));
				shop.ChangeCart(item, 1);
				// Handover waits for an empty basket.
				Assert.Throws<InvalidOperationException>(() => shop.Handover(cashier, "2222", 5000));
				shop.ClearCart();
				shop.Handover(cashier, "2222", 4500);
				Assert.Equal("Cashier", shop.Operator);
				// The handover row records both accounts with the expected and counted cash.
				Assert.Equal(new[] { "Owner", "Cashier", "5000", "4500" }, shop.Db.Run("SELECT outgoing,incoming,expected,counted FROM handover")[0]);
				Temp.Sell(shop, "Cash", null, "", "", item);
				// Sales after the handover are credited to the incoming account.
				Assert.Equal("Cashier", shop.Db.One("SELECT staff FROM sale_staff"));
			}
		}

		[Fact]
		public void SalesByEachMethodChargeStockAndPostCredit() {
			using (var shop = Temp.Shop()) {
				long rice = Temp.Item(shop, "Rice", 20000, 10);
				long charge = Temp.Item(shop, "Phone charging", 2000, 0, "Service");
				shop.Start(0);
				// 200.00 of rice plus 20.00 of charging makes 220.00, paid with 250.00 in cash.
				long cash = Temp.Sell(shop, "Cash", 25000, "", "", rice, charge);
				long mpesa = Temp.Sell(shop, "M-Pesa", null, "", "qk7abc123", rice);
				long credit = Temp.Sell(shop, "Credit", null, "Otieno", "", rice);
				// Three rice sold from 10 leaves 7. The service has no stock to reduce.
				Assert.Equal("7", shop.Db.One("SELECT stock FROM product WHERE id=?", rice));
				Assert.Equal(new[] { "Cash", "22000", "M-Pesa", "20000", "Credit", "20000" }, shop.Db.Run("SELECT method,total FROM sale ORDER BY id").SelectMany(r => r).ToArray());
				Assert.Equal("25000", shop.Db.One("SELECT cash_given FROM receipt_details WHERE sale_id=?", cash));
				Assert.Equal("", shop.Db.One("SELECT cash_given FROM receipt_details WHERE sale_id=?", mpesa));
				// The M-Pesa reference is stored upper-cased.
				Assert.Equal("QK7ABC123", shop.Db.One("SELECT reference FROM sale_staff WHERE sale_id=?", mpesa));
				// Balance looks the name up ignoring case. Its second argument picks the supplier
				// balance when true and the customer balance when false.
				Assert.Equal(20000, shop.Balance("otieno", false));
				Assert.Equal(credit.ToString(), shop.Db.One("SELECT sale_id FROM ledger WHERE kind='Credit sale'"));
				Assert.Empty(shop.Cart());
			}
		}

		[Fact]
		public void CheckoutRefusesBadSalesAndSavesNothingOfThem() {
			using (var shop = Temp.Shop()) {
				long milk = Temp.Item(shop, "Milk", 6500, 3);
				long soap = Temp.Item(shop, "Soap", 12000, 2);
				shop.Start(0);
				shop.ChangeCart(milk, 1);
				Assert.Throws<InvalidOperationException>(() => shop.Checkout("a1", shop.Cart(), "Credit", null, " ", ""));
				Assert.Throws<InvalidOperationException>(() => shop.Checkout("a2", shop.Cart(), "Cash", 6000, "", ""));
				// Refused in turn: credit with a blank customer, cash given short of the 65.00
				// total, and cash given on an M-Pesa sale.
				Assert.Throws<InvalidOperationException>(() => shop.Checkout("a3", shop.Cart(), "M-Pesa", 6500, "", "REF12345"));
				// Stock that ran short after the basket was made rolls back the whole sale.
				shop.ChangeCart(soap, 2);
				// Lowers stock after the basket was filled, so the check must happen again at
				// checkout.
				shop.Db.Run("UPDATE product SET stock=1 WHERE id=?", soap);
				Assert.Throws<InvalidOperationException>(() => shop.Checkout("a4", shop.Cart(), "Cash", null, "", ""));
				Assert.Equal("0", shop.Db.One("SELECT COUNT(*) FROM sale"));
				Assert.Equal("3", shop.Db.One("SELECT stock FROM product WHERE id=?", milk));
				// A failed checkout leaves the basket as it was.
				Assert.Equal(2, shop.Cart().Count);
				Assert.Equal("0", shop.Db.One("SELECT COUNT(*) FROM ledger"));
			}
		}

		[Fact]
		public void RepeatedAttemptAndReusedMpesaReferenceDoNotChargeTwice() {
			using (var shop = Temp.Shop()) {
				long tea = Temp.Item(shop, "Tea", 15000, 5);
				shop.Start(0);
				shop.ChangeCart(tea, 2);
				var cart = shop.Cart();
				long first = shop.Checkout("same", cart, "M-Pesa", null, "", "abc123xyz");
				// The same attempt returns the first sale's id, and stock shows only one charge (5
				// − 2 = 3).
				Assert.Equal(first, shop.Checkout("same", cart, "M-Pesa", null, "", "abc123xyz"));
				Assert.Equal("3", shop.Db.One("SELECT stock FROM product WHERE id=?", tea));
				shop.ChangeCart(tea, 1);
				// The same reference, differing only in case and spaces, is refused and writes
				// nothing.
				Assert.ThrowsAny<Exception>(() => shop.Checkout("other", shop.Cart(), "M-Pesa", null, "", " ABC123XYZ "));
				Assert.Equal("1", shop.Db.One("SELECT COUNT(*) FROM sale"));
				Assert.Equal("3", shop.Db.One("SELECT stock FROM product WHERE id=?", tea));
			}
		}

		[Fact]
		public void BasketChecksStockButNotForServices() {
			using (var shop = Temp.Shop()) {
				long bread = Temp.Item(shop, "Bread", 7000, 2);
				long copy = Temp.Item(shop, "Photocopy", 1000, 0, "Service");
				shop.Start(0);
				Assert.Throws<InvalidOperationException>(() => shop.ChangeCart(bread, 3));
				shop.ChangeCart(bread, 2);
				// Services ignore stock, so 50 can be added from zero.
				shop.ChangeCart(copy, 50);
				Assert.Equal(50, shop.Cart()[copy]);
				string attempt = shop.Setting("draftAttempt");
				shop.ChangeCart(bread, 0);
				Assert.False(shop.Cart().ContainsKey(bread));
				// Changing the basket replaces its draft attempt token, so the changed basket
				// checks out as a new attempt.
				Assert.NotEqual(attempt, shop.Setting("draftAttempt"));
			}
		}

		[Fact]
		public void StockOptionHidesKindsAndWaitsForTheBasket() {
			using (var shop = Temp.Shop()) {
				long flour = Temp.Item(shop, "Flour", 21000, 5);
				long delivery = Temp.Item(shop, "Delivery", 10000, 0, "Service");
				shop.Start(0);
				shop.ChangeCart(delivery, 1);
				Assert.Throws<InvalidOperationException>(() => shop.SaveStockMode(Shop.GoodsOnly));
				// A mode that would hide something in the basket is refused, and so is an unknown
				// mode name.
				Assert.Throws<InvalidOperationException>(() => shop.SaveStockMode("Everything"));
				shop.SaveStockMode(Shop.ServicesOnly);
				// Catalogue with an empty query lists every visible product, and column 1 holds
				// the name.
				Assert.Equal(new[] { "Delivery" }, shop.Catalogue("").Select(r => r[1]).ToArray());
				Assert.Throws<InvalidOperationException>(() => shop.ChangeCart(flour, 1));
				Assert.Throws<InvalidOperationException>(() => shop.AddProduct("Salt", "Goods", 5000, 1));
				shop.ClearCart();
				shop.SaveStockMode(Shop.GoodsOnly);
				Assert.Equal(Shop.GoodsOnly, shop.StockMode);
			}
		}

		[Fact]
		public void StockTakesGoodsServicesBarcodesAndDeliveries() {
			using (var shop = Temp.Shop()) {
				long sugar = Temp.Item(shop, "Sugar 1 kg", 18000, 40);
				long charging = Temp.Item(shop, "Charging", 2000, 9, "Service");
				// A service's stock stays 0 whatever opening stock is given.
				Assert.Equal("0", shop.Db.One("SELECT stock FROM product WHERE id=?", charging));
				// Opening stock is written as a stock receipt.
				Assert.Equal("40", shop.Db.One("SELECT SUM(qty) FROM stock_receipt WHERE product_id=?", sugar));
				Assert.Throws<InvalidOperationException>(() => shop.AddProduct("Free", "Goods", 0, 1));
				// A name that differs only in case is refused.
				Assert.ThrowsAny<Exception>(() => shop.AddProduct("sugar 1 KG", "Goods", 100, 1));
				shop.SaveBarcode(sugar, "6161100000011");
				Assert.Equal("Sugar 1 kg", shop.Catalogue("6161100000011").Single()[1]);
				Assert.Equal("Sugar 1 kg", shop.Catalogue("SUGAR").Single()[1]);
				shop.SaveBarcode(sugar, "6161100000099");
				// A new barcode replaces the old one, and one barcode cannot belong to two
				// products.
				Assert.Empty(shop.Catalogue("6161100000011"));
				Assert.ThrowsAny<Exception>(() => shop.SaveBarcode(charging, "6161100000099"));
				shop.Start(0);
				Assert.Throws<InvalidOperationException>(() => shop.Receive(sugar, 5, "Mumias", 0));
				Assert.Throws<InvalidOperationException>(() => shop.Receive(sugar, 5, "", 90000));
				// Refused: a supplier with no amount, an amount with no supplier, and receiving a
				// service.
				Assert.Throws<InvalidOperationException>(() => shop.Receive(charging, 5));
				shop.Receive(sugar, 5, "Mumias", 90000);
				shop.Receive(sugar, 1);
				// 40 + 5 + 1 makes 46.
				Assert.Equal("46", shop.Db.One("SELECT stock FROM product WHERE id=?", sugar));
				Assert.Equal(90000, shop.Balance("Mumias", true));
			}
		}

		[Fact]
		public void BusinessEntriesStayWithinBalances() {
			using (var shop = Temp.Shop()) {
				long rice = Temp.Item(shop, "Rice", 20000, 5);
				// Money movements also need an open shift.
				Assert.Throws<InvalidOperationException>(() => shop.Movement("Expense", "Rent", "Cash", 1000));
				shop.Start(0);
				Temp.Sell(shop, "Credit", null, "Achieng", "", rice);
				shop.Movement("Expense", "Rent", "M-Pesa", 50000);
				Assert.Throws<InvalidOperationException>(() => shop.Movement("Repayment", "Achieng", "Cash", 20001));
				Assert.Throws<InvalidOperationException>(() => shop.Movement("Repayment", "Kamau", "Cash", 1));
				Assert.Throws<InvalidOperationException>(() => shop.Movement("Supplier payment", "Bidco", "Cash", 1));
				Assert.Throws<InvalidOperationException>(() => shop.Movement("Refund", "Achieng", "Cash", 100));
				Assert.Throws<InvalidOperationException>(() => shop.Movement("Expense", "Rent", "Credit", 100));
				Assert.Throws<InvalidOperationException>(() => shop.Movement("Expense", "", "Cash", 100));
				shop.Movement("Repayment", "ACHIENG", "Cash", 15000);
				// The 200.00 credit less the 150.00 repayment leaves 50.00.
				Assert.Equal(5000, shop.Balance("Achieng", false));
				shop.Receive(rice, 2, "Bidco", 30000);
				shop.Movement("Supplier payment", "Bidco", "M-Pesa", 30000);
				Assert.Equal(0, shop.Balance("Bidco", true));
				// Only the accepted entries reach the ledger, in the order they were made. A
				// delivery with a supplier and amount is written as an Invoice.
				Assert.Equal(new[] { "Credit sale", "Expense", "Repayment", "Invoice", "Supplier payment" }, shop.Db.Run("SELECT kind FROM ledger ORDER BY id").Select(r => r[0]).ToArray());
			}
		}

		[Fact]
		public void StaffAccountsSignInAndStayWithinFour() {
			using (var shop = Temp.Shop()) {
				shop.SaveStaff(" Amina ", "3333");
				// Only the staff account has a non-null Name.
				var amina = shop.LoginAccounts().Single(a => a.Name != null);
				// The name is stored trimmed.
				Assert.Equal("Amina", amina.ToString());
				Assert.True(Shop.MatchesPin(shop.AccountPin(amina), "3333"));
				Assert.Throws<InvalidOperationException>(() => shop.SaveStaff("owner", "4444"));
				Assert.Throws<InvalidOperationException>(() => shop.SaveStaff("Cashier", "4444"));
				Assert.Throws<InvalidOperationException>(() => shop.SaveStaff("Baraka", "44a4"));
				shop.SaveStaff("Baraka", "4444");
				// Owner, cashier and two staff make four accounts, so a fifth is refused.
				Assert.Throws<InvalidOperationException>(() => shop.SaveStaff("Chebet", "5555"));
				// The same name in other case changes that account's PIN rather than adding
				// another account.
				shop.SaveStaff("amina", "6666");
				Assert.True(Shop.MatchesPin(shop.AccountPin(amina), "6666"));
				Assert.Equal(4, shop.LoginAccounts().Count());
			}
		}

		[Fact]
		public void SettingsKeepContactsAndChangePins() {
			using (var shop = Temp.Shop()) {
				shop.SaveShopDetails(" 0712 345 678 ", "Moi Avenue");
				Assert.Equal("0712 345 678", shop.Setting("shop_phone"));
				// A 41-character phone number is refused.
				Assert.Throws<InvalidOperationException>(() => shop.SaveShopDetails(new string('1', 41), ""));
				Assert.Throws<InvalidOperationException>(() => shop.ChangePin("9999", true, "3333"));
				Assert.Throws<InvalidOperationException>(() => shop.ChangePin("1111", true, "33"));
				// A wrong current PIN, a two-digit PIN and a new owner PIN equal to the cashier's
				// are each refused.
				Assert.Throws<InvalidOperationException>(() => shop.ChangePin("1111", true, "2222"));
				shop.ChangePin("1111", false, "4444");
				Assert.True(shop.Login(false, "4444"));
				shop.ChangePin("1111", true, "5555");
				Assert.True(shop.Login(true, "5555") && !shop.Login(true, "1111"));
			}
		}

		[Fact]
		public void BackupRestoresTheShopAndRefusesOtherFiles() {
			using (var shop = Temp.Shop()) {
				Temp.Item(shop, "Kept", 1000, 1);
				string backup = Path.Combine(Temp.Folder(), "copy.privovik");
				shop.Backup(backup);
				// Backup will not overwrite an existing file.
				Assert.Throws<InvalidOperationException>(() => shop.Backup(backup));
				Temp.Item(shop, "Later", 1000, 1);
				shop.Restore(backup);
				Assert.Equal(new[] { "Kept" }, shop.Catalogue("").Select(r => r[1]).ToArray());
				// A restore first saves exactly one pre-restore copy beside the shop file.
				Assert.Single(Directory.GetFiles(Path.GetDirectoryName(shop.Db.PathName), "pre-restore-*.privovik"));
				Assert.Throws<InvalidOperationException>(() => shop.Restore(shop.Db.PathName));
				using (var other = Temp.Shop()) Assert.Throws<InvalidOperationException>(() => shop.Restore(other.Db.PathName));
				// Restore refuses the shop's own file, another shop's file and a demo file.
				using (var demo = Temp.Shop(true)) Assert.Throws<InvalidOperationException>(() => shop.Restore(demo.Db.PathName));
			}
		}

		[Fact]
		public void RestoreUpgradesAnOlderBackup() {
			using (var shop = Temp.Shop()) {
				string backup = Path.Combine(Temp.Folder(), "old.privovik");
				shop.Backup(backup);
				// Version 4 had no track_service column and no cost columns.
				using (var old = new Database(backup)) {
					old.Run("ALTER TABLE product DROP COLUMN track_service");
					old.Run("ALTER TABLE product DROP COLUMN cost");
					old.Run("ALTER TABLE line DROP COLUMN cost");
					old.Run("PRAGMA user_version=4");
				}
				shop.Restore(backup);
				// Restore brings the backup up to the current schema and adds back the dropped
				// columns.
				Assert.Equal(Shop.Schema.ToString(), shop.Db.One("PRAGMA user_version"));
				Assert.Equal(2, shop.Db.Run("PRAGMA table_info(product)").Count(c => c[1] == "track_service" || c[1] == "cost"));
			}
			// Version 2 had no preferences, draft or receipt_details tables either. Such a backup
			// belongs to a retail shop, which opens again after the restore.
			string path;
			using (var shop = Temp.Shop()) {
				path = shop.Db.PathName;
				string backup = Path.Combine(Temp.Folder(), "older.privovik");
				shop.Backup(backup);
				using (var old = new Database(backup)) {
					foreach (string table in new[] { "preferences", "draft", "receipt_details" }) old.Run("DROP TABLE " + table);
					old.Run("ALTER TABLE product DROP COLUMN track_service");
					old.Run("PRAGMA user_version=2");
				}
				shop.Restore(backup);
			}
			// The restored file still opens as retail, the constructor's default.
			using (var shop = new Shop(path)) Assert.Equal("retail", shop.Setting("shop_mode"));
		}

		[Fact]
		public void AtomicRollsBackOnAnyException() {
			using (var shop = Temp.Shop()) {
				// Atomic undoes the write and rethrows the original exception. A setting that was
				// never saved reads as empty.
				Assert.Throws<FormatException>(() => shop.Db.Atomic(() => { shop.Set("draft_note", "x"); throw new FormatException(); }));
				Assert.Equal("", shop.Setting("draft_note"));
			}
		}
	}
}
