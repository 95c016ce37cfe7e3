/*
 * Implements ICryptoService by fetching the signed-in user's access token for each call and
 * passing it, with DataProtectionScope.LocalMachine, to the ProtectData string helpers. Decryption
 * returns an empty string on empty input or on any exception, while encryption lets exceptions
 * propagate.
 */
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using MELVINIX.Common.Abstractions;
using CyviNor.Services;
using Microsoft.Extensions.Logging;
using UILib.Utils;

namespace MELVINIX.Core.Services;

public class TokenCryptoService : ICryptoService
{
    private readonly UserAccountService _userAccountService;
    private readonly ILogger _logger;

    public TokenCryptoService(UserAccountService userAccountService, ILoggerProvider loggerProvider)
    {
        ArgumentNullException.ThrowIfNull(userAccountService);
        ArgumentNullException.ThrowIfNull(loggerProvider);
        _userAccountService = userAccountService;
        _logger = loggerProvider.CreateLogger(nameof(TokenCryptoService));
    }

    public async Task<string> EncryptAsync(string data, CancellationToken token = default)
    {
        // The token is fetched on every call, not cached, so each operation uses whatever token
        // the account service returns at that moment.
        var userToken = await _userAccountService.GetUserToken(token).ConfigureAwait(false);
        return ProtectData.EncryptString(data, userToken?.AccessToken!, DataProtectionScope.LocalMachine);
    }

    public async Task<string> DecryptAsync(string encryptedData, CancellationToken token = default)
    {
        // Null, empty or whitespace input returns an empty string instead of attempting
        // decryption.
        if (string.IsNullOrWhiteSpace(encryptedData))
        {
            _logger?.LogWarning("Data is invalid or empty. {encryptedData}", encryptedData);
            return string.Empty;
        }

        try
        {
            var userToken = await _userAccountService.GetUserToken(token).ConfigureAwait(false);
            var decryptedData = ProtectData.DecryptString(encryptedData, userToken?.AccessToken!, DataProtectionScope.LocalMachine);
            return decryptedData;
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error while decrypting data. {data}", encryptedData);
        }

        // Reached only after a caught exception. The result is indistinguishable from empty input,
        // so callers cannot tell a failure from a blank value.
        return string.Empty;
    }
}
