// Stands in for Android.Database and Android.Database.Sqlite over Microsoft.Data.Sqlite: databases in the app's databases folder, cursors, and the open helper's create/upgrade by version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Microsoft.Data.Sqlite;

namespace Android.Database
{
	public interface ICursor : Android.Runtime.IJavaObject
	{
		int Count { get; }
		bool IsClosed { get; }
		int Position { get; }
		string[] GetColumnNames();
		bool MoveToFirst();
		bool MoveToNext();
		bool MoveToPosition(int position);
		int GetColumnIndex(string columnName);
		int GetColumnIndexOrThrow(string columnName);
		string GetString(int columnIndex);
		int GetInt(int columnIndex);
		long GetLong(int columnIndex);
		double GetDouble(int columnIndex);
		bool IsNull(int columnIndex);
		void Close();
	}

	// The rows of a query, read at once.
	public class MatrixCursor : Java.Lang.Object, ICursor
	{
		readonly string[] columns;
		readonly List<object[]> rows = new List<object[]>();
		int position = -1;
		bool closed;

		public MatrixCursor(string[] columnNames) { columns = columnNames; }

		internal static MatrixCursor From(SqliteDataReader reader)
		{
			var c = new MatrixCursor(Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray());
			while (reader.Read())
			{
				var row = new object[reader.FieldCount];
				for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
				c.rows.Add(row);
			}
			return c;
		}

		public void AddRow(object[] columnValues) => rows.Add(columnValues);

		public int Count => rows.Count;
		public bool IsClosed => closed;
		public int Position => position;
		public string[] GetColumnNames() => columns.ToArray();
		public bool MoveToPosition(int p) { position = Math.Clamp(p, -1, rows.Count); return p >= 0 && p < rows.Count; }
		public bool MoveToFirst() => MoveToPosition(0);
		public bool MoveToNext() => MoveToPosition(position + 1);
		public int GetColumnIndex(string columnName) => Array.FindIndex(columns, c => string.Equals(c, columnName, StringComparison.OrdinalIgnoreCase));
		public int GetColumnIndexOrThrow(string columnName)
		{
			var i = GetColumnIndex(columnName);
			if (i < 0) throw new Java.Lang.IllegalArgumentException("column '" + columnName + "' does not exist");
			return i;
		}

		object Value(int i)
		{
			if (closed) throw new Java.Lang.IllegalStateException("Cursor is closed");
			if (position < 0 || position >= rows.Count) throw new CursorIndexOutOfBoundsException(position, rows.Count);
			return rows[position][i];
		}

		public string GetString(int columnIndex) => Value(columnIndex) is object v ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null;
		public int GetInt(int columnIndex) => Value(columnIndex) is object v ? Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture) : 0;
		public long GetLong(int columnIndex) => Value(columnIndex) is object v ? Convert.ToInt64(v, System.Globalization.CultureInfo.InvariantCulture) : 0;
		public double GetDouble(int columnIndex) => Value(columnIndex) is object v ? Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture) : 0;
		public bool IsNull(int columnIndex) => Value(columnIndex) == null;
		public void Close() => closed = true;
	}

	public class CursorIndexOutOfBoundsException : Java.Lang.RuntimeException
	{
		public CursorIndexOutOfBoundsException(int index, int size) : base($"Index {index} requested, with a size of {size}") { }
	}

	public class SQLException : Java.Lang.RuntimeException
	{
		public SQLException(string message) : base(message) { }
	}
}

namespace Android.Database.Sqlite
{
	public class SQLiteException : SQLException
	{
		public SQLiteException(string message) : base(message) { }
	}

	public sealed class SQLiteDatabase : Java.Lang.Object
	{
		readonly SqliteConnection connection;
		readonly object gate = new object();

		internal SQLiteDatabase(string path)
		{
			Path = path;
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
			connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
			connection.Open();
		}

		public string Path { get; }
		public bool IsOpen => connection.State == System.Data.ConnectionState.Open;

		public int Version
		{
			get => (int)(long)Scalar("PRAGMA user_version");
			set => ExecSQL("PRAGMA user_version = " + value);
		}

		object Scalar(string sql)
		{
			lock (gate)
			{
				using var cmd = connection.CreateCommand();
				cmd.CommandText = sql;
				return cmd.ExecuteScalar();
			}
		}

		T Run<T>(string sql, IEnumerable<object> args, Func<SqliteCommand, T> run)
		{
			if (!IsOpen) throw new Java.Lang.IllegalStateException("attempt to re-open an already-closed object: SQLiteDatabase: " + Path);
			lock (gate)
			{
				using var cmd = connection.CreateCommand();
				cmd.CommandText = sql;
				int i = 0;
				foreach (var a in args ?? Enumerable.Empty<object>())
					cmd.Parameters.AddWithValue("@p" + (++i), a ?? DBNull.Value);
				// Android binds "?" in order; number them for Microsoft.Data.Sqlite.
				if (i > 0) cmd.CommandText = Number(sql);
				try { return run(cmd); }
				catch (SqliteException e) { throw new SQLiteException(e.Message); }
			}
		}

		static string Number(string sql)
		{
			var sb = new System.Text.StringBuilder();
			int n = 0;
			bool quoted = false;
			foreach (var ch in sql)
			{
				if (ch == '\'') quoted = !quoted;
				if (ch == '?' && !quoted) sb.Append("@p").Append(++n); else sb.Append(ch);
			}
			return sb.ToString();
		}

		public void ExecSQL(string sql) => Run<int>(sql, null, c => c.ExecuteNonQuery());
		public void ExecSQL(string sql, Java.Lang.Object[] bindArgs) => Run<int>(sql, bindArgs?.Select(Java.Lang.Object.Unbox), c => c.ExecuteNonQuery());

