/*
 * Each test runs against its own SQLite file in a per-test temp folder. The context maps both
 * Account string columns through the converter and lets a test reshape that mapping. TestProtector
 * writes readable "enc:key:base64" forms, so expected raw contents come from calling Protect after
 * switching Key. RawAsync reads the stored strings with SQL, while SecretsAsync reads them
 * decrypted through EF Core. Both use the same row order, so the two lists line up.
 */
using System.Security.Cryptography;
using System.Text;
using Elladex.SecretProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Xunit;

namespace Elladex.SecretProtection.Tests;

public sealed class SecretProtectionTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder, which Dispose
    /// deletes.
    /// </summary>
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory();
    /// <summary>
    /// Setting Key registers "old", so values written before a later switch to "new" can still be
    /// read.
    /// </summary>
    private readonly TestProtector protector = new() { Key = "old" };

    public void Dispose() => folder.Delete(recursive: true);

    [Fact]
    public async Task Saves_the_protected_form_and_reads_back_the_plain_text()
    {
        await using var db = await CreateAsync(new Account { TenantId = 1, Id = 1, Secret = "s3cret" });

        Assert.Equal([protector.Protect("s3cret")], await RawAsync(db, "Secret"));
        Assert.Equal(["s3cret"], await SecretsAsync(db));
    }

    [Fact]
    public async Task Rewrites_old_key_and_plain_text_values_under_the_current_key_once()
    {
        await using var db = await CreateAsync(
            new Account { TenantId = 1, Id = 1, Secret = "a" },
            new Account { TenantId = 1, Id = 2 },
            new Account { TenantId = 2, Id = 1, Secret = "b" });
        // This raw insert bypasses the converter, leaving a plain-text value for the reprotect
        // pass to find.
        await db.Database.ExecuteSqlAsync($"INSERT INTO Account (TenantId, Id, Secret) VALUES (3, 1, {"plain"})");
        protector.Key = "new";

        // Note is null in every row, so it reports 0 and 0. Secret holds 3 non-null values: two
        // under "old" and one plain. The row with TenantId 1 and Id 2 holds null and is not
        // counted.
        Assert.Equal([new("Account", "Note", 0, 0), new("Account", "Secret", 3, 3)], await db.ReprotectSecretsAsync());
        Assert.Equal([protector.Protect("a"), null, protector.Protect("b"), protector.Protect("plain")], await RawAsync(db, "Secret"));
        Assert.Equal(["a", null, "b", "plain"], await SecretsAsync(db));
        // A second pass finds all three values already under "new", so it reads 3 and updates 0.
        Assert.Equal([new("Account", "Note", 0, 0), new("Account", "Secret", 3, 0)], await db.ReprotectSecretsAsync());
    }

    [Fact]
    public async Task A_value_that_does_not_decrypt_rolls_back_its_column_only()
    {
        await using var db = await CreateAsync(new Account { TenantId = 1, Id = 1, Note = "n", Secret = "s" });
        // The key "lost" was never set, so Unprotect throws for this row.
        await db.Database.ExecuteSqlAsync($"INSERT INTO Account (TenantId, Id, Secret) VALUES (1, 2, {"enc:lost:AA=="})");
        var secrets = await RawAsync(db, "Secret");
        protector.Key = "new";

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => db.ReprotectSecretsAsync());
        // The message names the table, the column and the key values of the failing row.
        Assert.Contains("Account.Secret, строка 1, 2", error.Message);
        // Note was rewritten under "new" and kept, while Secret below keeps its old contents.
        Assert.Equal([protector.Protect("n"), null], await RawAsync(db, "Note"));
        Assert.Equal(secrets, await RawAsync(db, "Secret"));
    }

    [Fact]
    public async Task Refuses_json_keyless_and_unmapped_columns_before_any_row_is_touched()
    {
        // Mapping Secret to a json column type must be refused before Note is rewritten.
        await using (var db = await CreateAsync(account => account.Property(a => a.Secret).HasColumnType("json"),
                         new Account { TenantId = 1, Id = 1, Note = "n" }))
        {
            var notes = await RawAsync(db, "Note");
            protector.Key = "new";
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.ReprotectSecretsAsync());
            Assert.Equal(notes, await RawAsync(db, "Note"));
        }

        // Two more mappings are refused: one with no key and one mapped to a view. refused.db
        // never gets its tables created.
        foreach (var refused in new Action<EntityTypeBuilder<Account>>[] { a => a.HasNoKey(), a => a.ToView("Accounts") })
        {
            await using var db = new TestContext(Path.Combine(folder.FullName, "refused.db"), protector, refused);
            await Assert.ThrowsAsync<InvalidOperationException>(() => db.ReprotectSecretsAsync());
        }
    }

    private Task<TestContext> CreateAsync(params Account[] accounts) => CreateAsync(_ => { }, accounts);

    private async Task<TestContext> CreateAsync(Action<EntityTypeBuilder<Account>> configure, params Account[] accounts)
    {
        var db = new TestContext(Path.Combine(folder.FullName, "secrets.db"), protector, configure);
        await db.Database.EnsureCreatedAsync();
        db.AddRange(accounts);
        await db.SaveChangesAsync();
        // Clearing the tracker makes later queries materialize rows from stored values rather than
        // from the tracked instances.
        db.ChangeTracker.Clear();
        return db;
    }

    private static Task<List<string?>> RawAsync(DbContext db, string column)
    {
        // EF Core maps a scalar SqlQueryRaw result from a column named Value, hence the alias.
        var sql = $"SELECT {column} AS Value FROM Account ORDER BY TenantId, Id";
        return db.Database.SqlQueryRaw<string?>(sql).ToListAsync();
    }

    private static Task<List<string?>> SecretsAsync(DbContext db) =>
        db.Set<Account>().AsNoTracking().OrderBy(a => a.TenantId).ThenBy(a => a.Id).Select(a => a.Secret).ToListAsync();
}

