/*
 * Sets up a fresh SQLite file and stores two secrets through EF Core, so they are encrypted under
 * the first key. It also inserts one raw plain-text row that the converter never sees. A second
 * key is then made current on the same shared protector. The second context rewrites the stored
 * values and prints three things: the per-column report, the raw stored strings, and the decrypted
 * values.
 */
using System.Security.Cryptography;
using System.Text;
using Elladex.SecretProtection;
using Elladex.SecretProtection.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

var protector = new AesGcmProtector();
protector.AddKey("key-1");
var path = Path.Combine(Path.GetTempPath(), "KeyRotation.db");
// A leftover database from an earlier run is removed, so EnsureCreatedAsync builds new tables;
// File.Delete does nothing when the file is absent.
File.Delete(path);

await using (var db = new VaultContext(path, protector))
{
    await db.Database.EnsureCreatedAsync();
    db.Secrets.AddRange(new Secret { Value = "database password" }, new Secret { Value = "api token" });
    await db.SaveChangesAsync();
    // Raw SQL skips the value converter, so this row is stored as unprotected text; the
    // interpolated value is sent as a parameter.
    await db.Database.ExecuteSqlAsync($"INSERT INTO Secrets (Value) VALUES ({"plain text"})");
}

// key-1 stays in the dictionary, so values written under it still decrypt; only Protect switches
// to key-2.
protector.AddKey("key-2");

await using (var db = new VaultContext(path, protector))
{
    foreach (var column in await db.ReprotectSecretsAsync())
        Console.WriteLine(column);
    // This query bypasses the converter, so it prints the stored "enc:key-2:..." forms.
    foreach (var stored in await db.Database.SqlQuery<string>($"SELECT Value FROM Secrets ORDER BY Id").ToListAsync())
        Console.WriteLine(stored);
    // Reading through the entity runs Unprotect, so these lines print plain text.
    foreach (var secret in await db.Secrets.OrderBy(secret => secret.Id).ToListAsync())
        Console.WriteLine(secret.Value);
}

public sealed class Secret
{
    public int Id { get; set; }
    public string Value { get; set; } = "";
}

public sealed class VaultContext(string path, ISecretProtector protector) : DbContext
{
    public DbSet<Secret> Secrets => Set<Secret>();

    protected override void OnConfiguring(DbContextOptionsBuilder options) =>
        options.UseSqlite($"Data Source={path};Pooling=False");

    protected override void OnModelCreating(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<Secret>().Property(secret => secret.Value).HasConversion(new ProtectedStringConverter(protector));
}

/// <summary>
/// The caller's protector: "enc:key name:base64(nonce, tag, ciphertext)", AES-GCM under named random keys.
/// </summary>
public sealed class AesGcmProtector : ISecretProtector
{
    private const int NonceSize = 12, TagSize = 16;
    private readonly Dictionary<string, byte[]> keys = [];
    /// <summary>
    /// Stays empty until AddKey runs, and Protect looks up keys[current], so AddKey must be called
    /// first.
    /// </summary>
    private string current = "";

    /// <summary>Makes a new random key and makes it current.</summary>
    public void AddKey(string name)
    {
        keys[name] = RandomNumberGenerator.GetBytes(32);
        current = name;
    }

    public string Protect(string plainText)
    {
        var plain = Encoding.UTF8.GetBytes(plainText);
        // The layout is nonce, then tag, then ciphertext; "abc" gives 12 + 16 + 3 = 31 bytes,
        // which is 44 Base64 characters.
        var data = new byte[NonceSize + TagSize + plain.Length];
        RandomNumberGenerator.Fill(data.AsSpan(0, NonceSize));
        using var aes = new AesGcm(keys[current], TagSize);
        aes.Encrypt(data.AsSpan(0, NonceSize), plain, data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize));
        return $"enc:{current}:{Convert.ToBase64String(data)}";
    }

    public string Unprotect(string protectedValue)
    {
        // The value is split on ':' into prefix, key name and Base64, so key names must not
        // contain ':'.
        var parts = protectedValue.Split(':');
        if (!keys.TryGetValue(parts[1], out var key))
            throw new CryptographicException($"Ключ {parts[1]} неизвестен.");

        var data = Convert.FromBase64String(parts[2]);
        var plain = new byte[data.Length - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        // A wrong key or an altered value fails the tag check and throws a CryptographicException.
        aes.Decrypt(data.AsSpan(0, NonceSize), data.AsSpan(NonceSize + TagSize), data.AsSpan(NonceSize, TagSize), plain);
        return Encoding.UTF8.GetString(plain);
    }

    public bool IsProtected(string storedValue) => storedValue.StartsWith("enc:");

    /// <summary>
    /// Unlike IsProtected, this also tells apart values that still need rewriting under the newest
    /// key.
    /// </summary>
    public bool IsProtectedWithCurrentKey(string storedValue) => storedValue.StartsWith($"enc:{current}:");
}
