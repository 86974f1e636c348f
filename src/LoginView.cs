/*
 * Builds the two full-page panels shown before the till opens: a welcome splash whose button runs
 * a supplied callback, and a sign-in page that checks a typed PIN against the chosen account. Both
 * stack their controls in an auto-sized top-down flow panel, and that panel is kept centred by a
 * Layout handler. LoginView reuses WelcomeView's Column, Caption and Centre helpers. A correct PIN
 * sets the shop's Operator before the caller is told whether the account is the owner. Icon is a
 * separate static painter that draws named line icons, scaled from a 24-unit grid, onto any
 * Graphics.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Privovik.Pos {
	/// <summary>
	/// The full-page splash. Continue calls `next`.
	/// </summary>
	internal sealed class WelcomeView : Panel {
		/// <summary>
		/// Exposed so code outside the panel can reach the button.
		/// </summary>
		internal readonly Button Continue;

		internal WelcomeView(Action next) {
			Dock = DockStyle.Fill;
			BackColor = Brand.Navy;
			var column = Column();
			column.Controls.Add(Brand.Mark(Brand.Logo, Brand.S(260), Brand.S(70)));
			column.Controls.Add(Caption("Duka Bora", Brand.Type(28, true), Color.White));
			column.Controls.Add(Caption("Sales, stock and shifts for your shop.", Brand.Type(11), Color.FromArgb(148, 163, 184)));
			Continue = Brand.Button("Continue", next, true);
			Continue.Margin = new Padding(3, Brand.S(24), 3, 3);
			column.Controls.Add(Continue);
			Centre(this, column);
		}

		internal static FlowLayoutPanel Column() {
			// WrapContents false keeps every control in one column however short the page is.
			// AutoSize makes the panel exactly as wide and tall as its children, and Centre needs
			// that size to place it.
			return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, BackColor = Color.Transparent };
		}

		internal static Label Caption(string text, Font font, Color colour) {
			return new Label { Text = text, Font = font, ForeColor = colour, AutoSize = true, BackColor = Color.Transparent, Margin = new Padding(3, 4, 3, 4) };
		}

		/// <summary>
		/// Keeps `content` centred in `view` whenever either changes size.
		/// </summary>
		internal static void Centre(Control view, Control content) {
			// Centre adds the content to the view itself, so callers must not add it as well.
			view.Controls.Add(content);
			view.Layout += delegate {
				// For example, a 1000×700 view holding 300×400 content puts it at (350, 150). When
				// the content is larger than the view, Math.Max clamps each coordinate to 0 so the
				// top-left corner stays visible instead of going negative.
				content.Location = new Point(Math.Max(0, (view.ClientSize.Width - content.Width) / 2), Math.Max(0, (view.ClientSize.Height - content.Height) / 2));
			};
		}
	}

	/// <summary>
	/// Full-page sign-in: pick an account, type its PIN, Unlock. A match makes the account the
	/// shop's operator and reports whether it is the owner.
	/// </summary>
	internal sealed class LoginView : Panel {
		internal readonly Button Unlock;
		/// <summary>
		/// Masks the typed digits and stops input after eight characters.
		/// </summary>
		private readonly TextBox pin = new TextBox { UseSystemPasswordChar = true, MaxLength = 8 };

		internal LoginView(Shop shop, Action<bool> signedIn) {
			Dock = DockStyle.Fill;
			BackColor = Brand.Ice;
			var accounts = new ListBox { Width = Brand.S(280), Font = Brand.Type(10), BackColor = Color.White, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(3, 3, 3, 10) };
			// The list keeps the order LoginAccounts gives: the two built-in accounts, then staff.
			foreach (var account in shop.LoginAccounts()) accounts.Items.Add(account);
			// Sizes the list to show every account without scrolling, for example three rows of 17
			// pixels plus S(6). IntegralHeight false lets this exact height stand.
			accounts.Height = accounts.ItemHeight * accounts.Items.Count + Brand.S(6);
			// Requires at least one account, because setting index 0 on an empty ListBox throws.
			accounts.SelectedIndex = 0;
			Unlock = Brand.Button("Unlock", delegate {
				// The cast holds because only Shop.Account objects were added to the list.
				var account = (Shop.Account)accounts.SelectedItem;
				if (!Shop.MatchesPin(shop.AccountPin(account), pin.Text)) {
					// The wrong PIN is cleared before the message, so the next attempt starts from
					// an empty box.
					pin.Clear();
					MessageBox.Show(this, "That PIN is not correct for " + account + ". Try again.", "Sign in", MessageBoxButtons.OK, MessageBoxIcon.Information);
					// Focus comes back here after the message, so the PIN can be typed again at once.
					pin.Focus();
					return;
				}
				// Operator is set before signedIn runs, so the callback already sees the new
				// operator. The account's display name is what gets stored.
				shop.Operator = account.ToString();
				signedIn(account.IsOwner);
			}, true);
			Unlock.Margin = new Padding(3, Brand.S(14), 3, 3);
			var column = WelcomeView.Column();
			column.Location = new Point(Brand.S(28), Brand.S(28));
			column.Controls.Add(Brand.Mark(Brand.Logo, Brand.S(200), Brand.S(56)));
			column.Controls.Add(WelcomeView.Caption("Sign in", Brand.Type(18, true), Brand.Ink));
			column.Controls.Add(WelcomeView.Caption("Choose your account and enter its PIN.", Brand.Type(9.5f), Brand.Muted));
			column.Controls.Add(WelcomeView.Caption("Account", Brand.Type(9.5f, true), Brand.Navy));
			column.Controls.Add(accounts);
			column.Controls.Add(WelcomeView.Caption("PIN", Brand.Type(9.5f, true), Brand.Navy));
			column.Controls.Add(Brand.InputShell(pin, Brand.S(280)));
			column.Controls.Add(Unlock);
			// Dock None lets Centre place the card through Location, which a docked control would
			// ignore. GrowAndShrink wraps the card tightly round the column and its S(28) padding.
			var card = new WorkspaceCard { Dock = DockStyle.None, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(Brand.S(28)) };
			card.Controls.Add(column);
			WelcomeView.Centre(this, card);
		}

		/// <summary>
		/// Focus only takes hold once the panel is visible, so this is for callers to use after
		/// showing it.
		/// </summary>
		internal void FocusPin() {
			pin.Focus();
		}

		/// <summary>
		/// Draws a line icon in a size × size square at (x, y). Icons are laid out on a 24-unit
		/// grid; an unknown name draws nothing.
		/// </summary>
		internal static void Icon(Graphics g, string name, Color colour, int x, int y, int size) {
			// Save and Restore bracket the smoothing and transform changes, so the caller's
			// Graphics comes back unchanged.
			var state = g.Save();
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.TranslateTransform(x, y);
			// Points are scaled first and then translated. For example, with size 48 drawn at
			// (100, 50), grid point (12, 12) lands at (124, 74). The 2-unit pen width scales with
			// the icon too.
			g.ScaleTransform(size / 24f, size / 24f);
			using (var pen = new Pen(colour, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
				switch (name) {
				case "contact":
					g.DrawEllipse(pen, 8, 3, 8, 8);
					// A 180° sweep starting at 180° passes through 270°, the top of the ellipse,
					// because GDI+ angles run clockwise with y pointing down. Only the upper half
					// is drawn, which keeps it inside the 24-unit square.
					g.DrawArc(pen, 4, 14, 16, 14, 180, 180);
					break;
				case "reports":
					g.DrawLine(pen, 3, 21, 21, 21);
					g.DrawRectangle(pen, 5, 12, 3, 6);
					g.DrawRectangle(pen, 10.5f, 7, 3, 11);
					g.DrawRectangle(pen, 16, 3, 3, 15);
					break;
				case "sales":
					// An open polyline, so the first and last points are not joined.
					g.DrawLines(pen, new[] { new PointF(2, 4), new PointF(5, 4), new PointF(7.5f, 15), new PointF(18, 15), new PointF(20.5f, 8), new PointF(6, 8) });
					g.DrawEllipse(pen, 7, 18, 3, 3);
					g.DrawEllipse(pen, 15, 18, 3, 3);
					break;
				case "stock":
					g.DrawRectangle(pen, 3, 8, 18, 13);
					g.DrawLines(pen, new[] { new PointF(3, 8), new PointF(6, 3), new PointF(18, 3), new PointF(21, 8) });
					g.DrawLine(pen, 9, 12, 15, 12);
					break;
				case "receipt":
					// The closed outline's bottom edge zigzags between y 20.5 and 22.
					g.DrawPolygon(pen, new[] { new PointF(5, 2), new PointF(19, 2), new PointF(19, 22), new PointF(16.7f, 20.5f), new PointF(14.3f, 22), new PointF(12, 20.5f), new PointF(9.7f, 22), new PointF(7.3f, 20.5f), new PointF(5, 22) });
					g.DrawLine(pen, 8, 7, 16, 7);
					g.DrawLine(pen, 8, 11, 16, 11);
					g.DrawLine(pen, 8, 15, 13, 15);
					break;
				case "gear":
					g.DrawEllipse(pen, 5, 5, 14, 14);
					g.DrawEllipse(pen, 9, 9, 6, 6);
					for (int i = 0; i < 8; i++) {
						double a = i * Math.PI / 4;
						// Eight spokes, 45° apart, run from radius 7 on the outer ring to radius
						// 10. For example, i = 2 gives a spoke from (12, 19) to (12, 22).
						g.DrawLine(pen, 12 + (float)Math.Cos(a) * 7, 12 + (float)Math.Sin(a) * 7, 12 + (float)Math.Cos(a) * 10, 12 + (float)Math.Sin(a) * 10);
					}
					break;
				case "help":
					g.DrawEllipse(pen, 2, 2, 20, 20);
					g.DrawArc(pen, 8.5f, 6, 7, 7, 180, 270);
					g.DrawLine(pen, 12, 13, 12, 14.5f);
					// The dot is filled with a brush because the pen only strokes outlines, and
					// the brush is disposed at once.
					using (var dot = new SolidBrush(colour)) g.FillEllipse(dot, 10.8f, 16.5f, 2.4f, 2.4f);
					break;
				case "lock":
					g.DrawRectangle(pen, 5, 11, 14, 10);
					g.DrawArc(pen, 8, 3, 8, 10, 180, 180);
					// These uprights join the ends of the arc at y 8, half-way down its ellipse,
					// to the top of the body at y 11.
					g.DrawLine(pen, 8, 8, 8, 11);
					g.DrawLine(pen, 16, 8, 16, 11);
					g.DrawLine(pen, 12, 15, 12, 17);
					break;
				}
			}
			g.Restore(state);
		}
	}
}
