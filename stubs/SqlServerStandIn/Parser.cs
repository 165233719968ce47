/*
 * SQL Server stand-in (a test double, not SQL Server): parses one statement of the supported
 * T-SQL and carries it out on the catalog. Expressions compile to functions of a row, whose
 * values are found by column name, bare or qualified by the table's alias.
 */
using System.Globalization;
using Row = System.Collections.Generic.Dictionary<string, object?>;

namespace SqlServerStandIn;

internal sealed class Parser(List<Tok> tokens, Catalog catalog, Session session, IReadOnlyDictionary<string, object?> parameters)
{
    private const string DefaultCollation = "SQL_Latin1_General_CP1_CI_AS";
    private static readonly HashSet<string> Types = ["int", "bigint", "bit", "decimal", "nvarchar", "varchar"];
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
        { "WHERE", "JOIN", "INNER", "ON", "ORDER", "FROM", "AS", "AND", "WITH" };
    private int _pos;

    private sealed record Expr(Func<Row, object?> Eval, string? Name);

    private Tok? Peek => _pos < tokens.Count ? tokens[_pos] : null;
    private Tok Next() => _pos < tokens.Count ? tokens[_pos++] : throw Syntax();
    private bool Accept(string word) => Peek?.Is(word) == true && ++_pos > 0;
    private void Expect(string word) { if (!Accept(word)) throw Syntax(); }
    private SqlFault Syntax() => new(102, $"Incorrect syntax near '{Peek?.Text ?? tokens[^1].Text}'.");
    private string Name() => Peek is { IsName: true } token && ++_pos > 0 ? token.Text : throw Syntax();
    private bool IsPlainName => Peek is { IsName: true } token && !(token.Kind == 'w' && Keywords.Contains(token.Text));
    private int Number() => int.Parse(Next().Text, CultureInfo.InvariantCulture);

    public Result Run()
    {
        var result = Statement();
        return _pos == tokens.Count ? result : throw Syntax();
    }