		public ICursor RawQuery(string sql, string[] selectionArgs) => Run(sql, selectionArgs, c => { using var r = c.ExecuteReader(); return (ICursor)MatrixCursor.From(r); });

		/// <summary>
		/// A HAVING clause is added even when groupBy is empty, whereas Android throws
		/// IllegalArgumentException for HAVING without GROUP BY.
		/// </summary>
		public ICursor Query(string table, string[] columns, string selection, string[] selectionArgs, string groupBy, string having, string orderBy) =>
			RawQuery("SELECT " + (columns == null || columns.Length == 0 ? "*" : string.Join(", ", columns)) + " FROM " + table
				+ (string.IsNullOrEmpty(selection) ? "" : " WHERE " + selection)
				+ (string.IsNullOrEmpty(groupBy) ? "" : " GROUP BY " + groupBy) + (string.IsNullOrEmpty(having) ? "" : " HAVING " + having)
				+ (string.IsNullOrEmpty(orderBy) ? "" : " ORDER BY " + orderBy), selectionArgs);

		public long InsertOrThrow(string table, string nullColumnHack, ContentValues values)
		{
			var keys = values.values.Keys.ToList();
			var sql = keys.Count == 0
				? $"INSERT INTO {table} ({nullColumnHack}) VALUES (NULL)"
				: $"INSERT INTO {table} ({string.Join(", ", keys)}) VALUES ({string.Join(", ", keys.Select(_ => "?"))})";
			return Run(sql + "; SELECT last_insert_rowid();", keys.Select(k => values.values[k]), c => (long)c.ExecuteScalar());
		}

		public long Insert(string table, string nullColumnHack, ContentValues values)
		{
			try { return InsertOrThrow(table, nullColumnHack, values); }
			catch (SQLException) { return -1; }
		}

		/// <summary>
		/// Empty values build an UPDATE with nothing after SET, which SQLite rejects and which
		/// surfaces as a SQLiteException; Android throws IllegalArgumentException for empty values.
		/// </summary>
		public int Update(string table, ContentValues values, string whereClause, string[] whereArgs)
		{
			var keys = values.values.Keys.ToList();
			var sql = $"UPDATE {table} SET {string.Join(", ", keys.Select(k => k + " = ?"))}" + (string.IsNullOrEmpty(whereClause) ? "" : " WHERE " + whereClause);
			return Run(sql, keys.Select(k => values.values[k]).Concat(whereArgs ?? Array.Empty<string>()), c => c.ExecuteNonQuery());
		}

		public int Delete(string table, string whereClause, string[] whereArgs) =>
			Run($"DELETE FROM {table}" + (string.IsNullOrEmpty(whereClause) ? "" : " WHERE " + whereClause), whereArgs, c => c.ExecuteNonQuery());

		/// <summary>
		/// Each call sends a plain BEGIN, so a nested BeginTransaction fails in SQLite, whereas
		/// Android begins an exclusive transaction and allows nesting.
		/// </summary>
		public void BeginTransaction() => ExecSQL("BEGIN");
		public void SetTransactionSuccessful() => success = true;
		public void EndTransaction() { ExecSQL(success ? "COMMIT" : "ROLLBACK"); success = false; }
		bool success;

		public void Close() { lock (gate) connection.Close(); }
		protected override void Dispose(bool disposing) { if (disposing) Close(); }

		public interface ICursorFactory : Android.Runtime.IJavaObject { }
	}

	// Opens a database by name, creating or upgrading it to the helper's version the first time it is asked for.
	public abstract class SQLiteOpenHelper : Java.Lang.Object
	{
		readonly Context context;
		readonly int version;
		SQLiteDatabase database;

		/// <summary>
		/// The cursor factory is ignored, so every query returns a MatrixCursor filled with all
		/// rows at once; Android builds query cursors through the factory when one is given.
		/// </summary>
		protected SQLiteOpenHelper(Context context, string name, SQLiteDatabase.ICursorFactory factory, int version)
		{
			if (version < 1) throw new Java.Lang.IllegalArgumentException("Version must be >= 1, was " + version);
			this.context = context;
			DatabaseName = name;
			this.version = version;
		}

		public string DatabaseName { get; }
		/// <summary>
		/// Both properties open the same writable connection; Android's ReadableDatabase falls back
		/// to a read-only open when a writable one fails, which this stub never does.
		/// </summary>
		public SQLiteDatabase WritableDatabase => Open();
		public SQLiteDatabase ReadableDatabase => Open();

		SQLiteDatabase Open()
		{
			lock (this)
			{
				if (database != null && database.IsOpen) return database;
				var db = new SQLiteDatabase(context.GetDatabasePath(DatabaseName).AbsolutePath);
				var old = db.Version;
				if (old != version)
				{
					db.BeginTransaction();
					try
					{
						if (old == 0) OnCreate(db);
						else if (old > version) OnDowngrade(db, old, version);
						else OnUpgrade(db, old, version);
						db.Version = version;
						db.SetTransactionSuccessful();
					}
					finally { db.EndTransaction(); }
				}
				OnOpen(db);
				return database = db;
			}
		}

		public abstract void OnCreate(SQLiteDatabase db);
		public abstract void OnUpgrade(SQLiteDatabase db, int oldVersion, int newVersion);
		public virtual void OnDowngrade(SQLiteDatabase db, int oldVersion, int newVersion) =>
			throw new SQLiteException($"Can't downgrade database from version {oldVersion} to {newVersion}");
		public virtual void OnOpen(SQLiteDatabase db) { }

		public void Close()
		{
			lock (this)
			{
				database?.Close();
				database = null;
			}
		}
	}
}
