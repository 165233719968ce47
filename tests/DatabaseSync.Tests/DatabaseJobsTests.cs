/*
 * The database jobs against the SQL Server stand-in, through the program's classes joined as App
 * joins them.
 */
using DatabaseSync.Models;
using DatabaseSync.Services;

namespace DatabaseSync.Tests;

/// <summary>
/// Each test creates its own databases through the fixture, so one test's tables and rows never
/// reach another's.
/// </summary>
public class DatabaseJobsTests(SqlServerFixture sql) : IClassFixture<SqlServerFixture>
{
    /// <summary>
    /// Three rows cover the value kinds under test: a MAX text that is filled, NULL and empty, a
    /// negative decimal, both bit values, a bigint beyond the int range, and a varchar. Id is an
    /// identity column, so the rows get 1, 2 and 3.
    /// </summary>
    private const string People = """
        CREATE TABLE [dbo].[People] ([Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [Name] nvarchar(50) NULL, [Notes] nvarchar(MAX) NULL,
            [Score] decimal(10,2) NULL, [Active] bit NOT NULL, [Big] bigint NULL, [Code] varchar(10) NULL);
        INSERT INTO [dbo].[People] ([Name], [Notes], [Score], [Active], [Big], [Code])
        VALUES (N'Ann', N'first', 12.50, 1, 9000000000, 'A1'), (N'Bob', NULL, -3.25, 0, NULL, NULL), (N'Cy', N'', NULL, 1, 7, 'C')
        """;

    [Fact]
    public async Task Test_connection_is_true_for_the_right_login_and_false_for_a_wrong_password()
    {
        // A database made with no script exists but is empty; only its name is needed here.
        var database = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(await sql.NewDatabaseAsync()).InitialCatalog;
        Assert.True(await sql.Connections.TestConnectionAsync(sql.ServerName, database, AuthenticationType.SqlServer, "sa", SqlServerFixture.Password));
        Assert.False(await sql.Connections.TestConnectionAsync(sql.ServerName, database, AuthenticationType.SqlServer, "sa", "wrong"));
    }

    [Fact]
    public async Task Compare_databases_gives_each_table_its_status_action_and_counts()
    {
        var source = await sql.NewDatabaseAsync("""
            CREATE TABLE Missing (Id int); INSERT INTO Missing VALUES (1);
            CREATE TABLE Retyped (Id int, Name nvarchar(10)); INSERT INTO Retyped VALUES (1, N'a');
            CREATE TABLE Same (Id int); INSERT INTO Same VALUES (1), (2);
            CREATE TABLE Empty (Id int); INSERT INTO Empty VALUES (1), (2);
            CREATE TABLE Fewer (Id int); INSERT INTO Fewer VALUES (1), (2), (3)
            """);
        var destination = await sql.NewDatabaseAsync("""
            CREATE TABLE Retyped (Id bigint, Name nvarchar(10)); INSERT INTO Retyped VALUES (1, N'a');
            CREATE TABLE Same (Id int); INSERT INTO Same VALUES (5), (6);
            CREATE TABLE Empty (Id int);
            CREATE TABLE Fewer (Id int); INSERT INTO Fewer VALUES (1)
            """);

        var results = await new SchemaComparisonService(new SchemaService()).CompareDatabasesAsync(source, destination);

        // Results are expected in table-name order. Empty (2 rows against 0) is copied, and Fewer
        // (3 against 1) is truncated first. Missing is created. Retyped differs only in Id being
        // int against bigint and is dropped and created again. Same has equal counts of different
        // values and is skipped, so only counts decide the match.
        Assert.Equal(
        [
            "Empty ReadyToCopy CopyData 2/0", "Fewer RowCountDifferent TruncateAndCopy 3/1", "Missing MissingInDestination DropCreateAndCopy 1/0",
            "Retyped SchemaDifferent DropCreateAndCopy 1/1", "Same RowCountMatch Skip 2/2"
        ], results.Select(r => $"{r.TableName} {r.Status} {r.UserAction} {r.SourceRowCount}/{r.DestinationRowCount}"));
        // results[1] is Fewer, whose TruncateAndCopy action is shown with this text.
        Assert.Equal("Truncate & Copy", results[1].RecommendedAction);

        // A destination that refuses the login fails the comparison instead of giving an empty one.
        var refused = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(destination) { Password = "wrong" }.ConnectionString;
        await Assert.ThrowsAsync<Microsoft.Data.SqlClient.SqlException>(() => new SchemaComparisonService(new SchemaService()).CompareDatabasesAsync(source, refused));
    }

