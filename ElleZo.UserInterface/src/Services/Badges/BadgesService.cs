using System;
using System.Threading;
using System.Threading.Tasks;
using Windows.UI.Notifications;

namespace ElleZo.UserInterface.Services.Badges
{
    /// <summary>
    /// Service to keep the app icon badge up to date.
    /// Default implementation.
    /// </summary>
    public sealed class BadgesService : IBadgesService
    {
        /// <summary>
        /// Logger for this class.
        /// </summary>
        private static readonly NLog.Logger AnotarLogger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Mutex for operations to this class's properties.
        /// </summary>
        private readonly Nito.AsyncEx.AsyncMonitor mutex = new Nito.AsyncEx.AsyncMonitor();

        /// <summary>
        /// The custom badge value that should be used next.
        /// </summary>
        private BadgeValue nextBadgeValue;

        /// <summary>
        /// The custom badge value currently in effect.
        /// </summary>
        private BadgeValue currentBadgeValue;

        /// <summary>
        /// Amount of time until a renewed badge notification expires.
        /// </summary>
        private readonly TimeSpan expiration = TimeSpan.FromMinutes(2.5);

        /// <summary>
        /// Amount of time to wait before renewing a badge with nothing else to do.
        /// </summary>
        private readonly TimeSpan renewInterval = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Time reference since last time we refreshed the badge.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch lastRefreshStopwatch = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// Signals the run loop that it should update the badge value.
        /// </summary>
        private readonly Nito.AsyncEx.AsyncManualResetEvent updateBadgeEvent = new Nito.AsyncEx.AsyncManualResetEvent();

        public BadgesService()
        {
            // Started without awaiting; the loop runs for the lifetime of the instance and reports
            // its own errors.
            this.RunLoop();
        }

        /// <summary>
        /// Runs the main loop.
        /// Should only be called once from the constructor.
        /// </summary>
        private async void RunLoop()
        {
            // The first pass always writes the badge, even when the next value equals the current
            // one (both null at start).
            var forceUpdateBadge = true;
            try
            {
                while (true)
                {
                    try
                    {
                        // Reset before reading the state, so a Set from SetBadgeValue arriving
                        // after this point is still seen by the wait below and not lost.
                        this.updateBadgeEvent.Reset();
                        using (await this.mutex.EnterAsync(CancellationToken.None).ConfigureAwait(false))
                        {
                            var updater = BadgeUpdateManager.CreateBadgeUpdaterForApplication();
                            if (updater != null)
                            {
                                // Rewrite on a value change, or when a minute has passed, so the
                                // badge is renewed well before its 2.5 minute expiry and never
                                // lapses while the app runs.
                                if (forceUpdateBadge || this.lastRefreshStopwatch.Elapsed >= this.renewInterval || !object.Equals(this.nextBadgeValue, this.currentBadgeValue))
                                {
                                    forceUpdateBadge = false;
                                    this.lastRefreshStopwatch.Restart();

                                    this.currentBadgeValue = this.nextBadgeValue;
                                    // A null value (BadgeValues.None) clears the badge rather than
                                    // sending a glyph notification.
                                    if (this.currentBadgeValue is null)
                                    {
                                        updater.Clear();
                                    }
                                    else
                                    {
                                        var badgeXml = BadgeUpdateManager.GetTemplateContent(BadgeTemplateType.BadgeGlyph);

                                        var badgeElement = badgeXml.SelectSingleNode("/badge") as Windows.Data.Xml.Dom.XmlElement;
                                        if (badgeElement != null)
                                        {
                                            badgeElement.SetAttribute("value", this.currentBadgeValue.Value);
                                            // The expiration removes the badge if renewal stops,
                                            // for example when the process exits, so a stale state
                                            // is not left showing.
                                            var badgeNotification = new BadgeNotification(badgeXml)
                                            {
                                                ExpirationTime = DateTimeOffset.Now.Add(this.expiration),
                                            };
                                            updater.Update(badgeNotification);
                                        }
                                    }
                                }
                            }
                        }

                        using (var cancellationSource = new CancellationTokenSource())
                        {
                            try
                            {
                                var linkedCancellationToken = cancellationSource.Token;
                                // Wakes on whichever comes first: a new value being set, or the
                                // renew interval running out.
                                await Task.WhenAny(
                                    this.updateBadgeEvent.WaitAsync(linkedCancellationToken),
                                    Task.Delay(this.renewInterval, linkedCancellationToken))
                                    .ConfigureAwait(false);
                            }
                            finally
                            {
                                // Cancels whichever wait did not finish, so the event wait or
                                // delay does not linger once the loop moves on.
                                cancellationSource.Cancel();
                            }
                        }
                    }
                    catch (Exception updateException)
                    {
                        AnotarLogger.ErrorException("Method: 'Void RunLoop()'. Line: ~111. " + "Unhandled exception when attempting to update badge", updateException);
                        // Backs off 30 seconds after a failure so a persistent error does not spin
                        // the loop or flood the log.
                        await Task.Delay(TimeSpan.FromSeconds(30)).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception runLoopError)
            {
                AnotarLogger.FatalException("Method: 'Void RunLoop()'. Line: ~123. " + "Unhandled exception", runLoopError);
            }
        }

        /// <inheritdoc />
        public async ValueTask SetBadgeValue(BadgeValue badgeValue, CancellationToken cancellationToken)
        {
            using (await this.mutex.EnterAsync(cancellationToken).ConfigureAwait(false))
            {
                // Only records the wanted value; the run loop applies it, so callers never touch
                // the badge API directly.
                this.nextBadgeValue = badgeValue;
                this.updateBadgeEvent.Set();
            }
        }
    }
}
