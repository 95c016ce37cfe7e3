/*
 * Template for handling messages from embedded web content. HandleAsync deserializes the JSON into
 * a payload, has the subclass decrypt it, validates its URL and the user's product access, and
 * then hands it to the subclass, stopping at the first failing step and logging any exception. A
 * decryption failure while no user is signed in is kept in a thread-safe flag, and the window is
 * brought forward. The deferred failure message is shown once a later product access change finds
 * a user present. The constructor subscribes to ProductAccessChanged, and Dispose removes that
 * subscription.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using MELVINIX.Common.Enums;
using MELVINIX.Core.Common.Interface;
using CyviNor.Services;
using CyviNor.Utils;
using Microsoft.Extensions.Logging;
using UILib.Utils;
using static UILib.Utils.Guard;
using VpnSDK.DTO;
using MELVINIX.Core.Common.Utils;

namespace MELVINIX.Core.Core;

/// <summary>
/// Base class that centralizes the logic for decrypting, validating
/// and processing web messages from embedded web content.
/// </summary>
public abstract class WebMessageHandlerBase : IWebMessageHandler, IDisposable
{
    #region Private Fields

    private readonly UserAccountService _userAccountService; // User authorization service
    /// <summary>
    /// Stored as an int, 0 or 1, so Interlocked can read and write it atomically across threads.
    /// </summary>
    private int _hasPendingFailureNotification;              // Flag indicating whether to display the failure message after user authentication
    private bool _disposed;

    #endregion

    #region Constructor

    /// <summary>
    /// A null service is rejected before subscribing; the subscription lets the service reference
    /// this handler until Dispose.
    /// </summary>
    protected WebMessageHandlerBase(UserAccountService userAccountService)
    {
        Requires.NotNull(userAccountService, nameof(userAccountService));

        _userAccountService = userAccountService;
        _userAccountService.ProductAccessChanged += OnProductAccessChanged;
    }

    #endregion

    #region Public Members

    /// <summary>
    /// Subclasses must override this, because ValidatePayLoad reads it, and the base getter's
    /// NotSupportedException would be caught and logged by HandleAsync.
    /// </summary>
    public virtual ProductAccess ProductAccess { get => throw new NotSupportedException(); }

    #endregion

    #region Protected Properties

    protected ILogger Logger { get; set; }

    protected bool HasPendingFailureNotification
    {
        // CompareExchange with equal comparand and value is an atomic read that never changes the
        // field.
        get => Interlocked.CompareExchange(ref _hasPendingFailureNotification, 0, 0) == 1;
        set => Interlocked.Exchange(ref _hasPendingFailureNotification, value ? 1 : 0);
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Processes a message received from the web content.
    /// </summary>
    public virtual async Task HandleAsync(JsonElement data)
    {
        try
        {
            Logger?.LogDebug("Processing web message...");

            // Each step returns early on failure, so ProcessOperationAsync only sees payloads that
            // were deserialized, decrypted and validated.
            var payload = DeserializePayload(data);

            if (payload == null)
            {
                Logger?.LogWarning("Invalid web message");
                return;
            }

            var isDecrypted = await DecryptPayloadAsync(payload);

            if (!isDecrypted)
            {
                HandleDecryptionFailure(payload);
                return;
            }

            var isValid = ValidatePayLoad(payload);

            if (!isValid)
            {
                Logger?.LogWarning("Validation failed.");
                return;
            }

            await ProcessOperationAsync(payload);
        }
        catch (Exception exception)
        {
            // Exceptions from any step, subclass overrides included, end here and are not
            // rethrown.
            Logger?.LogError(exception, "Error while processing payload");
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;

        if (disposing)
        {
            _userAccountService.ProductAccessChanged -= OnProductAccessChanged;
        }

        _disposed = true;
    }

    /// <summary>
    /// Handles the case where decryption has failed.
    /// Warns if the user is not logged in and shows notification if needed.
    /// </summary>
    protected virtual void HandleDecryptionFailure(IWebPayload payload)
    {
        Logger?.LogWarning("Cannot process the request as the decryption failed");

        // With a user present the message shows at once; otherwise it waits until
        // OnProductAccessChanged sees a signed-in user.
        if (_userAccountService.User is not null)
        {
            ShowFailureMessage();
        }
        else
        {
            HasPendingFailureNotification = true;

            UIHelper.RunOnDisplayThread(() =>
            {
                WindowHelper.BringToForeground();
            });
        }
    }

    /// <summary>
    /// Performs validation on the decrypted payload and shows notification if needed.
    /// </summary>
    protected virtual bool ValidatePayLoad(IWebPayload payload)
    {
        // An invalid URL shows the failure message, while missing access is only logged, without a
        // notice.
        if (!DomainUtility.IsValidUrl(payload.Url))
        {
            Logger?.LogWarning("Decrypted URL is not a valid URL");

            ShowFailureMessage();
            return false;
        }

        if (!_userAccountService.HasAccess(ProductAccess))
        {
            Logger?.LogInformation("User does not have enough rights to access {access}", ProductAccess);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Decrypts the encrypted data string using the current user's token.
    /// </summary>
    protected virtual async Task<string> DecryptDataAsync(string encryptedData, CancellationToken token)
    {
        try
        {
            // ConfigureAwait(false) lets the rest of this method continue on any thread, not the
            // captured context.
            var userToken = await _userAccountService
                .GetUserToken(token)
                .ConfigureAwait(false);

            // When no token is returned, a null AccessToken is passed as is; decryption uses the
            // machine-wide DPAPI scope, and any exception is logged and becomes an empty result.
            var decryptedData = ProtectData.DecryptString(encryptedData, userToken?.AccessToken, DataProtectionScope.LocalMachine);
            return decryptedData;
        }
        catch (Exception exception)
        {
            Logger?.LogError(exception, "Error while decrypting data. {data}", encryptedData);
        }

        return string.Empty;
    }

    protected virtual void ShowFailureMessage() { }

    #endregion

    #region Abstract Members

    /// <summary>
    /// Return null for unrecognized data; HandleAsync then logs a warning and stops.
    /// </summary>
    protected abstract IWebPayload DeserializePayload(JsonElement data);
    protected abstract Task ProcessOperationAsync(IWebPayload payload);
    /// <summary>
    /// Return false to go to HandleDecryptionFailure; ValidatePayLoad next checks payload.Url, so
    /// the decrypted URL must be in place there.
    /// </summary>
    protected abstract Task<bool> DecryptPayloadAsync(IWebPayload payload);

    #endregion

    #region Private Members

    private void OnProductAccessChanged(object sender, ProductAccess e)
    {
        // The flag is cleared only after the message is shown; with no user yet, it stays set for
        // a later change.
        if (_userAccountService.User != null && HasPendingFailureNotification)
        {
            ShowFailureMessage();

            HasPendingFailureNotification = false;
        }
    }

    #endregion
}
