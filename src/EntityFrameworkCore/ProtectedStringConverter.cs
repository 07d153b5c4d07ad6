using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Elladex.SecretProtection.EntityFrameworkCore;

/// <summary>
/// Stores a string in the protector's protected form and reads it back as plain text.
/// </summary>
public class ProtectedStringConverter(ISecretProtector protector)
    : ValueConverter<string, string>(value => protector.Protect(value), value => protector.Unprotect(value))
{
    public ISecretProtector Protector { get; } = protector;
}
