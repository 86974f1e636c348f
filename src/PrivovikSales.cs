/*
 * Turns stored sales into receipts and period summaries and renders receipts as text, as paged
 * print output and as a scrolling on-screen preview. SaleReceipt formats one sale's strings once.
 * PlainText and ReceiptLayout.Page both read those strings. SalesSummary runs two queries over an
 * inclusive day range and can save its item rows as CSV. Page draws from a line index onward and
 * advances that index, so a PrintDocument handler can call it once per sheet until it reports no
 * more. ReceiptPreview calls Page with an unbounded height so the whole receipt fits on one page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Privovik.Pos {
    /// <summary>
    /// One sale as a receipt shows it. Summary is [sold, method, total, phone, location,
    /// cash_given] and each line is [name, qty, price], as Shop.ReadReceipt reads them; amounts
    /// are formatted with Shop.Money.
    /// </summary>
    internal sealed class SaleReceipt {
        /// <summary>
        /// Given and Change stay null when no cash was given; PlainText and Page test Given to
        /// decide whether to show the cash rows.
        /// </summary>
        internal readonly string Merchant, Logo, Phone, Location, Reference, Date, Method, Total, Given, Change;
        internal readonly List<string[]> Lines;
        internal SaleReceipt(string merchant, string logo, long id, string[] summary, List<string[]> lines) {
            Merchant = merchant; Logo = logo; Lines = lines;
            // The id is zero-padded to six digits, so 42 becomes "DB-000042"; longer ids keep all
            // their digits.
            Reference = "DB-" + id.ToString("D6");
            // The stored time is parsed invariantly, converted to local time, and shown in the
            // current culture's short date and time pattern.
            Date = DateTimeOffset.Parse(summary[0], CultureInfo.InvariantCulture).ToLocalTime().ToString("g");
            Method = summary[1]; Total = Shop.Money(summary[2]); Phone = summary[3]; Location = summary[4];
            // SQL NULL reads as "", which means no cash was given.
            if (summary[5] != "") { Given = Shop.Money(summary[5]); Change = Shop.Money(long.Parse(summary[5]) - long.Parse(summary[2])); }
        }
        /// <summary>
        /// Quantity times unit price, e.g. 3 × 12000 cents gives "360.00".
        /// </summary>
        internal static string Extension(string[] line) { return Shop.Money(checked(long.Parse(line[1]) * long.Parse(line[2]))); }
        /// <summary>
        /// Produces the same content that Page draws, one fact per line; ReceiptPreview uses it as
        /// its accessible name.
        /// </summary>
        internal string PlainText() {
            var text = new StringBuilder();
            text.AppendLine(Merchant);
            if (Phone.Length > 0) text.AppendLine("Tel. " + Phone);
            if (Location.Length > 0) text.AppendLine(Location);
            text.AppendLine("Sales receipt " + Reference).AppendLine(Date).AppendLine();
            // Each item takes two lines, the name and then an indented line showing quantity, unit
            // price and extension.
            foreach (string[] line in Lines) text.AppendLine(line[0]).AppendLine("  " + line[1] + " × KSh " + Shop.Money(line[2]) + " = KSh " + Extension(line));
            // A method starting with "Credit" changes the heading, matching the label Page draws
            // in the total band.
            text.AppendLine().AppendLine((Method.StartsWith("Credit") ? "TOTAL ON CREDIT KSh " : "TOTAL PAID KSh ") + Total).AppendLine("Payment method: " + Method);
            if (Given != null) text.AppendLine("Cash given: KSh " + Given).AppendLine("Change: KSh " + Change);
            return text.AppendLine().Append("Thank you for shopping with us.").ToString();
        }
    }
    /// <summary>
    /// Sales of the `days` days ending lastDay (never after today). Days match on the first ten
    /// characters of `sold`, as Overview does. Amounts are in cents; Items rows are [name,
    /// quantity sold, sales].
    /// </summary>
    internal sealed class SalesSummary {
        /// <summary>
        /// Start and End are midnight dates, and both ends of the range are included.
        /// </summary>
        internal readonly DateTime Start, End;
        internal readonly long Total, Receipts, Cash, Mobile, Credit;
        internal readonly List<string[]> Items;
        internal SalesSummary(Shop shop, int days, DateTime lastDay, DateTime today) {
            // A lastDay after today is pulled back to today, and any time of day is dropped.
            End = lastDay.Date > today.Date ? today.Date : lastDay.Date;
            // With days = 7, Start is six days before End, seven days in all; days = 1 gives Start
            // equal to End.
            Start = End.AddDays(1 - days);
            // One aggregate row comes back. COALESCE turns an empty range's NULL sums into 0 so
            // long.Parse succeeds. Methods are bucketed by exact text, so other methods count only
            // in Total. BETWEEN compares text, which orders correctly because Iso gives
            // zero-padded yyyy-MM-dd.
            string[] sums = shop.Db.Run("SELECT COALESCE(SUM(total),0),COUNT(*),COALESCE(SUM(CASE WHEN method='Cash' THEN total END),0),COALESCE(SUM(CASE WHEN method='M-Pesa' THEN total END),0),COALESCE(SUM(CASE WHEN method='Credit' THEN total END),0) FROM sale WHERE substr(sold,1,10) BETWEEN ? AND ?", Iso(Start), Iso(End))[0];
            Total = long.Parse(sums[0]); Receipts = long.Parse(sums[1]); Cash = long.Parse(sums[2]); Mobile = long.Parse(sums[3]); Credit = long.Parse(sums[4]);
            // Rows are grouped by item name and ordered by sales in cents descending, then by
            // name.
            Items = shop.Db.Run("SELECT line.name,SUM(qty),SUM(qty*price) FROM line JOIN sale ON sale.id=line.sale_id WHERE substr(sold,1,10) BETWEEN ? AND ? GROUP BY line.name ORDER BY 3 DESC,1", Iso(Start), Iso(End));
        }
        /// <summary>
        /// The invariant culture keeps Gregorian digits in any user locale, so the value lines up
        /// with substr(sold,1,10).
        /// </summary>
        internal static string Iso(DateTime date) { return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        /// <summary>
        /// Writes the item rows as CSV, sales as plain numbers such as 1500.00.
        /// </summary>
        internal void Save(string path) {
            var csv = new StringBuilder("Item,Quantity sold,Sales (KSh)\r\n");
            // Cents become decimal KSh, e.g. 150000 / 100m prints 1500.00; the invariant culture
            // keeps the dot as the decimal separator.
            foreach (string[] item in Items) csv.Append(Quote(item[0]) + "," + item[1] + "," + (long.Parse(item[2]) / 100m).ToString("0.00", CultureInfo.InvariantCulture) + "\r\n");
            // UTF8Encoding(true) writes a byte order mark ahead of the text.
            File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
        }
        /// <summary>
        /// Only fields holding a comma, quote or line break are wrapped; inner quotes are doubled,
        /// so Rice "Pishori" becomes "Rice ""Pishori""".
        /// </summary>
        private static string Quote(string field) { return field.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? field : "\"" + field.Replace("\"", "\"\"") + "\""; }
    }
    internal static class ReceiptLayout {
        private static readonly Color Muted = Color.FromArgb(70, 92, 115);
        /// <summary>
        /// Wraps value to rect.Width and returns the height it used, measured with the same font
        /// and format plus 2. rect.Height is ignored, since callers pass 0, so callers stack rows
        /// by adding the result to y.
        /// </summary>
        private static float Text(Graphics g, string value, float size, bool bold, Color color, RectangleF rect, bool right = false, bool center = false) {
            using (Font font = new Font("Plus Jakarta Sans", size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
            using (SolidBrush paint = new SolidBrush(color))
            using (StringFormat format = new StringFormat {
                Alignment = center ? StringAlignment.Center : right ? StringAlignment.Far : StringAlignment.Near
            }) {
                float height = (float)Math.Ceiling(g.MeasureString(value, font, new SizeF(rect.Width, 10000f), format).Height) + 2f;
                g.DrawString(value, font, paint, new RectangleF(rect.X, rect.Y, rect.Width, height), format);
                return height;
            }
        }
        private static void Rule(Graphics g, Color color, float y, float width, float thickness) {
            using (Pen pen = new Pen(color, thickness))
                g.DrawLine(pen, 0, y, width, y);
        }
        /// <summary>
        /// Draws rows starting at Lines[index] while they fit within height and advances index past
        /// each drawn row. It returns the bottom y. When it stops early, more is set true and the
        /// caller repeats with the same index. Only index 0 gets the full header; later pages get a
        /// short continued line.
        /// </summary>
        internal static float Page(Graphics g, SaleReceipt r, float width, float height, ref int index, out bool more) {
            bool first = index == 0;
            float y = 0;
            if (first) {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                if (!String.IsNullOrEmpty(r.Logo)) {
                    // Logo holds base64 image bytes, decoded again on every first-page draw.
                    using (MemoryStream bytes = new MemoryStream(Convert.FromBase64String(r.Logo)))
                    using (Image logo = Image.FromStream(bytes)) {
                        Rectangle mark = Brand.Fit(logo, new Rectangle(0, 0, (int)width, 64));
                        g.DrawImage(logo, mark);
                        y = mark.Bottom + 7;
                    }
                }
                y += Text(g, r.Merchant, 23, true, Brand.Navy, new RectangleF(0, y, width, 0), false, true);
                if (r.Phone.Length > 0) y += Text(g, "Tel. " + r.Phone, 14, false, Brand.Navy, new RectangleF(0, y, width, 0), false, true);
                if (r.Location.Length > 0) y += Text(g, r.Location, 14, false, Brand.Navy, new RectangleF(0, y, width, 0), false, true);
                y += 5;
                y += Text(g, "Sales receipt   " + r.Reference, 15, true, Brand.Blue, new RectangleF(0, y, width, 0), false, true);
                y += Text(g, r.Date, 13, false, Muted, new RectangleF(0, y + 3, width, 0), false, true) + 17;
            } else {
                y += Text(g, r.Reference + "   ·   continued", 13, true, Brand.Navy, new RectangleF(0, 0, width, 0)) + 10;
            }
            Rule(g, Brand.Orange, y, width, 2); y += 9;
            // The amount column takes 39% of the width and the item column takes the rest less an
            // 8-unit gap; width 300 gives amount 117 and item 175.
            float amount = width * 0.39f, item = width - amount - 8f;
            Text(g, "ITEM", 11, true, Muted, new RectangleF(0, y, item, 0));
            Text(g, "AMOUNT (KSh)", 11, true, Muted, new RectangleF(item + 8, y, amount, 0), true);
            y += 24;
            // Remembers the first row of this page, so the code can tell when nothing at all fit.
            int copied = index;
            while (index < r.Lines.Count) {
                string[] line = r.Lines[index];
                float nameHeight, amountHeight;
                using (Font font = new Font("Plus Jakarta Sans", 15f, FontStyle.Bold, GraphicsUnit.Pixel)) {
                    // Measured with the same 15px bold face Text draws with, so the row height
                    // matches what is painted.
                    nameHeight = (float)Math.Ceiling(g.MeasureString(line[0], font, (int)item).Height) + 2;
                    amountHeight = (float)Math.Ceiling(g.MeasureString(SaleReceipt.Extension(line), font, (int)amount).Height) + 2;
                }
                string detail = line[1] + " × KSh " + Shop.Money(line[2]);
                float detailHeight;
                using (Font font = new Font("Plus Jakarta Sans", 12f, GraphicsUnit.Pixel))
                    detailHeight = (float)Math.Ceiling(g.MeasureString(detail, font, (int)item).Height) + 2;
                // The left side stacks the name, a 2-unit gap and the detail; the taller of that
                // and the amount, plus 16 padding, sets the row. The divider sits 6 above the next
                // row.
                float rowHeight = Math.Max(nameHeight + detailHeight + 2, amountHeight) + 16;
                if (y + rowHeight > height) {
                    // If the first row of a page cannot fit, another page would not help, so
                    // printing stops with an error.
                    if (copied == index) throw new InvalidOperationException("Choose a taller printable paper size.");
                    more = true; return y;
                }
                Text(g, line[0], 15, true, Brand.Navy, new RectangleF(0, y, item, 0));
                Text(g, detail, 12, false, Muted, new RectangleF(0, y + nameHeight + 2, item, 0));
                Text(g, SaleReceipt.Extension(line), 15, true, Brand.Navy, new RectangleF(item + 8, y, amount, 0), true);
                y += rowHeight;
                Rule(g, Brand.Line, y - 6, width, 1);
                index++;
            }
            // Reserves 188 units for the totals block and footer, plus 54 when cash rows follow,
            // so the totals never split across pages. A page that starts with no rows left and
            // still lacks room throws.
            if (y + 188 + (r.Given == null ? 0 : 54) > height) {
                if (copied == index) throw new InvalidOperationException("Choose a taller printable paper size.");
                more = true; return y;
            }
            y += 6;
            // The tinted band is 60 tall; the following y += 72 leaves a 12-unit gap below it.
            using (SolidBrush ice = new SolidBrush(Brand.Ice)) g.FillRectangle(ice, 0, y, width, 60);
            Text(g, r.Method.StartsWith("Credit") ? "TOTAL ON CREDIT" : "TOTAL PAID", 11, true, Brand.Navy, new RectangleF(10, y + 7, width - 20, 0));
            Text(g, "KSh " + r.Total, 20, true, Brand.Navy, new RectangleF(10, y + 26, width - 20, 0));
            y += 72;
            Text(g, "Payment method", 12, false, Muted, new RectangleF(0, y, width * 0.58f, 0));
            // Math.Max keeps each labelled row at least 28 tall even when the text measures
            // shorter.
            y += Math.Max(28, Text(g, r.Method, 13, true, Brand.Navy, new RectangleF(width * 0.58f, y, width * 0.42f, 0), true));
            if (r.Given != null) {
                Text(g, "Cash given", 14, false, Brand.Navy, new RectangleF(0, y, width * 0.42f, 0));
                y += Math.Max(24, Text(g, "KSh " + r.Given, 14, false, Brand.Navy, new RectangleF(width * 0.42f, y, width * 0.58f, 0), true));
                Text(g, "Change", 15, true, Brand.Navy, new RectangleF(0, y, width * 0.42f, 0));
                y += Math.Max(28, Text(g, "KSh " + r.Change, 15, true, Brand.Navy, new RectangleF(width * 0.42f, y, width * 0.58f, 0), true));
            }
            Rule(g, Brand.Line, y, width, 1); y += 10;
            y += Text(g, "Thank you for shopping with us.", 12, false, Muted, new RectangleF(0, y, width, 0), false, true);
            // The fixed brand logo is fitted into a centred 125×32 box below the thank-you line.
            Rectangle footer = Brand.Fit(Brand.Logo, new Rectangle(((int)width - 125) / 2, (int)y + 8, 125, 32));
            g.DrawImage(Brand.Logo, footer);
            y = footer.Bottom + 3;
            more = false;
            return y;
        }
        /// <summary>
        /// Pages share index through the closure, so each PrintPage call continues where the last
        /// one stopped.
        /// </summary>
        internal static PrintDocument Document(SaleReceipt receipt) {
            PrintDocument document = new PrintDocument { DocumentName = "Privovik receipt " + receipt.Reference };
            document.DefaultPageSettings.Margins = new Margins(14, 14, 16, 16);
            int index = 0;
            // Resetting index here lets the same document be printed again from the first line.
            document.BeginPrint += delegate { index = 0; };
            document.PrintPage += delegate(object s, PrintPageEventArgs e) {
                // Mono reports an empty printable area, and then the margins alone bound the page.
                RectangleF area = e.PageSettings.PrintableArea;
                RectangleF bounds = area.Width > 0 && area.Height > 0 ? RectangleF.Intersect(e.MarginBounds, area) : e.MarginBounds;
                // Page bounds are in hundredths of an inch; multiplying by 0.72 gives points at 72
                // per inch.
                float available = bounds.Width * 0.72f; // 1/100 inch → points
                if (available < 75) throw new InvalidOperationException("Printable width is too small.");
                // Receipt width is kept between 260 and 425 points. A narrower page shrinks the
                // drawing instead: available 200 gives width 260 and scale about 0.77.
                float receiptWidth = Math.Max(260, Math.Min(425, available)), scale = Math.Min(1, available / receiptWidth);
                Graphics g = e.Graphics;
                g.PageUnit = GraphicsUnit.Point;
                // Moves the origin by the bounds less the hard margins, in points, and centres the
                // scaled receipt within the available width.
                g.TranslateTransform((bounds.Left - e.PageSettings.HardMarginX) * 0.72f + (available - receiptWidth * scale) / 2f, (bounds.Top - e.PageSettings.HardMarginY) * 0.72f);
                g.ScaleTransform(scale, scale);
                bool more;
                // The height is divided by scale so that rows which fit in layout units still fit
                // once drawn scaled.
                Page(g, receipt, receiptWidth, bounds.Height * 0.72f / scale, ref index, out more);
                e.HasMorePages = more;
            };
            return document;
        }
    }
    internal sealed class ReceiptPreview : ScrollableControl {
        private readonly SaleReceipt receipt;
        internal ReceiptPreview(SaleReceipt value) {
            receipt = value;
            AutoScroll = true; DoubleBuffered = true; ResizeRedraw = true; BackColor = Brand.Ice;
            TabStop = true;
            SetStyle(ControlStyles.Selectable, true); AccessibleRole = AccessibleRole.Document;
            AccessibleName = receipt.PlainText();
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); Graphics g = e.Graphics;
            // Zoom follows the client width within 1.15 to 1.5. For a width of 600, zoom is
            // 540/420 ≈ 1.286, the layout width clamps from 435 to 420, and left = (600 − 540)/2 =
            // 30.
            float zoom = Math.Min(1.5f, Math.Max(1.15f, (ClientSize.Width - 60) / 420f));
            int width = Math.Max(160, Math.Min(420, (int)((ClientSize.Width - 40) / zoom)));
            float left = (ClientSize.Width - (width * zoom)) / 2;
            // AutoScrollPosition.Y is zero or negative, so adding it shifts the drawing up as the
            // user scrolls.
            g.TranslateTransform(left, AutoScrollPosition.Y + 28);
            g.ScaleTransform(zoom, zoom);
            g.FillRectangle(Brushes.White, -12, -12, width + 24, Math.Max(ClientSize.Height, AutoScrollMinSize.Height) / zoom + 28);
            int index = 0;
            bool more;
            // An unbounded height means Page never breaks, so one call lays out every line.
            float height = ReceiptLayout.Page(g, receipt, width, float.MaxValue, ref index, out more);
            // The scroll extent is the drawn height in pixels plus 64; it is assigned only when it
            // changes rather than on every paint.
            Size virtualSize = new Size(0, (int)Math.Ceiling(height * zoom) + 64);
            if (AutoScrollMinSize != virtualSize) AutoScrollMinSize = virtualSize;
        }
        /// <summary>
        /// OnPaint derives its offset from AutoScrollPosition, so any scroll needs a repaint.
        /// </summary>
        protected override void OnScroll(ScrollEventArgs e) { base.OnScroll(e); Invalidate(); }
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Invalidate(); }
        protected override bool ProcessCmdKey(ref Message msg, Keys key) {
            // The negated position gives the current offset as a positive number of pixels.
            int value = -AutoScrollPosition.Y;
            switch (key) {
                case Keys.Home: value = 0; break;
                case Keys.End: value = AutoScrollMinSize.Height; break;
                case Keys.PageDown: value += ClientSize.Height - 40; break;
                case Keys.PageUp: value -= ClientSize.Height - 40; break;
                case Keys.Down: value += 32; break;
                case Keys.Up: value -= 32; break;
                default: return base.ProcessCmdKey(ref msg, key);
            }
            // Math.Max stops Up and PageUp from asking for a negative offset.
            AutoScrollPosition = new Point(0, Math.Max(0, value));
            Invalidate();
            // Returning true marks the key as handled, so it goes no further.
            return true;
        }
    }
}