    [Fact]
    public async Task Compare_table_schema_reports_each_column()
    {
        var source = await sql.NewDatabaseAsync("CREATE TABLE T (Id int NOT NULL, Name nvarchar(50), Gone int)");
        var destination = await sql.NewDatabaseAsync("CREATE TABLE T (Id int NOT NULL, Name nvarchar(80), Extra bit)");

        var results = await new SchemaComparisonService(new SchemaService()).CompareTableSchemaAsync(source, destination, "dbo", "T");

        // Matched columns come first in source order, then columns only in the source, then
        // columns only in the destination. A length change alone, 50 against 80, makes Name
        // Different.
        Assert.Equal(
            ["Id Match", "Name Different", "Gone Missing in Destination", "Extra Only in Destination"],
            results.Select(r => $"{r.ColumnName} {r.MatchStatus}"));
        Assert.Equal(("nvarchar(50)", "nvarchar(80)"), (results[1].SourceDataType, results[1].DestinationDataType));

        var refused = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(destination) { Password = "wrong" }.ConnectionString;
        await Assert.ThrowsAsync<Microsoft.Data.SqlClient.SqlException>(() => new SchemaComparisonService(new SchemaService()).CompareTableSchemaAsync(source, refused, "dbo", "T"));
    }

    [Fact]
    public async Task Generated_script_creates_the_same_table_which_truncate_empties_and_drop_removes()
    {
        var schema = new SchemaService();
        var source = await sql.NewDatabaseAsync(People);
        var destination = await sql.NewDatabaseAsync();

        await schema.CreateTableAsync(destination, await schema.GenerateCreateTableScriptAsync(source, "dbo", "People"));
        string Describe(List<ColumnInfo> columns) => string.Join("; ", columns.Select(c =>
            $"{c.ColumnName} {c.DataType}({c.MaxLength},{c.Precision},{c.Scale}) {c.IsNullable} {c.IsIdentity} {c.IsPrimaryKey}"));
        var created = Describe(await schema.GetColumnsAsync(destination, "dbo", "People"));
        Assert.Equal(Describe(await schema.GetColumnsAsync(source, "dbo", "People")), created);
        // A null in a ColumnInfo field prints as nothing. MaxLength is therefore empty for the
        // numeric types and -1 for nvarchar(MAX), while Precision and Scale are empty for text
        // columns.
        Assert.StartsWith("Id int(,10,0) False True True; Name nvarchar(50,,) True False False; Notes nvarchar(-1,,) True False False; Score decimal(,10,2)", created);

        // Active is the only NOT NULL column without a default, so this single value is enough for
        // a row. The row gives the truncate something to remove.
        await SqlServerFixture.ExecuteAsync(destination, "INSERT INTO People (Active) VALUES (1)");
        await schema.TruncateTableAsync(destination, "dbo", "People");
        Assert.Equal(0, await schema.GetRowCountAsync(destination, "dbo", "People"));

        await schema.DropTableAsync(destination, "dbo", "People");
        Assert.False(await schema.TableExistsAsync(destination, "dbo", "People"));
        Assert.True(await schema.TableExistsAsync(source, "dbo", "People"));
    }

    [Fact]
    public async Task Bulk_copy_copies_every_row_and_ends_at_100_percent()
    {
        var schema = new SchemaService();
        var source = await sql.NewDatabaseAsync(People);
        var destination = await sql.NewDatabaseAsync();
        await schema.CreateTableAsync(destination, await schema.GenerateCreateTableScriptAsync(source, "dbo", "People"));
        // The source database holds only People, so Single finds it and fails if any other table
        // appears.
        var table = (await schema.GetTablesAsync(source)).Single();
        var progress = new ProgressRecorder<TransferProgress>();

        var copied = await new BulkCopyService().BulkCopyAsync(source, destination, table, new SyncOptions(), progress);

        Assert.Equal(3, copied);
        Assert.Equal(await SqlServerFixture.RowsAsync(source, "People"), await SqlServerFixture.RowsAsync(destination, "People"));
        // The first destination row keeps Id 1, so the identity values were copied rather than
        // generated anew. The decimal also keeps its scale, 12.50.
        Assert.Equal("1,Ann,first,12.50,True,9000000000,A1", (await SqlServerFixture.RowsAsync(destination, "People"))[0]);
        Assert.Equal(100, progress.Reports[^1].PercentComplete);
    }

    [Fact]
    public async Task Synchronizing_two_tables_where_one_fails_copies_the_other_and_logs_both()
    {
        var source = await sql.NewDatabaseAsync("CREATE TABLE A (Id int); INSERT INTO A VALUES (1), (2); CREATE TABLE B (Id int); INSERT INTO B VALUES (3)");
        // The destination has no table A, so copying A fails while B still copies. Its one row, 3,
        // is checked below.
        var destination = await sql.NewDatabaseAsync("CREATE TABLE B (Id int)");
        var log = new List<LogEntry>();
        var tables = await new SchemaService().GetTablesAsync(source);

        await new SynchronizationService(new BulkCopyService()).SynchronizeTablesAsync(source, destination, tables, new SyncOptions(), logAction: log.Add);

        Assert.Equal(["3"], await SqlServerFixture.RowsAsync(destination, "B"));
        // Log entries follow the order of the tables and use schema-qualified names. RowsCopied
        // counts the rows of one table, 1 for B.
        Assert.Equal(["dbo.A Error", "dbo.B Success"], log.Select(e => $"{e.TableName} {e.Status}"));
        Assert.Equal(1, log[1].RowsCopied);
    }
}
