/*
 * Compares the tables of a source and a destination SQL database through an injected schema
 * service, and produces one result per source table with row counts, a schema-difference flag, a
 * status and a recommended sync action. CompareDatabasesAsync drives this work: it lists the
 * tables in both databases and matches them by schema-qualified name. For each match it reads row
 * counts and column lists, then passes the result to DetermineStatus and GetRecommendedAction.
 * CompareTableSchemaAsync works on one table and reports each column, including columns found only
 * in the destination. The class holds no state beyond the schema service.
 */
using DatabaseSync.Models;

namespace DatabaseSync.Services
{
    /// <summary>
    /// Service to compare schemas between source and destination databases
    /// </summary>
    public sealed class SchemaComparisonService : ISchemaComparisonService
    {
        /// <summary>
        /// Every query for tables, columns, row counts and table existence goes through this
        /// dependency, using the connection strings the caller passes in.
        /// </summary>
        private readonly ISchemaService _schemaService;

        public SchemaComparisonService(ISchemaService schemaService)
        {
            _schemaService = schemaService;
        }

        /// <summary>
        /// Compare all tables between source and destination databases
        /// </summary>
        public async Task<List<TableComparisonResult>> CompareDatabasesAsync(
            string sourceConnectionString,
            string destinationConnectionString,
            CancellationToken cancellationToken = default)
        {
            var results = new List<TableComparisonResult>();

            try
            {
                // Get tables from both databases
                var sourceTables = await _schemaService.GetTablesAsync(sourceConnectionString, cancellationToken);
                // Both table lists must be complete before any matching starts, because every
                // source table is looked up against the full destination list.
                var destinationTables = await _schemaService.GetTablesAsync(destinationConnectionString, cancellationToken);

                // Create lookup for destination tables
                var destinationLookup = destinationTables.ToDictionary(
                    t => $"{t.Schema}.{t.TableName}",
                    t => t);

                // Compare each source table
                foreach (var sourceTable in sourceTables)
                {
                    // The key uses the same "schema.table" form as the destination lookup, for
                    // example "dbo.Orders". The dictionary uses the default string comparer, so
                    // matching is exact and case-sensitive.
                    var key = $"{sourceTable.Schema}.{sourceTable.TableName}";
                    // ExistsInSource is always true here because only source tables are iterated.
                    // A table that exists only in the destination produces no result at all.
                    var comparison = new TableComparisonResult
                    {
                        Schema = sourceTable.Schema,
                        TableName = sourceTable.TableName,
                        ExistsInSource = true,
                        SourceTableInfo = sourceTable
                    };

                    // Get source row count
                    comparison.SourceRowCount = await _schemaService.GetRowCountAsync(
                        sourceConnectionString,
                        sourceTable.Schema,
                        sourceTable.TableName,
                        cancellationToken);

                    // Check if exists in destination
                    if (destinationLookup.TryGetValue(key, out var destinationTable))
                    {
                        comparison.ExistsInDestination = true;
                        comparison.DestinationTableInfo = destinationTable;

                        // Get destination row count
                        comparison.DestinationRowCount = await _schemaService.GetRowCountAsync(
                            destinationConnectionString,
                            destinationTable.Schema,
                            destinationTable.TableName,
                            cancellationToken);

                        // Compare schemas
                        var sourceColumns = await _schemaService.GetColumnsAsync(
                            sourceConnectionString,
                            sourceTable.Schema,
                            sourceTable.TableName,
                            cancellationToken);

                        var destinationColumns = await _schemaService.GetColumnsAsync(
                            destinationConnectionString,
                            destinationTable.Schema,
                            destinationTable.TableName,
                            cancellationToken);

                        // HasSchemaChanges is assigned only for tables that exist in both
                        // databases; missing tables never reach this line.
                        comparison.HasSchemaChanges = !SchemasMatch(sourceColumns, destinationColumns);
                    }
                    else
                    {
                        comparison.ExistsInDestination = false;
                        // A missing table counts as zero destination rows, so its result still
                        // carries a number for display.
                        comparison.DestinationRowCount = 0;
                    }

                    // Determine status and recommended action
                    comparison.Status = DetermineStatus(comparison);
                    // Both calls read the counts and flags filled in above, so they must run after
                    // them. The two methods test their cases in different orders. With zero rows
                    // on both sides, for example, the status is RowCountMatch but the action is
                    // CopyData.
                    comparison.UserAction = GetRecommendedAction(comparison);
                    // The display text is derived from the chosen action, so the two always agree.
                    comparison.RecommendedAction = GetActionDisplayName(comparison.UserAction);

                    results.Add(comparison);
                }
            }
            catch
            {
                // A failed query or a cancellation reaches the caller; a partial list would pass
                // for a complete comparison.
                throw;
            }

            return results;
        }

