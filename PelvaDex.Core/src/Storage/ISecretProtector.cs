namespace PelvaDex.Core.Storage;

/// <summary>Protects secrets at rest.</summary>
public interface ISecretProtector
{
    string Protect(string plaintext);
    /// <summary>
    /// This takes a value returned by Protect and gives back its plaintext.
    /// </summary>
    string Unprotect(string stored);
}
