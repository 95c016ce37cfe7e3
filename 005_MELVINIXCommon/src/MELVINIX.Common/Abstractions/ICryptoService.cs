/*
 * Declares an asynchronous, cancellable contract for encrypting a string and decrypting it back.
 */
using System.Threading.Tasks;

namespace MELVINIX.Common.Abstractions;

public interface ICryptoService
{
    Task<string> EncryptAsync(string data, CancellationToken token);
    Task<string> DecryptAsync(string encryptedData, CancellationToken token);
}
