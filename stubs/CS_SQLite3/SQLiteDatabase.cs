// Stand-in for CS_SQLite3's SQLiteDatabase: one open database file, handing on to Mono.Data.Sqlite.
using System;
using System.Collections.Generic;
using Mono.Data.Sqlite;

namespace CS_SQLite3 {
    // Values are bound as parameters: args[i] fills the placeholder @pi in the SQL.
    public class SQLiteDatabase : IDisposable {
        readonly SqliteConnection _Connection;

        public SQLiteDatabase (string filename)
            : this(filename, false) {
        }

        public SQLiteDatabase (string filename, bool readOnly) {
            var csb = new SqliteConnectionStringBuilder { DataSource = filename, ReadOnly = readOnly, FailIfMissing = readOnly };
            _Connection = new SqliteConnection(csb.ConnectionString);
            _Connection.Open();
        }

        SqliteCommand CreateCommand (string sql, object[] args) {
            var cmd = _Connection.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.Add(new SqliteParameter("@p" + i, args[i] ?? DBNull.Value));
            return cmd;
        }

        public int ExecuteNonQuery (string sql, params object[] args) {
            using (var cmd = CreateCommand(sql, args))
                return cmd.ExecuteNonQuery();
        }

        // Each row as an array of its column values (DBNull for NULL).
        public List<object[]> ExecuteQuery (string sql, params object[] args) {
            var result = new List<object[]>();
            using (var cmd = CreateCommand(sql, args))
            using (var reader = cmd.ExecuteReader())
                while (reader.Read()) {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    result.Add(row);
                }
            return result;
        }

        public void Dispose () {
            _Connection.Dispose();
        }
    }
}