public sealed class Account
{
    public int TenantId { get; set; }
    public int Id { get; set; }
    public string? Note { get; set; }
    public string? Secret { get; set; }
}

/// <summary>
/// The caller's context. Each instance builds its own model, so a test's mapping and protector are used.
/// </summary>
internal sealed class TestContext(string path, ISecretProtector protector, Action<EntityTypeBuilder<Account>> configure)
    : DbContext
{
    /// <summary>
    /// With service provider caching off, each instance gets its own model cache, so
    /// OnModelCreating runs again with this instance's protector and configure.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options) =>
        options.UseSqlite($"Data Source={path};Pooling=False").EnableServiceProviderCaching(false);

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        var account = modelBuilder.Entity<Account>();
        // The composite key matches the TenantId, Id order used by both read helpers.
        account.HasKey(a => new { a.TenantId, a.Id });
        foreach (var name in new[] { nameof(Account.Note), nameof(Account.Secret) })
            account.Property(name).HasConversion(new ProtectedStringConverter(protector));
        // configure runs last, so a test can override the key or the column mapping set above.
        configure(account);
    }
}

/// <summary>
/// Stores "enc:key:base64"; a key that has been current can be read, any other throws.
/// </summary>
internal sealed class TestProtector : ISecretProtector
{
    private readonly HashSet<string> keys = [];

    public string Key
    {
        get;
        // Every key ever assigned is kept; the "" initializer sets the field directly and is never
        // added.
        set => keys.Add(field = value);
    } = "";

    /// <summary>
    /// This is plain Base64, not encryption: Key "new" and "a" give "enc:new:YQ==".
    /// </summary>
    public string Protect(string plainText) => $"enc:{Key}:{Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText))}";

    public string Unprotect(string protectedValue)
    {
        var parts = protectedValue.Split(':');
        // Any key that has ever been current is accepted, and the key name has no other effect on
        // the result.
        return keys.Contains(parts[1])
            ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]))
            : throw new CryptographicException($"Ключ {parts[1]} неизвестен.");
    }

    public bool IsProtected(string storedValue) => storedValue.StartsWith("enc:");

    public bool IsProtectedWithCurrentKey(string storedValue) => storedValue.StartsWith($"enc:{Key}:");
}
