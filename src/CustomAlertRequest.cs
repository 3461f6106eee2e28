/*
 * Wraps a CustomAlertRequestData, exposing its fields read-only, and can run a background wait
 * that invokes a callback once the request's Expires time passes. WatchExpiry starts that wait
 * only for a positive, finite Duration. Stop cancels the instance's token source, which ends a
 * pending wait without calling the callback.
 */
namespace Torritix.TechHub.Analytics.AlertManager
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Torritix.TechHub.Common;
    using Torritix.TechHub.Common.PluginInterfaces.Analytics;
    using Torritix.TechHub.Metadata.Interfaces;
    using Torritix.TechHub.Sdk.Common.Identifiers;
    using Torritix.TechHub.Sdk.Common.Utilities.Logging;

    public sealed class CustomAlertRequest : ICustomAlertRequest
    {
        private readonly IDtpLog _log;
        private readonly CustomAlertRequestData _requestData;
        /// <summary>
        /// Holds the running watch task; set only by WatchExpiry and null when no watch was
        /// started.
        /// </summary>
        private Task _expirationTask;

        /// <summary>
        /// Cancelled by Stop and never reset, so a WatchExpiry called after Stop ends its wait at
        /// once through cancellation and never calls back.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        /// <summary>
        /// The longest wait Task.Delay takes at once (about 49.7 days).
        /// </summary>
        private static readonly TimeSpan MaxDelay = TimeSpan.FromMilliseconds(uint.MaxValue - 1);

        /// <summary>
        ///     Initialize a new instance of the <see cref="CustomAlertRequest" /> class.
        /// </summary>
        /// <param name="customAlertRequest"><see cref="CustomAlertRequestData" /> with the request data to track.</param>
        /// <param name="log">The log instance.</param>
        public CustomAlertRequest(CustomAlertRequestData customAlertRequest, IDtpLog log)
        {
            this._log = log;
            this._requestData = customAlertRequest;
        }

        /// <summary>
        ///     Gets the client application id.
        /// </summary>
        public ClientAppId ClientAppId => this._requestData.ClientAppId;

        /// <summary>
        ///     Gets the id of the datatype.
        /// </summary>
        public DatatypeId DatatypeId => this._requestData.DatatypeId;

        /// <summary>
        ///     Gets the id of the data item to request data for.
        /// </summary>
        public ItemId ItemId => this._requestData.ItemId;

        /// <summary>
        ///     Gets the id of this specific request.
        /// </summary>
        public CustomAlertRequestId RequestId => this._requestData.RequestId;

        /// <summary>
        ///     Gets when the request was received.
        /// </summary>
        public DateTimeOffset Received => this._requestData.Received;

        /// <summary>
        ///     Gets the expiration time.
        /// </summary>
        public DateTimeOffset Expires => this._requestData.Expires;

        /// <summary>
        ///     Gets the request duration.
        /// </summary>
        /// <remarks>The value will be zero to requests that don't expire or <see cref="Timeout.InfiniteTimeSpan" /> to requests that expire after the DTP service stops.</remarks>
        public TimeSpan Duration => this._requestData.Duration;

        /// <summary>
        ///     Gets alert parameters.
        /// </summary>
        public IAlertParameters Parameters => this._requestData.Parameters;

        /// <summary>
        ///     Watch the expiration time of the custom alert and invoke a callback when expired.
        /// </summary>
        /// <param name="onExpiry">Called when the custom alert request expires.</param>
        public void WatchExpiry(Func<CustomAlertRequest, Task> onExpiry)
        {
            // A null callback throws even when no watch would be started.
            ArgumentNullException.ThrowIfNull(onExpiry, nameof(onExpiry));
            // Example: a Duration of zero, InfiniteTimeSpan, MaxValue or any other negative value
            // starts no watch, so the callback never runs.
            if (this.Duration > TimeSpan.Zero && this.Duration != Timeout.InfiniteTimeSpan && this.Duration != TimeSpan.MaxValue) {
                this._expirationTask = WatchExpiryCoreAsync();

                async Task WatchExpiryCoreAsync()
                {
                    try {
                        // The wait is measured from Expires rather than Duration: Expires 30 s
                        // ahead waits 30 s, while an Expires already passed waits zero and the
                        // callback runs at once.
                        var delay = this.Expires - DateTimeOffset.UtcNow;
                        // A longer wait is taken in parts of MaxDelay.
                        for (; delay > MaxDelay; delay = this.Expires - DateTimeOffset.UtcNow) {
                            await Task.Delay(MaxDelay, this._cts.Token);
                        }
                        await Task.Delay(delay > TimeSpan.Zero ? delay : TimeSpan.Zero, this._cts.Token);
                        // The callback runs only if the wait completed without cancellation.
                        await onExpiry(this);
                    }
                    catch (OperationCanceledException ex) {
                        this._log.Warning($"The expiration watch was cancelled before the collection request could be cancelled: {ex}");
                    }
                    catch (Exception ex) {
                        this._log.Error($"An unkown exception occurred while notifying an expired collection request: {ex}");
                    }
                }
            }
        }

        /// <summary>
        ///     Stop any background monitoring activities.
        /// </summary>
        public void Stop()
        {
            // Does not wait for a callback already running; the callback receives no token, so it
            // runs to completion.
            this._cts.Cancel();
        }
    }
}
