/*
 * Runs the till's main window: a masthead and a left sidebar frame one page panel, and each screen
 * method swaps out that panel's whole contents. Every screen starts with Clear, which disposes the
 * previous screen's controls, along with any timers tied to their Disposed events, and then builds
 * fresh controls that read and write through the Shop object and its Db queries. The owner and
 * signedIn flags are set on login, setup or handover. They decide which sidebar buttons MenuBar
 * creates and which screens return early. Heading and Active keep the sidebar highlight in step
 * with the screen shown. A failed RetailLicense check sends sign-in, and the sale about to be
 * completed, to the activation screen.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;

namespace Privovik.Pos {
	/// <summary>
	/// Main form. It holds the window chrome as fields and rebuilds the page panel for each screen;
	/// the flags below carry session state between those rebuilds.
	/// </summary>
	internal sealed class Till : Form {
		/// <summary>
		/// Source of all shop data, settings, cart and database access for every screen; it is set
		/// once in the constructor.
		/// </summary>
		private readonly Shop shop;
		/// <summary>
		/// The one content area; every screen method fills it and Clear empties it.
		/// </summary>
		private readonly PaperPanel page = new PaperPanel { Dock = DockStyle.Fill, Padding = new Padding(22) };
		/// <summary>
		/// Sidebar of destination buttons. MenuBar fills it after sign-in, and ArrangeSidebar later
		/// docks it left and sizes it.
		/// </summary>
		private readonly FlowLayoutPanel nav = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 3, 0, 3), BackColor = Brand.Teal };
		/// <summary>
		/// Right-aligned identity text in the masthead. It shows either the default sign-in title
		/// or "shop · operator", and sizeIdentity recomputes its width whenever the text or font
		/// changes.
		/// </summary>
		private readonly Label header = new Label { Dock = DockStyle.Right, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleRight, Padding = new Padding(0, 0, 20, 0), ForeColor = Brand.Navy };
		/// <summary>
		/// Shows the merchant logo decoded from settings. It is hidden when no logo is stored, and
		/// then takes no space in the header width calculation.
		/// </summary>
		private readonly PictureBox shopMark = new PictureBox { Dock = DockStyle.Right, Width = 145, Padding = new Padding(12, 2, 2, 2), SizeMode = PictureBoxSizeMode.Zoom, AccessibleName = "Shop logo" };
		private readonly Panel masthead = new Panel();
		private readonly Panel goldRule = new Panel();
		/// <summary>
		/// True when the signed-in account is the owner. Owner-only screens check it, together with
		/// signedIn, and return silently when it is false.
		/// </summary>
		private bool owner;
		private bool signedIn;
		/// <summary>
		/// Set by the menu toggle. ArrangeSidebar also forces the icon-only layout below a width
		/// threshold, whatever this holds.
		/// </summary>
		private bool sidebarCollapsed;
		/// <summary>
		/// Caption of the sidebar button to draw as selected. Destination buttons compare their Tag
		/// against it when they paint.
		/// </summary>
		private string activeDestination = "Overview";
		/// <summary>
		/// Builds the masthead, clock, sidebar and page, and hooks up timers. Showing the first
		/// screen is left to the Load event.
		/// </summary>
		internal Till(Shop s) {
			shop = s;
			Text = "TorriBex";
			Icon = new Icon(Path.Combine(Brand.Assets, "duka-bora.ico"));
			Font = Brand.Type(10f);
			ForeColor = Brand.Ink;
			BackColor = Brand.Ice;
			// Window sizes go through Brand.S, like the other layout sizes in this form.
			MinimumSize = new Size(Brand.S(840), Brand.S(600));
			Size = new Size(Brand.S(1220), Brand.S(780));
			StartPosition = FormStartPosition.CenterScreen;
			masthead.Dock = DockStyle.Top;
			masthead.Height = Brand.S(70);
			masthead.BackColor = Color.White;
			masthead.Padding = new Padding(Brand.S(16), Brand.S(8), Brand.S(12), Brand.S(8));
			// Product mark on the left of the masthead, sized 172×50 before Brand.S; sizeIdentity
			// later narrows it on small windows.
			var mark = Brand.Mark(Brand.Logo, Brand.S(172), Brand.S(50));
			mark.Dock = DockStyle.Left;
			// Dock order inside the masthead: WinForms docks the control with the highest index
			// first. After the clock is brought to the front, the mark docks at the far left with
			// the clock beside it, and the header docks at the far right with the shop logo to its
			// left.
			masthead.Controls.Add(shopMark);
			masthead.Controls.Add(header);
			masthead.Controls.Add(mark);
			var clock = new Label {
				Dock = DockStyle.Left,
				Width = Brand.S(175),
				Font = Brand.Type(9f, true),
				ForeColor = Brand.Muted,
				TextAlign = ContentAlignment.MiddleCenter,
				AccessibleName = "Local date and time",
			};
			masthead.Controls.Add(clock);
			clock.BringToFront();
			// Formats the local date on one line and the time on the next.
			Action showTime = delegate {
				var now = DateTime.Now;
				string value = now.ToString("ddd, dd MMM yyyy") + Environment.NewLine + now.ToString("HH:mm:ss");
				// Assigns only when the string changed. With a 1000 ms timer, two ticks can land
				// in the same second and leave the text unchanged.
				if (clock.Text != value) {
					clock.Text = value;
				}
			};
			// Called once so the label is filled before the first timer tick, a second later.
			showTime();
			var heartbeat = new Timer { Interval = 1000 };
			heartbeat.Tick += delegate { showTime(); };
			heartbeat.Start();
			// The timer is disposed with the form, so no tick reaches the clock after disposal.
			Disposed += delegate { heartbeat.Dispose(); };
			// Gives the header as much width as its text needs, up to the space left over by the
			// mark, the clock and the logo (the logo counts only when it has an image).
			Action sizeIdentity = delegate {
				// The default title gets 38 extra units of room instead of 16, because the
				// header's Paint handler draws a 22-unit contact icon 32 units left of that text.
				int preferred = TextRenderer.MeasureText(header.Text, header.Font).Width + header.Padding.Horizontal + (header.Text == "Duka Bora" ? Brand.S(38) : Brand.S(16));
				// Below 920 (after Brand.S) the mark, logo and clock all switch to their narrow
				// widths before the remaining space is computed.
				bool narrow = masthead.ClientSize.Width < Brand.S(920);
				mark.Width = narrow ? Brand.S(130) : Brand.S(172);
				shopMark.Width = narrow ? Brand.S(84) : Brand.S(132);
				clock.Width = narrow ? Brand.S(145) : Brand.S(175);
				// Worked example with Brand.S taken as returning its argument: a 1000-wide
				// masthead with 28 horizontal padding, mark 172, clock 175 and a 132 logo leaves
				// 493. A 300-wide title then gets 300, and a 700-wide one is cut to 493.
				int available = masthead.ClientSize.Width - masthead.Padding.Horizontal - mark.Width - clock.Width - (shopMark.Image == null ? 0 : shopMark.Width);
				// Math.Max(1, …) keeps the width positive when the window is so small that the
				// leftover space goes to zero or below; AutoEllipsis then trims the text.
				header.Width = Math.Min(preferred, Math.Max(1, available));
			};
			// Each event that can change the text size or the free space reruns the calculation,
			// including the logo appearing or vanishing.
			masthead.SizeChanged += delegate { sizeIdentity(); };
			header.TextChanged += delegate { sizeIdentity(); };
			header.FontChanged += delegate { sizeIdentity(); };
			shopMark.VisibleChanged += delegate { sizeIdentity(); };
			// Runs after the VisibleChanged hook is attached, so loading a stored logo also
			// resizes the header.
			RefreshShopMark();
			// Paints the contact icon only on the default sign-in title; once a shop name is shown
			// the header has no icon.
			header.Paint += delegate(object sender, PaintEventArgs e) {
				if (header.Text != "Duka Bora") {
					return;
				}
				// The text is right-aligned, so its left edge is the width minus the right padding
				// minus the measured text width; the icon goes 32 units further left.
				int iconLeft = header.Width - header.Padding.Right - TextRenderer.MeasureText(header.Text, header.Font).Width - 32;
				LoginView.Icon(e.Graphics, "contact", Brand.Navy, iconLeft, (header.Height - 22) / 2, 22);
			};
			nav.BackColor = Brand.Navy;
			// Resizing the window can switch the sidebar between full and icon-only layouts.
			SizeChanged += delegate { ArrangeSidebar(); };
			ArrangeSidebar();
			// Added Fill-first: because the last-added control docks first, the masthead takes the
			// top edge, the one-pixel rule sits under it, the sidebar takes the left edge below
			// both, and the page fills the rest.
			Controls.Add(page);
			Controls.Add(nav);
			goldRule.Height = 1;
			goldRule.Dock = DockStyle.Top;
			goldRule.BackColor = Brand.Line;
			Controls.Add(goldRule);
			Controls.Add(masthead);
			// Hidden tray icon handed to the updater; it is disposed with the form.
			var tray = new NotifyIcon { Icon = Icon, Text = "TorriBex", Visible = false };
			// 1,800,000 ms is a background update check every 30 minutes.
			var bgTimer = new Timer { Interval = 1800000 };
			bgTimer.Tick += delegate { AutoUpdater.CheckInBackground(this, tray, shop.IsDemo); };
			// Load opens on the splash screen. Outside demo mode it starts the periodic check and
			// runs one check immediately.
			Load += delegate { Splash(); if (!shop.IsDemo) { bgTimer.Start(); AutoUpdater.CheckInBackground(this, tray, false); } };
			// Disposes the timer, the tray icon and the current logo bitmap, which RefreshShopMark
			// owns.
			Disposed += delegate { bgTimer.Dispose(); tray.Dispose(); if (shopMark.Image != null) shopMark.Image.Dispose(); };
		}

		/// <summary>
		/// Disposing a child also removes it from its parent, so the count drops each pass and the
		/// loop ends; the Disposed handlers of the removed controls run along the way.
		/// </summary>
		private static void Empty(Control c) {
			while (c.Controls.Count > 0) c.Controls[0].Dispose();
		}

		/// <summary>
		/// Resets the page before a new screen: it removes old controls, drops the Enter-key
		/// default button, and restores the standard padding that some screens override.
		/// </summary>
		private void Clear() {
			Empty(page);
			AcceptButton = null;
			page.Padding = new Padding(22);
		}

		/// <summary>
		/// Shared label factory: auto-sized, navy and transparent, so it blends into white columns
		/// and the ice-coloured page.
		/// </summary>
		private static Label Label(string t, float size = 10, bool bold = false) {
			return new Label { Text = t, AutoSize = true, Font = Brand.Type(size, bold), ForeColor = Brand.Navy, BackColor = Color.Transparent, Margin = new Padding(4, 5, 8, 5) };
		}

		private static FlowLayoutPanel Bar() {
			return new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, BackColor = Color.Transparent, Padding = new Padding(0, 4, 0, 4) };
		}

		/// <summary>
		/// PIN fields are masked and limited to 8 characters, matching the 4–8 digit PINs named on
		/// the forms; other fields allow 100.
		/// </summary>
		private static TextBox Field(bool secret = false) {
			return new TextBox { Width = 270, UseSystemPasswordChar = secret, MaxLength = secret ? 8 : 100, Margin = new Padding(4, 2, 4, 8) };
		}

		/// <summary>
		/// Drop-down list with the first item preselected, so SelectedIndex is never -1 when a save
		/// handler reads it. It needs at least one item, because setting SelectedIndex to 0 on an
		/// empty list throws.
		/// </summary>
		private static ComboBox Options(params string[] items) {
			var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 145, Margin = new Padding(4, 8, 4, 4) };
			box.Items.AddRange(items);
			box.SelectedIndex = 0;
			return box;
		}

		/// <summary>
		/// White, top-down, non-wrapping auto-sized column used for the centred forms and settings
		/// cards.
		/// </summary>
		private static FlowLayoutPanel Column() {
			return new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Padding = new Padding(20), BackColor = Color.White };
		}

		/// <summary>
		/// Centres box in a single-cell table that fills the parent. Anchor None keeps it in the
		/// middle, and AutoScroll adds scroll bars when the form is taller than the page.
		/// </summary>
		private static void PlaceCenter(Control parent, Control box) {
			var center = new TableLayoutPanel {
				Dock = DockStyle.Fill,
				BackColor = Color.Transparent,
				ColumnCount = 1,
				RowCount = 1,
				AutoScroll = true
			};
			center.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			center.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			box.Anchor = AnchorStyles.None;
			center.Controls.Add(box);
			parent.Controls.Add(center);
		}

		/// <summary>
		/// Returns the logo stored in settings as base64 image data, or null when the setting is
		/// empty.
		/// </summary>
		private Image MerchantMark() {
			string data = shop.Setting("merchant_logo");
			if (data == "") {
				return null;
			}
			// The image is copied into a new Bitmap so the stream can be closed here; a GDI+ image
			// read from a stream needs that stream to stay open for as long as the image lives.
			using (var stream = new MemoryStream(Convert.FromBase64String(data)))
			using (var image = Image.FromStream(stream)) {
				return new Bitmap(image);
			}
		}

		/// <summary>
		/// Puts the new image in place before disposing the old one, so the PictureBox never holds
		/// a disposed image. Visibility follows whether a logo exists.
		/// </summary>
		private void RefreshShopMark() {
			var old = shopMark.Image;
			shopMark.Image = MerchantMark();
			shopMark.Visible = shopMark.Image != null;
			if (old != null) {
				old.Dispose();
			}
		}

		/// <summary>
		/// First screen after Load. It hides the masthead, rule and sidebar, and the welcome view
		/// calls Gate when the user continues.
		/// </summary>
		internal void Splash() {
			masthead.Visible = false;
			goldRule.Visible = false;
			nav.Visible = false;
			header.Text = "Duka Bora";
			Clear();
			page.Padding = Padding.Empty;
			var welcome = new WelcomeView(this.Gate);
			page.Controls.Add(welcome);
			// The welcome view's Continue button answers the Enter key.
			AcceptButton = welcome.Continue;
		}

		/// <summary>
		/// Sign-in gate; it is also the Lock destination. It always clears the session flags first,
		/// so whatever screen was open, the user has to sign in again.
		/// </summary>
		internal void Gate() {
			masthead.Visible = true;
			goldRule.Visible = true;
			signedIn = false;
			owner = false;
			nav.Visible = false;
			header.Text = "Duka Bora";
			Clear();
			// Outside demo mode an inactive licence diverts to activation before any sign-in form
			// is shown.
			if (!shop.IsDemo && !RetailLicense.Active()) {
				Activation();
				return;
			}
			if (shop.Configured) {
				page.Padding = Padding.Empty;
				// The login view reports whether the account is the owner. Only then is the
				// sidebar built, the overview shown and a renewal reminder checked, in that order,
				// so the menu matches the role.
				var login = new LoginView(shop, delegate (bool isOwner) {
					owner = isOwner;
					signedIn = true;
					MenuBar();
					Overview();
					RemindLicenceIfDue();
				});
				page.Controls.Add(login);
				AcceptButton = login.Unlock;
				// Focus goes to the PIN entry so the user can type straight away.
				login.FocusPin();
				return;
			}
			// Setup form for a shop that is not yet configured: a shop name plus owner and cashier
			// PINs.
			var box = Column();
			box.Controls.Add(Brand.Mark(Brand.Logo, 260, 70));
			box.Controls.Add(Label("Set up your shop", 18, true));
			var name = Field();
			var pin = Field(true);
			var second = Field(true);
			box.Controls.Add(Label("Shop name"));
			box.Controls.Add(name);
			box.Controls.Add(Label("Owner PIN · 4–8 digits"));
			box.Controls.Add(pin);
			box.Controls.Add(Label("Cashier PIN · 4–8 digits"));
			box.Controls.Add(second);
			// After setup the creator is signed in as owner straight away; this path has no
			// licence reminder.
			var save = Brand.Button("Create shop", delegate {
				shop.Setup(name.Text, pin.Text, second.Text);
				owner = true;
				signedIn = true;
				MenuBar();
				Overview();
			}, true);
			box.Controls.Add(save);
			// Restore is allowed here without signing in, because Restore only demands an owner
			// session once the shop is configured.
			box.Controls.Add(Brand.Button("Restore existing shop", Restore));
			PlaceCenter(page, box);
			AcceptButton = save;
			name.Focus();
		}

		/// <summary>
		/// Rebuilds the sidebar for the current role. It runs again after a handover, so owner-only
		/// destinations appear or disappear with the new operator.
		/// </summary>
		private void MenuBar() {
			Empty(nav);
			nav.Visible = true;
			header.Font = Brand.Type(11, true);
			header.ForeColor = Brand.Ink;
			// The header change fires TextChanged and FontChanged, so sizeIdentity resizes it to
			// fit the shop and operator names.
			header.Text = shop.Name + "   ·   " + shop.Operator;
			var toggle = new Button {
				Text = "☰   Menu",
				Tag = "__toggle",
				AutoSize = false,
				Width = 186,
				Height = 36,
				FlatStyle = FlatStyle.Flat,
				BackColor = Color.FromArgb(15, 40, 84),
				ForeColor = Color.FromArgb(203, 213, 225),
				Font = Brand.Type(9.5f, true),
				TextAlign = ContentAlignment.MiddleLeft,
				Padding = new Padding(12, 0, 0, 0),
				Margin = new Padding(0, 0, 0, 10),
				Cursor = Cursors.Hand,
				UseVisualStyleBackColor = false,
			};
			toggle.FlatAppearance.BorderSize = 0;
			toggle.FlatAppearance.MouseOverBackColor = Brand.SidebarHover;
			toggle.Click += delegate { ToggleSidebar(); };
			nav.Controls.Add(toggle);
			Destination("Overview", "reports", Overview);
			Destination("Sell", "sales", Sell);
			Destination("Stock", "stock", Inventory);
			Destination("Receipts", "receipt", Receipts);
			Destination("Shift", "reports", Shifts);
			// Business and Shop settings buttons exist only for owners; the screens behind them
			// also check the flags again.
			if (owner) Destination("Business", "reports", Business);
			if (owner) Destination("Shop settings", "gear", Settings);
			Destination("Help", "help", OpenHelp);
			// Lock is simply Gate, which clears the session.
			Destination("Lock", "lock", Gate);
			// Applies the current full or icon-only layout to the buttons just created.
			ArrangeSidebar();
		}

		/// <summary>
		/// Read-only, full-row-select grid styled for the till. Each name becomes both the column
		/// name and its header text.
		/// </summary>
		private DataGridView Grid(params string[] columns) {
			var table = new DataGridView {
				Dock = DockStyle.Fill,
				ReadOnly = true,
				AllowUserToAddRows = false,
				AllowUserToDeleteRows = false,
				AllowUserToResizeRows = false,
				MultiSelect = false,
				RowHeadersVisible = false,
				SelectionMode = DataGridViewSelectionMode.FullRowSelect,
				AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
				BackgroundColor = Color.White,
				BorderStyle = BorderStyle.None,
				GridColor = Brand.Line,
				EnableHeadersVisualStyles = false,
				ColumnHeadersHeight = Brand.S(40),
				RowTemplate = { Height = Brand.S(40) },
			};
			table.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
			table.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
			table.DefaultCellStyle.Font = Brand.Type(9.5f);
			table.DefaultCellStyle.ForeColor = Brand.Ink;
			table.DefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
			table.AlternatingRowsDefaultCellStyle.BackColor = Brand.Surface;
			table.ColumnHeadersDefaultCellStyle.Font = Brand.Type(9, true);
			table.ColumnHeadersDefaultCellStyle.BackColor = Brand.Surface;
			table.ColumnHeadersDefaultCellStyle.ForeColor = Brand.Muted;
			table.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 0, 6, 0);
			table.DefaultCellStyle.SelectionBackColor = Brand.BlueSoft;
			table.DefaultCellStyle.SelectionForeColor = Brand.Navy;
			foreach (var column in columns) {
				// Rows are added positionally, so callers pass cell values in the same order as
				// these columns.
				table.Columns.Add(column, column);
			}
			return table;
		}

		/// <summary>
		/// Returns the id stored in the Tag of the first selected row, and throws "Select a row
		/// first." when nothing is selected. Callers rely on each row's Tag holding a record id.
		/// </summary>
		private static long Selected(DataGridView table) {
			if (table.SelectedRows.Count == 0) throw new InvalidOperationException("Select a row first.");
			return Convert.ToInt64(table.SelectedRows[0].Tag);
		}

		/// <summary>
		/// Adds the top banner for a screen and highlights the matching sidebar button. Callers add
		/// it after their content, so the banner docks first and sits above it.
		/// </summary>
		private void Heading(string title) {
			// Sub-screens map to their sidebar caption: Checkout→Sell, Shift reconciliation→Shift,
			// Sales summary→Receipts. A title that matches no caption, such as Balances or
			// Handovers, leaves no button highlighted.
			string destination = title == "Checkout" ? "Sell" : title == "Shift reconciliation" ? "Shift" : title == "Sales summary" ? "Receipts" : title;
			Active(destination);
			var banner = new Panel { Dock = DockStyle.Top, Height = Brand.S(72), BackColor = Color.Transparent, Padding = new Padding(0, 0, 0, Brand.S(8)) };
			var label = Label(title, 16, true);
			label.ForeColor = Brand.Ink;
			label.Location = new Point(Brand.S(54), Brand.S(4));
			banner.Controls.Add(label);
			// Subtitle picked by exact title. Any title not listed, which in practice is Sales
			// summary, falls through to the sales-performance text.
			string subtitle = title == "Help" ? "Quick starts, support contacts and release history." : title == "Checkout" ? "Click any item or press Enter to add to basket, then take payment." : title == "Stock" ? "Manage items, selling prices, stock levels and deliveries." : title == "Receipts" ? "Find, open and print customer receipts." : title == "Shift reconciliation" ? "Review payments and reconcile the cash drawer." : title == "Business" ? "Expenses, customer repayments and supplier payments." : title == "Balances" ? "Outstanding customer and supplier accounts." : title == "Handovers" ? "Review outgoing and incoming staff and drawer counts." : title == "Shop settings" ? "Manage your shop profile, branding, access PINs, licence and backups." : "Review sales performance and export summaries.";
			var detail = Label(subtitle, 9, false);
			detail.ForeColor = Brand.Muted;
			detail.Location = new Point(Brand.S(54), Brand.S(38));
			banner.Controls.Add(detail);
			banner.Paint += delegate(object sender, PaintEventArgs e) {
				var graphics = e.Graphics;
				graphics.SmoothingMode = SmoothingMode.AntiAlias;
				// Icon follows the mapped destination. Business, Balances, Handovers and Shop
				// settings all end up on the gear icon.
				string icon = destination == "Help" ? "help" : destination == "Sell" ? "sales" : destination == "Stock" ? "stock" : destination == "Shift" ? "reports" : destination == "Receipts" ? "receipt" : "gear";
				using (var badge = Brand.RoundedRect(new Rectangle(2, Brand.S(8), Brand.S(42), Brand.S(42)), Brand.S(12)))
				using (var tint = new SolidBrush(Brand.BlueSoft))
				graphics.FillPath(tint, badge);
				LoginView.Icon(graphics, icon, Brand.Blue, Brand.S(12), Brand.S(18), Brand.S(20));
			};
			page.Controls.Add(banner);
		}

		/// <summary>
		/// Puts a grid under its action bar in a card and adds the heading last; the grid fills
		/// whatever space the bar leaves.
		/// </summary>
		private void ListWorkspace(DataGridView grid, FlowLayoutPanel actions, string title) {
			var workspace = new WorkspaceCard();
			workspace.Controls.Add(grid);
			workspace.Controls.Add(actions);
			page.Controls.Add(workspace);
			Heading(title);
		}

		/// <summary>
		/// Modal one-field prompt. It returns the text when Confirm is pressed or Enter is hit, and
		/// null when the dialog is closed any other way, so callers treat null as cancel.
		/// </summary>
		private string Ask(string title, string caption, string seed) {
			using (var form = new Form {
				Text = title,
				Icon = Icon,
				Font = Font,
				ForeColor = Brand.Navy,
				BackColor = Color.White,
				ClientSize = new Size(380, 155),
				StartPosition = FormStartPosition.CenterParent,
				FormBorderStyle = FormBorderStyle.FixedDialog,
				MaximizeBox = false,
				MinimizeBox = false,
			}) {
				var box = Column();
				box.Dock = DockStyle.Fill;
				box.Controls.Add(Label(caption));
				var input = Field();
				input.Text = seed;
				box.Controls.Add(input);
				var ok = Brand.Button("Confirm", delegate {
					form.DialogResult = DialogResult.OK;
				}, true);
				box.Controls.Add(ok);
				form.Controls.Add(box);
				form.AcceptButton = ok;
				// The seed text is selected on Shown so that typing replaces it.
				form.Shown += delegate {
					input.SelectAll();
					input.Focus();
				};
				return form.ShowDialog(this) == DialogResult.OK ? input.Text : null;
			}
		}

		/// <summary>
		/// Fills the stock grid from shop.Catalogue(filter). Each row array is read as id, name,
		/// kind, price, stock.
		/// </summary>
		private void StockRows(DataGridView grid, string filter) {
			grid.Rows.Clear();
			var rows = shop.Catalogue(filter);
			var added = new DataGridViewRow[rows.Count];
			for (int i = 0; i < rows.Count; i++) {
				var r = rows[i];
				// Rows are cloned from the template so they keep its height. They are built first
				// and then added with one AddRange call instead of one add per row.
				var row = (DataGridViewRow)grid.RowTemplate.Clone();
				// Services show a dash for stock, since they have no on-hand count.
				row.CreateCells(grid, r[1], r[2], Shop.Money(r[3]), r[2] == "Service" ? "—" : r[4]);
				row.Tag = long.Parse(r[0]);
				added[i] = row;
			}
			// AddRange is skipped for an empty result, leaving the grid cleared.
			if (added.Length > 0) grid.Rows.AddRange(added);
		}

		/// <summary>
		/// Owner-only delivery form. preferred is the product id to preselect, and 0 means none.
		/// </summary>
		private void ReceiveStock(long preferred) {
			if (!owner || !signedIn) return;
			Clear();
			Active("Stock");
			var box = Column();
			box.Controls.Add(Label("Receive stock", 18, true));
			// Only Goods rows can be received. Each row is id, name, stock as read at screen open.
			var goods = shop.Db.Run("SELECT id,name,stock FROM product WHERE kind='Goods' ORDER BY name");
			if (goods.Count == 0) {
				box.Controls.Add(Label("Add your first physical item to receive stock."));
				box.Controls.Add(Brand.Button("New item", NewItem, true));
			}
			else {
				// Options needs a non-empty list, which the goods.Count check above guarantees.
				var item = Options(goods.Select(p => p[1]).ToArray());
				item.Width = 280;
				// FindIndex gives -1 when preferred matches nothing, for example 0; Math.Max turns
				// that into the first item.
				item.SelectedIndex = Math.Max(0, goods.FindIndex(p => long.Parse(p[0]) == preferred));
				var balance = Label("");
				// At least one unit per receipt; the upper bound is the int range, which the cast
				// to int below relies on.
				var qty = new NumericUpDown { Minimum = 1, Maximum = int.MaxValue, Value = 1, Width = 160 };
				// Shows the on-hand figure from the snapshot taken when the form opened, not a
				// fresh query.
				Action update = delegate { balance.Text = "On hand: " + goods[item.SelectedIndex][2] + " units"; };
				item.SelectedIndexChanged += delegate { update(); };
				update();
				box.Controls.Add(Label("Stock item"));
				box.Controls.Add(item);
				box.Controls.Add(balance);
				box.Controls.Add(Label("Quantity received"));
				box.Controls.Add(qty);
				var supplier = Field();
				var invoice = Field();
				box.Controls.Add(Label("Supplier (optional)"));
				box.Controls.Add(supplier);
				box.Controls.Add(Label("Invoice total for this delivery · KSh"));
				box.Controls.Add(invoice);
				var save = Brand.Button("Save receipt", delegate {
					var p = goods[item.SelectedIndex];
					int q = (int)qty.Value;
					// A blank invoice total is recorded as 0; anything else must parse through
					// Shop.Amount.
					shop.Receive(long.Parse(p[0]), q, supplier.Text, invoice.Text.Trim() == "" ? 0 : Shop.Amount(invoice.Text));
					// Returns to the stock screen with the new on-hand count re-read from the
					// database, and reselects the received item.
					Inventory("Received " + q + " × " + p[1] + ". On hand: " + shop.Db.One("SELECT stock FROM product WHERE id=?", p[0]) + ".", long.Parse(p[0]));
				}, true);
				box.Controls.Add(save);
				AcceptButton = save;
			}
			box.Controls.Add(Brand.Button("Cancel", delegate { Inventory(); }));
			PlaceCenter(page, box);
		}
		private void NewItem() { RegisterCatalogueItem(false); }

		/// <summary>
		/// Owner-only form for a new Goods or Service row. The service flag switches the captions
		/// and hides the opening-units field.
		/// </summary>
		private void RegisterCatalogueItem(bool service) {
			if (!signedIn || !owner) return;
			Clear();
			Active("Stock");
			var box = Column();
			var name = Field();
			var price = Field();
			var cost = Field();
			// Minimum defaults to 0. For a service the field is never shown, so 0 is passed as its
			// stock.
			var qty = new NumericUpDown { Maximum = int.MaxValue, Width = 160 };
			box.Controls.Add(Label(service ? "Register service" : "Add goods", 18, true));
			box.Controls.Add(Label(service ? "Service name" : "Item name"));
			box.Controls.Add(name);
			box.Controls.Add(Label("Selling price · KSh"));
			box.Controls.Add(price);
			box.Controls.Add(Label("Buying / cost price · KSh (optional for profit)"));
			box.Controls.Add(cost);
			if (!service) {
				box.Controls.Add(Label("Opening units"));
				box.Controls.Add(qty);
			}
			var save = Brand.Button(service ? "Save service" : "Save item", delegate {
				// A blank cost is stored as 0; the overview and stock screens treat 0 as "no cost
				// known".
				long c = cost.Text.Trim() == "" ? 0 : Shop.Amount(cost.Text);
				shop.AddProduct(name.Text, service ? "Service" : "Goods", Shop.Amount(price.Text), (int)qty.Value, c);
				// Looks the new row up by its trimmed name so the stock screen can open on it.
				long id = long.Parse(shop.Db.One("SELECT id FROM product WHERE name=?", name.Text.Trim()));
				Inventory(service ? "Service registered." : "Item saved.", id);
			}, true);
			box.Controls.Add(save);
			box.Controls.Add(Brand.Button("Cancel", delegate { Inventory(); }));
			PlaceCenter(page, box);
			AcceptButton = save;
			name.Focus();
		}

		private void Sell() {
			Sell("Cash");
		}

		/// <summary>
		/// Suspends page layout while the checkout builds its many controls, so they are laid out
		/// once at the end. The finally block resumes layout even if building throws.
		/// </summary>
		private void Sell(string method) {
			page.SuspendLayout();
			try {
				BuildCheckout(method);
			} finally {
				page.ResumeLayout(true);
			}
		}

		/// <summary>
		/// Builds the checkout: a searchable stock grid on the left and the basket with its totals
		/// and payment controls on the right. The basket lives in the draft table, and refresh
		/// rebuilds the view from it after every change.
		/// </summary>
		private void BuildCheckout(string method) {
			Clear();
			page.Padding = new Padding(16);
			var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent };
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
			// Width split is 54/46 between the stock side and the basket side.
			var stockPanel = new WorkspaceCard { Padding = new Padding(14), Margin = new Padding(0, 0, 8, 6) };
			var cartPanel = new WorkspaceCard { Padding = new Padding(14), Margin = new Padding(8, 0, 0, 6) };
			var stock = Grid("Item", "Type", "KSh", "In stock");
			var cart = Grid("Basket", "Qty", "Unit KSh", "Subtotal");
			stock.Columns[0].FillWeight = 195;
			cart.Columns[0].FillWeight = 195;
			stock.Columns[2].DefaultCellStyle.Font = Brand.Type(9.5f, true);
			cart.Columns[3].DefaultCellStyle.Font = Brand.Type(9.5f, true);
			foreach (DataGridView table in new[] { stock, cart }) {
				// Numeric columns are right-aligned: from KSh onward in the stock grid and from
				// Qty onward in the basket.
				for (int i = table == stock ? 2 : 1; i < table.Columns.Count; i++)
					table.Columns[i].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
			}
			var find = Field();
			find.AccessibleName = "Find item";
			var findBar = Bar();
			findBar.Padding = new Padding(0, 0, 0, 10);
			findBar.Controls.Add(Label("Search / Barcode", 9.5f, true));
			findBar.Controls.Add(Brand.InputShell(find, 300));
			// Each keystroke reruns the catalogue query with the search text as its filter.
			find.TextChanged += delegate { StockRows(stock, find.Text); };
			// The total box is painted as a navy rounded rectangle; the labels on it use the same
			// navy background so they blend in.
			var totalPanel = new Panel { Dock = DockStyle.Bottom, Height = Brand.S(70), BackColor = Color.White, Padding = new Padding(0, Brand.S(6), 0, Brand.S(6)) };
			var totalTitle = new Label { Text = "TOTAL DUE", Font = Brand.SemiBold(8), ForeColor = Color.FromArgb(148, 163, 184), BackColor = Brand.Navy, AutoSize = true, Location = new Point(Brand.S(16), Brand.S(10)) };
			var total = new Label { Text = "KSh 0.00", Font = Brand.Type(17, true), ForeColor = Color.White, BackColor = Brand.Navy, AutoSize = true, Location = new Point(Brand.S(14), Brand.S(28)) };
			totalPanel.Paint += delegate(object s, PaintEventArgs e) {
				e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
				using (var r = Brand.RoundedRect(new Rectangle(0, 4, totalPanel.Width - 2, totalPanel.Height - 8), 12))
				using (var b = new SolidBrush(Brand.Navy)) e.Graphics.FillPath(b, r);
			};
			totalPanel.Controls.Add(totalTitle);
			totalPanel.Controls.Add(total);
			var pay = Options("Cash", "M-Pesa", "Credit");
			pay.Font = Brand.Type(10.5f, true);
			pay.Width = 130;
			var cashBar = Bar();
			cashBar.Padding = new Padding(0, 4, 0, 4);
			var given = Field();
			given.AccessibleName = "Cash given";
			var change = Label("", 9.5f, true);
			change.ForeColor = Brand.Teal;
			cashBar.Controls.Add(Label("Cash (KSh)", 9.5f, true));
			cashBar.Controls.Add(Brand.InputShell(given, 110));
			// Total of the current basket, captured by the closures below. refresh writes it, and
			// the Exact button and change display read it.
			long due = 0;
			// Commas are removed so the filled-in amount parses back through Shop.Amount.
			var exact = Brand.Button("Exact", delegate { given.Text = Shop.Money(due).Replace(",", ""); given.SelectAll(); given.Focus(); }, false);
			exact.Padding = new Padding(10, 4, 10, 4);
			cashBar.Controls.Add(exact);
			// foreach gives each closure its own copy of amount, so each quick button sets its own
			// value: 500, 1000 or 2000.
			foreach (int amount in new[] { 500, 1000, 2000 }) {
				var quick = Brand.Button(amount.ToString("N0"), delegate { given.Text = amount.ToString(); given.Focus(); }, false);
				quick.Padding = new Padding(8, 4, 8, 4);
				cashBar.Controls.Add(quick);
			}
			cashBar.Controls.Add(change);
			var basketTitle = Label("Basket (0)", 12, true);
			basketTitle.ForeColor = Brand.Ink;
			// Shows change or shortfall against the amount due. A blank field shows nothing, and
			// text that fails to parse shows a red prompt instead of throwing.
			Action showChange = delegate {
				if (given.Text.Trim() == "") { change.Text = ""; return; }
				try {
					// Example: due 11,500, given 12,000 → "Change KSh 500"; given 11,000 → "Short
					// KSh 500" in red.
					long value = Shop.Amount(given.Text) - due;
					change.ForeColor = value < 0 ? Brand.Rose : Brand.Teal;
					change.Text = (value < 0 ? "Short KSh " : "Change KSh ") + Shop.Money(Math.Abs(value));
				}
				catch (InvalidOperationException) { change.ForeColor = Brand.Rose; change.Text = "Enter valid amount"; }
			};
			given.TextChanged += delegate { showChange(); };
			// Only cash sales show the cash bar, and switching method clears any amount already
			// typed.
			pay.SelectedIndexChanged += delegate { cashBar.Visible = pay.Text == "Cash"; given.Clear(); };
			// The handler is attached before this line, so a starting method other than Cash hides
			// the cash bar at once; starting on Cash raises no change and the bar stays visible.
			pay.SelectedItem = method;
			// Rebuilds the basket from the draft table and reselects the product that was selected
			// before.
			Action refresh = delegate {
				// The selected product id is read before the rows are cleared, since clearing
				// loses the selection.
				long selectedProduct = cart.SelectedRows.Count > 0 ? Selected(cart) : 0;
				cart.Rows.Clear();
				long value = 0;
				long units = 0;
				foreach (var row in shop.Db.Run("SELECT product.id,name,qty,price FROM draft JOIN product ON product.id=draft.product_id ORDER BY name")) {
					// checked arithmetic throws OverflowException instead of wrapping. Example:
					// two units at 5,000 and one at 1,500 give subtotals of 10,000 and 1,500, a
					// total of 11,500 and "Basket (3)".
					long subtotal = checked(long.Parse(row[2]) * long.Parse(row[3]));
					int added = cart.Rows.Add(row[1], row[2], Shop.Money(row[3]), Shop.Money(subtotal));
					units += long.Parse(row[2]); cart.Rows[added].Tag = long.Parse(row[0]);
					value = checked(value + subtotal);
					if (long.Parse(row[0]) == selectedProduct) {
						cart.CurrentCell = cart.Rows[added].Cells[0];
					}
				}
				basketTitle.Text = "Basket (" + units + ")";
				total.Text = "KSh " + Shop.Money(value);
				due = value;
				// Change is recomputed because the amount due may just have changed.
				showChange();
			};
			// Adds one unit of a stock row's product. TryGetValue leaves current at 0 for a
			// product not yet in the basket, so the first click stores 1. Any error is shown in a
			// message box instead of escaping the event.
			Action<DataGridViewRow> addItem = delegate(DataGridViewRow row) {
				try {
					long product = Convert.ToInt64(row.Tag);
					int current;
					shop.Cart().TryGetValue(product, out current);
					shop.ChangeCart(product, checked(current + 1));
					refresh();
				}
				catch (Exception error) { MessageBox.Show(this, error.Message, "Add item"); }
			};
			stock.CellMouseDown += delegate(object sender, DataGridViewCellMouseEventArgs e) {
				// Only left clicks on data cells add; header clicks have RowIndex -1.
				if (e.Button == MouseButtons.Left && e.RowIndex >= 0 && e.ColumnIndex >= 0)
					addItem(stock.Rows[e.RowIndex]);
			};
			// Enter in the search box or the stock grid adds the current stock row. Suppressing
			// the key press stops the control's own Enter handling.
			KeyEventHandler enter = delegate(object sender, KeyEventArgs e) {
				if (e.KeyCode != Keys.Return) return;
				e.SuppressKeyPress = true;
				if (stock.CurrentRow != null) addItem(stock.CurrentRow);
				// After adding from the search box its text is selected, so the next typed or
				// scanned code replaces it.
				if (sender == find) find.SelectAll();
			};
			find.KeyDown += enter;
			stock.KeyDown += enter;
			var actions = Bar();
			actions.Padding = new Padding(0, 0, 0, 8);
			actions.Controls.Add(basketTitle);
			foreach (int step in new[] { -1, 1 }) {
				// The minus and plus buttons change the selected basket line by one unit, starting
				// from the quantity stored in the shop cart.
				var adjust = Brand.Button(step < 0 ? "−" : "+", delegate { long product = Selected(cart); shop.ChangeCart(product, checked(shop.Cart()[product] + step)); refresh(); });
				adjust.Padding = new Padding(10, 4, 10, 4);
				adjust.AccessibleName = step < 0 ? "Decrease quantity" : "Increase quantity";
				actions.Controls.Add(adjust);
			}
			var quantity = Brand.Button("Qty", delegate {
				long product = Selected(cart);
				// Sets the line to a typed quantity. Cancel leaves the cart alone, and the text
				// goes through int.Parse.
				var value = Ask("Sale quantity", "Units", "1");
				if (value != null) { shop.ChangeCart(product, int.Parse(value)); refresh(); }
			});
			quantity.Padding = new Padding(10, 4, 10, 4);
			actions.Controls.Add(quantity);
			// Remove sets the line's quantity to 0.
			var drop = Brand.Button("Remove", delegate { shop.ChangeCart(Selected(cart), 0); refresh(); });
			drop.Padding = new Padding(10, 4, 10, 4);
			actions.Controls.Add(drop);
			var clear = Brand.Button("Clear", delegate {
				// Asks for confirmation only when the basket has lines.
				if (cart.Rows.Count > 0 && MessageBox.Show(this, "Remove all items from this sale?", "Clear basket", MessageBoxButtons.YesNo) == DialogResult.Yes) { shop.ClearCart(); refresh(); }
			});
			clear.Padding = new Padding(10, 4, 10, 4);
			actions.Controls.Add(clear);
			var paymentBar = Bar();
			paymentBar.Dock = DockStyle.Bottom;
			paymentBar.Padding = new Padding(0, 6, 0, 0);
			paymentBar.Controls.Add(Label("Payment", 9.5f, true));
			paymentBar.Controls.Add(pay);
			// Completes the sale. Each prompt or check can stop it before shop.Checkout runs, and
			// the screen is rebuilt only after a successful checkout.
			var checkout = Brand.SuccessButton("✓  Complete sale", delegate {
				if (pay.Text == "M-Pesa" && MessageBox.Show(this, "Have you confirmed receipt of this M-Pesa payment?", "Confirm payment", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
				// A blank cash field passes null, not zero, as the amount tendered.
				long? cash = pay.Text == "Cash" && given.Text.Trim() != "" ? Shop.Amount(given.Text) : (long?)null;
				string customer = pay.Text == "Credit" ? Ask("Credit sale", "Customer name", "") : "";
				// Cancelling the customer-name prompt on a credit sale aborts; for other methods
				// the name is an empty string.
				if (customer == null) return;
				string code = pay.Text == "M-Pesa" ? Ask("M-Pesa payment", "Confirmation reference", "") : "";
				if (code == null) return;
				// A mobile-money sale needs a non-blank confirmation reference.
				if (pay.Text == "M-Pesa" && code.Trim() == "") throw new InvalidOperationException("Enter the confirmation reference.");
				// The licence is checked again at the moment of sale; if it is no longer active
				// the till goes back to Gate without checking out.
				if (!shop.IsDemo && !RetailLicense.Active()) { Gate(); return; }
				this.UseWaitCursor = true;
				long saleId;
				// The wait cursor is reset in finally, so a failed checkout does not leave it on.
				try { saleId = shop.Checkout(shop.Setting("draftAttempt"), shop.Cart(), pay.Text, cash, customer, code); }
				finally { this.UseWaitCursor = false; }
				// Rebuilds the checkout on the default method with the basket re-read from the
				// draft table, then shows the receipt of the sale just made.
				Sell();
				ShowReceipt(saleId);
			});
			checkout.Font = Brand.Type(10.5f, true);
			checkout.Padding = new Padding(20, 9, 20, 9);
			paymentBar.Controls.Add(checkout);
			// Docking in the basket card, from the last-added control: payment bar at the very
			// bottom, cash bar above it, total above that, actions at the top, and the basket grid
			// filling the middle.
			cashBar.Dock = DockStyle.Bottom;
			StockRows(stock, "");
			refresh();
			stockPanel.Controls.Add(stock);
			stockPanel.Controls.Add(findBar);
			cartPanel.Controls.Add(cart);
			cartPanel.Controls.Add(actions);
			cartPanel.Controls.Add(totalPanel);
			cartPanel.Controls.Add(cashBar);
			cartPanel.Controls.Add(paymentBar);
			layout.Controls.Add(stockPanel, 0, 0);
			layout.Controls.Add(cartPanel, 1, 0);
			page.Controls.Add(layout);
			// With no open shift, an Open shift bar is added above the layout. It reopens the
			// checkout on the same payment method afterwards, whether or not the float dialog was
			// cancelled.
			if (shop.OpenShift == "") {
				var openBar = Bar();
				openBar.Controls.Add(Brand.Button("Open shift", delegate { Open(); Sell(method); }, true));
				page.Controls.Add(openBar);
			}
			// The trading strip docks at the bottom and the heading, added last, docks at the very
			// top.
			AddTradingStatus();
			Heading("Checkout");
			// The search box gets focus so a barcode scan goes straight into it.
			find.Select();
		}

		/// <summary>
		/// Asks for the opening float (default 0) and starts a shift; Cancel starts nothing.
		/// </summary>
		private void Open() {
			var amount = Ask("Open shift", "Opening cash float · KSh", "0");
			if (amount != null) shop.Start(Shop.Amount(amount));
		}

		/// <summary>
		/// Lists every sale, newest first, with a printable reference made from the id.
		/// </summary>
		private void Receipts() {
			Clear();
			var rows = Grid("Receipt", "Sold", "Payment", "Total KSh");
			page.Controls.Add(rows);
			foreach (var row in shop.Db.Run("SELECT id,sold,method,total FROM sale ORDER BY id DESC")) {
				// The reference is "DB-" plus the id padded to six digits, so id 42 shows as
				// DB-000042. Dates are shown in the short "g" format.
				int added = rows.Rows.Add("DB-" + long.Parse(row[0]).ToString("D6"), DateTimeOffset.Parse(row[1]).ToString("g"), row[2], Shop.Money(row[3]));
				rows.Rows[added].Tag = long.Parse(row[0]);
			}
			var actions = Bar();
			actions.Controls.Add(Brand.Button("Open receipt", delegate { ShowReceipt(Selected(rows)); }, true));
			actions.Controls.Add(Brand.Button("Find by reference", delegate {
				var reference = Ask("Find receipt", "Receipt number", "DB-");
				// Reverses the reference format: "DB-000042" has the prefix stripped and parses to
				// 42. Plain digits work too.
				if (reference != null) ShowReceipt(long.Parse(reference.Trim().Replace("DB-", "")));
			}));
			// Only owners get the link to the sales summary.
			if (owner) actions.Controls.Add(Brand.Button("Sales summary", Summary));
			ListWorkspace(rows, actions, "Receipts");
		}

		/// <summary>
		/// Owner-only sales report over one chosen day, or the last 7 or 30 days, with per-item
		/// rows, payment split and CSV export.
		/// </summary>
		private void Summary() {
			if (!signedIn || !owner) return;
			Clear();
			var table = Grid("Item", "Quantity sold", "Sales (KSh)");
			table.Columns[0].FillWeight = 170;
			var bar = Bar();
			var period = Options("Daily", "Weekly", "Monthly");
			// The date picker covers the last 30 days, today included.
			var day = new DateTimePicker {
				Format = DateTimePickerFormat.Short,
				Width = 124,
				AccessibleName = "Sales date",
				MinDate = DateTime.Today.AddDays(-29),
				MaxDate = DateTime.Today,
				Value = DateTime.Today,
			};
			var dates = Label("");
			var totals = Label("", 12, true);
			var payments = Label("");
			var totalBar = Bar();
			totalBar.Controls.Add(totals);
			totalBar.Controls.Add(payments);
			// Shared between refresh and the CSV button. It is filled by the refresh call at the
			// end of this method, before the screen can take input.
			SalesSummary report = null;
			Action refresh = delegate {
				// Period index 0/1/2 maps to 1/7/30 days. The date picker is shown only for a
				// single day; longer periods end today.
				int days = period.SelectedIndex == 0 ? 1 : period.SelectedIndex == 1 ? 7 : 30;
				day.Visible = days == 1;
				var today = DateTime.Today;
				// The date limits are reset on every refresh, so a screen left open past midnight
				// still allows today.
				day.MaxDate = today;
				day.MinDate = today.AddDays(-29);
				report = new SalesSummary(shop, days, days == 1 ? day.Value : today, today);
				// For multi-day periods the start and end dates from the report are shown next to
				// the picker.
				dates.Text = days == 1 ? "" : report.Start.ToString("dd MMM yyyy") + " – " + report.End.ToString("dd MMM yyyy");
				totals.Text = "Sales   KSh " + Shop.Money(report.Total);
				payments.Text = report.Receipts + " receipts     Cash   KSh " + Shop.Money(report.Cash) + "     M-Pesa   KSh " + Shop.Money(report.Mobile) + "     Credit KSh " + Shop.Money(report.Credit);
				table.Rows.Clear();
				foreach (var r in report.Items) {
					table.Rows.Add(r[0], r[1], Shop.Money(r[2]));
				}
			};
			bar.Controls.Add(period);
			bar.Controls.Add(day);
			bar.Controls.Add(dates);
			bar.Controls.Add(Brand.Button("Download CSV", delegate {
				// The default file name contains the report's start and end dates in
				// SalesSummary.Iso format.
				var dialog = new SaveFileDialog { Filter = "CSV spreadsheet|*.csv", DefaultExt = "csv", FileName = "Sales-" + SalesSummary.Iso(report.Start) + "-to-" + SalesSummary.Iso(report.End) + ".csv" };
				try {
					if (dialog.ShowDialog(this) == DialogResult.OK) {
						report.Save(dialog.FileName);
					}
				}
				finally {
					dialog.Dispose();
				}
			}, true));
			bar.Controls.Add(Brand.Button("Back to receipts", Receipts));
			period.SelectedIndexChanged += delegate { refresh(); };
			day.ValueChanged += delegate { refresh(); };
			var workspace = new WorkspaceCard();
			workspace.Controls.Add(table);
			workspace.Controls.Add(totalBar);
			workspace.Controls.Add(bar);
			page.Controls.Add(workspace);
			Heading("Sales summary");
			// First fill of the grid and totals; later fills come from the period and date
			// handlers.
			refresh();
		}

		/// <summary>
		/// Shows a receipt in a modal window with a preview and actions to print, share, copy or
		/// close.
		/// </summary>
		private void ShowReceipt(long id) {
			var receipt = shop.ReadReceipt(id);
			var screen = Screen.FromControl(this).WorkingArea;
			using (var form = new Form {
				Text = "Receipt " + receipt.Reference,
				Icon = Icon,
				Size = new Size(Math.Min(850, screen.Width), Math.Min(940, screen.Height - 20)),
				MinimumSize = new Size(365, 320),
				StartPosition = FormStartPosition.CenterParent,
				BackColor = Color.White,
			}) {
				var preview = new ReceiptPreview(receipt) { Dock = DockStyle.Fill };
				var actions = Bar();
				actions.Dock = DockStyle.Bottom;
				actions.Padding = new Padding(12, 6, 12, 6);
				actions.Controls.Add(Brand.Button("Print or save PDF", delegate {
					using (var document = ReceiptLayout.Document(receipt))
					using (var dialog = new PrintDialog { Document = document, UseEXDialog = true }) {
						// The document prints only when the print dialog is confirmed; the dialog
						// and the document are both disposed afterwards.
						if (dialog.ShowDialog(form) == DialogResult.OK) document.Print();
					}
				}, true));
				actions.Controls.Add(Brand.SuccessButton("Share on WhatsApp", delegate {
					// The receipt text is URL-escaped into the WhatsApp share link.
					// The desktop (the shell on Windows, xdg-open elsewhere) hands the link to the default browser.
					RetailLicense.OpenOnDesktop("https://wa.me/?text=" + Uri.EscapeDataString(receipt.PlainText()));
				}));
				// Copies the same plain-text form of the receipt that the share link uses.
				actions.Controls.Add(Brand.Button("Copy receipt", delegate { Clipboard.SetText(receipt.PlainText()); }));
				actions.Controls.Add(Brand.Button("Close", delegate { form.Close(); }));
				form.Controls.Add(preview);
				form.Controls.Add(actions);
				form.Shown += delegate { preview.Focus(); };
				form.ShowDialog(this);
			}
		}

		/// <summary>
		/// Lists shifts, newest first, with cash and mobile takings, expected and counted cash, and
		/// the variance.
		/// </summary>
		private void Shifts() {
			Clear();
			var rows = Grid("Shift", "Opened", "Cash sales", "M-Pesa", "Expected cash", "Counted", "Variance");
			page.Controls.Add(rows);
			foreach (var r in shop.Db.Run("SELECT id,opened FROM shift ORDER BY id DESC")) {
				// Totals(id) is read by position: [1] cash sales, [2] mobile sales, [3] counted
				// cash, [4] a value that is non-empty once the shift is closed.
				var t = shop.Totals(r[0]);
				long expected = shop.Expected(r[0]);
				bool closed = t[4] != "";
				// Variance is counted minus expected, so a drawer that is short shows a negative
				// number. Open shifts show "Open" and a dash instead.
				rows.Rows.Add(r[0], DateTimeOffset.Parse(r[1]).ToString("g"), Shop.Money(t[1]), Shop.Money(t[2]), Shop.Money(expected), closed ? Shop.Money(t[3]) : "Open", closed ? Shop.Money(long.Parse(t[3]) - expected) : "—");
			}
			var actions = Bar();
			// Only one action pair is shown: Open shift when none is open, otherwise Close shift
			// and Hand over till.
			if (shop.OpenShift == "") {
				actions.Controls.Add(Brand.Button("Open shift", delegate { Open(); Shifts(); }, true));
			}
			else {
				actions.Controls.Add(Brand.Button("Close shift", delegate {
					var counted = Ask("Close shift", "Physical cash counted · KSh", "");
					// After closing, the list is refreshed and then the optional backup runs.
					if (counted != null) { shop.Close(Shop.Amount(counted)); Shifts(); AfterClose(); }
				}, true));
			}
			if (shop.OpenShift != "") {
				actions.Controls.Add(Brand.Button("Hand over till", Handover));
			}
			ListWorkspace(rows, actions, "Shift reconciliation");
		}

		/// <summary>
		/// Writes a backup after a shift closes, only when a backup folder has been set in Shop
		/// settings.
		/// </summary>
		private void AfterClose() {
			string folder = shop.Setting("backup_folder");
			// The file name is a timestamp to the second plus six hex digits from a new GUID, so
			// two backups in the same second still get different names.
			if (folder != "") shop.Backup(Path.Combine(folder, "Privovik-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".privovik"));
		}

		/// <summary>
		/// Wraps a settings column in a scrolling panel. Each child scrolls into view when it gets
		/// focus, so tabbing never lands on a hidden field.
		/// </summary>
		private static Panel SettingsViewport(FlowLayoutPanel content, string name) {
			var viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, AccessibleName = name };
			// GrowAndShrink lets the column size to its children, so the viewport's AutoScroll can
			// scroll it.
			content.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			content.Location = Point.Empty;
			viewport.Controls.Add(content);
			// Only controls already in the column at this point get the scroll-into-view hook.
			foreach (Control child in content.Controls) {
				child.Enter += delegate { viewport.ScrollControlIntoView(child); };
			}
			return viewport;
		}

		private void ShowSettingsForm(FlowLayoutPanel content) {
			page.Controls.Add(SettingsViewport(content, "Settings options"));
		}

		/// <summary>
		/// Wraps a settings column in a scrolling card, and widens its labels and buttons to the
		/// card width on every resize.
		/// </summary>
		private static WorkspaceCard SettingsCard(FlowLayoutPanel content, string name) {
			var card = new WorkspaceCard();
			var view = SettingsViewport(content, name);
			content.Padding = new Padding(6);
			view.Resize += delegate {
				// Usable width is the viewport minus a scroll bar and 28 units, but never below
				// 110.
				int width = Math.Max(110, view.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 28);
				foreach (Control child in content.Controls) {
					// A limited width with unlimited height makes the labels wrap; buttons are
					// stretched to full width with left-aligned text.
					if (child is Label) child.MaximumSize = new Size(width, 0);
					if (child is Button) { child.MinimumSize = new Size(width, 36); ((Button)child).TextAlign = ContentAlignment.MiddleLeft; }
				}
			};
			card.Controls.Add(view);
			return card;
		}

		private void Settings() {
			Settings("");
		}

		/// <summary>
		/// Owner-only settings page in two equal columns: shop profile and access on the left,
		/// backup and recovery on the right. notice shows a bold confirmation line after a save.
		/// </summary>
		private void Settings(string notice) {
			if (!signedIn || !owner) return;
			Clear();
			var box = Column();
			box.Controls.Add(Label("Shop profile", 14, true));
			box.Controls.Add(Label(shop.Name));
			if (notice != "") box.Controls.Add(Label(notice, 10, true));
			var phone = Field();
			phone.MaxLength = 40;
			phone.AccessibleName = "Shop phone number";
			phone.Text = shop.Setting("shop_phone");
			var location = Field();
			location.MaxLength = 120;
			location.AccessibleName = "Shop location";
			location.Text = shop.Setting("shop_location");
			box.Controls.Add(Label("Shop location"));
			box.Controls.Add(location);
			box.Controls.Add(Label("Phone number"));
			box.Controls.Add(phone);
			box.Controls.Add(Brand.Button("Save contact details", delegate {
				// Saves, then rebuilds this page so the confirmation shows and the fields reload
				// from settings.
				shop.SaveShopDetails(phone.Text, location.Text);
				Settings("Shop location and phone number saved.");
			}, true));
			// The caption depends on whether a logo bitmap is currently loaded.
			box.Controls.Add(Brand.Button(shopMark.Image == null ? "Add shop logo" : "Change shop logo", EditShopLogo));
			if (shop.Setting("merchant_logo") != "") {
				// Clearing the setting and calling RefreshShopMark removes the logo from the
				// header as well.
				box.Controls.Add(Brand.Button("Remove merchant logo", delegate { shop.Set("merchant_logo", ""); RefreshShopMark(); Settings(); }));
			}
			box.Controls.Add(Label("Stock", 14, true));
			var stockMode = Options(Shop.GoodsOnly, Shop.ServicesOnly, Shop.Both);
			stockMode.AccessibleName = "Stock option";
			// Preselects the saved stock mode, which must be one of the three option strings.
			stockMode.SelectedItem = shop.StockMode;
			box.Controls.Add(stockMode);
			box.Controls.Add(Brand.Button("Save stock option", delegate { shop.SaveStockMode(stockMode.Text); Settings("Stock option saved: " + shop.StockMode); }));
			box.Controls.Add(Brand.Button("Change PINs", ChangePins));
			if (!shop.IsDemo)
				box.Controls.Add(Brand.Button("Manage licence", () => ShowLicenceScreen(true)));
			var backup = Column();
			backup.Controls.Add(Label("Backup and recovery", 13, true));
			backup.Controls.Add(Brand.Button("Back up shop", delegate {
				// The default file name comes from the file-name part of shop.SafetyPath.
				var save = new SaveFileDialog { Filter = "Privovik backup|*.privovik", FileName = Path.GetFileName(shop.SafetyPath("Privovik")) };
				try {
					if (save.ShowDialog(this) == DialogResult.OK) {
						shop.Backup(save.FileName);
						MessageBox.Show("Backup verified.");
					}
				}
				finally {
					save.Dispose();
				}
			}));
			backup.Controls.Add(Brand.Button("Set shift-close backup folder", delegate {
				using (var folder = new FolderBrowserDialog()) {
					if (folder.ShowDialog(this) == DialogResult.OK) {
						// This folder is what AfterClose writes to after each shift close.
						shop.Set("backup_folder", folder.SelectedPath);
						Settings();
					}
				}
			}));
			if (shop.Setting("backup_folder") != "")
				backup.Controls.Add(Label("Shift backups: " + shop.Setting("backup_folder"), 10));
			backup.Controls.Add(Brand.Button("Restore backup", Restore));
			var settings = new TableLayoutPanel {
				Dock = DockStyle.Fill,
				ColumnCount = 2,
				RowCount = 1,
				BackColor = Color.Transparent,
			};
			settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
			settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
			settings.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			settings.Controls.Add(SettingsCard(box, "Shop profile options"), 0, 0);
			settings.Controls.Add(SettingsCard(backup, "Backup options"), 1, 0);
			page.Controls.Add(settings);
			Heading("Shop settings");
		}

		/// <summary>
		/// Owner-only PIN change for either account, which always needs the current owner PIN.
		/// </summary>
		private void ChangePins() {
			if (!signedIn || !owner) return;
			Clear();
			var box = Column();
			box.Controls.Add(Label("Change PINs", 18, true));
			var account = Options("Owner", "Cashier");
			box.Controls.Add(Label("Account to update"));
			box.Controls.Add(account);
			var current = Field(true);
			var replacement = Field(true);
			var confirm = Field(true);
			box.Controls.Add(Label("Current owner PIN"));
			box.Controls.Add(current);
			box.Controls.Add(Label("New PIN · 4–8 digits"));
			box.Controls.Add(replacement);
			box.Controls.Add(Label("Confirm new PIN"));
			box.Controls.Add(confirm);
			var save = Brand.Button("Save PIN", delegate {
				// The two new entries are compared before shop.ChangePin is called.
				if (replacement.Text != confirm.Text) throw new InvalidOperationException("The new PIN entries must match.");
				// Index 0 in the account list is Owner, so true means the owner PIN is being
				// changed.
				shop.ChangePin(current.Text, account.SelectedIndex == 0, replacement.Text);
				Settings(account.Text + " PIN updated.");
			}, true);
			box.Controls.Add(save);
			box.Controls.Add(Brand.Button("Cancel", Settings));
			ShowSettingsForm(box);
			AcceptButton = save;
			current.Select();
		}

		/// <summary>
		/// Owner-only form that picks an image file and stores it as the merchant logo.
		/// </summary>
		private void EditShopLogo() {
			if (!owner || !signedIn) return;
			Clear();
			var box = Column();
			box.Controls.Add(Label("Shop logo", 18, true));
			box.Controls.Add(Label("Choose a PNG or JPEG for the header and receipts."));
			var file = Field();
			// 32767 lets the field hold the longest path the browse dialog can return.
			file.MaxLength = 32767;
			file.Width = 360;
			file.AccessibleName = "Logo file";
			box.Controls.Add(file);
			box.Controls.Add(Brand.Button("Browse…", delegate {
				using (var browse = new OpenFileDialog { Filter = "Logo images|*.png;*.jpg;*.jpeg" })
					if (browse.ShowDialog(this) == DialogResult.OK) file.Text = browse.FileName;
			}));
			var save = Brand.Button("Save logo", delegate {
				SaveMerchantLogo(file.Text);
				Settings("Shop logo updated.");
			}, true);
			box.Controls.Add(save);
			box.Controls.Add(Brand.Button("Cancel", Settings));
			ShowSettingsForm(box);
			AcceptButton = save;
		}

		/// <summary>
		/// Scales an image file to fit 600×240, saves it as PNG and stores it base64-encoded in the
		/// merchant_logo setting. It throws unless an owner is signed in.
		/// </summary>
		internal void SaveMerchantLogo(string file) {
			if (!signedIn || !owner) throw new InvalidOperationException("Sign in as the owner to change the shop logo.");
			using (var source = Image.FromFile(file)) {
				// Brand.Fit gives the fitted rectangle. Math.Max(1, …) keeps the bitmap at least
				// 1×1, because Bitmap rejects a zero width or height.
				var fitted = Brand.Fit(source, new Rectangle(0, 0, 600, 240));
				using (var bitmap = new Bitmap(Math.Max(1, fitted.Width), Math.Max(1, fitted.Height)))
				using (var graphics = Graphics.FromImage(bitmap))
				using (var saved = new MemoryStream()) {
					graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
					// The source is redrawn at the fitted size with bicubic filtering before it is
					// encoded.
					graphics.DrawImage(source, 0, 0, bitmap.Width, bitmap.Height);
					bitmap.Save(saved, ImageFormat.Png);
					shop.Set("merchant_logo", Convert.ToBase64String(saved.ToArray()));
				}
			}
			// Reloads the header logo from the newly stored value.
			RefreshShopMark();
		}

		/// <summary>
		/// Restores a backup file chosen by the user, after a confirmation prompt. Once a shop is
		/// configured only a signed-in owner may do this; before setup anyone at the setup form
		/// can.
		/// </summary>
		private void Restore() {
			if (shop.Configured && (!signedIn || !owner)) return;
			var open = new OpenFileDialog { Filter = "Privovik backup|*.privovik" };
			try {
				if (open.ShowDialog(this) == DialogResult.OK) {
					if (MessageBox.Show(this, "Restore this snapshot? Privovik saves the current database beside your till database first.", "Restore shop", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
					shop.Restore(open.FileName);
					RefreshShopMark();
					// The restored data may hold another shop, logo or accounts, so the logo is
					// reloaded and the user must sign in again.
					Gate();
				}
			}
			finally {
				open.Dispose();
			}
		}

		/// <summary>
		/// Owner-only ledger of money movements, newest first, with entry buttons and links to the
		/// balances, staff and handover views.
		/// </summary>
		private void Business() {
			if (!signedIn || !owner) return;
			Clear();
			var rows = Grid("Date", "Staff", "Entry", "Name / reason", "Method", "KSh", "Details");
			foreach (var row in shop.Db.Run("SELECT posted,actor,kind,party,method,amount,note FROM ledger ORDER BY id DESC")) {
				rows.Rows.Add(DateTimeOffset.Parse(row[0]).ToString("g"), row[1], row[2], row[3], row[4], Shop.Money(row[5]), row[6]);
			}
			var actions = Bar();
			foreach (var kind in new[] { "Expense", "Repayment", "Supplier payment" }) {
				// Each loop pass captures its own kind, so each button opens the form for its own
				// entry type.
				actions.Controls.Add(Brand.Button(kind, delegate { RecordMovement(kind); }));
			}
			actions.Controls.Add(Brand.Button("Balances", Balances));
			actions.Controls.Add(Brand.Button("Staff accounts", StaffAccounts));
			actions.Controls.Add(Brand.Button("Handovers", delegate {
				Clear();
				var outgoing = Grid("Time", "Outgoing", "Incoming", "Expected cash", "Counted", "Difference");
				// The difference is computed in SQL as counted minus expected.
				foreach (var row in shop.Db.Run("SELECT at,outgoing,incoming,expected,counted,counted-expected FROM handover ORDER BY id DESC")) {
					outgoing.Rows.Add(DateTimeOffset.Parse(row[0]).ToString("g"), row[1], row[2], Shop.Money(row[3]), Shop.Money(row[4]), Shop.Money(row[5]));
				}
				var back = Bar();
				back.Controls.Add(Brand.Button("Back", Business));
				ListWorkspace(outgoing, back, "Handovers");
			}));
			ListWorkspace(rows, actions, "Business");
		}

		/// <summary>
		/// Lists each party's balance, one row for each distinct pair of account type and party.
		/// </summary>
		private void Balances() {
			Clear();
			var accounts = Grid("Account", "Name", "Balance · KSh");
			// Invoice and Supplier payment entries make a Supplier account and every other kind
			// makes a Customer account; expenses are left out. The rows are sorted by type and
			// then by name.
			foreach (var row in shop.Db.Run("SELECT DISTINCT CASE WHEN kind IN ('Invoice','Supplier payment') THEN 'Supplier' ELSE 'Customer' END,party FROM ledger WHERE kind<>'Expense' ORDER BY 1,2")) {
				accounts.Rows.Add(row[0], row[1], Shop.Money(shop.Balance(row[1], row[0] == "Supplier")));
			}
			var actions = Bar();
			actions.Controls.Add(Brand.Button("Back", Business));
			ListWorkspace(accounts, actions, "Balances");
		}

		/// <summary>
		/// Form for one ledger entry of the given kind. The kind sets the caption of the name
		/// field.
		/// </summary>
		private void RecordMovement(string kind) {
			Clear();
			var box = Column();
			var party = Field();
			var amount = Field();
			var method = Options("Cash", "M-Pesa");
			box.Controls.Add(Label(kind, 18, true));
			box.Controls.Add(Label(kind == "Expense" ? "Expense reason" : kind == "Repayment" ? "Customer name" : "Supplier name"));
			box.Controls.Add(party);
			box.Controls.Add(Label("Amount · KSh"));
			box.Controls.Add(amount);
			box.Controls.Add(Label("Payment method"));
			box.Controls.Add(method);
			// Saves through shop.Movement and returns to the ledger.
			box.Controls.Add(Brand.Button("Save", delegate { shop.Movement(kind, party.Text, method.Text, Shop.Amount(amount.Text)); Business(); }, true));
			box.Controls.Add(Brand.Button("Cancel", Business));
			PlaceCenter(page, box);
		}

		/// <summary>
		/// Shows the current login accounts and a form to add a cashier or reset a cashier's PIN.
		/// </summary>
		private void StaffAccounts() {
			Clear();
			var box = Column();
			box.Controls.Add(Label("Staff accounts", 18, true));
			box.Controls.Add(Label(string.Join(", ", shop.LoginAccounts().Select(a => a.ToString()).ToArray())));
			var name = Field();
			var pin = Field(true);
			box.Controls.Add(Label("Cashier name to add or reset"));
			box.Controls.Add(name);
			box.Controls.Add(Label("New PIN"));
			box.Controls.Add(pin);
			box.Controls.Add(Brand.Button("Save cashier", delegate { shop.SaveStaff(name.Text, pin.Text); StaffAccounts(); }, true));
			box.Controls.Add(Brand.Button("Back", Business));
			PlaceCenter(page, box);
		}

		/// <summary>
		/// Passes the till to another account. The candidates are every account except the current
		/// operator, matched on display string.
		/// </summary>
		private void Handover() {
			Clear();
			var box = Column();
			var accounts = shop.LoginAccounts().Where(a => a.ToString() != shop.Operator).ToArray();
			var next = Options(accounts.Select(a => a.ToString()).ToArray());
			var pin = Field(true);
			var cash = Field();
			box.Controls.Add(Label("Hand over from " + shop.Operator, 18, true));
			box.Controls.Add(Label("Incoming operator"));
			box.Controls.Add(next);
			box.Controls.Add(Label("Incoming operator PIN"));
			box.Controls.Add(pin);
			box.Controls.Add(Label("Drawer cash counted · KSh"));
			box.Controls.Add(cash);
			box.Controls.Add(Brand.Button("Confirm handover", delegate {
				var incoming = accounts[next.SelectedIndex];
				shop.Handover(incoming, pin.Text, Shop.Amount(cash.Text));
				// The session stays signed in but takes the incoming account's role; the menu is
				// rebuilt, so owner-only buttons follow that role.
				owner = incoming.IsOwner;
				MenuBar();
				Overview();
			}, true));
			box.Controls.Add(Brand.Button("Cancel", Shifts));
			PlaceCenter(page, box);
		}

		/// <summary>
		/// Help tabs, shown only to a signed-in user.
		/// </summary>
		private void OpenHelp() {
			if (!signedIn) return;
			Clear();
			var tabs = new TabControl { Dock = DockStyle.Fill, AccessibleName = "Help topics" };
			AddHelpTopic(tabs, "About",
				"TorriBex",
				"Privovik Biashara POS Systems by Sample Software Co. This Windows edition gives a shop an offline till, four accounts, supplier balances, customer credit and expense records.",
				"Build",
				"Development preview (" + Application.ProductVersion + ")",
				"Support",
				"Call or WhatsApp +254 700 000 000 or email support@vendor.example.");
			AddHelpTopic(tabs, "Cashier guide",
				"Sell",
				"Open a shift. Find an item by name or barcode. Take cash, record a confirmed M-Pesa reference or choose Credit and enter the customer name.",
				"Shift change",
				"Finish the basket, choose Hand over till and ask the incoming operator to enter their PIN and count the drawer.");
			AddHelpTopic(tabs, "Owner guide",
				"Manage the shop",
				"Use Business to add cashiers, view balances and record repayments, supplier payments and expenses. In Stock, attach a supplier and invoice total when receiving a delivery.",
				"Demo",
				"Duka Bora Demo Shop has its own sample database. Sign in with PIN 1234.");
			AddHelpTopic(tabs, "Changelog",
				"Development preview",
				"Standalone Windows till and Baraka demo under testing.");
			tabs.SelectedIndex = 0;
			var workspace = new WorkspaceCard();
			workspace.Controls.Add(tabs);
			page.Controls.Add(workspace);
			Heading("Help");
		}

		/// <summary>
		/// Adds a tab whose sections alternate heading, body, heading, body, so sections must have
		/// an even length.
		/// </summary>
		private static void AddHelpTopic(TabControl tabs, string title, params string[] sections) {
			// This local page is the new tab page, not the form's page panel.
			var page = new TabPage(title) { Padding = new Padding(18, 12, 12, 10), BackColor = Color.White };
			var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, TabStop = true, AccessibleName = title };
			var column = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, BackColor = Color.White };
			for (int i = 0; i < sections.Length; i += 2) {
				var heading = Label(sections[i], 13, true);
				heading.ForeColor = Brand.Teal;
				column.Controls.Add(heading);
				var body = Label(sections[i + 1], 11);
				body.Margin = new Padding(4, 0, 8, 14);
				column.Controls.Add(body);
			}
			// Caps every label at the column width minus 20 (never below 120), so long text wraps
			// instead of widening the column.
			column.SizeChanged += delegate {
				foreach (Control child in column.Controls)
					child.MaximumSize = new Size(Math.Max(120, column.ClientSize.Width - 20), 0);
			};
			scroll.Controls.Add(column);
			page.Controls.Add(scroll);
			tabs.TabPages.Add(page);
		}

		/// <summary>
		/// Two-column row whose widths are percentages, used for the label/amount lines and the
		/// chart/ledger pair.
		/// </summary>
		private static TableLayoutPanel Columns(int left, int right) {
			var row = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Margin = Padding.Empty, BackColor = Color.Transparent };
			row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, left));
			row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, right));
			return row;
		}

		private static Label Ink(string text, float size, bool bold, Color color) {
			var label = Label(text, size, bold);
			label.ForeColor = color;
			return label;
		}

		/// <summary>
		/// Dashboard tile: a rounded white card with a soft shadow, an icon badge and three labels
		/// at fixed positions.
		/// </summary>
		private static Panel KpiCard(string title, string value, string sub, string icon, Color accent, Color softBg) {
			var card = new Panel {
				Dock = DockStyle.Fill,
				Height = Brand.S(118),
				BackColor = Color.Transparent,
				Margin = new Padding(0, 0, Brand.S(10), Brand.S(10)),
				Padding = new Padding(Brand.S(16), Brand.S(14), Brand.S(16), Brand.S(12)),
			};
			card.Paint += delegate(object s, PaintEventArgs e) {
				var g = e.Graphics;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				var r = new Rectangle(1, 1, card.Width - 3, card.Height - 4);
				// The shadow is the same rounded shape offset by 1,2 with 12/255 alpha, drawn
				// before the card.
				using (var shadow = Brand.RoundedRect(new Rectangle(r.X + 1, r.Y + 2, r.Width, r.Height), Brand.S(14)))
				using (var b = new SolidBrush(Color.FromArgb(12, 15, 23, 42))) g.FillPath(b, shadow);
				using (var p = Brand.RoundedRect(r, Brand.S(14))) {
					using (var b = new SolidBrush(Color.White)) g.FillPath(b, p);
					using (var border = new Pen(Brand.Line, 1)) g.DrawPath(border, p);
				}
				int iconSize = Brand.S(42);
				using (var badge = Brand.RoundedRect(new Rectangle(Brand.S(16), Brand.S(16), iconSize, iconSize), Brand.S(12)))
				using (var badgeBrush = new SolidBrush(softBg)) g.FillPath(badgeBrush, badge);
				LoginView.Icon(g, icon, accent, Brand.S(26), Brand.S(26), Brand.S(20));
			};
			// UseMnemonic is off so an ampersand in a title, as in "M-Pesa & Cash", is shown as
			// written.
			var titleLabel = new Label { Text = title, Font = Brand.SemiBold(8.5f), ForeColor = Brand.Muted, BackColor = Color.White, Location = new Point(Brand.S(70), Brand.S(16)), AutoSize = true, UseMnemonic = false };
			var valueLabel = new Label { Text = value, Font = Brand.Type(14.5f, true), ForeColor = Brand.Ink, BackColor = Color.White, Location = new Point(Brand.S(70), Brand.S(38)), AutoSize = true, UseMnemonic = false };
			var subLabel = new Label { Text = sub, Font = Brand.Medium(8.5f), ForeColor = accent, BackColor = Color.White, Location = new Point(Brand.S(16), Brand.S(82)), AutoSize = true, UseMnemonic = false };
			card.Controls.AddRange(new Control[] { titleLabel, valueLabel, subLabel });
			return card;
		}

		/// <summary>
		/// Bar chart of (day label, amount) pairs, oldest first; the last pair is drawn in the
		/// highlight colours.
		/// </summary>
		private static Panel SalesChartCard(List<KeyValuePair<string, decimal>> days) {
			var card = new WorkspaceCard {
				Dock = DockStyle.Fill,
				Height = Brand.S(340),
				Padding = new Padding(Brand.S(18), Brand.S(14), Brand.S(18), Brand.S(14)),
				Margin = new Padding(0, 0, Brand.S(10), Brand.S(10)),
			};
			var title = Ink("7-Day Sales Trend", 11.5f, true, Brand.Ink);
			title.Dock = DockStyle.Top;
			var sub = Ink("Daily gross sales (KSh) over the last 7 days", 8.5f, false, Brand.Muted);
			sub.Dock = DockStyle.Top;
			var chart = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
			chart.Paint += delegate(object s, PaintEventArgs e) {
				var g = e.Graphics;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
				g.Clear(Color.White);
				int w = chart.Width, h = chart.Height;
				// Below 60×60, or with no data, only the white background is painted.
				if (w < 60 || h < 60 || days.Count == 0) return;
				decimal max = 0;
				foreach (var day in days) if (day.Value > max) max = day.Value;
				// With no positive value the scale falls back to 1000, which avoids dividing by
				// zero and keeps zero bars short.
				if (max <= 0) max = 1000;
				int left = Brand.S(12), top = Brand.S(26), bottom = Brand.S(34);
				int baseY = Math.Max(20, h - top - bottom);
				// Each day gets an equal slot across the width less the side margins. Bars are the
				// slot width minus 18, held between 16 and 42 units.
				int slot = (w - left * 2) / days.Count;
				int barWidth = Math.Max(Brand.S(16), Math.Min(Brand.S(42), slot - Brand.S(18)));
				using (var grid = new Pen(Brand.Line, 1) { DashStyle = DashStyle.Dot }) {
					// Four dotted guide lines at 0, ⅓, ⅔ and the full plot height.
					for (int i = 0; i <= 3; i++) {
						int y = top + baseY * i / 3;
						g.DrawLine(grid, left, y, w - left, y);
					}
				}
				for (int i = 0; i < days.Count; i++) {
					var day = days[i];
					int cx = left + i * slot + slot / 2;
					// Bars scale to the largest value: with max 5,000 and a 200-unit plot, 2,500
					// draws 100 high. Positive values are at least 8 high and zero or negative
					// values get a 4-unit stub.
					int barHeight = day.Value <= 0 ? Brand.S(4) : Math.Max(Brand.S(8), (int)(baseY * (double)(day.Value / max)));
					int barLeft = cx - barWidth / 2;
					int barTop = top + baseY - barHeight;
					bool latest = i == days.Count - 1;
					var bar = new Rectangle(barLeft, barTop, barWidth, barHeight);
					using (var path = Brand.RoundedRect(bar, Brand.S(6)))
					using (var fill = new LinearGradientBrush(bar, latest ? Brand.Blue : Color.FromArgb(147, 197, 253), latest ? Brand.Navy : Color.FromArgb(96, 165, 250), 90f)) {
						g.FillPath(fill, path);
					}
					if (day.Value > 0) {
						// Amounts of 1,000 or more are shown in thousands with at most one
						// decimal: 2,500 → "2.5k" and 1,000 → "1k"; 950 stays "950".
						string amount = day.Value >= 1000 ? (day.Value / 1000).ToString("0.#", CultureInfo.InvariantCulture) + "k" : day.Value.ToString("0", CultureInfo.InvariantCulture);
						TextRenderer.DrawText(g, amount, Brand.Type(8f, latest), new Rectangle(cx - Brand.S(32), barTop - Brand.S(20), Brand.S(64), Brand.S(18)), latest ? Brand.Blue : Brand.Muted, TextFormatFlags.Bottom | TextFormatFlags.HorizontalCenter);
					}
					TextRenderer.DrawText(g, day.Key, Brand.Type(8.5f, latest), new Rectangle(cx - Brand.S(32), top + baseY + Brand.S(6), Brand.S(64), Brand.S(24)), latest ? Brand.Ink : Brand.Muted, TextFormatFlags.HorizontalCenter);
				}
			};
			card.Controls.Add(chart);
			card.Controls.Add(sub);
			card.Controls.Add(title);
			return card;
		}

		/// <summary>
		/// Adds one row with the name in muted text on the left and the amount in the accent
		/// colour, right-aligned, on the right.
		/// </summary>
		private static void LedgerLine(TableLayoutPanel p, string name, string value, Color accent) {
			var row = Columns(54, 46);
			row.Padding = new Padding(0, 1, 0, 1);
			var amount = Ink(value, 9.5f, true, accent);
			amount.Anchor = AnchorStyles.Right;
			row.Controls.Add(Ink(name, 9.5f, false, Brand.Muted), 0, 0);
			row.Controls.Add(amount, 1, 0);
			p.Controls.Add(row);
		}

		/// <summary>
		/// Dashboard for today. Owners see figures for all staff and cashiers see only their own
		/// sales, plus shift status and quick actions.
		/// </summary>
		private void Overview() {
			if (!signedIn) return;
			Clear();
			Active("Overview");
			page.Padding = new Padding(16);
			var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Brand.Ice };
			var root = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(2), BackColor = Brand.Ice };
			root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			string today = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			// Shared filter: sold date equals the given yyyy-MM-dd, and either the flag is 1
			// (owner, all staff) or the sale_staff row belongs to the current operator.
			const string overviewSql = " FROM sale JOIN sale_staff ON sale_staff.sale_id=sale.id WHERE substr(sold,1,10)=? AND (?=1 OR staff=?)";
			// One row: [0] total, [1] count, [2] cash, [3] mobile, [4] credit. COALESCE turns
			// empty sums into 0.
			string[] totals = shop.Db.Run("SELECT COALESCE(SUM(total),0),COUNT(*),COALESCE(SUM(CASE WHEN method='Cash' THEN total END),0),COALESCE(SUM(CASE WHEN method='M-Pesa' THEN total END),0),COALESCE(SUM(CASE WHEN method='Credit' THEN total END),0)" + overviewSql, today, owner ? 1 : 0, shop.Operator)[0];
			string open = shop.OpenShift;
			var hero = new Panel {
				Dock = DockStyle.Fill,
				Height = Brand.S(122),
				BackColor = Brand.Ice,
				Margin = new Padding(0, 0, 0, Brand.S(12)),
			};
			// Paints the navy gradient banner with a faint ellipse at the top right. It skips very
			// small sizes.
			hero.Paint += delegate(object sender, PaintEventArgs e) {
				int w = hero.Width, h = hero.Height;
				if (w < 20 || h < 20) return;
				var g = e.Graphics;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				var r = new Rectangle(1, 1, w - 3, h - 3);
				using (var path = Brand.RoundedRect(r, Brand.S(16)))
				using (var fill = new LinearGradientBrush(r, Brand.Navy, Color.FromArgb(24, 58, 122), 18f)) {
					g.FillPath(fill, path);
				}
				using (var glow = new SolidBrush(Color.FromArgb(26, 59, 130, 246)))
					g.FillEllipse(glow, w - Brand.S(210), -Brand.S(40), Brand.S(240), Brand.S(190));
			};
			var greetingLabel = new Label {
				Text = owner ? "Owner overview" : "Cashier overview",
				Font = Brand.SemiBold(8.5f),
				ForeColor = Color.FromArgb(147, 197, 253),
				BackColor = Color.Transparent,
				AutoSize = true,
				Location = new Point(Brand.S(22), Brand.S(14)),
			};
			int hour = DateTime.Now.Hour;
			// The greeting follows the local hour: before 12 it is morning, before 18 afternoon,
			// otherwise evening (17:59 → afternoon, 18:00 → evening).
			string greet = hour < 12 ? "Good morning" : hour < 18 ? "Good afternoon" : "Good evening";
			var title = new Label {
				Text = greet + ", " + shop.Operator,
				Font = Brand.Type(16.5f, true),
				ForeColor = Color.White,
				BackColor = Color.Transparent,
				AutoSize = false,
				AutoEllipsis = true,
				Location = new Point(Brand.S(20), Brand.S(38)),
				Height = Brand.S(40),
			};
			var dateLabel = new Label {
				Text = DateTime.Today.ToString("dddd, d MMMM yyyy") + "   ·   " + (open == "" ? "Shift closed" : "● Shift open"),
				Font = Brand.Medium(9),
				ForeColor = open == "" ? Color.FromArgb(253, 224, 71) : Color.FromArgb(110, 231, 183),
				BackColor = Color.Transparent,
				AutoSize = true,
				Location = new Point(Brand.S(22), Brand.S(84)),
			};
			// Right-to-left flow, so the first button added, New sale, ends up at the right edge.
			FlowLayoutPanel heroBtns = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, BackColor = Color.FromArgb(20, 48, 102), Anchor = AnchorStyles.Top | AnchorStyles.Right };
			var newSaleBtn = (RoundedButton)Brand.SuccessButton("+ New sale", Sell);
			newSaleBtn.BackdropColor = Color.FromArgb(20, 48, 102);
			var creditSaleBtn = (RoundedButton)Brand.StyledButton("Credit sale", delegate { Sell("Credit"); }, Color.FromArgb(30, 58, 118), Color.White, Color.FromArgb(59, 130, 246), Brand.Blue);
			creditSaleBtn.BackdropColor = Color.FromArgb(20, 48, 102);
			heroBtns.Controls.Add(newSaleBtn);
			heroBtns.Controls.Add(creditSaleBtn);
			// Keeps the buttons right-aligned and vertically centred, at least 220 units from the
			// left, and narrows the greeting so it does not run under them.
			hero.Resize += delegate {
				int bw = heroBtns.PreferredSize.Width + Brand.S(44);
				title.Width = Math.Max(Brand.S(180), hero.Width - bw - Brand.S(24));
				heroBtns.Location = new Point(Math.Max(Brand.S(220), hero.Width - heroBtns.PreferredSize.Width - Brand.S(18)), (hero.Height - heroBtns.PreferredSize.Height) / 2);
			};
			hero.Controls.AddRange(new Control[] { heroBtns, greetingLabel, title, dateLabel });
			heroBtns.BringToFront();
			root.Controls.Add(hero);
			// Item count depends on the stock mode: registered services, or goods with stock above
			// zero.
			string items = shop.StockMode == Shop.ServicesOnly ? shop.Db.One("SELECT count(*) FROM product WHERE kind='Service'") : shop.Db.One("SELECT count(*) FROM product WHERE kind='Goods' AND stock>0");
			// Low stock counts goods with 5 or fewer units, zero included.
			string stockSub = shop.StockMode == Shop.ServicesOnly ? "Active services" : shop.Db.One("SELECT count(*) FROM product WHERE kind='Goods' AND stock<=5") + " low stock (≤5)";
			string creditOpen = "0", payables = "0", expensesToday = "0";
			if (owner) {
				// Owner-only figures from the ledger: customer debt is credit sales minus
				// repayments, supplier debt is invoices minus supplier payments, plus today's
				// expenses.
				string[] money = shop.Db.Run("SELECT COALESCE(SUM(CASE kind WHEN 'Credit sale' THEN amount WHEN 'Repayment' THEN -amount ELSE 0 END),0),COALESCE(SUM(CASE kind WHEN 'Invoice' THEN amount WHEN 'Supplier payment' THEN -amount ELSE 0 END),0),COALESCE(SUM(CASE WHEN kind='Expense' AND substr(posted,1,10)=? THEN amount ELSE 0 END),0) FROM ledger", today)[0];
				creditOpen = money[0]; payables = money[1]; expensesToday = money[2];
			}
			var stats = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 4, Margin = new Padding(0, 0, 0, 4), BackColor = Brand.Ice };
			for (int column = 0; column < 4; column++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
			// The default subtitle reads "1 transaction" or "N transactions".
			string transactions = totals[1] + (totals[1] == "1" ? " transaction" : " transactions");
			if (owner) {
				// Today's line revenue and cost; a line with no cost counts as 0.
				string[] profit = shop.Db.Run("SELECT COALESCE(SUM(line.qty*line.price),0),COALESCE(SUM(line.qty*COALESCE(line.cost,0)),0) FROM line JOIN sale ON sale.id=line.sale_id WHERE substr(sale.sold,1,10)=?", today)[0];
				long sale = long.Parse(profit[0]), cost = long.Parse(profit[1]);
				// Shown only when some cost is known. Example: sales 10,000 and cost 7,500 give
				// profit 2,500 and 25%. Integer division truncates the percentage, and zero sales
				// give 0%.
				if (cost > 0) transactions = "Profit: KSh " + Shop.Money(sale - cost) + " (" + (sale > 0 ? (sale - cost) * 100 / sale : 0) + "%)";
			}
			stats.Controls.Add(KpiCard("Sales Today", "KSh " + Shop.Money(totals[0]), transactions, "sales", Brand.Blue, Brand.BlueSoft), 0, 0);
			// The main value is the mobile total; cash goes in the subtitle.
			stats.Controls.Add(KpiCard("M-Pesa & Cash", "KSh " + Shop.Money(totals[3]), "Cash: KSh " + Shop.Money(totals[2]), "receipt", Brand.Teal, Brand.EmeraldSoft), 1, 0);
			// Owners get money tiles; cashiers get stock and shift tiles instead.
			if (owner) {
				stats.Controls.Add(KpiCard("Customers Owe", "KSh " + Shop.Money(creditOpen), "Suppliers: KSh " + Shop.Money(payables), "contact", Brand.Amber, Brand.AmberSoft), 2, 0);
				stats.Controls.Add(KpiCard("In Stock · Expenses", items + " items", "Expenses: KSh " + Shop.Money(expensesToday), "stock", Brand.Purple, Brand.PurpleSoft), 3, 0);
			}
			else {
				stats.Controls.Add(KpiCard(shop.StockMode == Shop.ServicesOnly ? "Services" : "Items in Stock", items, stockSub, "stock", Brand.Purple, Brand.PurpleSoft), 2, 0);
				stats.Controls.Add(KpiCard("Shift Status", open == "" ? "Closed" : "Open", "Operator: " + shop.Operator, "lock", open == "" ? Brand.Amber : Brand.Teal, open == "" ? Brand.AmberSoft : Brand.EmeraldSoft), 3, 0);
			}
			root.Controls.Add(stats);
			var trend = new List<KeyValuePair<string, decimal>>();
			// Seven days from six days ago to today, so today is last and gets the chart's
			// highlight.
			for (int back = 6; back >= 0; back--) {
				DateTime day = DateTime.Today.AddDays(-back);
				string key = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
				string value = shop.Db.One("SELECT COALESCE(SUM(total),0)" + overviewSql, key, owner ? 1 : 0, shop.Operator);
				// Stored totals are divided by 100 to give the shilling amounts the chart labels
				// show.
				trend.Add(new KeyValuePair<string, decimal>(day.ToString("ddd"), decimal.Parse(value, CultureInfo.InvariantCulture) / 100));
			}
			var visual = Columns(58, 42);
			visual.Controls.Add(SalesChartCard(trend), 0, 0);
			var ledger = new WorkspaceCard {
				Dock = DockStyle.Fill,
				Height = Brand.S(340),
				Padding = new Padding(Brand.S(18), Brand.S(14), Brand.S(18), Brand.S(14)),
				Margin = new Padding(0, 0, 0, Brand.S(10)),
			};
			var status = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, BackColor = Color.White };
			status.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			status.Controls.Add(Ink("Payment Mix Today", 12, true, Brand.Ink));
			var mixBar = new Panel { Dock = DockStyle.Top, Height = 10, Margin = new Padding(0, 8, 0, 8), BackColor = Brand.Ice };
			var mixColors = new[] { Brand.Teal, Brand.Blue, Brand.Amber };
			// Paints today's payment split as stacked segments of a rounded track, in the order
			// cash, mobile, credit.
			mixBar.Paint += delegate (object sender, PaintEventArgs e) {
				var g = e.Graphics;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				using (var track = Brand.RoundedRect(new Rectangle(0, 0, mixBar.Width - 1, mixBar.Height - 1), 5))
				using (var b = new SolidBrush(Brand.Line)) g.FillPath(b, track);
				decimal totalSales = decimal.Parse(totals[0], CultureInfo.InvariantCulture);
				// With no sales only the grey track is drawn.
				if (totalSales == 0) return;
				int x = 0;
				decimal runningSum = 0m;
				for (int i = 0; i < 3; i++) {
					runningSum += decimal.Parse(totals[i + 2], CultureInfo.InvariantCulture);
					// Segment ends come from the running sum, so rounding never leaves gaps.
					// Example: 200 wide, total 10,000 with 5,000/3,000/2,000 gives ends at 100,
					// 160 and 200.
					int end = (int)(mixBar.Width * runningSum / totalSales);
					if (end > x) using (var b = new SolidBrush(mixColors[i])) g.FillRectangle(b, x, 0, end - x, mixBar.Height);
					x = end;
				}
			};
			status.Controls.Add(mixBar);
			string[] labels = new[] { "● Cash", "● M-Pesa", "● Credit" };
			for (int i = 0; i < labels.Length; i++) LedgerLine(status, labels[i], "KSh " + Shop.Money(totals[i + 2]), mixColors[i]);
			// Expected drawer cash is shown only to owners while a shift is open.
			if (owner && open != "") LedgerLine(status, "Expected drawer", "KSh " + Shop.Money(shop.Expected(open)), Brand.Navy);
			var controls = Bar();
			controls.Margin = new Padding(0, 8, 0, 0);
			if (open == "") controls.Controls.Add(Brand.Button("Open shift", delegate { Open(); Overview(); }, true));
			else controls.Controls.Add(Brand.Button("Hand over till", Handover, true));
			if (owner) {
				controls.Controls.Add(Brand.Button("Receive stock", delegate { ReceiveStock(0); }));
				controls.Controls.Add(Brand.Button("Business", Business));
			}
			status.Controls.Add(controls);
			ledger.Controls.Add(status);
			visual.Controls.Add(ledger, 1, 0);
			root.Controls.Add(visual);
			var recentSales = new WorkspaceCard {
				Dock = DockStyle.Top,
				AutoSize = true,
				Padding = new Padding(18, 14, 18, 14),
				Margin = new Padding(0, 0, 0, 8),
			};
			var salesCard = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, BackColor = Color.White };
			salesCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			salesCard.Controls.Add(Ink(owner ? "Latest Sales Today" : "Your Latest Sales Today", 12, true, Brand.Ink));
			// The latest six of today's sales, under the same staff filter as the totals.
			var recent = shop.Db.Run("SELECT sale.id,sold,staff,method,total" + overviewSql + " ORDER BY sale.id DESC LIMIT 6", today, owner ? 1 : 0, shop.Operator);
			if (recent.Count == 0) {
				salesCard.Controls.Add(Ink("No sales recorded today yet — click '+ New sale' above to start selling.", 9.5f, false, Brand.Muted));
			}
			else {
				var grid = Grid("Time", "Receipt", "Operator", "Payment", "Total (KSh)");
				grid.Dock = DockStyle.Top;
				// The grid is sized to fit its rows (42 plus 40 per row), so the card shows them
				// all without scrolling.
				grid.Height = 42 + recent.Count * 40;
				grid.Columns[4].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
				grid.Columns[4].DefaultCellStyle.Font = Brand.Type(9.5f, true);
				foreach (var row in recent) {
					int at = grid.Rows.Add(DateTimeOffset.Parse(row[1]).ToString("HH:mm"), "DB-" + long.Parse(row[0]).ToString("D6"), row[2], row[3], Shop.Money(row[4]));
					grid.Rows[at].Tag = long.Parse(row[0]);
				}
				grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs e) {
					// Double-clicking a data row opens its receipt from the id in the row's Tag.
					if (e.RowIndex >= 0) ShowReceipt(Convert.ToInt64(grid.Rows[e.RowIndex].Tag));
				};
				salesCard.Controls.Add(grid);
			}
			recentSales.Controls.Add(salesCard);
			root.Controls.Add(recentSales);
			scroll.Controls.Add(root);
			page.Controls.Add(scroll);
		}

		/// <summary>
		/// After sign-in, shows any renewal message RetailLicense returns for today. Owners may go
		/// straight to the licence screen; cashiers are told to ask the owner. Demo shops and a
		/// null message show nothing.
		/// </summary>
		private void RemindLicenceIfDue() {
			if (shop.IsDemo) return;
			string message = RetailLicense.CheckRenewalReminder(DateTime.Today);
			if (message == null) return;
			if (owner) {
				if (MessageBox.Show(this, message + "\n\nOpen the licence screen now to renew?", "Licence renewal reminder", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
					ShowLicenceScreen(true);
			} else {
				MessageBox.Show(this, message + "\n\nAsk the shop owner to renew.", "Licence renewal reminder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>
		/// Blocking activation path used by Gate; it clears the session.
		/// </summary>
		private void Activation() {
			ShowLicenceScreen(false);
		}

		/// <summary>
		/// Licence screen. It is driven by the saved order's state: no order shows the invoice
		/// form, "open" the payment steps, "review" or "approved" live polling, and "paid" the
		/// activation actions. A fallback for licence files follows. fromSettings keeps the session
		/// and adds a way back.
		/// </summary>
		private void ShowLicenceScreen(bool fromSettings) {
			if (!fromSettings) {
				signedIn = false;
				owner = false;
				nav.Visible = false;
				header.Text = "Duka Bora";
			}
			Clear();
			var box = Column();
			box.MaximumSize = new Size(560, 0);
			// Status reports whether a licence is active, whether it is one-off, and the lease
			// expiry if there is one.
			bool active = RetailLicense.Status(out bool oneOff, out DateTime? leaseExpiry);
			box.Controls.Add(Label(active ? "TorriBex licence" : "Activate TorriBex", 18, true));
			if (active) {
				// If today is past the expiry date, the grace message gives a lock date two days
				// later: a lease due the 10th, seen on the 11th, locks on the 12th.
				string state = oneOff ? "One-off licence active for this computer." :
					(DateTime.Today > leaseExpiry.Value.ToLocalTime().Date
						? "Grace period active (due " + leaseExpiry.Value.ToLocalTime().Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ") · App locks " + leaseExpiry.Value.ToLocalTime().Date.AddDays(2).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "."
						: "Paid through " + leaseExpiry.Value.ToLocalTime().Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " (2-day grace period before lock).");
				box.Controls.Add(Label(state, 10, true));
			} else {
				box.Controls.Add(Label("Choose a plan below to create an invoice and activate directly on this computer."));
			}
			var order = RetailLicense.LoadOrder();
			string secret = order != null ? RetailLicense.StrVal(order, "secret") : "";
			string state2 = order != null ? RetailLicense.StrVal(order, "state") : "";
			// No saved order, or one without its secret, means no invoice is in progress; the form
			// is hidden when a one-off licence is already active.
			if (order == null || secret == "") {
				if (!oneOff) {
					var nameBox = Field();
					nameBox.Width = 360;
					if (shop.Configured) nameBox.Text = shop.Name;
					box.Controls.Add(Label("Billing name on invoice and receipt"));
					box.Controls.Add(nameBox);
					var phoneBox = Field();
					phoneBox.Width = 360;
					phoneBox.MaxLength = 32;
					if (shop.Configured) phoneBox.Text = shop.Setting("shop_phone");
					box.Controls.Add(Label("Phone number (required)"));
					box.Controls.Add(phoneBox);
					var emailBox = Field();
					emailBox.Width = 360;
					emailBox.MaxLength = 120;
					box.Controls.Add(Label("Email address (optional)"));
					box.Controls.Add(emailBox);
					var planOptions = Options(RetailLicense.PlanLabels);
					planOptions.Width = 360;
					box.Controls.Add(Label("Licence plan"));
					box.Controls.Add(planOptions);
					box.Controls.Add(Brand.Button("Create invoice", delegate {
						string name = nameBox.Text.Trim();
						// Billing name must have 1–100 characters and phone 9–32, after trimming.
						// Email is optional and lowercased.
						if (name == "" || name.Length > 100) throw new InvalidOperationException("Enter a billing name.");
						string phone = phoneBox.Text.Trim();
						if (phone.Length < 9 || phone.Length > 32) throw new InvalidOperationException("Enter a valid phone number.");
						string email = emailBox.Text.Trim().ToLowerInvariant();
						// A new secret is made for this order, used for the portal call, and then
						// stored in the saved response for later calls.
						string token = RetailLicense.NewSecret();
						string code = RetailLicense.PlanCodes[planOptions.SelectedIndex];
						var payload = new Dictionary<string, object> { { "action", "create" }, { "name", name }, { "phone", phone }, { "merchant", RetailLicense.MerchantId }, { "device", RetailLicense.DeviceId }, { "edition", "Duka Bora" }, { "platform", "Windows" }, { "cadence", code } };
						if (email != "") payload["email"] = email;
						var res = RetailLicense.CallPortal(token, payload);
						res["secret"] = token;
						RetailLicense.SaveOrder(res);
						// The screen is rebuilt from the newly saved order, which moves it to the
						// next state.
						ShowLicenceScreen(fromSettings);
					}, true));
				}
			} else {
				string id = RetailLicense.StrVal(order, "id");
				string cadence = RetailLicense.StrVal(order, "cadence");
				string savedName = RetailLicense.StrVal(order, "name");
				long ksh = 0;
				object kshObj;
				// Price is converted from whatever type the order holds, using the invariant
				// culture. A missing or null value gives 0.
				if (order.TryGetValue("ksh", out kshObj) && kshObj != null) ksh = Convert.ToInt64(kshObj, CultureInfo.InvariantCulture);
				box.Controls.Add(Label(id + "  ·  " + RetailLicense.PlanTitle(cadence) + " (KSh " + ksh.ToString("N0", CultureInfo.InvariantCulture) + ")", 12, true));
				string voucher = RetailLicense.StrVal(order, "voucher");
				if (voucher != "") box.Controls.Add(Label("30% first-subscription discount applied automatically!", 10, true));
				if (savedName != "") box.Controls.Add(Label("Billing name: " + savedName, 10, false));
				if (state2 == "open") {
					string rejectReason = RetailLicense.StrVal(order, "rejectReason");
					// A reason stored on an order that is still open is shown above the payment
					// steps.
					if (rejectReason != "") {
						var rejectLabel = Label(rejectReason, 10, true);
						rejectLabel.MaximumSize = new Size(500, 0);
						box.Controls.Add(rejectLabel);
					}
					var payLabel = Label("Pay via M-Pesa → Lipa na M-Pesa → Buy Goods and Services:\nTill 1234567 · Sample Trading Co. · KSh " + ksh.ToString("N0", CultureInfo.InvariantCulture), 10, false);
					payLabel.MaximumSize = new Size(500, 0);
					box.Controls.Add(payLabel);
					var tillRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent };
					tillRow.Controls.Add(Brand.Button("Copy Till 1234567", delegate {
						Clipboard.SetText("1234567");
						MessageBox.Show(this, "Till 1234567 copied.", "TorriBex");
					}));
					tillRow.Controls.Add(Brand.Button("View / print invoice", delegate {
						var res = RetailLicense.CallPortal(secret, new Dictionary<string, object> { { "action", "invoice" } });
						RetailLicense.OpenHtmlDocument(RetailLicense.StrVal(res, "html"), "invoice-" + id);
					}));
					box.Controls.Add(tillRow);
					var codeBox = Field();
					codeBox.Width = 260;
					codeBox.CharacterCasing = CharacterCasing.Upper;
					box.Controls.Add(Label("M-Pesa transaction code"));
					box.Controls.Add(codeBox);
					var ref2Row = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent };
					// Codes must be 8–16 characters after trimming and upper-casing before they
					// are sent as the payment reference.
					ref2Row.Controls.Add(Brand.Button("Submit code for verification", delegate {
						string code = codeBox.Text.Trim().ToUpperInvariant();
						if (code.Length < 8 || code.Length > 16) throw new InvalidOperationException("Enter the M-Pesa transaction code (8–16 letters/digits).");
						var res = RetailLicense.CallPortal(secret, new Dictionary<string, object> { { "action", "reference" }, { "reference", code } });
						// The secret is put back into the response before saving, so the stored
						// order keeps it for later calls.
						res["secret"] = secret;
						RetailLicense.SaveOrder(res);
						ShowLicenceScreen(fromSettings);
					}, true));
					ref2Row.Controls.Add(Brand.Button("Change plan", delegate {
						if (MessageBox.Show(this, "Start a new invoice with a different plan?", "TorriBex", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
						// Clearing the order brings the screen back to the invoice form.
						RetailLicense.ClearOrder();
						ShowLicenceScreen(fromSettings);
					}));
					box.Controls.Add(ref2Row);
				} else if (state2 == "review" || state2 == "approved") {
					string claim = RetailLicense.StrVal(order, "claim");
					var waiting = Label(state2 == "approved" ? "Payment verified! Signing your licence now — this computer will activate automatically in a few seconds…" : "Payment code " + (claim != "" ? claim + " " : "") + "submitted. Checking automatically every few seconds — this computer will activate as soon as Privovik verifies your deposit.", 10, false);
					waiting.MaximumSize = new Size(500, 0);
					box.Controls.Add(waiting);
					// Polls the portal every 6 s. The timer ticks on the UI thread, so each portal
					// call is queued to a pool thread to keep the window responsive.
					var poll = new Timer { Interval = 6000 };
					poll.Tick += delegate {
						System.Threading.ThreadPool.QueueUserWorkItem(delegate {
							try {
								var res = RetailLicense.CallPortal(secret, new Dictionary<string, object> { { "action", "status" } });
								res["secret"] = secret;
								RetailLicense.SaveOrder(res);
								string newState = RetailLicense.StrVal(res, "state");
								string lease = RetailLicense.StrVal(res, "lease");
								// Paid with a lease activates straight away; the UI changes are
								// then marshalled back with BeginInvoke, and only if the form
								// still has a live handle.
								if (newState == "paid" && lease != "") {
									RetailLicense.Activate(lease);
									if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)delegate {
										poll.Stop(); poll.Dispose();
										MessageBox.Show(this, "Licence activated on this computer!", "TorriBex");
										// Settings mode returns to settings; otherwise Gate runs
										// again, which now passes the licence check.
										if (fromSettings) Settings("Licence active."); else Gate();
									});
								} else if (newState == "open" && !IsDisposed && IsHandleCreated) BeginInvoke((Action)delegate {
									poll.Stop(); poll.Dispose();
									ShowLicenceScreen(fromSettings);
								});
							} catch { }
						});
					};
					// Clear disposes this column when the screen changes, and that stops the poll.
					box.Disposed += delegate { poll.Stop(); poll.Dispose(); };
					poll.Start();
					var checkRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent };
					// Manual version of the poll. If the order is still not paid it rebuilds the
					// screen to show the latest saved state.
					checkRow.Controls.Add(Brand.Button("Check status & activate", delegate {
						var res = RetailLicense.CallPortal(secret, new Dictionary<string, object> { { "action", "status" } });
						res["secret"] = secret;
						RetailLicense.SaveOrder(res);
						string lease = RetailLicense.StrVal(res, "lease");
						if (RetailLicense.StrVal(res, "state") == "paid" && lease != "") {
							RetailLicense.Activate(lease);
							MessageBox.Show(this, "Licence activated on this computer!", "TorriBex");
							if (fromSettings) Settings("Licence active."); else Gate();
						} else {
							MessageBox.Show(this, "Still under review. Try again shortly after Privovik confirms your deposit.", "TorriBex");
							ShowLicenceScreen(fromSettings);
						}
					}, true));
					checkRow.Controls.Add(Brand.Button("View / print invoice", delegate {
						var res = RetailLicense.CallPortal(secret, new Dictionary<string, object> { { "action", "invoice" } });
						RetailLicense.OpenHtmlDocument(RetailLicense.StrVal(res, "html"), "invoice-" + id);
					}));
					box.Controls.Add(checkRow);
				} else if (state2 == "paid") {
					string reference = RetailLicense.StrVal(order, "reference");
					box.Controls.Add(Label("Payment verified" + (reference != "" ? " · Ref " + reference : "") + ".", 10, false));
					var paidRow = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent };
					// The activation button is hidden only when a one-off licence is already
					// active; for a lease it becomes a refresh.
					if (!active || !oneOff) {
						paidRow.Controls.Add(Brand.Button(active ? "Refresh offline licence" : "Activate licence now", delegate {
							var res = RetailLicense.CallPortal(secret, new Dictionary<string, object> { { "action", "status" } });
							res["secret"] = secret;
							RetailLicense.SaveOrder(res);
							string lease = RetailLicense.StrVal(res, "lease");
							if (lease != "") {
								RetailLicense.Activate(lease);
								MessageBox.Show(this, "Licence updated.", "TorriBex");
								if (fromSettings) ShowLicenceScreen(true); else Gate();
							} else throw new InvalidOperationException("No active licence file returned yet. Contact support if this persists.");
						}, true));
					}
					paidRow.Controls.Add(Brand.Button("View / print payment receipt", delegate {
						var res = RetailLicense.CallPortal(secret, new Dictionary<string, object> { { "action", "receipt" } });
						RetailLicense.OpenHtmlDocument(RetailLicense.StrVal(res, "html"), "receipt-" + id);
					}));
					// Renewal restarts the order flow; it is not offered for one-off licences.
					if (!oneOff) {
						paidRow.Controls.Add(Brand.Button("Renew / upgrade licence", delegate {
							if (MessageBox.Show(this, "Start a new licence invoice?", "TorriBex", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
							RetailLicense.ClearOrder();
							ShowLicenceScreen(fromSettings);
						}));
					}
					box.Controls.Add(paidRow);
				}
			}
			box.Controls.Add(Label("Offline or support fallback", 11, true));
			var manual = new FlowLayoutPanel { AutoSize = true, BackColor = Color.Transparent };
			manual.Controls.Add(Brand.Button("Open licence file", delegate {
				var open = new OpenFileDialog { Filter = "Duka Bora licence|*.privovik-licence;*.lic" };
				try {
					if (open.ShowDialog(this) == DialogResult.OK) {
						// The chosen file's whole text is passed to RetailLicense.Activate.
						RetailLicense.Activate(File.ReadAllText(open.FileName));
						MessageBox.Show(this, "Licence activated on this computer!", "TorriBex");
						if (fromSettings) Settings("Licence active.");
						else Gate();
					}
				}
				finally {
					open.Dispose();
				}
			}));
			manual.Controls.Add(Brand.Button("Copy device details", delegate {
				// Copies the shop and device identifiers as JSON for manual activation; the shop
				// name is blank before setup.
				var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
				string draft = serializer.Serialize(new Dictionary<string, object> { { "name", shop.Configured ? shop.Name : "" }, { "merchant", RetailLicense.MerchantId }, { "device", RetailLicense.DeviceId }, { "edition", "Duka Bora" }, { "platform", "Windows" }, { "cadence", "monthly" } });
				Clipboard.SetText(draft);
				MessageBox.Show(this, "Copied shop & device details (Device code: " + RetailLicense.Device + ").", "TorriBex");
			}));
			if (fromSettings) manual.Controls.Add(Brand.Button("Back to settings", Settings));
			box.Controls.Add(manual);
			box.Controls.Add(Label("Support: Call / WhatsApp +254 700 000 000 · vendor.example"));
			PlaceCenter(page, box);
		}

		/// <summary>
		/// Three-line tile text: the name, then the price, then either "Service" or the units on
		/// hand. Row layout as in StockRows.
		/// </summary>
		private static string StockCardText(string[] r) {
			return r[1] + Environment.NewLine + "KSh " + Shop.Money(r[3]) + Environment.NewLine + (r[2] == "Service" ? "Service" : r[4] + " on hand");
		}

		private void Inventory() {
			Inventory("");
		}

		/// <summary>
		/// Stock catalogue in pages of 24 tiles, with a detail panel for the selected tile. notice
		/// is shown in the panel, and preferred is an id whose page and tile should open selected.
		/// </summary>
		private void Inventory(string notice, long preferred = 0) {
			Clear();
			Active("Stock");
			page.Padding = new Padding(12);
			var catalogue = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White, AccessibleName = "Stock catalogue" };
			var find = Field();
			find.AccessibleName = "Find stock";
			// Stock mode decides the add buttons and the banner wording.
			var mode = shop.StockMode;
			// Row of the selected tile, in StockRows layout. The closures below share it and
			// mutate it.
			string[] selected = null;
			Button active = null;
			// Index of the first row on the current page, always a multiple of 24.
			int first = 0;
			var left = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(0, 0, 8, 0) };
			var searchBar = Bar();
			searchBar.Padding = new Padding(0, 0, 0, 8);
			searchBar.Controls.Add(Label("Find item", 9.5f, true));
			searchBar.Controls.Add(Brand.InputShell(find, 220));
			if (owner) {
				if (mode != Shop.ServicesOnly) searchBar.Controls.Add(Brand.Button("Add goods", NewItem));
				if (mode != Shop.GoodsOnly) searchBar.Controls.Add(Brand.Button("Register service", delegate { RegisterCatalogueItem(true); }, true));
			}
			left.Controls.Add(catalogue);
			left.Controls.Add(searchBar);
			var info = new WorkspaceCard { Dock = DockStyle.Fill, FillColor = Color.White, Padding = new Padding(16), Margin = new Padding(8, 0, 0, 0), AutoScroll = true };
			var panel = Column();
			panel.Dock = DockStyle.Top;
			panel.Padding = new Padding(4);
			panel.BackColor = Color.White;
			info.Controls.Add(panel);
			panel.Controls.Add(Ink("ITEM DETAILS", 8.5f, true, Brand.Muted));
			var name = Ink("", 16, true, Brand.Ink);
			panel.Controls.Add(name);
			var balanceLabel = Label("", 11, true);
			balanceLabel.ForeColor = Brand.Blue;
			panel.Controls.Add(balanceLabel);
			var price = Label("");
			panel.Controls.Add(price);
			var code = Label("");
			panel.Controls.Add(code);
			var actions = Bar();
			actions.Dock = DockStyle.None;
			actions.FlowDirection = FlowDirection.TopDown;
			actions.WrapContents = false;
			if (owner) panel.Controls.Add(actions);
			// Receive stock opens with the selected item preselected. For cashiers the button is
			// created but disposed, never shown.
			var received = Brand.Button("Receive stock", delegate { ReceiveStock(long.Parse(selected[0])); }, true);
			if (owner) actions.Controls.Add(received);
			else received.Dispose();
			var history = Label("Recent stock received", 12, true);
			panel.Controls.Add(history);
			var deliveries = Label("");
			panel.Controls.Add(deliveries);
			var message = Label(notice);
			message.ForeColor = Brand.Navy;
			message.Visible = notice.Length > 0;
			panel.Controls.Add(message);
			// Fills the detail panel from the selected row and fresh lookups. With no row, for
			// example when a search matches nothing, it shows "No matching item" and hides the
			// actions.
			Action display = delegate {
				if (selected == null) {
					name.Text = "No matching item"; price.Text = balanceLabel.Text = code.Text = deliveries.Text = "";
					actions.Visible = history.Visible = false;
					return;
				}
				long product = long.Parse(selected[0]);
				bool goods = selected[2] == "Goods";
				name.Text = selected[1];
				balanceLabel.Text = goods ? selected[4] + " units on hand" : "Registered service";
				long sellingPrice = long.Parse(selected[3]);
				long cost = long.Parse(shop.Db.One("SELECT coalesce(cost,0) FROM product WHERE id=?", product));
				// Cost and profit per unit are shown only to owners and only when a cost is
				// stored: price 150, cost 100 → "Profit 50".
				string costHint = owner && cost > 0 ? "   ·   Cost KSh " + Shop.Money(cost) + " (Profit " + Shop.Money(sellingPrice - cost) + ")" : "";
				price.Text = "Selling price   KSh " + Shop.Money(selected[3]) + costHint;
				string barcode = shop.Db.One("SELECT code FROM barcode WHERE product_id=?", product);
				code.Text = barcode == "" ? "Barcode not assigned" : "Barcode   " + barcode;
				actions.Visible = owner;
				// Receiving only applies to goods, so the button and delivery history hide for
				// services.
				if (owner) received.Visible = goods;
				history.Visible = goods;
				deliveries.Text = "";
				if (goods) {
					var rows = shop.Db.Run("SELECT received,qty FROM stock_receipt WHERE product_id=? ORDER BY id DESC LIMIT 4", product);
					// The four most recent receipts are shown as local dates with the units
					// received.
					var lines = rows.ConvertAll(r => DateTimeOffset.Parse(r[0]).ToLocalTime().ToString("dd MMM yyyy") + "     +" + r[1] + " units");
					deliveries.Text = lines.Count == 0 ? "No deliveries recorded." : string.Join(Environment.NewLine, lines.ToArray());
				}
			};
			// Changes the selected item's price after a prompt and rejects zero or negative
			// prices. The tile text and the cached row are updated in place, without re-querying
			// the page.
			Action editPrice = delegate {
				long product = long.Parse(selected[0]);
				var value = Ask("Change price · " + name.Text, "Selling price per unit (KSh)", Shop.Money(selected[3]).Replace(",", ""));
				if (value == null) return;
				long amount = Shop.Amount(value);
				if (amount <= 0) throw new InvalidOperationException("Enter a positive selling price.");
				shop.Db.Run("UPDATE product SET price=? WHERE id=?", amount, product);
				selected[3] = amount.ToString();
				active.Text = StockCardText(selected);
				display();
			};
			// Sets or clears the cost; a blank entry or 0 clears it, and negative values are
			// rejected.
			Action editCost = delegate {
				long product = long.Parse(selected[0]);
				long currentCost = long.Parse(shop.Db.One("SELECT coalesce(cost,0) FROM product WHERE id=?", product));
				var input = Ask("Buying / cost price · " + name.Text, "Buying price per unit (KSh · 0 to clear)", currentCost > 0 ? Shop.Money(currentCost).Replace(",", "") : "");
				if (input == null) return;
				long value = input.Trim() == "" ? 0 : Shop.Amount(input);
				if (value < 0) throw new InvalidOperationException("Enter a valid cost price.");
				shop.Db.Run("UPDATE product SET cost=? WHERE id=?", value, product);
				display();
			};
			// Assigns a barcode through shop.SaveBarcode, offering the current code as the
			// starting text.
			Action scan = delegate {
				long product = long.Parse(selected[0]);
				var value = Ask("Barcode", "Scan or type barcode", shop.Db.One("SELECT code FROM barcode WHERE product_id=?", product));
				if (value != null) { shop.SaveBarcode(product, value); display(); }
			};
			if (owner) {
				actions.Controls.Add(Brand.Button("Change price", editPrice));
				actions.Controls.Add(Brand.Button("Set cost price", editCost));
				actions.Controls.Add(Brand.Button("Set barcode", scan));
			}
			var pages = Bar();
			pages.Dock = DockStyle.Bottom;
			var range = Label("");
			Action fill = null;
			// Previous and Next move by one page of 24; fill rebuilds from the new first index.
			var previous = Brand.Button("Previous", delegate { first -= 24; fill(); });
			var next = Brand.Button("Next", delegate { first += 24; fill(); });
			pages.Controls.Add(previous);
			pages.Controls.Add(range);
			pages.Controls.Add(next);
			left.Controls.Add(pages);
			pages.SendToBack();
			// Sizes tiles to fit whole columns: the width less a scroll bar, at least 120, gives
			// columns of about 154. A 620 gutter gives 4 columns, each 620/4 − 8 = 147 wide.
			Action sizeCards = delegate {
				int gutter = Math.Max(120, catalogue.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 4);
				int columns = Math.Max(1, gutter / 154);
				foreach (Control child in catalogue.Controls) child.Width = gutter / columns - 8;
			};
			catalogue.SizeChanged += delegate { sizeCards(); };
			// Reruns the catalogue query with the search text and rebuilds the tiles of the
			// current page.
			fill = delegate {
				var rows = shop.Catalogue(find.Text);
				if (preferred != 0) {
					int position = rows.FindIndex(r => long.Parse(r[0]) == preferred);
					// Jumps to the page holding the preferred item: position 30 gives first =
					// 30/24*24 = 24.
					if (position >= 0) first = position / 24 * 24;
				}
				// Scrolled back first, as Mono's flow layout stacks rows that it lays out above
				// the view into one.
				catalogue.AutoScrollPosition = Point.Empty;
				catalogue.SuspendLayout();
				Empty(catalogue);
				active = null;
				selected = null;
				// Builds tiles for rows first through first+23, stopping at the end of the list.
				for (int i = first; i < Math.Min(first + 24, rows.Count); i++) {
					var item = rows[i];
					var tile = new Button {
						Text = StockCardText(item),
						UseMnemonic = false,
						Height = Brand.S(98),
						TextAlign = ContentAlignment.MiddleLeft,
						FlatStyle = FlatStyle.Flat,
						Padding = new Padding(Brand.S(12), Brand.S(6), Brand.S(8), Brand.S(6)),
						Margin = new Padding(Brand.S(5)),
						BackColor = Color.White,
						ForeColor = Brand.Ink,
						Font = Brand.SemiBold(9),
						Cursor = Cursors.Hand,
					};
					tile.FlatAppearance.BorderSize = 0;
					tile.AccessibleName = item[1] + ", " + item[2];
					bool isGoods = item[2] == "Goods";
					// Services get a placeholder count of 99 so the low-stock colour tests never
					// fire for them.
					int qtyCount = isGoods ? int.Parse(item[4]) : 99;
					tile.Paint += delegate(object s, PaintEventArgs e) {
						var g = e.Graphics;
						g.SmoothingMode = SmoothingMode.AntiAlias;
						g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
						// Selection is read when the tile paints, so invalidating the old and new
						// tiles is enough to move the highlight.
						bool isSelected = object.ReferenceEquals(tile, active);
						g.Clear(Color.White);
						var r = new Rectangle(1, 1, tile.Width - 3, tile.Height - 3);
						using (var path = Brand.RoundedRect(r, Brand.S(12))) {
							using (var brush = new SolidBrush(isSelected ? Brand.Blue : Brand.Surface)) g.FillPath(brush, path);
							using (var border = new Pen(isSelected ? Brand.Blue : Brand.Line, isSelected ? 1.5f : 1)) g.DrawPath(border, path);
						}
						TextRenderer.DrawText(g, item[1], Brand.SemiBold(9.5f), new Rectangle(Brand.S(12), Brand.S(10), tile.Width - Brand.S(24), Brand.S(24)), isSelected ? Color.White : Brand.Ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
						TextRenderer.DrawText(g, "KSh " + Shop.Money(item[3]), Brand.Type(9.5f, true), new Rectangle(Brand.S(12), Brand.S(36), tile.Width - Brand.S(24), Brand.S(24)), isSelected ? Color.FromArgb(219, 234, 254) : Brand.Blue, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
						string badgeText = isGoods ? (qtyCount <= 0 ? "Out of stock" : item[4] + " in stock") : "Service";
						// Badge colours for goods: 0 or fewer units is rose, "Out of stock"; 1–5
						// is amber; more is teal. A selected tile overrides them with white on
						// blue.
						Color badgeFg = isSelected ? Color.White : isGoods ? (qtyCount <= 0 ? Brand.Rose : qtyCount <= 5 ? Brand.Amber : Brand.Teal) : Brand.Muted;
						Color badgeBg = isSelected ? Color.FromArgb(29, 78, 216) : isGoods ? (qtyCount <= 0 ? Brand.RoseSoft : qtyCount <= 5 ? Brand.AmberSoft : Brand.EmeraldSoft) : Brand.Ice;
						var badgeRect = new Rectangle(Brand.S(12), Brand.S(64), Math.Min(tile.Width - Brand.S(24), Brand.S(116)), Brand.S(24));
						using (var badgePath = Brand.RoundedRect(badgeRect, Brand.S(8))) using (var badgeBrush = new SolidBrush(badgeBg)) g.FillPath(badgeBrush, badgePath);
						TextRenderer.DrawText(g, badgeText, Brand.SemiBold(8f), badgeRect, badgeFg, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
					};
					tile.Click += delegate {
						var old = active;
						active = tile;
						selected = item;
						if (old != null) old.Invalidate();
						tile.Invalidate();
						display();
					};
					catalogue.Controls.Add(tile);
					// The first tile of the page is selected unless the preferred item appears
					// later on the page, in which case that tile wins.
					if (i == first || long.Parse(item[0]) == preferred) { selected = item; active = tile; }
				}
				if (active != null) active.Invalidate();
				// preferred is used once only, so later searches and page moves do not jump back
				// to it.
				preferred = 0;
				sizeCards();
				catalogue.ResumeLayout(true);
				// The scroll position is reset again after layout, so each page opens at the top.
				catalogue.AutoScrollPosition = Point.Empty;
				previous.Enabled = first > 0;
				// Next is enabled while rows remain past this page, and the pager is shown only
				// when there are more than 24 rows.
				next.Enabled = first + 24 < rows.Count;
				pages.Visible = rows.Count > 24;
				// Example with 60 rows on page two: "25–48 of 60".
				range.Text = (first + 1) + "–" + Math.Min(first + 24, rows.Count) + " of " + rows.Count;
				display();
			};
			// A new search starts again from the first page.
			find.TextChanged += delegate { first = 0; fill(); };
			info.Resize += delegate {
				int width = Math.Max(120, info.ClientSize.Width - 52);
				// Caps the detail labels at the panel width minus 52, at least 120, so long values
				// wrap.
				foreach (var child in new[] { name, balanceLabel, price, code, deliveries, message }) child.MaximumSize = new Size(width, 0);
			};
			var split = new TableLayoutPanel {
				Dock = DockStyle.Fill,
				ColumnCount = 2,
				RowCount = 1,
				BackColor = Brand.Ice,
			};
			split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 63));
			split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37));
			var workspace = new WorkspaceCard { Dock = DockStyle.Fill, Padding = new Padding(14), Margin = new Padding(0, 0, 8, 0) };
			workspace.Controls.Add(left);
			split.Controls.Add(workspace, 0, 0);
			split.Controls.Add(info, 1, 0);
			string filterKind = Shop.VisibleKind(mode);
			// Banner counts: rows of the visible kind (an empty kind matches all), units of goods
			// on hand, and goods with exactly zero stock.
			string[] counts = shop.Db.Run("SELECT count(*),COALESCE(SUM(CASE WHEN kind='Goods' THEN stock ELSE 0 END),0),COALESCE(SUM(CASE WHEN (kind='Goods') AND stock=0 THEN 1 ELSE 0 END),0) FROM product WHERE (?='' OR kind=?)", filterKind, filterKind)[0];
			var banner = new Panel {
				Dock = DockStyle.Top,
				Height = Brand.S(78),
				BackColor = Brand.Ice,
				Margin = new Padding(0, 0, 0, Brand.S(8)),
			};
			banner.Paint += delegate(object sender, PaintEventArgs e) {
				var g = e.Graphics;
				g.SmoothingMode = SmoothingMode.AntiAlias;
				using (var badge = Brand.RoundedRect(new Rectangle(2, Brand.S(12), Brand.S(44), Brand.S(44)), Brand.S(12)))
				using (var tint = new SolidBrush(Brand.BlueSoft)) g.FillPath(tint, badge);
				LoginView.Icon(g, "stock", Brand.Blue, Brand.S(12), Brand.S(22), Brand.S(22));
			};
			var banTitle = Ink(mode == Shop.ServicesOnly ? "Service register" : "Stock register", 16.5f, true, Brand.Ink);
			banTitle.Location = new Point(Brand.S(56), Brand.S(8));
			var banSub = Ink(
				mode == Shop.ServicesOnly
					? counts[0] + " registered services"
					: counts[0] + " catalogue items   ·   " + counts[1] + " units on hand   ·   " + counts[2] + " sold out",
				9, false, Brand.Muted
			);
			banSub.Location = new Point(Brand.S(58), Brand.S(44));
			banner.Controls.AddRange(new Control[] { banTitle, banSub });
			page.Controls.Add(split);
			page.Controls.Add(banner);
			// First fill, after all the controls exist.
			fill();
		}

		private void ToggleSidebar() {
			sidebarCollapsed = !sidebarCollapsed;
			ArrangeSidebar();
		}

		/// <summary>
		/// Lays out the sidebar as a fixed-width left column: full (216) or icon-only (64),
		/// icon-only when collapsed or the window is narrower than 960. It also runs from the
		/// constructor before any buttons exist.
		/// </summary>
		private void ArrangeSidebar() {
			bool narrow = ClientSize.Width < Brand.S(960);
			bool iconOnly = sidebarCollapsed || narrow;
			nav.Dock = DockStyle.Left;
			nav.FlowDirection = FlowDirection.TopDown;
			nav.AutoSize = false;
			nav.WrapContents = false;
			nav.Width = iconOnly ? Brand.S(64) : Brand.S(216);
			nav.Padding = new Padding(iconOnly ? Brand.S(8) : Brand.S(12), Brand.S(12), iconOnly ? Brand.S(8) : Brand.S(12), Brand.S(12));
			foreach (var destination in nav.Controls.OfType<Button>()) {
				destination.Width = nav.Width - nav.Padding.Horizontal;
				destination.Height = Brand.S(42);
				// The Tag keeps each button's caption, taken from its Text if unset, so the text
				// can be restored after the collapsed layout.
				destination.Tag = destination.Tag ?? destination.Text;
				string tag = Convert.ToString(destination.Tag);
				if (tag == "__toggle") {
					destination.Text = iconOnly ? "☰" : "☰   Menu";
					destination.TextAlign = iconOnly ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleLeft;
					destination.Padding = iconOnly ? new Padding(0) : new Padding(Brand.S(12), 0, 0, 0);
				} else {
					// Destination text is restored from the tag. When collapsed the Paint handler
					// skips the text and draws only the icon.
					destination.Text = tag;
					destination.Padding = iconOnly ? new Padding(0) : new Padding(Brand.S(38), 0, Brand.S(8), 0);
				}
				destination.Invalidate();
			}
		}

		/// <summary>
		/// Adds a sidebar button that runs open and shows any exception's message in a dialog
		/// instead of letting it escape the click.
		/// </summary>
		private void Destination(string caption, string icon, Action open) {
			var destination = new Button {
				Text = caption,
				Tag = caption,
				AutoSize = false,
				Width = 186,
				Height = 40,
				FlatStyle = FlatStyle.Flat,
				BackColor = Brand.Navy,
				ForeColor = Color.FromArgb(203, 213, 225),
				Font = Brand.Type(9.5f, true),
				TextAlign = ContentAlignment.MiddleLeft,
				Padding = new Padding(38, 0, 8, 0),
				Margin = new Padding(0, 2, 0, 2),
				Cursor = Cursors.Hand,
				UseVisualStyleBackColor = false,
			};
			destination.FlatAppearance.BorderSize = 0;
			destination.Click += delegate {
				try {
					open();
				}
				catch (Exception error) {
					MessageBox.Show(this, error.Message, "TorriBex", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			};
			// Custom paint: a blue pill when selected, a hover pill while the cursor is over it,
			// then the icon, and the caption only in full width.
			destination.Paint += delegate(object sender, PaintEventArgs e) {
				var graphics = e.Graphics;
				graphics.SmoothingMode = SmoothingMode.AntiAlias;
				bool selected = Convert.ToString(destination.Tag) == activeDestination;
				// Widths up to 78 count as compact, which covers the 64-unit icon-only sidebar;
				// the icon is then centred.
				bool compact = nav.Width <= Brand.S(78);
				graphics.Clear(Brand.Navy);
				var rounded = new Rectangle(0, 2, destination.Width - 1, destination.Height - 4);
				if (selected) {
					using (var path = Brand.RoundedRect(rounded, Brand.S(10)))
					using (var fill = new SolidBrush(Brand.Blue))
						graphics.FillPath(fill, path);
				}
				else if (destination.ClientRectangle.Contains(destination.PointToClient(Cursor.Position))) {
					using (var path = Brand.RoundedRect(rounded, Brand.S(10)))
					using (var fill = new SolidBrush(Brand.SidebarHover))
						graphics.FillPath(fill, path);
				}
				Color ink = selected ? Color.White : Color.FromArgb(203, 213, 225);
				int iconSize = Brand.S(18);
				int iconLeft = compact ? (destination.Width - iconSize) / 2 : Brand.S(12);
				LoginView.Icon(graphics, icon, ink, iconLeft, (destination.Height - iconSize) / 2, iconSize);
				if (!compact) TextRenderer.DrawText(graphics, Convert.ToString(destination.Tag), destination.Font, new Rectangle(Brand.S(38), 0, destination.Width - Brand.S(44), destination.Height), ink, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
			};
			destination.MouseEnter += delegate { destination.Invalidate(); };
			destination.MouseLeave += delegate { destination.Invalidate(); };
			nav.Controls.Add(destination);
		}

		/// <summary>
		/// Records the highlighted caption and repaints every sidebar button, so the old highlight
		/// clears and the new one appears.
		/// </summary>
		private void Active(string title) {
			activeDestination = title;
			foreach (Button destination in nav.Controls.OfType<Button>()) {
				destination.Invalidate();
			}
		}

		/// <summary>
		/// Navy strip of four figures at the bottom of the checkout, refreshed every minute.
		/// </summary>
		private void AddTradingStatus() {
			var bar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 62, BackColor = Brand.Navy, ColumnCount = 4, RowCount = 2, Padding = new Padding(16, 6, 16, 6) };
			for (int i = 0; i < 4; i++) bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
			bar.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
			bar.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
			var values = new Label[4];
			string[] titles = { "TODAY'S SALES", "TRANSACTIONS", shop.StockMode == Shop.ServicesOnly ? "SERVICES" : "ITEMS IN STOCK", "SHIFT STATUS" };
			for (int i = 0; i < 4; i++) {
				var title = Label(titles[i], 8, true);
				title.ForeColor = Color.FromArgb(148, 163, 184);
				title.Margin = new Padding(8, 1, 0, 0);
				var value = Label("", 12, true);
				value.ForeColor = Color.White;
				value.Margin = new Padding(8, 0, 0, 0);
				bar.Controls.Add(title, i, 0);
				bar.Controls.Add(value, i, 1);
				values[i] = value;
			}
			Action update = delegate {
				// Counts every sale dated today, with no staff filter, unlike the overview's
				// cashier view.
				string[] totals = shop.Db.Run("SELECT COALESCE(SUM(total),0),COUNT(*) FROM sale WHERE substr(sold,1,10)=?", DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))[0];
				values[0].Text = "KSh " + Shop.Money(totals[0]);
				values[1].Text = totals[1];
				// Same mode rule as the overview: registered services, or goods with stock above
				// zero.
				values[2].Text = shop.StockMode == Shop.ServicesOnly ? shop.Db.One("SELECT COUNT(*) FROM product WHERE kind='Service'") : shop.Db.One("SELECT COUNT(*) FROM product WHERE kind='Goods' AND stock>0");
				bool open = shop.OpenShift != "";
				values[3].Text = open ? "● Open" : "● Closed";
				values[3].ForeColor = open ? Color.FromArgb(52, 211, 153) : Color.FromArgb(251, 191, 36);
			};
			update();
			var timer = new Timer { Interval = 60000 };
			timer.Tick += delegate { update(); };
			// The timer is disposed with the bar, which happens when Clear empties the page.
			bar.Disposed += delegate { timer.Dispose(); };
			timer.Start();
			page.Controls.Add(bar);
		}
	}
}
