/*
 * Keeps a shop's point-of-sale records in a single database file. The constructor opens the file
 * and runs Initialize, which creates or upgrades the schema. It then checks that a configured file
 * matches the retail or demo flag. Later calls manage PINs and staff, products and stock, a
 * persisted basket, shifts, checkouts, ledger entries for credit and cash movements, cashier
 * handovers, backups and receipts. Most changes run inside Db.Atomic. The Operator field is shared
 * state that is stamped on ledger rows, sales and handovers. Cart changes, checkout and ledger
 * entries require an open shift, and closing a shift requires an empty basket.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Privovik.Pos {
  /// <summary>
  /// Public members validate input with Require, which throws InvalidOperationException with a
  /// user-facing message instead of returning an error code.
  /// </summary>
  internal sealed class Shop : IDisposable {
    internal const int Schema = 6, AppId = 1314214486;
    /// <summary>
    /// These are the stored values of the stock_mode preference. StockMode reads any other stored
    /// value as Both.
    /// </summary>
    internal const string Both = "Both", GoodsOnly = "Goods only", ServicesOnly = "Services only";
    internal readonly Database Db;
    /// <summary>
    /// Fixed at construction. It selects the expected shop_mode and lets the owner and cashier
    /// share a PIN.
    /// </summary>
    readonly bool demo;
    internal bool IsDemo { get { return demo; } }
    /// <summary>
    /// Runs only inside Initialize's version-0 transaction, before user_version becomes 1. Staff
    /// names compare case-insensitively, and each product can have at most one barcode because
    /// product_id is UNIQUE.
    /// </summary>
    void CreateDukaTables() {
      Db.Run("CREATE TABLE staff(name TEXT PRIMARY KEY COLLATE NOCASE,pin TEXT NOT NULL)");
      Db.Run("CREATE TABLE barcode(code TEXT PRIMARY KEY,product_id INTEGER UNIQUE REFERENCES product(id))");
      // amount must be positive, so direction comes from kind. sale_id is UNIQUE, which allows at
      // most one ledger row per sale. The NOCASE party column makes Balance match names
      // case-insensitively.
      Db.Run("CREATE TABLE ledger(id INTEGER PRIMARY KEY,shift_id INTEGER REFERENCES shift(id),posted TEXT NOT NULL,actor TEXT NOT NULL,kind TEXT NOT NULL,party TEXT COLLATE NOCASE NOT NULL,method TEXT NOT NULL,amount INTEGER NOT NULL CHECK(amount>0),sale_id INTEGER UNIQUE REFERENCES sale(id),note TEXT NOT NULL)");
      Db.Run("CREATE TABLE sale_staff(sale_id INTEGER PRIMARY KEY REFERENCES sale(id),staff TEXT NOT NULL,reference TEXT NOT NULL)");
      // This partial index makes non-empty payment references unique across sales, while sales
      // with an empty reference are exempt.
      Db.Run("CREATE UNIQUE INDEX mpesa_reference ON sale_staff(reference) WHERE reference<>''");
      Db.Run("CREATE TABLE handover(id INTEGER PRIMARY KEY,shift_id INTEGER REFERENCES shift(id),at TEXT,outgoing TEXT,incoming TEXT,expected INTEGER,counted INTEGER)");
    }
    /// <summary>
    /// These Windows CNG imports are used only by Hash.
    /// </summary>
    [DllImport("bcrypt.dll",CharSet=CharSet.Unicode)] static extern int BCryptOpenAlgorithmProvider(out IntPtr handle,string algorithm,string implementation,uint flags);
    [DllImport("bcrypt.dll")] static extern int BCryptDeriveKeyPBKDF2(IntPtr handle,byte[] password,int passwordSize,byte[] salt,int saltSize,ulong iterations,[Out] byte[] output,int outputSize,uint flags);
    [DllImport("bcrypt.dll")] static extern int BCryptCloseAlgorithmProvider(IntPtr handle,uint flags);
    /// <summary>
    /// Name is set only for staff rows; the built-in accounts leave it null. ToString yields the
    /// label that Handover compares with Operator and stores.
    /// </summary>
    internal sealed class Account {
      internal readonly bool IsOwner; internal readonly string Name;
      internal Account(bool owner,string name=null) { IsOwner=owner; Name=name; }
      public override string ToString() { return Name??(IsOwner?"Owner":"Cashier"); }
    }
    /// <summary>
    /// This name is stamped on ledger entries, sale_staff rows and handovers. In this file only
    /// Handover changes it.
    /// </summary>
    internal string Operator="Owner";
    /// <summary>
    /// A staff account reads its salted hash from the staff table, and a built-in account reads it
    /// from the shop row.
    /// </summary>
    internal string AccountPin(Account account) { return account.Name!=null?Db.One("SELECT pin FROM staff WHERE name=?",account.Name):StoredPin(account.IsOwner); }
    /// <summary>
    /// If Initialize, the mode check or the demo PIN upgrade throws, the database is disposed
    /// before the exception propagates, so a failed constructor leaves no open handle.
    /// </summary>
    internal Shop(string path,bool demo=false){ this.demo=demo; Db=new Database(path,false); try{Initialize(); if(Configured)Require(Setting("shop_mode")==(demo?"demo":"retail"),"Open the correct Duka Bora shop or demo."); if(demo&&Configured)UpgradeDemoPins();}catch{Db.Dispose();throw;} }
    static void Require(bool ok,string message){ if(!ok) throw new InvalidOperationException(message); }
    /// <summary>
    /// Returns a round-trip ISO 8601 timestamp with the local offset, used for every stored time.
    /// </summary>
    internal static string Now(){ return DateTimeOffset.Now.ToString("o"); }
    /// <summary>
    /// Parses a KSh amount into integer cents. Only digits and one decimal point are allowed, with
    /// no sign or grouping, and the range is 0 to 999,999,999. Example: "12.5" becomes 12.50, which
    /// gives 1250. "1.234" fails because rounding to two places changes it.
    /// </summary>
    internal static long Amount(string text){ decimal v; Require(decimal.TryParse(text.Trim(),NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out v)&&v>=0&&v<=999999999m&&decimal.Round(v,2)==v,"Enter a KSh amount with up to two decimal places."); return decimal.ToInt64(v*100); }
    internal static string Money(string cents){ return Money(long.Parse(cents)); }
    /// <summary>
    /// Formats cents as KSh with grouping, for example 123456 becomes "1,234.56".
    /// </summary>
    internal static string Money(long cents){ return (cents/100m).ToString("N2",CultureInfo.InvariantCulture); }
    /// <summary>
    /// Validates a database other than the live one, either a backup just written or a restore
    /// source. It checks the application id, a version between 1 and Schema, a passing
    /// integrity_check and no foreign key violations.
    /// </summary>
    static void CheckFile(Database d){ Require(d.One("PRAGMA application_id")==AppId.ToString(),"This file is not a Privovik POS database."); int version=int.Parse(d.One("PRAGMA user_version")); Require(version>=1&&version<=Schema,"This database requires a different Privovik release."); Require(d.One("PRAGMA integrity_check")=="ok"&&d.Run("PRAGMA foreign_key_check").Count==0,"Database integrity check failed."); }
    /// <summary>
    /// An unversioned file must be completely empty. The base schema and version 1 are then written
    /// together, and the upgrade steps below run from 1. A shop from before version 3 kept no mode,
    /// so that step records it as retail.
    /// </summary>
    void Initialize(){ int version=int.Parse(Db.One("PRAGMA user_version")); if(version==0){ Require(Db.One("SELECT COUNT(*) FROM sqlite_master")=="0","Choose an empty database location."); Db.Atomic(()=>{ Db.Run("PRAGMA application_id="+AppId); Db.Run("CREATE TABLE shop(id TEXT PRIMARY KEY,name TEXT NOT NULL,owner_pin TEXT NOT NULL,cashier_pin TEXT NOT NULL)"); Db.Run("CREATE TABLE product(id INTEGER PRIMARY KEY,name TEXT COLLATE NOCASE UNIQUE NOT NULL,kind TEXT NOT NULL CHECK(kind IN ('Goods','Service')),price INTEGER NOT NULL CHECK(price>=0),stock INTEGER NOT NULL CHECK(stock>=0))"); Db.Run("CREATE TABLE shift(id INTEGER PRIMARY KEY,opened TEXT NOT NULL,opening INTEGER NOT NULL,closed TEXT,counted INTEGER)"); Db.Run("CREATE UNIQUE INDEX one_open_shift ON shift((1)) WHERE closed IS NULL"); Db.Run("CREATE TABLE sale(id INTEGER PRIMARY KEY,attempt TEXT UNIQUE NOT NULL,shift_id INTEGER NOT NULL REFERENCES shift(id),sold TEXT NOT NULL,method TEXT NOT NULL CHECK(method IN ('Cash','M-Pesa','Credit')),total INTEGER NOT NULL)"); Db.Run("CREATE TABLE line(sale_id INTEGER NOT NULL REFERENCES sale(id),product_id INTEGER NOT NULL REFERENCES product(id),name TEXT NOT NULL,qty INTEGER NOT NULL CHECK(qty>0),price INTEGER NOT NULL,PRIMARY KEY(sale_id,product_id))"); Db.Run("CREATE TABLE stock_receipt(id INTEGER PRIMARY KEY,product_id INTEGER NOT NULL REFERENCES product(id),qty INTEGER NOT NULL,received TEXT NOT NULL)");CreateDukaTables(); Db.Run("PRAGMA user_version=1"); }); version=1; }
      // This check also rejects existing files from another application or from a newer schema,
      // because only a version-0 file gets its application id set above.
      Require(Db.One("PRAGMA application_id")==AppId.ToString()&&version<=Schema&&version>=1,"This database requires a different Privovik release.");
      // Only a configured file is copied before upgrading, since an empty one has no data to
      // protect.
      if(version<Schema&&Db.One("SELECT COUNT(*) FROM shop")!="0") Backup(SafetyPath("pre-upgrade"));
      // The local version is never updated, so a file at version 1 passes through every later step
      // in order.
      if(version==1) Db.Atomic(()=>{Db.Run("CREATE TABLE edition(id INTEGER PRIMARY KEY CHECK(id=1),name TEXT NOT NULL)");Db.Run("INSERT INTO edition VALUES(1,'Duka Bora')");Db.Run("CREATE TABLE edition_history(id INTEGER PRIMARY KEY,previous TEXT NOT NULL,current TEXT NOT NULL,changed TEXT NOT NULL)");Db.Run("PRAGMA user_version=2");});
      // Runs on every open, not just after an upgrade.
      Require(Db.One("SELECT name FROM edition WHERE id=1")=="Duka Bora","Open this shop with its upgraded Privovik edition.");
      // The INSERT…SELECT FROM shop adds shop_mode=retail only when a shop row exists. An
      // unconfigured file gets its mode from Setup later.
      if(version<3) Db.Atomic(()=>{Db.Run("CREATE TABLE draft(product_id INTEGER PRIMARY KEY REFERENCES product(id),qty INTEGER NOT NULL CHECK(qty>0))");Db.Run("CREATE TABLE preferences(key TEXT PRIMARY KEY,value TEXT NOT NULL)");Db.Run("INSERT INTO preferences SELECT ?,? FROM shop","shop_mode","retail");Db.Run("PRAGMA user_version=3");});
      if(version<4) Db.Atomic(()=>{Db.Run("CREATE TABLE receipt_details(sale_id INTEGER PRIMARY KEY REFERENCES sale(id),phone TEXT NOT NULL,location TEXT NOT NULL,cash_given INTEGER CHECK(cash_given>=0))");Db.Run("PRAGMA user_version=4");});
      if(version<5) Db.Atomic(()=>{Db.Run("ALTER TABLE product ADD COLUMN track_service INTEGER NOT NULL DEFAULT 0 CHECK(track_service IN (0,1))");Db.Run("PRAGMA user_version=5");});
      // Only the version is bumped here. The cost columns come from EnsureProfitColumns, which
      // runs on every open whatever the version.
      if(version<6) Db.Run("PRAGMA user_version=6");
      EnsureProfitColumns();
    }
    /// <summary>
    /// Reads column names (index 1 of each table_info row) and adds a cost column, defaulting to 0,
    /// to product and line only when it is absent, so repeated opens do nothing.
    /// </summary>
    void EnsureProfitColumns(){ bool product=false,line=false; foreach(string[] field in Db.Run("PRAGMA table_info(product)")) if(field[1].Equals("cost",StringComparison.OrdinalIgnoreCase))product=true; foreach(string[] field in Db.Run("PRAGMA table_info(line)")) if(field[1].Equals("cost",StringComparison.OrdinalIgnoreCase))line=true; if(!product)Db.Run("ALTER TABLE product ADD COLUMN cost INTEGER NOT NULL DEFAULT 0"); if(!line)Db.Run("ALTER TABLE line ADD COLUMN cost INTEGER NOT NULL DEFAULT 0"); }
    /// <summary>
    /// Builds a name in the live file's directory from the tag, the local time to the second and
    /// six random hex characters, so two copies made in the same second do not clash.
    /// </summary>
    internal string SafetyPath(string tag){ return Path.Combine(Path.GetDirectoryName(Db.PathName),tag+"-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6)+".privovik"); }
    /// <summary>
    /// FileMode.CreateNew reserves the name exclusively before copying. If the copy or the
    /// validation fails, the partial file is deleted and the error rethrown.
    /// </summary>
    internal void Backup(string path){ Require(!File.Exists(path),"Choose a new backup filename."); using(File.Open(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)) { } try{ using(Database target=new Database(path,false)) { Db.CopyTo(target); CheckFile(target); } }catch{ File.Delete(path); throw; } }

    /// <summary>
    /// The backup must not be the live file. It must match this file's retail or demo mode and,
    /// once configured, this shop's id. The edition table exists only from version 2, and the
    /// preferences table that holds the mode only from version 3: an older backup counts as retail.
    /// </summary>
    internal void Restore(string path){ Require(!string.Equals(Path.GetFullPath(path),Db.PathName,StringComparison.OrdinalIgnoreCase),"Choose a backup file."); using(Database source=new Database(path,true)) { CheckFile(source); Require((int.Parse(source.One("PRAGMA user_version"))>=3?source.One("SELECT value FROM preferences WHERE key='shop_mode'"):"retail")==(demo?"demo":"retail"),"Choose a backup from the same retail or demo mode."); string id=source.One("SELECT id FROM shop"); Require(id!=""&&(!Configured||id==Db.One("SELECT id FROM shop")),"Choose a backup for this merchant."); if(int.Parse(source.One("PRAGMA user_version"))>=2) Require(source.One("SELECT name FROM edition WHERE id=1")=="Duka Bora","Open this backup with its upgraded edition.");
      // The live data is backed up before being overwritten. If the copy or the re-run of
      // Initialize (which upgrades an older backup) fails, that safety copy is written back before
      // rethrowing. The safety file is kept either way.
      string safety=SafetyPath("pre-restore"); Backup(safety); try { source.CopyTo(Db); Initialize(); } catch { using(Database old=new Database(safety,true)) old.CopyTo(Db); throw; } } }
    /// <summary>
    /// True only when exactly one shop row exists.
    /// </summary>
    internal bool Configured { get { return Db.One("SELECT COUNT(*) FROM shop")=="1"; } }
    internal string Name { get { return Db.One("SELECT name FROM shop"); } }
    internal string Setting(string key) { return Db.One("SELECT value FROM preferences WHERE key=?",key); }
    /// <summary>
    /// INSERT OR REPLACE makes this an upsert keyed by the preference name.
    /// </summary>
    internal void Set(string key,string value) { Db.Run("INSERT OR REPLACE INTO preferences VALUES(?,?)",key,value); }
    internal string StockMode { get { string mode=Setting("stock_mode"); return mode==GoodsOnly||mode==ServicesOnly?mode:Both; } }
    /// <summary>
    /// An empty result means no kind filter. Queries test it with "?='' OR kind=?".
    /// </summary>
    internal static string VisibleKind(string mode){ return mode==GoodsOnly?"Goods":mode==ServicesOnly?"Service":""; }
    /// <summary>
    /// Inside one transaction, this refuses to narrow the mode while the basket holds items of the
    /// kind that would be hidden, so the basket never contains items that Catalogue hides.
    /// Switching to Both is always allowed.
    /// </summary>
    internal void SaveStockMode(string mode){ Require(mode==Both||mode==GoodsOnly||mode==ServicesOnly,"Choose a stock option."); Db.Atomic(()=>{ string visible=VisibleKind(mode); Require(visible==""||Db.One("SELECT COUNT(*) FROM draft JOIN product ON product.id=draft.product_id WHERE kind<>?",visible)=="0","Finish the current sale or remove its hidden items before changing the stock option."); Set("stock_mode",mode); }); }
    /// <summary>
    /// A row matches when its name contains the search text case-insensitively or when a barcode
    /// equals the search text exactly. Results are sorted by name.
    /// </summary>
    internal List<string[]> Catalogue(string search){ string visible=VisibleKind(StockMode); return Db.Run("SELECT id,name,kind,price,stock FROM product WHERE (?='' OR kind=?) AND (instr(lower(name),lower(?))>0 OR id IN (SELECT product_id FROM barcode WHERE code=?)) ORDER BY name",visible,visible,search,search); }
    void RequireVisible(string kind){ string visible=VisibleKind(StockMode); Require(visible==""||visible==kind,"This item type is hidden by the shop stock option."); }
    /// <summary>
    /// Rebuilds the persisted basket keyed by product id. The sorted order makes Checkout process
    /// items in ascending id.
    /// </summary>
    internal SortedDictionary<long,int> Cart(){ var cart=new SortedDictionary<long,int>(); foreach(string[] row in Db.Run("SELECT product_id,qty FROM draft")) cart.Add(long.Parse(row[0]),int.Parse(row[1])); return cart; }
    /// <summary>
    /// Sets the quantity rather than adding to it, and zero or less removes the item. Services skip
    /// the stock check. An unknown id throws when the first row is read. Each change stores a fresh
    /// draftAttempt token, while Checkout deduplicates by the attempt it is given.
    /// </summary>
    internal void ChangeCart(long id,int quantity){ Require(OpenShift!="","Open a shift before adding items."); Db.Atomic(()=>{ if(quantity<=0) Db.Run("DELETE FROM draft WHERE product_id=?",id); else { string[] product=Db.Run("SELECT kind,stock FROM product WHERE id=?",id)[0]; RequireVisible(product[0]); Require(product[0]=="Service"||long.Parse(product[1])>=quantity,"The quantity exceeds available stock."); Db.Run("INSERT OR REPLACE INTO draft VALUES(?,?)",id,quantity); } Set("draftAttempt",Guid.NewGuid().ToString("N")); }); }
    /// <summary>
    /// Empties the basket and blanks its attempt token in one transaction.
    /// </summary>
    internal void ClearCart(){ Require(OpenShift!="","Open a shift before changing the basket."); Db.Atomic(()=>{Db.Run("DELETE FROM draft");Set("draftAttempt","");}); }
    /// <summary>
    /// Repayments and supplier payments are capped at the balance read in the same transaction.
    /// Example: Credit sale 5000 and Repayment 2000 leave 3000, so a 3500 repayment is rejected.
    /// Expenses have no cap.
    /// </summary>
    internal void Movement(string kind,string party,string method,long amount){ Require(!string.IsNullOrWhiteSpace(party)&&amount>0&&(method=="Cash"||method=="M-Pesa"),"Enter a name or expense reason and a positive amount."); Db.Atomic(()=>{ Require(kind=="Expense"||kind=="Repayment"||kind=="Supplier payment","Unknown entry."); if(kind!="Expense")Require(amount<=Balance(party,kind=="Supplier payment"),"Payment exceeds the outstanding balance."); Entry(kind,party,method,amount,"");});}
    /// <summary>
    /// A sale of 0 becomes NULL through NULLIF, so entries not tied to a sale never collide on the
    /// unique sale_id.
    /// </summary>
    void Entry(string kind,string party,string method,long amount,string note,long? sale=null){Require(OpenShift!="","Open a shift first.");Db.Run("INSERT INTO ledger(shift_id,posted,actor,kind,party,method,amount,note,sale_id) VALUES(?,?,?,?,?,?,?,?,NULLIF(?,0))",OpenShift,Now(),Operator,kind,party.Trim(),method,amount,note,sale??0);}
    /// <summary>
    /// For a customer this is credit sales minus repayments, and for a supplier it is invoices
    /// minus supplier payments. Other kinds count as 0.
    /// </summary>
    internal long Balance(string party,bool supplier){return long.Parse(Db.One("SELECT COALESCE(SUM(CASE WHEN kind=? THEN amount WHEN kind=? THEN -amount ELSE 0 END),0) FROM ledger WHERE party=?",supplier?"Invoice":"Credit sale",supplier?"Supplier payment":"Repayment",party.Trim()));}
    /// <summary>
    /// Expected drawer cash is the opening float plus cash sales plus cash repayments, minus cash
    /// expenses and cash supplier payments. Example: 50000 + 120000 + 0 − 20000 = 150000 cents.
    /// Overflow throws.
    /// </summary>
    internal long Expected(string shift){var sales=Totals(shift);long drawer=long.Parse(Db.One("SELECT COALESCE(SUM(CASE WHEN kind='Repayment' THEN amount WHEN kind IN ('Expense','Supplier payment') THEN -amount ELSE 0 END),0) FROM ledger WHERE shift_id=? AND method='Cash'",shift));return checked(long.Parse(sales[0])+long.Parse(sales[1])+drawer);}
    /// <summary>
    /// The shift stays open. The counted amount is stored beside the expected amount without being
    /// compared, and the incoming account becomes Operator.
    /// </summary>
    internal void Handover(Account next,string pin,long counted){Require(OpenShift!=""&&Cart().Count==0,"Finish the basket and open a shift first.");Require(next!=null&&next.ToString()!=Operator&&MatchesPin(AccountPin(next),pin),"Select another account and enter its PIN.");Db.Run("INSERT INTO handover(shift_id,at,outgoing,incoming,expected,counted) VALUES(?,?,?,?,?,?)",OpenShift,Now(),Operator,next.ToString(),Expected(OpenShift),counted);Operator=next.ToString();}
    /// <summary>
    /// Yields the built-in cashier, then the owner, each only when its stored PIN is non-empty,
    /// then staff by name. It yields nothing without a shop row. The queries run lazily when the
    /// sequence is enumerated.
    /// </summary>
    internal IEnumerable<Account> LoginAccounts(){var rows=Db.Run("SELECT cashier_pin <> '',owner_pin <> '' FROM shop");if(rows.Count==0)yield break;if(rows[0][0]=="1")yield return new Account(false);if(rows[0][1]=="1")yield return new Account(true);foreach(string[] row in Db.Run("SELECT name FROM staff ORDER BY name"))yield return new Account(false,row[0]);}
    /// <summary>
    /// Derives 32 bytes by PBKDF2 with SHA1 and 120000 iterations, returned as Base64. CNG is tried
    /// first. If opening the provider or deriving returns a nonzero status, Rfc2898DeriveBytes runs
    /// with the same salt, iteration count and length.
    /// </summary>
    static string Hash(string pin,byte[] salt) {
      // The Base64 result is built before the finally block clears the PIN bytes and the output
      // buffer and closes the handle.
      IntPtr algorithm; if(BCryptOpenAlgorithmProvider(out algorithm,"SHA1",null,8)==0){ byte[] bytes=Encoding.UTF8.GetBytes(pin),output=new byte[32]; try{ if(BCryptDeriveKeyPBKDF2(algorithm,bytes,bytes.Length,salt,salt.Length,120000,output,output.Length,0)==0)return Convert.ToBase64String(output); } finally { Array.Clear(bytes,0,bytes.Length);Array.Clear(output,0,output.Length);BCryptCloseAlgorithmProvider(algorithm,0); } }
      using(var derive=new Rfc2898DeriveBytes(pin,salt,120000)) return Convert.ToBase64String(derive.GetBytes(32));
    }
    /// <summary>
    /// Stores "salt.hash" with a fresh 16-byte salt, so the same PIN never yields the same string
    /// and must be checked with MatchesPin.
    /// </summary>
    static string Protect(string pin) { byte[] salt=new byte[16]; using(var random=RandomNumberGenerator.Create()) random.GetBytes(salt); return Convert.ToBase64String(salt)+"."+Hash(pin,salt); }
    /// <summary>
    /// PINs must be 4 to 8 ASCII digits, and they must differ outside demo mode. The random shop id
    /// written here is what Restore compares to accept backups.
    /// </summary>
    internal void Setup(string name,string owner,string cashier){ Require(!Configured&&name.Trim().Length>0&&name.Trim().Length<=80,"Enter a shop name of 1–80 characters."); Require(Regex.IsMatch(owner,@"\A[0-9]{4,8}\z")&&Regex.IsMatch(cashier,@"\A[0-9]{4,8}\z")&&(demo||owner!=cashier),"Choose two different PINs of 4–8 digits."); Db.Atomic(()=>{ Db.Run("INSERT INTO shop VALUES(?,?,?,?)",Guid.NewGuid().ToString("N"),name.Trim(),Protect(owner),Protect(cashier)); Set("shop_mode",demo?"demo":"retail");}); }
    /// <summary>
    /// Runs at most once per demo file. If both PINs still match the older pair, both are replaced
    /// with one shared PIN. The flag is set either way, so a PIN the user chose is never reset.
    /// </summary>
    void UpgradeDemoPins() { if(Setting("demo_pin_defaults")=="1") return; Db.Atomic(()=>{ if(Login(true,"4286")&&Login(false,"1739")) Db.Run("UPDATE shop SET owner_pin=?, cashier_pin=?",Protect("1234"),Protect("1234")); Set("demo_pin_defaults","1"); }); }
    /// <summary>
    /// The owner PIN authorises either change. Outside demo mode, the new PIN must not verify
    /// against the other built-in account. In demo mode, the flag stops UpgradeDemoPins from
    /// overwriting it later.
    /// </summary>
    internal void ChangePin(string ownerPin,bool changeOwner,string replacement){ Db.Atomic(()=>{ Require(Login(true,ownerPin),"Enter the current owner PIN."); Require(Regex.IsMatch(replacement,@"\A[0-9]{4,8}\z"),"Use 4–8 digits for the new PIN."); Require(demo||!Login(!changeOwner,replacement),"Choose a different PIN for each account."); Db.Run(changeOwner?"UPDATE shop SET owner_pin=?":"UPDATE shop SET cashier_pin=?",Protect(replacement)); if(demo)Set("demo_pin_defaults","1");}); }
    internal bool Login(bool owner,string pin){ return MatchesPin(StoredPin(owner),pin); }
    internal string StoredPin(bool owner){return Db.One(owner?"SELECT owner_pin FROM shop":"SELECT cashier_pin FROM shop");}
    /// <summary>
    /// Anything other than exactly two dot-separated parts fails. Otherwise the PIN is re-hashed
    /// with the stored salt and the Base64 strings are compared.
    /// </summary>
    internal static bool MatchesPin(string stored,string pin){ string[] parts=stored.Split('.'); return parts.Length==2&&Hash(pin,Convert.FromBase64String(parts[0]))==parts[1]; }
    /// <summary>
    /// Services are always stored with stock 0. The opening stock of goods is logged as a receipt
    /// through last_insert_rowid of the product insert. A duplicate name, compared
    /// case-insensitively, fails on the UNIQUE column.
    /// </summary>
    internal void AddProduct(string name,string kind,long price,int stock,long cost=0) { name=name.Trim(); Require(name.Length>0&&name.Length<=100&&(kind=="Goods"||kind=="Service")&&price>0&&stock>=0&&cost>=0,"Enter a name, a positive price and valid stock."); Db.Atomic(()=>{ RequireVisible(kind); Db.Run("INSERT INTO product(name,kind,price,stock,cost) VALUES(?,?,?,?,?)",name,kind,price,kind=="Goods"?stock:0,cost); if(kind=="Goods"&&stock>0)Db.Run("INSERT INTO stock_receipt(product_id,qty,received) VALUES(last_insert_rowid(),?,?)",stock,Now()); }); }
    /// <summary>
    /// Replaces the product's previous barcode. A code already held by another product fails on the
    /// barcode primary key.
    /// </summary>
    internal void SaveBarcode(long id,string code){ code=code.Trim(); Require(code.Length>0&&code.Length<=100,"Enter a barcode."); Db.Atomic(()=>{Db.Run("DELETE FROM barcode WHERE product_id=?",id);Db.Run("INSERT INTO barcode VALUES(?,?)",code,id);}); }
    /// <summary>
    /// The two built-in accounts plus at most two staff rows make four accounts. An existing name,
    /// matched case-insensitively, can still have its PIN replaced when the table is full. The
    /// reserved names keep account labels distinct.
    /// </summary>
    internal void SaveStaff(string name,string pin){ name=name.Trim(); Require(name.Length>0&&name.Length<=40&&!name.Equals("Owner",StringComparison.OrdinalIgnoreCase)&&!name.Equals("Cashier",StringComparison.OrdinalIgnoreCase),"Choose a distinct staff name."); Require(Regex.IsMatch(pin,@"\A[0-9]{4,8}\z"),"Use a PIN of 4–8 digits."); Db.Atomic(()=>{Require(Db.One("SELECT count(*) FROM staff")!="2"||Db.One("SELECT name FROM staff WHERE name=?",name)!="","All four accounts are in use.");Db.Run("INSERT OR REPLACE INTO staff VALUES(?,?)",name,Protect(pin));}); }
    /// <summary>
    /// A supplier and an invoice total come together or not at all. The invoice note cites the
    /// stock receipt id read right after that insert. Posting an invoice goes through Entry, so it
    /// needs an open shift, while a plain receipt does not.
    /// </summary>
    internal void Receive(long id,int qty,string supplier="",long invoice=0){ Require(supplier.Trim()==""&&invoice==0||supplier.Trim()!=""&&invoice>0,"Enter both supplier and invoice total."); Require(qty>0,"Enter a positive quantity."); Db.Atomic(()=>{ RequireVisible("Goods"); Require(Db.One("SELECT kind FROM product WHERE id=?",id)=="Goods","Select a stock item."); Db.Run("UPDATE product SET stock=stock+? WHERE id=?",qty,id); Db.Run("INSERT INTO stock_receipt(product_id,qty,received) VALUES(?,?,?)",id,qty,Now()); if(invoice>0)Entry("Invoice",supplier,"Credit",invoice,"Stock receipt "+Db.One("SELECT last_insert_rowid()"));}); }
    /// <summary>
    /// The unique index on a constant over unclosed rows allows at most one open shift.
    /// </summary>
    internal string OpenShift { get { return Db.One("SELECT id FROM shift WHERE closed IS NULL"); } }
    /// <summary>
    /// Stores the opening float in cents.
    /// </summary>
    internal void Start(long opening) { Require(opening>=0&&OpenShift=="","A shift is already open or the opening float is invalid."); Db.Run("INSERT INTO shift(opened,opening) VALUES(?,?)",Now(),opening); }
    /// <summary>
    /// These values are copied into each receipt at checkout, so later edits leave old receipts
    /// unchanged.
    /// </summary>
    internal void SaveShopDetails(string phone,string location){ phone=phone.Trim();location=location.Trim();Require(phone.Length<=40&&location.Length<=120,"Use up to 40 characters for phone and 120 for location.");Db.Atomic(()=>{Set("shop_phone",phone);Set("shop_location",location);});}
    /// <summary>
    /// Returns the sale id and uses the caller's cart, not the draft table.
    /// </summary>
    internal long Checkout(string attempt,SortedDictionary<long,int> cart,string method,long? cashGiven=null,string party="",string reference=""){ Require(!string.IsNullOrEmpty(attempt)&&(method=="Cash"||method=="M-Pesa"||method=="Credit"),"Choose cash or manually confirmed M-Pesa."); long receipt=0; Db.Atomic(()=>{
      // A repeated attempt returns its earlier sale unchanged, without re-validating anything.
      string previous=Db.One("SELECT id FROM sale WHERE attempt=?",attempt); if(previous!=""){ receipt=long.Parse(previous); return; }
      Require(method!="Credit"||!string.IsNullOrWhiteSpace(party),"Enter the customer name.");
      string shift=OpenShift; Require(shift!=""&&cart.Count>0,"Open a shift and add an item.");
      // The sale is inserted with total 0 to obtain its id for the lines, and the real total is
      // written after the loop.
      Db.Run("INSERT INTO sale(attempt,shift_id,sold,method,total) VALUES(?,?,?,?,0)",attempt,shift,Now(),method);
      receipt=long.Parse(Db.One("SELECT last_insert_rowid()"));
      long total=0;
      // Price and cost are copied from the product at sale time. Goods are checked against stock
      // and then decremented, and services are not. Example: 2 × 15000 + 1 × 5000 = 35000.
      foreach(KeyValuePair<long,int> item in cart){ List<string[]> rows=Db.Run("SELECT name,kind,price,stock,coalesce(cost,0) FROM product WHERE id=?",item.Key); Require(rows.Count==1&&item.Value>0,"Invalid cart item."); string[] product=rows[0]; RequireVisible(product[1]); long price=long.Parse(product[2]),cost=long.Parse(product[4]); if(product[1]=="Goods"){ Require(long.Parse(product[3])>=item.Value,"Insufficient stock for "+product[0]+"."); Db.Run("UPDATE product SET stock=stock-? WHERE id=?",item.Value,item.Key); } total=checked(total+price*item.Value); Db.Run("INSERT INTO line(sale_id,product_id,name,qty,price,cost) VALUES(?,?,?,?,?,?)",receipt,item.Key,product[0],item.Value,price,cost); }
      // The reference is trimmed and upper-cased before the unique index checks it. A credit sale
      // posts a ledger entry tied to this sale.
      Db.Run("UPDATE sale SET total=? WHERE id=?",total,receipt); Db.Run("INSERT INTO sale_staff VALUES(?,?,?)",receipt,Operator,reference.Trim().ToUpperInvariant()); if(method=="Credit")Entry("Credit sale",party,"Credit",total,"",receipt);
      Require(method=="Cash"||!cashGiven.HasValue,"Cash given applies only to cash sales.");
      // Non-cash sales record the total as paid. Cash given below the total is rejected.
      long paid=cashGiven??total; Require(paid>=total,"Cash given is less than the sale total.");
      // Only cash sales keep the amount given, and others store NULL.
      Db.Run("INSERT INTO receipt_details VALUES(?,?,?,CASE WHEN ?='Cash' THEN ? ELSE NULL END)",receipt,Setting("shop_phone"),Setting("shop_location"),method,paid);
      // The persisted basket and its token are cleared whatever cart was passed in.
      Db.Run("DELETE FROM draft");Set("draftAttempt","");
    }); return receipt; }
    /// <summary>
    /// Returns opening float, cash sales, M-Pesa sales, counted and closed time. The LEFT JOIN
    /// gives zero sums for a shift without sales. Credit sales appear in neither sum.
    /// </summary>
    internal string[] Totals(string shift){ List<string[]> rows=Db.Run("SELECT opening,COALESCE(SUM(CASE WHEN method='Cash' THEN total END),0),COALESCE(SUM(CASE WHEN method='M-Pesa' THEN total END),0),counted,closed FROM shift LEFT JOIN sale ON shift.id=sale.shift_id WHERE shift.id=? GROUP BY shift.id",shift); return rows[0]; }
    /// <summary>
    /// Records the count and the close time without comparing the count to Expected.
    /// </summary>
    internal void Close(long counted) { Db.Atomic(()=>{ string shift=OpenShift; Require(shift!=""&&counted>=0,"Open a shift before closing."); Require(Db.One("SELECT COUNT(*) FROM draft")=="0","Finish or clear the current sale before closing the shift."); Db.Run("UPDATE shift SET counted=?,closed=? WHERE id=?",counted,Now(),shift); }); }
    internal SaleReceipt ReadReceipt(long id) {
      // The LEFT JOIN keeps sales that have no receipt_details row.
      List<string[]> summary=Db.Run("SELECT sold,method,total,phone,location,cash_given FROM sale LEFT JOIN receipt_details ON sale_id=sale.id WHERE sale.id=?",id);
      Require(summary.Count==1,"Receipt not found.");
      // A credit receipt shows the customer and this sale's total, not the customer's current
      // balance.
      if(summary[0][1]=="Credit") summary[0][1]="Credit · "+Db.One("SELECT party FROM ledger WHERE sale_id=?",id)+" · due KSh "+Money(summary[0][2]);
      // Lines are ordered by product id, the same order Checkout inserted them.
      return new SaleReceipt(Name,Setting("merchant_logo"),id,summary[0],Db.Run("SELECT name,qty,price FROM line WHERE sale_id=? ORDER BY product_id",id));
    }
    internal string Receipt(long id) { return ReadReceipt(id).PlainText(); }
    /// <summary>
    /// Disposes the database opened by the constructor.
    /// </summary>
    public void Dispose() { Db.Dispose(); }
  }
}