        /// <summary>
        /// Compare column schemas between source and destination tables
        /// </summary>
        public async Task<List<ColumnComparisonResult>> CompareTableSchemaAsync(
            string sourceConnectionString,
            string destinationConnectionString,
            string schema,
            string tableName,
            CancellationToken cancellationToken = default)
        {
            var results = new List<ColumnComparisonResult>();

            try
            {
                var sourceColumns = await _schemaService.GetColumnsAsync(
                    sourceConnectionString, schema, tableName, cancellationToken);

                // Existence is checked first so that the columns of an absent table are never
                // queried. In that case destinationColumns stays empty and every source column
                // reports "Missing in Destination".
                var destinationExists = await _schemaService.TableExistsAsync(
                    destinationConnectionString, schema, tableName, cancellationToken);

                var destinationColumns = new List<ColumnInfo>();
                if (destinationExists)
                {
                    destinationColumns = await _schemaService.GetColumnsAsync(
                        destinationConnectionString, schema, tableName, cancellationToken);
                }

                // Columns are keyed by name with exact, case-sensitive matching.
                var destinationLookup = destinationColumns.ToDictionary(c => c.ColumnName);

                // Compare source columns
                foreach (var sourceColumn in sourceColumns)
                {
                    // The full type text, for example "nvarchar(100)", is stored, so the later
                    // match compares lengths and precision as well as the base type.
                    var comparison = new ColumnComparisonResult
                    {
                        ColumnName = sourceColumn.ColumnName,
                        ExistsInSource = true,
                        SourceDataType = GetFullDataType(sourceColumn),
                        SourceIsNullable = sourceColumn.IsNullable,
                        SourceIsIdentity = sourceColumn.IsIdentity,
                        SourceIsPrimaryKey = sourceColumn.IsPrimaryKey
                    };

                    if (destinationLookup.TryGetValue(sourceColumn.ColumnName, out var destColumn))
                    {
                        comparison.ExistsInDestination = true;
                        comparison.DestinationDataType = GetFullDataType(destColumn);
                        comparison.DestinationIsNullable = destColumn.IsNullable;
                        comparison.DestinationIsIdentity = destColumn.IsIdentity;
                        comparison.DestinationIsPrimaryKey = destColumn.IsPrimaryKey;

                        // Check if columns match
                        comparison.IsMatch =
                            comparison.SourceDataType.Equals(comparison.DestinationDataType, StringComparison.OrdinalIgnoreCase) &&
                            comparison.SourceIsNullable == comparison.DestinationIsNullable &&
                            comparison.SourceIsIdentity == comparison.DestinationIsIdentity;

                        // IsMatch compares the full type text ignoring case, along with
                        // nullability and identity. Primary-key flags are recorded but do not
                        // affect the match. For example, varchar(50) against VARCHAR(50) is
                        // "Match", while varchar(50) against varchar(100) is "Different".
                        comparison.MatchStatus = comparison.IsMatch ? "Match" : "Different";
                    }
                    else
                    {
                        comparison.ExistsInDestination = false;
                        // "N/A" fills the destination type so the display text is never empty for
                        // a column the destination lacks.
                        comparison.DestinationDataType = "N/A";
                        comparison.MatchStatus = "Missing in Destination";
                        comparison.IsMatch = false;
                    }

                    results.Add(comparison);
                }

                // Check for columns in destination that don't exist in source
                foreach (var destColumn in destinationColumns)
                {
                    // This test uses the same case-sensitive equality as the lookup. A column
                    // whose name differs only in case therefore appears twice: once as "Missing in
                    // Destination" and once as "Only in Destination".
                    if (!sourceColumns.Any(s => s.ColumnName == destColumn.ColumnName))
                    {
                        results.Add(new ColumnComparisonResult
                        {
                            ColumnName = destColumn.ColumnName,
                            ExistsInSource = false,
                            ExistsInDestination = true,
                            SourceDataType = "N/A",
                            DestinationDataType = GetFullDataType(destColumn),
                            DestinationIsNullable = destColumn.IsNullable,
                            DestinationIsIdentity = destColumn.IsIdentity,
                            DestinationIsPrimaryKey = destColumn.IsPrimaryKey,
                            MatchStatus = "Only in Destination",
                            IsMatch = false
                        });
                    }
                }
            }
            catch
            {
                // A failed query or a cancellation reaches the caller; a partial list would pass
                // for a complete comparison.
                throw;
            }

            return results;
        }

