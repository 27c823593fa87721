// Stand-in for the package Microsoft.Data.SqlClient. The POS's SQL Server (and the LocalDB that the
// 얼마에요 import restores into) is a host that can't be had here, and the package itself can't run
// under Mono. These are only the classes and members that the program calls, over a SQLite file that
// holds the POS tables the program reads and writes (goods, supplier, purhht; stubs/possql/schema.sql,
// made by stubs/possql/make.sh). The connection string's Data Source, that is the setting pos.server,
// is the path of that file. User, password and database aren't checked. A Data Source that is no
// such file fails to connect like an unreachable server (error 53).
// The POS's T-SQL runs after four changes: table hints "with (nolock)" and "with (updlock, holdlock)"
// are dropped (a SQLite write transaction locks the whole file), isnull( becomes ifnull(, getdate()
// becomes the local time, and INFORMATION_SCHEMA.COLUMNS and .TABLES read SQLite's own schema.
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public sealed class SqlConnectionStringBuilder : DbConnectionStringBuilder
{
    public SqlConnectionStringBuilder() { }
    public SqlConnectionStringBuilder(string connectionString) => ConnectionString = connectionString;

    public string DataSource { get => Get("Data Source"); set => this["Data Source"] = value; }
    public string InitialCatalog { get => Get("Initial Catalog"); set => this["Initial Catalog"] = value; }
    public string UserID { get => Get("User ID"); set => this["User ID"] = value; }
    public string Password { get => Get("Password"); set => this["Password"] = value; }
    public int ConnectTimeout { get => int.TryParse(Get("Connect Timeout"), out var n) ? n : 15; set => this["Connect Timeout"] = value; }
    public bool Encrypt { get => Get("Encrypt") == "True"; set => this["Encrypt"] = value; }
    public bool TrustServerCertificate { get => Get("Trust Server Certificate") == "True"; set => this["Trust Server Certificate"] = value; }

    private string Get(string key) => TryGetValue(key, out var v) ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) ?? "" : "";
}

public sealed class SqlException : DbException
{
    internal SqlException(int number, string message, Exception? inner = null) : base(message, inner) => Number = number;
    public int Number { get; }
}

public sealed class SqlConnection : IDisposable
{
    private readonly string _path;
    internal readonly SqliteConnection Inner;

    public SqlConnection(string connectionString)
    {
        _path = new SqlConnectionStringBuilder(connectionString).DataSource.Trim();
        Inner = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Mode = SqliteOpenMode.ReadWrite }.ToString());
    }

    public static void ClearAllPools() => SqliteConnection.ClearAllPools();

    public void Open()
    {
        if (!File.Exists(_path)) throw new SqlException(53, $"서버를 찾을 수 없거나 접근할 수 없습니다: '{_path}' (이 자리의 POS 서버는 SQLite 파일입니다).");
        try { Inner.Open(); }
        catch (SqliteException e) { throw new SqlException(53, e.Message, e); }
    }

    public void Close() => Inner.Close();
    public SqlCommand CreateCommand() => new(this);
    public SqlTransaction BeginTransaction() => new(Wrap(() => Inner.BeginTransaction()));
    public void Dispose() => Inner.Dispose();

    internal static T Wrap<T>(Func<T> run)
    {
        try { return run(); }
        catch (SqliteException e) { throw new SqlException(e.SqliteErrorCode, e.Message, e); }
    }
}

public sealed class SqlTransaction : IDisposable
{
    internal readonly SqliteTransaction Inner;
    internal SqlTransaction(SqliteTransaction inner) => Inner = inner;
    public void Commit() => SqlConnection.Wrap(() => { Inner.Commit(); return 0; });
    public void Rollback() => Inner.Rollback();
    public void Dispose() => Inner.Dispose();
}

public sealed class SqlParameter
{
    internal readonly SqliteParameter Inner;
    internal SqlParameter(SqliteParameter inner) => Inner = inner;
    public object? Value { get => Inner.Value; set => Inner.Value = value ?? DBNull.Value; }
}