    private Result Statement()
    {
        if (Accept("USE"))
        {
            var name = Name();
            if (!catalog.HasDatabase(name))
                throw new SqlFault(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
            session.Database = name;
            return new Result(null, null, null, name);
        }
        if (Accept("CREATE"))
        {
            if (!Accept("DATABASE")) return CreateTable();
            catalog.CreateDatabase(Name());
            return new Result(null, null, null);
        }
        if (Accept("DROP") && Accept("TABLE"))
        {
            var parts = ObjectName();
            var table = catalog.Find(session, parts)
                ?? throw new SqlFault(3701, $"Cannot drop the table '{string.Join('.', parts)}', because it does not exist or you do not have permission.");
            catalog.Tables(session).Remove($"{table.Schema}.{table.Name}");
            return new Result(null, null, null);
        }
        if (Accept("TRUNCATE") && Accept("TABLE"))
        {
            var parts = ObjectName();
            var table = catalog.Find(session, parts)
                ?? throw new SqlFault(4701, $"Cannot find the object \"{string.Join('.', parts)}\" because it does not exist or you do not have permissions.");
            table.Rows.Clear();
            // TRUNCATE restarts identity numbering at 1 here. SQL Server restarts it at the seed
            // that the column's IDENTITY declared.
            table.NextIdentity = 1;
            return new Result(null, null, null);
        }
        if (Accept("INSERT")) return Insert();
        if (Accept("SELECT")) return Select();
        if (Accept("SET") && Accept("FMTONLY"))
        {
            session.FmtOnly = Accept("ON") || (Accept("OFF") ? false : throw Syntax());
            return new Result(null, null, null);
        }
        if (Accept("EXEC") || Accept("EXECUTE")) return TableCollations();
        throw new SqlFault(102, $"The stand-in does not carry out: {string.Join(' ', tokens.Select(t => t.Text))}");
    }

    private List<string> ObjectName()
    {
        var parts = new List<string>();
        do
        {
            parts.Add(IsPlainName ? Name() : "");
        }
        while (Accept("."));
        return parts[^1] != "" ? parts : throw Syntax();
    }

    private Result CreateTable()
    {
        Expect("TABLE");
        var table = catalog.CreateTable(session, ObjectName());
        Expect("(");
        do
        {
            if (Accept("CONSTRAINT")) Name();
            if (Accept("PRIMARY"))
            {
                PrimaryKey(table);
                continue;
            }

            var column = new Column { Name = Name(), Type = Name().ToLowerInvariant() };
            if (!Types.Contains(column.Type))
                throw new SqlFault(2715, $"Column, parameter, or variable #{table.Columns.Count + 1}: Cannot find data type {column.Type}.");
            (column.Length, column.Precision) = (1, 18);
            if (Accept("("))
            {
                column.Length = Accept("MAX") ? -1 : Number();
                column.Precision = (byte)Math.Max(column.Length, 0);
                if (Accept(",")) column.Scale = (byte)Number();
                Expect(")");
            }
            table.Columns.Add(column);
            while (true)
            {
                if (Accept("IDENTITY"))
                {
                    // The increment is read and dropped, so identity values here always step by 1.
                    // SQL Server steps by the declared increment.
                    if (Accept("(")) { table.NextIdentity = Number(); Expect(","); Number(); Expect(")"); }
                    column.Identity = true;
                    column.Nullable = false;
                }
                else if (Accept("NOT")) { Expect("NULL"); column.Nullable = false; }
                else if (Accept("NULL")) column.Nullable = true;
                else if (Accept("PRIMARY")) { Expect("KEY"); column.PrimaryKey = true; column.Nullable = false; }
                else if (Accept("CONSTRAINT")) Name();
                else break;
            }
        }
        while (Accept(","));
        Expect(")");
        return new Result(null, null, null);
    }

    private void PrimaryKey(Table table)
    {
        Expect("KEY");
        if (!Accept("CLUSTERED")) Accept("NONCLUSTERED");
        Expect("(");
        do
        {
            var column = table.Columns[Catalog.ColumnIndex(table, Name())];
            column.PrimaryKey = true;
            column.Nullable = false;
            if (!Accept("ASC")) Accept("DESC");
        }
        while (Accept(","));
        Expect(")");
    }

    private Result Insert()
    {
        if (Accept("BULK")) return InsertBulk();
        Accept("INTO");
        var table = catalog.Get(session, ObjectName());
        var targets = new List<int>();
        if (Accept("("))
        {
            do targets.Add(Catalog.ColumnIndex(table, Name())); while (Accept(","));
            Expect(")");
        }
        else
        {
            targets = Enumerable.Range(0, table.Columns.Count).Where(i => !table.Columns[i].Identity).ToList();
        }

        Expect("VALUES");
        var count = 0;
        do
        {
            Expect("(");
            var values = new List<object?>();
            do values.Add(Expression().Eval(new Row())); while (Accept(","));
            Expect(")");
            // Too many target columns also gives error 110 with this text here. SQL Server reports
            // that case as error 109, more columns than values.
            if (values.Count != targets.Count)
                throw new SqlFault(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause.");
            Catalog.AddRow(table, targets, values.ToArray(), keepIdentity: false);
            count++;
        }
        while (Accept(","));
        return new Result(null, null, count);
    }

    /// <summary>
    /// INSERT BULK names the table and the columns whose values the bulk load that follows carries;
    /// each column's type text (and COLLATE clause) is passed over, since the load describes it again.
    /// SqlBulkCopy names an identity column only when KeepIdentity asks, so its values are kept.
    /// </summary>
    private Result InsertBulk()
    {
        var table = catalog.Get(session, ObjectName());
        var names = new List<string>();
        Expect("(");
        do
        {
            names.Add(Name());
            for (var depth = 0; depth > 0 || !(Peek?.Is(",") == true || Peek?.Is(")") == true); Next())
            {
                depth += Peek!.Is("(") ? 1 : Peek.Is(")") ? -1 : 0;
            }
        }
        while (Accept(","));
        Expect(")");
        // The WITH hints of INSERT BULK are read and ignored here. SQL Server applies them to the
        // load that follows.
        if (Accept("WITH"))
        {
            Expect("(");
            do Name(); while (Accept(","));
            Expect(")");
        }
        session.PendingBulk = (table, names);
        return new Result(null, null, null);
    }

    private Result Select()
    {
        var items = new List<(Expr? Expr, string? Count)>();
        do
        {
            if (Accept("*")) items.Add((null, null));
            else if ((Peek?.Is("COUNT") == true || Peek?.Is("COUNT_BIG") == true) && tokens.ElementAtOrDefault(_pos + 2)?.Is("*") == true)
            {
                items.Add((null, Next().Text.ToUpperInvariant()));
                Expect("("); Expect("*"); Expect(")");
            }
            else
            {
                var expr = Expression();
                items.Add((Accept("AS") ? expr with { Name = Name() } : expr, null));
            }
        }
        while (Accept(","));

        List<Column>? tableColumns = null;
        var rows = new List<Row> { new() };
        if (Accept("FROM"))
        {
            (tableColumns, rows) = Source();
            if (Accept("INNER") || Peek?.Is("JOIN") == true)
            {
                Expect("JOIN");
                var (_, right) = Source();
                Expect("ON");
                var on = Condition();
                rows = rows.SelectMany(l => right.Select(r => Merge(l, r))).Where(on).ToList();
            }
            if (Accept("WHERE"))
            {
                rows = rows.Where(Condition()).ToList();
            }
            if (Accept("ORDER"))
            {
                Expect("BY");
                var keys = new List<(Expr, bool)>();
                do
                {
                    var key = Expression();
                    var descending = Accept("DESC");
                    if (!descending) Accept("ASC");
                    keys.Add((key, descending));
                }
                while (Accept(","));
                rows.Sort((a, b) => keys.Select(k => Compare(k.Item1.Eval(a), k.Item1.Eval(b)) * (k.Item2 ? -1 : 1)).FirstOrDefault(c => c != 0));
            }
        }

        if (items.Any(i => i.Count != null))
        {
            // Any select item next to a COUNT gives error 8120 here, even another COUNT(*). SQL
            // Server accepts that without GROUP BY.
            if (items.Count > 1) throw new SqlFault(8120, "Column is invalid in the select list because it is not contained in an aggregate function.");
            var isBig = items[0].Count == "COUNT_BIG";
            return Output([new Column { Type = isBig ? "bigint" : "int" }], [[isBig ? (object)(long)rows.Count : rows.Count]]);
        }

        var columns = new List<Column>();
        var values = rows.Select(_ => new List<object?>()).ToList();
        foreach (var (expr, _) in items)
        {
            if (expr is null)
            {
                if (tableColumns is null) throw new SqlFault(263, "Must specify table to select from.");
                columns.AddRange(tableColumns);
                for (var r = 0; r < rows.Count; r++) values[r].AddRange(tableColumns.Select(c => rows[r][c.Name]));
                continue;
            }
            var column = values.Select((v, r) => expr.Eval(rows[r])).ToList();
            for (var r = 0; r < rows.Count; r++) values[r].Add(column[r]);
            // A result column takes its type from the expression's first non-null value, with
            // fixed sizes: nvarchar 4000, decimal 38,10, and int when every value is null. SQL
            // Server derives the type and size from the expression itself.
            columns.Add(Describe(expr.Name ?? "", column));
        }
        return Output(columns, values.Select(v => v.ToArray()).ToList());
    }

    private Result Output(List<Column> columns, List<object?[]> rows) =>
        new(columns, session.FmtOnly ? [] : rows, session.FmtOnly ? 0 : rows.Count);

    /// <summary>The column that describes an expression's values in a result set.</summary>
    private static Column Describe(string name, List<object?> values) => values.FirstOrDefault(v => v != null) switch
    {
        string => new Column { Name = name, Type = "nvarchar", Length = 4000 },
        long => new Column { Name = name, Type = "bigint" },
        bool => new Column { Name = name, Type = "bit" },
        decimal => new Column { Name = name, Type = "decimal", Precision = 38, Scale = 10 },
        _ => new Column { Name = name, Type = "int" }
    };

    private (List<Column>?, List<Row>) Source()
    {
        var parts = ObjectName();
        var alias = Accept("AS") || IsPlainName ? Name() : parts[^1];
        if (parts.Count >= 2 && parts[^2].Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase))
        {
            var (names, viewRows) = catalog.View(session, parts[^1]);
            return (null, viewRows.Select(r => MakeRow(alias, names, r)).ToList());
        }
        var table = catalog.Get(session, parts);
        var columnNames = table.Columns.Select(c => c.Name).ToArray();
        return (table.Columns, table.Rows.Select(r => MakeRow(alias, columnNames, r)).ToList());
    }

    private static Row MakeRow(string alias, string[] names, object?[] values)
    {
        var row = new Row(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < names.Length; i++)
        {
            row[names[i]] = row[$"{alias}.{names[i]}"] = values[i];
        }
        return row;
    }

    private static Row Merge(Row left, Row right)
    {
        var row = new Row(left, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in right) row[key] = value;
        return row;
    }

    private Func<Row, bool> Condition()
    {
        var tests = new List<(Expr Left, Expr Right)>();
        do
        {
            var left = Expression();
            Expect("=");
            tests.Add((left, Expression()));
        }
        while (Accept("AND"));
        // Only = tests joined by AND are read here. SQL Server also takes other comparisons, OR
        // and NOT.
        return row => tests.All(t => t.Left.Eval(row) is { } a && t.Right.Eval(row) is { } b && Compare(a, b) == 0);
    }

    /// <summary>Text compares without regard to case, as under SQL Server's default collation.</summary>
    private static int Compare(object? a, object? b) => (a, b) switch
    {
        (null, null) => 0,
        (null, _) => -1,
        (_, null) => 1,
        (string x, string y) => string.Compare(x, y, StringComparison.OrdinalIgnoreCase),
        _ => Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture))
    };

    private Expr Expression()
    {
        var expr = Primary();
        while (Accept("+"))
        {
            // A numeric + converts both sides to Int64, so int + int gives a long (bigint), and
            // 1.5 + 1 gives 3 after 1.5 rounds to 2. SQL Server keeps int for int + int and gives
            // 2.5 for the second.
            var (left, right) = (expr, Primary());
            expr = new Expr(row => (left.Eval(row), right.Eval(row)) switch
            {
                (null, _) or (_, null) => null,
                (string a, var b) => a + b,
                (var a, string b) => a + b,
                var (a, b) => Convert.ToInt64(a) + Convert.ToInt64(b)
            }, null);
        }
        return expr;
    }

    private Expr Primary()
    {
        var token = Next();
        switch (token.Kind)
        {
            case 's':
                return new Expr(_ => token.Text, null);
            case 'n':
                // A whole literal outside the int range becomes a long here. SQL Server types such
                // a literal as decimal.
                object number = token.Text.Contains('.') ? decimal.Parse(token.Text, CultureInfo.InvariantCulture)
                    : long.TryParse(token.Text, out var whole) && whole is >= int.MinValue and <= int.MaxValue ? (int)whole : long.Parse(token.Text);
                return new Expr(_ => number, null);
            // @@TRANCOUNT always reads 0 in this stub, whatever the session has done. SQL Server
            // gives the count of open transactions.
            case 'p' when token.Text.Equals("@@TRANCOUNT", StringComparison.OrdinalIgnoreCase):
                return new Expr(_ => 0, null);
            case 'p':
                if (!parameters.TryGetValue(token.Text, out var value))
                    throw new SqlFault(137, $"Must declare the scalar variable \"{token.Text}\".");
                return new Expr(_ => value, null);
        }
        if (token.Is("-"))
        {
            var negated = Primary();
            return new Expr(row => negated.Eval(row) switch { null => null, decimal d => -d, long l => -l, var v => -Convert.ToInt32(v) }, null);
        }
        if (token.Is("("))
        {
            var inner = Expression();
            Expect(")");
            return inner;
        }
        if (token.Is("NULL")) return new Expr(_ => null, null);
        if (!token.IsName) throw Syntax();
        if (token.Kind == 'w' && Accept("("))
        {
            var args = new List<Expr>();
            do args.Add(Expression()); while (Accept(","));
            Expect(")");
            return Function(token.Text.ToUpperInvariant(), args);
        }

        var parts = new List<string> { token.Text };
        while (Accept(".")) parts.Add(Name());
        var key = string.Join('.', parts);
        return new Expr(row => row.TryGetValue(key, out var v) ? v : throw new SqlFault(207, $"Invalid column name '{parts[^1]}'."), parts[^1]);
    }

    private Expr Function(string name, List<Expr> args) => name switch
    {
        "QUOTENAME" => new Expr(row => args[0].Eval(row) is string s ? $"[{s.Replace("]", "]]")}]" : null, null),
        "OBJECT_ID" => new Expr(row => args[0].Eval(row) is string s ? LookUp(s)?.Id : null, null),
        "COLUMNPROPERTY" => new Expr(row =>
        {
            var table = catalog.Tables(session).Values.FirstOrDefault(t => Equals(t.Id, args[0].Eval(row)));
            var column = table?.Columns.FirstOrDefault(c => c.Name.Equals(args[1].Eval(row) as string, StringComparison.OrdinalIgnoreCase));
            return column is null || !"IsIdentity".Equals(args[2].Eval(row) as string, StringComparison.OrdinalIgnoreCase)
                ? null : column.Identity ? 1 : 0;
        }, null),
        _ => throw new SqlFault(195, $"'{name}' is not a recognized built-in function name.")
    };

    private Table? LookUp(string objectName) =>
        catalog.Find(session, new Parser(Catalog.Tokenize(objectName), catalog, session, parameters).ObjectName());

    /// <summary>
    /// sp_tablecollations_100, which SqlBulkCopy calls on the destination: one row a column, with
    /// the collation of the text columns.
    /// </summary>
    private Result TableCollations()
    {
        var procedure = ObjectName();
        if (!procedure[^1].Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase))
            throw new SqlFault(2812, $"Could not find stored procedure '{procedure[^1]}'.");
        var table = LookUp(Next().Text) ?? throw new SqlFault(208, "Invalid object name.");
        // Every char column reports the same fixed collation, whatever COLLATE its table declared.
        // SQL Server reports each column's own collation.
        var rows = table.Columns.Select((c, i) => new object?[]
        {
            i + 1, c.Name,
            c.Type.EndsWith("char") ? new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 } : null,
            c.Type.EndsWith("char") ? DefaultCollation : null
        }).ToList();
        return Output(
        [
            new Column { Name = "colid" }, new Column { Name = "name", Type = "nvarchar", Length = 128 },
            new Column { Name = "tds_collation_100", Type = "varbinary", Length = 5 },
            new Column { Name = "collation_name", Type = "nvarchar", Length = 128 }
        ], rows);
    }
}
