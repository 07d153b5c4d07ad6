/*
 * Rewrites every string column whose value converter is a ProtectedStringConverter, so that each
 * stored value ends up protected with the current key. FindProtectedColumns checks the whole model
 * and yields one descriptor per column. ReprotectColumnAsync then handles each column in its own
 * transaction: it buffers all non-null values, then sends one parameterized UPDATE per row not yet
 * on the current key, guarded by the old value.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace Elladex.SecretProtection.EntityFrameworkCore;

public static class SecretReprotectionExtensions
{
    /// <summary>
    /// Each column commits on its own, so if a later column fails, the columns already processed
    /// stay rewritten.
    /// </summary>
    public static async Task<IReadOnlyList<ReprotectedColumn>> ReprotectSecretsAsync(
        this DbContext context,
        CancellationToken cancellationToken = default)
    {
        var columns = new List<ReprotectedColumn>();
        // Every protected column is checked before the first one is rewritten.
        foreach (var column in FindProtectedColumns(context.Model).ToList())
            columns.Add(await ReprotectColumnAsync(context, column, cancellationToken).ConfigureAwait(false));

        return columns;
    }

    private static IEnumerable<ProtectedColumn> FindProtectedColumns(IModel model)
    {
        foreach (var entityType in model.GetEntityTypes())
        foreach (var property in entityType.GetDeclaredProperties())
        {
            if (property.GetValueConverter() is not ProtectedStringConverter converter)
                continue;

            // If the entity type is not mapped to a table, this is an error, not a skip.
            var table = StoreObjectIdentifier.Create(entityType, StoreObjectType.Table)
                ?? throw new InvalidOperationException(
                    $"Зашифрованное свойство {entityType.DisplayName()}.{property.Name} не отображено на таблицу.");
            var primaryKey = entityType.FindPrimaryKey()
                ?? throw new InvalidOperationException(
                    $"Перешифровка {entityType.DisplayName()}.{property.Name} требует первичного ключа.");

            // A missing column type becomes an empty string and passes this check. The test is a
            // case-insensitive substring match, so json and jsonb are both rejected.
            var columnType = property.GetColumnType(table) ?? string.Empty;
            if (columnType.Contains("json", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"Столбец {table.DisplayName()}.{property.GetColumnName(table)} имеет тип {columnType}: " +
                    "шифротекст не JSON, столбец должен быть строковым (text).");

            yield return new ProtectedColumn(
                table,
                [.. primaryKey.Properties.Select(keyProperty => keyProperty.GetColumnName(table)!)],
                property.GetColumnName(table)!,
                converter.Protector);
        }
    }

    private static async Task<ReprotectedColumn> ReprotectColumnAsync(
        DbContext context,
        ProtectedColumn column,
        CancellationToken cancellationToken)
    {
        // Table and column names go into the SQL text, so the provider's helper quotes them; only
        // values travel as parameters.
        var sql = context.GetService<ISqlGenerationHelper>();
        var tableName = sql.DelimitIdentifier(column.Table.Name, column.Table.Schema);
        var keyColumns = column.KeyColumns.Select(keyColumn => sql.DelimitIdentifier(keyColumn)).ToList();
        var valueColumn = sql.DelimitIdentifier(column.ValueColumn);
        var displayName = $"{column.Table.DisplayName()}.{column.ValueColumn}";

        // The explicit open keeps one connection for the transaction and the raw commands. The
        // finally block closes it even when reading, decrypting or committing throws.
        await context.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // If anything throws before CommitAsync, the uncommitted transaction is disposed and
            // rolled back, so no update for this column persists.
            await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken)
                .ConfigureAwait(false);
            var dbTransaction = transaction.GetDbTransaction();
            var connection = context.Database.GetDbConnection();

            var rows = new List<(object?[] Key, string StoredValue)>();
            var select = connection.CreateCommand();
            await using (select.ConfigureAwait(false))
            {
                select.Transaction = dbTransaction;
                select.CommandText =
                    $"SELECT {string.Join(", ", keyColumns)}, {valueColumn} FROM {tableName} WHERE {valueColumn} IS NOT NULL";

                await using var reader = await select.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                {
                    var key = new object?[keyColumns.Count];
                    for (var i = 0; i < key.Length; i++)
                        key[i] = reader.GetValue(i);

                    // Key values fill ordinals 0 to Count-1 and the secret comes right after them;
                    // with a two-column key, the value is read at ordinal 2.
                    rows.Add((key, reader.GetString(keyColumns.Count)));
                }
            }

            var protector = column.Protector;
            var updated = 0;

            foreach (var (key, storedValue) in rows)
            {
                if (protector.IsProtectedWithCurrentKey(storedValue))
                    continue;

                string plainText;
                try
                {
                    // A value the protector does not see as protected is taken as plain text and
                    // protected for the first time.
                    plainText = protector.IsProtected(storedValue) ? protector.Unprotect(storedValue) : storedValue;
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    throw new InvalidOperationException(
                        $"{displayName}, строка {string.Join(", ", key)}: значение не расшифровывается. {ex.Message}", ex);
                }

                var update = connection.CreateCommand();
                await using (update.ConfigureAwait(false))
                {
                    update.Transaction = dbTransaction;
                    var newValue = AddParameter(update, sql.GenerateParameterName("new_value"), protector.Protect(plainText));
                    var where = string.Join(" AND ", keyColumns.Select((keyColumn, i) =>
                        keyColumn + " = " + AddParameter(update, sql.GenerateParameterName($"key_value_{i}"), key[i])));
                    // Matching on the old value too turns the update into a no-op if the row
                    // changed after it was read, and such a row is not counted.
                    var oldValue = AddParameter(update, sql.GenerateParameterName("old_value"), storedValue);

                    update.CommandText =
                        $"UPDATE {tableName} SET {valueColumn} = {newValue} " +
                        $"WHERE {where} AND {valueColumn} = {oldValue}";

                    updated += await update.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // Reports every non-null row read, including those already current, next to the number
            // actually changed; for example, 10 rows with 7 current and 3 rewritten give 10 and 3.
            return new ReprotectedColumn(column.Table.DisplayName(), column.ValueColumn, rows.Count, updated);
        }
        finally
        {
            await context.Database.CloseConnectionAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the parameter name, so callers can put the placeholder straight into the SQL text.
    /// </summary>
    private static string AddParameter(System.Data.Common.DbCommand command, string name, object? value)
    {
        var parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        command.Parameters.Add(parameter);
        return name;
    }

    /// <summary>
    /// One column to rewrite: its table, the key columns in primary-key order, the value column,
    /// and the protector taken from its converter.
    /// </summary>
    private sealed record ProtectedColumn(
        StoreObjectIdentifier Table,
        IReadOnlyList<string> KeyColumns,
        string ValueColumn,
        ISecretProtector Protector);
}
