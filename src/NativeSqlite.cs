/*
 * P/Invoke binding to the SQLite C library: Windows' system winsqlite3.dll (mapped to
 * libsqlite3.so.0 under Mono by App.config). Strings cross as UTF-8 bytes converted by hand.
 * Prepare returns IntPtr.Zero when a statement cannot be compiled (for example a missing table).
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace SolneVo {
    internal static class NativeSqlite {
        private const string Lib = "winsqlite3";
        public const int SQLITE_ROW = 100;
        private static readonly IntPtr SQLITE_TRANSIENT = new IntPtr(-1);

        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_open_v2(byte[] filename, out IntPtr db, int flags, IntPtr vfs);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_close_v2(IntPtr db);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_prepare_v2(IntPtr db, byte[] sql, int nByte, out IntPtr stmt, IntPtr tail);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_exec(IntPtr db, byte[] sql, IntPtr callback, IntPtr arg, out IntPtr errMsg);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern void sqlite3_free(IntPtr p);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_step(IntPtr stmt);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_reset(IntPtr stmt);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_finalize(IntPtr stmt);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] public static extern int sqlite3_bind_int64(IntPtr stmt, int index, long value);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_bind_text(IntPtr stmt, int index, byte[] value, int nByte, IntPtr destructor);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_bind_null(IntPtr stmt, int index);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern IntPtr sqlite3_column_text(IntPtr stmt, int col);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_column_bytes(IntPtr stmt, int col);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern int sqlite3_column_int(IntPtr stmt, int col);
        [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)] private static extern long sqlite3_column_int64(IntPtr stmt, int col);

        // NUL-terminated UTF-8 bytes, as the C API expects for file names and SQL text.
        public static byte[] ToUtf8Null(string s) {
            var n = Encoding.UTF8.GetByteCount(s ?? "");
            var b = new byte[n + 1];
            Encoding.UTF8.GetBytes(s ?? "", 0, (s ?? "").Length, b, 0);
            return b;
        }

        public static IntPtr Prepare(IntPtr db, string sql) {
            if (db == IntPtr.Zero) return IntPtr.Zero;
            IntPtr stmt;
            int rc = sqlite3_prepare_v2(db, ToUtf8Null(sql), -1, out stmt, IntPtr.Zero);
            if (rc != 0) {
                if (stmt != IntPtr.Zero) sqlite3_finalize(stmt);
                return IntPtr.Zero;
            }
            return stmt;
        }

        // Runs one or more ';'-separated statements; returns the SQLite result code.
        public static int Exec(IntPtr db, string sql) {
            IntPtr err;
            int rc = sqlite3_exec(db, ToUtf8Null(sql), IntPtr.Zero, IntPtr.Zero, out err);
            if (err != IntPtr.Zero) sqlite3_free(err);
            return rc;
        }

        // A null string binds SQL NULL.
        public static int BindText(IntPtr stmt, int index, string value) {
            if (value == null) return sqlite3_bind_null(stmt, index);
            var b = Encoding.UTF8.GetBytes(value);
            return sqlite3_bind_text(stmt, index, b, b.Length, SQLITE_TRANSIENT);
        }

        // SQL NULL reads as null.
        public static string ColString(IntPtr stmt, int col) {
            var p = sqlite3_column_text(stmt, col);
            if (p == IntPtr.Zero) return null;
            int n = sqlite3_column_bytes(stmt, col);
            var b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }

        public static int ColInt(IntPtr stmt, int col) { return sqlite3_column_int(stmt, col); }
        public static long ColLong(IntPtr stmt, int col) { return sqlite3_column_int64(stmt, col); }
    }
}
