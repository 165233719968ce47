/*
 * SQL Server stand-in (a test double, not SQL Server): the in-memory catalog and the small part of
 * T-SQL that DatabaseSync and SqlBulkCopy send, carried out for real on that catalog: CREATE/USE
 * DATABASE, CREATE/DROP/TRUNCATE TABLE, INSERT ... VALUES, INSERT BULK, SELECT over one table or
 * INFORMATION_SCHEMA view (one JOIN, WHERE with = and AND, ORDER BY, COUNT(*)/COUNT_BIG(*)),
 * SET FMTONLY and sp_tablecollations_100. Anything else is refused with an error.
 */
using System.Globalization;

namespace SqlServerStandIn;

public sealed class SqlFault(int number, string message) : Exception(message)
{
    public int Number => number;
}

public sealed class Column
{
    public string Name = "";
    /// <summary>int, bigint, bit, decimal, nvarchar, varchar or varbinary.</summary>
    public string Type = "int";
    /// <summary>Characters (bytes for varbinary); -1 is MAX.</summary>
    public int Length;
    public byte Precision, Scale;
    public bool Nullable = true, Identity, PrimaryKey;
}

public sealed class Table(string schema, string name, int id)
{
    public readonly string Schema = schema, Name = name;
    public readonly int Id = id;
    public readonly List<Column> Columns = [];
    public readonly List<object?[]> Rows = [];
    public long NextIdentity = 1;
}

/// <summary>One statement's outcome: a result set, a row count, or a changed database.</summary>
public sealed record Result(List<Column>? Columns, List<object?[]>? Rows, long? Count, string? Database = null);

public sealed class Session(string database)
{
    public string Database = database;
    public bool FmtOnly;
    public (Table Table, List<string> Columns)? PendingBulk;
}

public sealed record Tok(char Kind, string Text)
{
    // Kinds: w word, i bracket-quoted identifier, s string, n number, p @variable, o symbol.
    public bool Is(string word) => Kind is 'w' or 'o' && Text.Equals(word, StringComparison.OrdinalIgnoreCase);
    public bool IsName => Kind is 'w' or 'i';
}

public sealed class Catalog
{
    private static readonly HashSet<string> StatementStarts = new(StringComparer.OrdinalIgnoreCase)
        { "SELECT", "SET", "EXEC", "EXECUTE", "INSERT", "CREATE", "DROP", "TRUNCATE", "USE" };
    private readonly Dictionary<string, Dictionary<string, Table>> _databases =
        new(StringComparer.OrdinalIgnoreCase) { ["master"] = new(StringComparer.OrdinalIgnoreCase) };
    private int _nextObjectId = 1000;

    public bool HasDatabase(string name)
    {
        lock (this) return _databases.ContainsKey(name);
    }

    /// <summary>Runs a batch statement by statement, handing each result on as it is made.</summary>
    public void Execute(Session session, string sql, IReadOnlyDictionary<string, object?> parameters, Action<Result> emit)
    {
        lock (this)
        {
            // Each statement is parsed only when its turn comes, so a syntax error in a later
            // statement leaves the earlier ones carried out. SQL Server compiles the whole batch
            // first and runs none of it on a syntax error.
            foreach (var statement in Split(Tokenize(sql)))
            {
                try
                {
                    emit(new Parser(statement, this, session, parameters).Run());
                }
                catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
                {
                    throw new SqlFault(245, "Conversion failed: " + e.Message);
                }
            }
        }
    }

    /// <summary>Adds the rows of a bulk load to the table the preceding INSERT BULK named.</summary>
    public long BulkInsert(Session session, List<Column> columns, List<object?[]> rows)
    {
        lock (this)
        {
            var (table, names) = session.PendingBulk ?? throw new SqlFault(4804, "No INSERT BULK precedes the bulk data.");
            session.PendingBulk = null;
            var targets = columns.Select(c => names.Contains(c.Name, StringComparer.OrdinalIgnoreCase) ? ColumnIndex(table, c.Name) : -1).ToList();
            foreach (var row in rows)
            {
                AddRow(table, targets, row, keepIdentity: true);
            }
            return rows.Count;
        }
    }

    internal Dictionary<string, Table> Tables(Session session) => _databases[session.Database];