        /// <summary>
        /// Determine recommended sync action based on comparison
        /// </summary>
        public SyncAction GetRecommendedAction(TableComparisonResult comparisonResult)
        {
            // The first rule that matches wins. With source 500 and destination 500 the result is
            // Skip. With source 500 and destination 480 it is TruncateAndCopy. With an empty
            // destination it is CopyData.
            if (!comparisonResult.ExistsInDestination)
            {
                return SyncAction.DropCreateAndCopy;
            }

            if (comparisonResult.HasSchemaChanges)
            {
                return SyncAction.DropCreateAndCopy;
            }

            // The empty-destination check comes before the equality check. So a source and
            // destination that both have 0 rows still get CopyData rather than Skip.
            if (comparisonResult.DestinationRowCount == 0)
            {
                return SyncAction.CopyData;
            }

            if (comparisonResult.SourceRowCount == comparisonResult.DestinationRowCount)
            {
                return SyncAction.Skip;
            }

            return SyncAction.TruncateAndCopy;
        }

        /// <summary>
        /// Determine sync status based on comparison
        /// </summary>
        public SyncStatus DetermineStatus(TableComparisonResult comparisonResult)
        {
            // The checks run in the order existence, schema, equal counts, empty destination.
            // Equal counts come before the empty check, so 0 against 0 gives RowCountMatch rather
            // than ReadyToCopy.
            if (!comparisonResult.ExistsInDestination)
            {
                return SyncStatus.MissingInDestination;
            }

            if (comparisonResult.HasSchemaChanges)
            {
                return SyncStatus.SchemaDifferent;
            }

            if (comparisonResult.SourceRowCount == comparisonResult.DestinationRowCount)
            {
                return SyncStatus.RowCountMatch;
            }

            if (comparisonResult.DestinationRowCount == 0)
            {
                return SyncStatus.ReadyToCopy;
            }

            return SyncStatus.RowCountDifferent;
        }

        /// <summary>
        /// A true result requires the same number of columns, and every source column must have a
        /// destination column with the same name, base type, nullability and identity.
        /// </summary>
        private static bool SchemasMatch(List<ColumnInfo> sourceColumns, List<ColumnInfo> destinationColumns)
        {
            // When the counts differ, the tables cannot match, so no further comparison is needed.
            // This test also catches extra destination columns, which the loop below never visits.
            if (sourceColumns.Count != destinationColumns.Count)
                return false;

            var destinationLookup = destinationColumns.ToDictionary(c => c.ColumnName);

            foreach (var sourceColumn in sourceColumns)
            {
                if (!destinationLookup.TryGetValue(sourceColumn.ColumnName, out var destColumn))
                    return false;

                // Only the base type name is compared, ignoring case. Length, precision and scale
                // differences alone do not set HasSchemaChanges here, although
                // CompareTableSchemaAsync reports them as "Different".
                if (!sourceColumn.DataType.Equals(destColumn.DataType, StringComparison.OrdinalIgnoreCase))
                    return false;

                if (sourceColumn.IsNullable != destColumn.IsNullable)
                    return false;

                if (sourceColumn.IsIdentity != destColumn.IsIdentity)
                    return false;
            }

            return true;
        }

        internal static string GetFullDataType(ColumnInfo column)
        {
            // The type name is upper-cased only to pick the switch branch; the returned text keeps
            // the original casing.
            var dataType = column.DataType.ToUpperInvariant();

            // For example, nvarchar with MaxLength 100 gives "nvarchar(100)" and MaxLength -1
            // gives "nvarchar(MAX)". A missing length gives "nvarchar(50)". A decimal with no
            // precision or scale gives "decimal(18,0)". Any other type returns its name unchanged.
            return dataType switch
            {
                "VARCHAR" or "NVARCHAR" or "CHAR" or "NCHAR" or "BINARY" or "VARBINARY" =>
                    !column.MaxLength.HasValue || column.MaxLength.Value != -1
                        ? $"{column.DataType}({column.MaxLength ?? 50})"
                        : $"{column.DataType}(MAX)",
                "DECIMAL" or "NUMERIC" =>
                    $"{column.DataType}({column.Precision ?? 18},{column.Scale ?? 0})",
                _ => column.DataType
            };
        }

        private static string GetActionDisplayName(SyncAction action)
        {
            // Any SyncAction not listed falls back to its enum name, so a value added to the enum
            // later still shows some text.
            return action switch
            {
                SyncAction.Skip => "Skip",
                SyncAction.CopyData => "Copy Data",
                SyncAction.AppendData => "Append Data",
                SyncAction.TruncateAndCopy => "Truncate & Copy",
                SyncAction.DropCreateAndCopy => "Drop, Create & Copy",
                SyncAction.CreateTableOnly => "Create Table Only",
                _ => action.ToString()
            };
        }
    }
}
