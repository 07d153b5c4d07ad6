/*
 * Reports, for each table and column, how many stored values one reprotect pass read and how many
 * it rewrote.
 */
namespace Elladex.SecretProtection.EntityFrameworkCore;

public sealed record ReprotectedColumn(string Table, string Column, int RowsRead, int RowsUpdated);
