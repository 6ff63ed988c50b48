using System.Threading;
using System.Threading.Tasks;

namespace ElleZo.UserInterface.Services.Badges
{
    /// <summary>
    /// Service to keep the app icon badge up to date.
    /// </summary>
    public interface IBadgesService
    {
        /// <summary>
        /// Sets the badge to show; <see cref="BadgeValues.None"/> clears it.
        /// </summary>
        ValueTask SetBadgeValue(BadgeValue badgeValue, CancellationToken cancellationToken);
    }
}
