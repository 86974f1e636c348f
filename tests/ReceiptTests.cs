/*
 * Tests how a finished sale becomes a receipt: its reference, amounts and payment wording, its
 * plain text, how it is split across printed pages, and the period summary with its CSV export.
 * Amounts are whole cents held as long and shown with two decimals, so 18000 reads as 180.00. Each
 * test opens a shift with Start(0) before selling, because the basket refuses items without one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace Privovik.Pos.Tests {
	public class ReceiptTests {
		[Fact]
		public void CashReceiptShowsLinesTotalGivenAndChange() {
			using (var shop = Temp.Shop()) {
				shop.SaveShopDetails("0712 345 678", "Moi Avenue");
				long sugar = Temp.Item(shop, "Sugar", 18000, 5);
				long copy = Temp.Item(shop, "Photocopy", 1000, 0, "Service");
				shop.Start(0);
				shop.ChangeCart(sugar, 2);
				long id = Temp.Sell(shop, "Cash", 50000, "", "", copy);
				var receipt = shop.ReadReceipt(id);
				// The reference is DB- followed by the sale id padded to six digits, so id 42
				// becomes DB-000042. The next line checks that it parses back to the id.
				Assert.Equal("DB-" + id.ToString("D6"), receipt.Reference);
				Assert.Equal(id, long.Parse(receipt.Reference.Replace("DB-", "")));
				// Two sugar at 180.00 plus one 10.00 photocopy makes 370.00. With 500.00 given,
				// the change is 130.00.
				Assert.Equal(new[] { "Test Duka", "0712 345 678", "Moi Avenue", "Cash", "370.00", "500.00", "130.00" }, new[] { receipt.Merchant, receipt.Phone, receipt.Location, receipt.Method, receipt.Total, receipt.Given, receipt.Change });
				Assert.Equal("360.00", SaleReceipt.Extension(receipt.Lines.Single(l => l[0] == "Sugar")));
				string text = shop.Receipt(id);
				foreach (string part in new[] { "Test Duka", receipt.Reference, receipt.Date, "Sugar", "2 × KSh 180.00", "360.00", "TOTAL PAID KSh 370.00", "Cash given: KSh 500.00", "Change: KSh 130.00" })
					Assert.Contains(part, text);
				// An id that has no sale is refused.
				Assert.Throws<InvalidOperationException>(() => shop.ReadReceipt(id + 1));
			}
		}

		[Fact]
		public void CreditAndMpesaReceiptsNameTheirPaymentWithoutCash() {
			using (var shop = Temp.Shop()) {
				long rice = Temp.Item(shop, "Rice", 20000, 5);
				shop.Start(0);
				var credit = shop.ReadReceipt(Temp.Sell(shop, "Credit", null, "Otieno", "", rice));
				// A credit sale's method names the customer and the amount due, and it has no cash
				// given.
				Assert.Equal("Credit · Otieno · due KSh 200.00", credit.Method);
				Assert.Null(credit.Given);
				Assert.Contains("TOTAL ON CREDIT KSh 200.00", credit.PlainText());
				Assert.DoesNotContain("Cash given", credit.PlainText());
				var mpesa = shop.ReadReceipt(Temp.Sell(shop, "M-Pesa", null, "", "QK12345678", rice));
				Assert.Equal("M-Pesa", mpesa.Method);
				Assert.Null(mpesa.Given);
			}
		}

		/// <summary>
		/// Lays a receipt out on pages of the given height until it is done, and counts the pages.
		/// </summary>
		private static int Pages(SaleReceipt receipt, float height) {
			using (var bitmap = new Bitmap(10, 10))
			using (var g = Graphics.FromImage(bitmap)) {
				// index counts the receipt lines laid out so far. Page moves it forward and
				// reports through more whether any lines are left.
				int index = 0, pages = 0;
				bool more = true;
				while (more) {
					int before = index;
					ReceiptLayout.Page(g, receipt, 300, height, ref index, out more);
					pages++;
					Assert.True(index >= before);
				}
				// Once the last page is done, every line has been laid out.
				Assert.Equal(receipt.Lines.Count, index);
				return pages;
			}
		}

		[Fact]
		public void LayoutGoesOnToAnotherPageAndRefusesPaperTooShort() {
			using (var shop = Temp.Shop()) {
				shop.Start(0);
				var items = Enumerable.Range(1, 12).Select(i => Temp.Item(shop, "Item " + i, 1000 * i, 5)).ToArray();
				var receipt = shop.ReadReceipt(Temp.Sell(shop, "Cash", 100000, "", "", items));
				Assert.Equal(1, Pages(receipt, float.MaxValue));
				Assert.True(Pages(receipt, 500) > 1);
				// Paper 150 high is refused with an exception instead of being paged forever.
				Assert.Throws<InvalidOperationException>(() => Pages(receipt, 150));
			}
		}

		[Fact]
		public void SummaryTotalsThePeriodByMethodAndSavesCsv() {
			using (var shop = Temp.Shop()) {
				long sugar = Temp.Item(shop, "Sugar, white", 18000, 20);
				long tea = Temp.Item(shop, "Tea", 15000, 20);
				shop.Start(0);
				Temp.Sell(shop, "Cash", null, "", "", sugar, sugar);
				Temp.Sell(shop, "M-Pesa", null, "", "REF0000001", tea);
				Temp.Sell(shop, "Credit", null, "Kamau", "", sugar);
				long old = Temp.Sell(shop, "Cash", null, "", "", tea);
				DateTime today = DateTime.Today;
				// Moving one cash tea sale ten days back puts it outside the 1- and 7-day windows
				// but inside the 30-day one.
				shop.Db.Run("UPDATE sale SET sold=? WHERE id=?", today.AddDays(-10).ToString("yyyy-MM-dd") + "T09:00:00+03:00", old);
				var daily = new SalesSummary(shop, 1, today.AddDays(3), today);
				Assert.Equal(today, daily.End);
				// An end date in the future is pulled back to today. Three receipts: 360.00 and
				// 150.00 cash, 150.00 M-Pesa and 180.00 credit, making 690.00 in total.
				Assert.Equal(new long[] { 69000, 3, 36000, 15000, 18000 }, new[] { daily.Total, daily.Receipts, daily.Cash, daily.Mobile, daily.Credit });
				// Sugar sold in both the cash and the credit sale gives 3 units worth 540.00.
				Assert.Equal(new[] { "Sugar, white", "3", "54000" }, daily.Items[0]);
				var weekly = new SalesSummary(shop, 7, today, today);
				Assert.Equal(today.AddDays(-6), weekly.Start);
				Assert.Equal(69000, weekly.Total);
				var monthly = new SalesSummary(shop, 30, today, today);
				// The 30-day window adds the moved 150.00 cash sale: 840.00 over 4 receipts,
				// 510.00 of it in cash.
				Assert.Equal(new long[] { 84000, 4, 51000 }, new[] { monthly.Total, monthly.Receipts, monthly.Cash });
				Assert.Equal(0, new SalesSummary(shop, 1, today.AddDays(-1), today).Receipts);
				Assert.Equal("2026-03-07", SalesSummary.Iso(new DateTime(2026, 3, 7)));
				string csv = Path.Combine(Temp.Folder(), "sales.csv");
				monthly.Save(csv);
				// The item name containing a comma is quoted, and cents are written as shillings
				// with two decimals.
				Assert.Equal(new[] { "Item,Quantity sold,Sales (KSh)", "\"Sugar, white\",3,540.00", "Tea,2,300.00" }, File.ReadAllLines(csv));
			}
		}
	}
}
