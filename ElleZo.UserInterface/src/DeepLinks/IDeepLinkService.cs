using System.Threading.Tasks;

namespace ElleZo.UserInterface.DeepLinks
{
    public interface IDeepLinkService
    {
        /// <summary>
        /// Opens the profile editor filled in from the link.
        /// </summary>
        ValueTask HandleDeepLink(DeepLinkResult deepLinkResult);
    }
}
