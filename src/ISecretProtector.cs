/*
 * Protects and unprotects strings, and tells whether a stored value uses the current key.
 */
namespace Elladex.SecretProtection;

public interface ISecretProtector
{
    string Protect(string plainText);
    string Unprotect(string protectedValue);
    bool IsProtected(string storedValue);
    bool IsProtectedWithCurrentKey(string storedValue);
}