    internal Table? Find(Session session, List<string> parts)
    {
        var database = parts.Count >= 3 && parts[^3] != "" ? parts[^3] : session.Database;
        var schema = parts.Count >= 2 && parts[^2] != "" ? parts[^2] : "dbo";
        return _databases.TryGetValue(database, out var tables) && tables.TryGetValue($"{schema}.{parts[^1]}", out var table) ? table : null;
    }

    internal Table Get(Session session, List<string> parts) =>
        Find(session, parts) ?? throw new SqlFault(208, $"Invalid object name '{string.Join('.', parts)}'.");

    internal void CreateDatabase(string name)
    {
        if (!_databases.TryAdd(name, new(StringComparer.OrdinalIgnoreCase)))
            throw new SqlFault(1801, $"Database '{name}' already exists. Choose a different database name.");
    }

    internal Table CreateTable(Session session, List<string> parts)
    {
        // The database part of a three-part name is ignored, so the table always goes into the
        // session's database, and the schema is never checked to exist. SQL Server uses the named
        // database and refuses an unknown schema.
        var table = new Table(parts.Count >= 2 && parts[^2] != "" ? parts[^2] : "dbo", parts[^1], _nextObjectId++);
        if (!Tables(session).TryAdd($"{table.Schema}.{table.Name}", table))
            throw new SqlFault(2714, $"There is already an object named '{table.Name}' in the database.");
        return table;
    }

    internal static int ColumnIndex(Table table, string name)
    {
        var index = table.Columns.FindIndex(c => c.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : throw new SqlFault(207, $"Invalid column name '{name}'.");
    }

    /// <summary>
    /// Stores one row; targets[i] is the table column that values[i] goes to (-1: none). An
    /// identity column left out is numbered; one given is refused unless keepIdentity allows it.
    /// </summary>
    internal static void AddRow(Table table, List<int> targets, object?[] values, bool keepIdentity)
    {
        var row = new object?[table.Columns.Count];
        var given = new bool[row.Length];
        for (var i = 0; i < values.Length; i++)
        {
            if (targets[i] < 0) continue;
            var column = table.Columns[targets[i]];
            if (column.Identity && !keepIdentity)
                throw new SqlFault(544, $"Cannot insert explicit value for identity column in table '{table.Name}' when IDENTITY_INSERT is set to OFF.");
            row[targets[i]] = ToColumnType(column, values[i]);
            given[targets[i]] = true;
        }

        for (var i = 0; i < row.Length; i++)
        {
            var column = table.Columns[i];
            if (column.Identity)
            {
                if (!given[i]) row[i] = ToColumnType(column, table.NextIdentity);
                table.NextIdentity = Math.Max(table.NextIdentity, Convert.ToInt64(row[i]) + 1);
            }
            if (row[i] is null && !column.Nullable)
                throw new SqlFault(515, $"Cannot insert the value NULL into column '{column.Name}', table '{table.Schema}.{table.Name}'; column does not allow nulls. INSERT fails.");
        }
        // No primary key uniqueness check and no length check on text are made here. By default
        // SQL Server refuses duplicate keys and strings longer than the column.
        table.Rows.Add(row);
    }

    internal static object? ToColumnType(Column column, object? value) => value is null ? null : column.Type switch
    {
        "int" => Convert.ToInt32(value, CultureInfo.InvariantCulture),
        "bigint" => Convert.ToInt64(value, CultureInfo.InvariantCulture),
        "bit" => value is bool b ? b : Convert.ToInt32(value, CultureInfo.InvariantCulture) != 0,
        "decimal" => Math.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture), column.Scale),
        "varbinary" => (byte[])value,
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    /// <summary>The INFORMATION_SCHEMA views of the session's database, as column names and rows.</summary>
    internal (string[] Names, List<object?[]> Rows) View(Session session, string view)
    {
        var database = session.Database;
        var tables = Tables(session).Values.ToList();
        // Primary key constraints are named PK_ plus the table name below, whatever CONSTRAINT
        // name CREATE TABLE gave. SQL Server reports the declared name or one it generates.
        var keyed = tables.Where(t => t.Columns.Any(c => c.PrimaryKey)).ToList();
        return view.ToUpperInvariant() switch
        {
            "TABLES" => (["TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE"],
                tables.Select(t => new object?[] { database, t.Schema, t.Name, "BASE TABLE" }).ToList()),
            "COLUMNS" => (["TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME", "ORDINAL_POSITION", "IS_NULLABLE", "DATA_TYPE",
                    "CHARACTER_MAXIMUM_LENGTH", "NUMERIC_PRECISION", "NUMERIC_SCALE"],
                tables.SelectMany(t => t.Columns.Select((c, i) => new object?[]
                {
                    database, t.Schema, t.Name, c.Name, i + 1, c.Nullable ? "YES" : "NO", c.Type,
                    c.Type.EndsWith("char") || c.Type == "varbinary" ? c.Length : null,
                    c.Type switch { "int" => 10, "bigint" => 19, "decimal" => c.Precision, _ => (int?)null },
                    c.Type is "int" or "bigint" ? 0 : c.Type == "decimal" ? c.Scale : null
                })).ToList()),
            "TABLE_CONSTRAINTS" => (["CONSTRAINT_CATALOG", "CONSTRAINT_SCHEMA", "CONSTRAINT_NAME", "TABLE_SCHEMA", "TABLE_NAME", "CONSTRAINT_TYPE"],
                keyed.Select(t => new object?[] { database, t.Schema, $"PK_{t.Name}", t.Schema, t.Name, "PRIMARY KEY" }).ToList()),
            "KEY_COLUMN_USAGE" => (["CONSTRAINT_SCHEMA", "CONSTRAINT_NAME", "TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME", "ORDINAL_POSITION"],
                keyed.SelectMany(t => t.Columns.Where(c => c.PrimaryKey).Select((c, i) => new object?[] { t.Schema, $"PK_{t.Name}", t.Schema, t.Name, c.Name, i + 1 })).ToList()),
            _ => throw new SqlFault(208, $"Invalid object name 'INFORMATION_SCHEMA.{view}'.")
        };
    }