public sealed class SqlParameterCollection
{
    private readonly SqliteParameterCollection _inner;
    internal SqlParameterCollection(SqliteParameterCollection inner) => _inner = inner;
    public SqlParameter Add(string name, SqlDbType type) => new(_inner.Add(name, Affinity(type)));
    public SqlParameter Add(string name, SqlDbType type, int size) => new(_inner.Add(name, Affinity(type), size));
    public SqlParameter AddWithValue(string name, object? value) => new(_inner.AddWithValue(name, value ?? DBNull.Value));

    private static SqliteType Affinity(SqlDbType type) => type switch
    {
        SqlDbType.Int or SqlDbType.SmallInt or SqlDbType.BigInt or SqlDbType.TinyInt or SqlDbType.Bit => SqliteType.Integer,
        SqlDbType.Float or SqlDbType.Real or SqlDbType.Decimal or SqlDbType.Money => SqliteType.Real,
        _ => SqliteType.Text,
    };
}

public sealed class SqlCommand : IDisposable
{
    private static readonly (Regex Find, string Put)[] Dialect =
    {
        (new(@"\s+with\s*\(\s*(nolock|updlock|holdlock|rowlock)(\s*,\s*(nolock|updlock|holdlock|rowlock))*\s*\)", RegexOptions.IgnoreCase), ""),
        (new(@"\bisnull\s*\(", RegexOptions.IgnoreCase), "ifnull("),
        (new(@"\bgetdate\s*\(\s*\)", RegexOptions.IgnoreCase), "datetime('now','localtime')"),
        (new(@"\bINFORMATION_SCHEMA\.COLUMNS\b", RegexOptions.IgnoreCase),
            "(select m.name as TABLE_NAME, c.name as COLUMN_NAME from sqlite_master m join pragma_table_info(m.name) c where m.type = 'table')"),
        (new(@"\bINFORMATION_SCHEMA\.TABLES\b", RegexOptions.IgnoreCase), "(select name as TABLE_NAME from sqlite_master where type = 'table')"),
    };

    private readonly SqliteCommand _inner;
    internal SqlCommand(SqlConnection connection)
    {
        _inner = connection.Inner.CreateCommand();
        Parameters = new SqlParameterCollection(_inner.Parameters);
    }

    public string CommandText { get; set; } = "";
    public int CommandTimeout { get => _inner.CommandTimeout; set => _inner.CommandTimeout = value; }
    public SqlTransaction? Transaction { get; set; }
    public SqlParameterCollection Parameters { get; }

    public object? ExecuteScalar() => SqlConnection.Wrap(() => Prepared().ExecuteScalar());
    public int ExecuteNonQuery() => SqlConnection.Wrap(() => Prepared().ExecuteNonQuery());
    public SqlDataReader ExecuteReader() => new(SqlConnection.Wrap(() => Prepared().ExecuteReader()));
    public void Dispose() => _inner.Dispose();

    private SqliteCommand Prepared()
    {
        _inner.CommandText = Dialect.Aggregate(CommandText, (sql, d) => d.Find.Replace(sql, d.Put));
        _inner.Transaction = Transaction?.Inner;
        return _inner;
    }
}

public sealed class SqlDataReader : IDisposable
{
    private readonly SqliteDataReader _inner;
    internal SqlDataReader(SqliteDataReader inner) => _inner = inner;
    public object this[string name] => _inner[name];
    public bool Read() => SqlConnection.Wrap(() => _inner.Read());
    public int GetOrdinal(string name) => _inner.GetOrdinal(name);
    public bool IsDBNull(int i) => _inner.IsDBNull(i);
    public object GetValue(int i) => _inner.GetValue(i);
    public string GetString(int i) => _inner.GetString(i);
    public DateTime GetDateTime(int i) => _inner.GetDateTime(i);
    public void Dispose() => _inner.Dispose();
}
