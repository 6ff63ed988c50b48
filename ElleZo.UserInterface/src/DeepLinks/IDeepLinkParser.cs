namespace ElleZo.UserInterface.DeepLinks
{
    public interface IDeepLinkParser
    {
        /// <summary>
        /// Reads an <c>ellezo://configuration?...</c> link; false for any other text.
        /// </summary>
        bool TryParseDeepLink(string text, out DeepLinkResult result);
    }
}