    internal static List<Tok> Tokenize(string sql)
    {
        var tokens = new List<Tok>();
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            var next = i + 1 < sql.Length ? sql[i + 1] : '\0';
            var start = i;
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && next == '-') { i = sql.IndexOf('\n', i) is var end and >= 0 ? end : sql.Length; continue; }
            if (c == '[' || c == '"' || c == '\'' || (c is 'N' or 'n' && next == '\''))
            {
                var close = c == '[' ? ']' : c == '"' ? '"' : '\'';
                i = sql.IndexOf(c == '[' || c == '"' ? c : '\'', i) + 1;
                var text = new System.Text.StringBuilder();
                while (true)
                {
                    if (i >= sql.Length) throw new SqlFault(105, $"Unclosed quotation mark after the character string '{text}'.");
                    if (sql[i] == close && (i + 1 >= sql.Length || sql[i + 1] != close)) break;
                    if (sql[i] == close) i++;
                    text.Append(sql[i++]);
                }
                i++;
                tokens.Add(new Tok(close == '\'' ? 's' : 'i', text.ToString()));
                continue;
            }
            char kind;
            if (char.IsDigit(c)) { kind = 'n'; while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++; }
            else if (c == '@' || char.IsLetter(c) || c == '_' || c == '#')
            {
                kind = c == '@' ? 'p' : 'w';
                i++;
                while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '$' or '#')) i++;
            }
            else { kind = 'o'; i++; }
            tokens.Add(new Tok(kind, sql[start..i]));
        }
        return tokens;
    }

    /// <summary>
    /// Splits a batch at semicolons and, since T-SQL needs none, at each statement keyword that
    /// stands outside parentheses.
    /// </summary>
    private static IEnumerable<List<Tok>> Split(List<Tok> tokens)
    {
        var current = new List<Tok>();
        var depth = 0;
        foreach (var token in tokens)
        {
            if (token.Is("(")) depth++;
            if (token.Is(")")) depth--;
            if (depth == 0 && current.Count > 0 && (token.Is(";") || token.Kind == 'w' && StatementStarts.Contains(token.Text)))
            {
                yield return current;
                current = [];
            }
            if (!token.Is(";")) current.Add(token);
        }
        if (current.Count > 0) yield return current;
    }
}
