/*
 * Wraps the SQLite library shipped with Windows through native calls on one connection handle. The
 * constructor opens the file, then Run prepares a statement, binds positional arguments, reads
 * every row as text and finalizes it; One and Atomic build on Run. CopyTo streams the main
 * database into another open Database, and Dispose closes the handle.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Privovik.Pos {
internal sealed class Database:IDisposable {
    const string Lib="winsqlite3.dll";
    const CallingConvention C=CallingConvention.Cdecl;
    IntPtr db;internal readonly string PathName;
    [DllImport(Lib,CallingConvention=C)] static extern int sqlite3_open_v2(byte[] path,out IntPtr db,int flags,IntPtr vfs);
    [DllImport(Lib,CallingConvention=C)] static extern int sqlite3_close(IntPtr db);
    [DllImport(Lib,CallingConvention=C)] static extern IntPtr sqlite3_errmsg(IntPtr db);
    [DllImport(Lib,CallingConvention=C)] static extern int sqlite3_busy_timeout(IntPtr db,int ms);
    [DllImport(Lib,CallingConvention=C)] static extern int sqlite3_prepare_v2(IntPtr db,byte[] sql,int length,out IntPtr statement,IntPtr tail);
    [DllImport(Lib,CallingConvention=C)] static extern int sqlite3_finalize(IntPtr statement);
    [DllImport(Lib,CallingConvention=C)] static extern int sqlite3_step(IntPtr statement);
    [DllImport(Lib,CallingConvention=C)] static extern int sqlite3_bind_text(IntPtr statement,int index,byte[] value,int length,IntPtr copy);
    [DllImport(Lib,CallingConvention=C)] static extern int sqlite3_bind_int64(IntPtr statement,int index,long value);
    [DllImport(Lib,CallingConvention=C)] static extern int sqlite3_column_count(IntPtr statement);
    [DllImport(Lib,CallingConvention=C)] static extern IntPtr sqlite3_column_text(IntPtr statement,int index);
    [DllImport(Lib,CallingConvention=C)] static extern int sqlite3_column_bytes(IntPtr statement,int index);
    [DllImport(Lib,CallingConvention=C)] static extern IntPtr sqlite3_backup_init(IntPtr dest,byte[] destName,IntPtr source,byte[] sourceName);
    [DllImport(Lib,CallingConvention=C)] static extern int sqlite3_backup_step(IntPtr backup,int pages);
    [DllImport(Lib,CallingConvention=C)] static extern int sqlite3_backup_finish(IntPtr backup);
    /// <summary>
    /// Native calls expect NUL-terminated UTF-8, so a zero byte is appended; callers passing an
    /// explicit length subtract it.
    /// </summary>
    static byte[] Z(string value){ return Encoding.UTF8.GetBytes(value+"\0"); }
    /// <summary>
    /// Copies n bytes at once because the column pointer is only valid until the next step; a null
    /// pointer, as for a NULL column, yields "".
    /// </summary>
    static string Read(IntPtr p,int n){ if(p==IntPtr.Zero)return ""; byte[] b=new byte[n]; Marshal.Copy(p,b,0,n); return Encoding.UTF8.GetString(b); }
    void Check(int rc){ if(rc!=0)throw new InvalidOperationException(Marshal.PtrToStringAnsi(sqlite3_errmsg(db))+" ("+rc+")"); }
    internal Database(string path,bool readOnly=false){
        PathName=Path.GetFullPath(path);
        // Flag 1 opens read-only; 2|4 opens read-write and creates a missing file.
        int rc=sqlite3_open_v2(Z(PathName),out db,readOnly?1:(2|4),IntPtr.Zero);
        // SQLite can return a handle even when opening fails, so Dispose closes it before
        // throwing.
        if(rc!=0){Dispose();throw new IOException("Could not open the Privovik database.");}
        sqlite3_busy_timeout(db,5000);Run("PRAGMA foreign_keys=ON");if(!readOnly)Run("PRAGMA synchronous=FULL");
    }
    internal List<string[]> Run(string sql,params object[] args){
        IntPtr statement;
        Check(sqlite3_prepare_v2(db,Z(sql),-1,out statement,IntPtr.Zero));
        try{
            for(int i=0;i<args.Length;i++){
                // v.Length-1 excludes the added terminator; the -1 destructor makes SQLite copy
                // the bytes. Other arguments go through Convert.ToInt64, so true binds as 1.
                if(args[i] is string){byte[] v=Z((string)args[i]);Check(sqlite3_bind_text(statement,i+1,v,v.Length-1,new IntPtr(-1)));}
                else Check(sqlite3_bind_int64(statement,i+1,Convert.ToInt64(args[i],CultureInfo.InvariantCulture)));
            }
            List<string[]> rows=new List<string[]>();
            while(true){
                int rc=sqlite3_step(statement);
                // 100 means a row is ready, 101 that the statement finished.
                if(rc==100){int count=sqlite3_column_count(statement);string[] row=new string[count];for(int i=0;i<count;i++){IntPtr p=sqlite3_column_text(statement,i);row[i]=Read(p,sqlite3_column_bytes(statement,i));}rows.Add(row);}
                else if(rc==101)break;else{Check(rc);break;}
            }
            return rows;
        }finally{sqlite3_finalize(statement);}
    }
    /// <summary>
    /// Returns "" both when no row matches and when the first column is NULL or empty.
    /// </summary>
    internal string One(string sql,params object[] args){List<string[]> r=Run(sql,args);return r.Count==0?"":r[0][0];}
    /// <summary>
    /// BEGIN IMMEDIATE takes the write lock at once, waiting up to the 5000 ms busy timeout;
    /// nesting Atomic fails because SQLite rejects a second BEGIN.
    /// </summary>
    internal void Atomic(Action work){Run("BEGIN IMMEDIATE");try{work();Run("COMMIT");}catch{Run("ROLLBACK");throw;}}
    /// <summary>
    /// A page count of -1 copies everything in one step, which must return 101; finish always runs
    /// so the backup object is released.
    /// </summary>
    internal void CopyTo(Database dest){IntPtr backup=sqlite3_backup_init(dest.db,Z("main"),db,Z("main"));if(backup==IntPtr.Zero)throw new IOException("Could not start database backup.");int rc=sqlite3_backup_step(backup,-1);int close=sqlite3_backup_finish(backup);if(rc!=101||close!=0)throw new IOException("Database copy failed. Close other Privovik sessions and retry.");}
    public void Dispose(){if(db!=IntPtr.Zero){sqlite3_close(db);db=IntPtr.Zero;}}
}
}
