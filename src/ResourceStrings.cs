using System.Resources;

namespace EnterpriseInstaller
{
    /// <summary>
    /// The texts of the user interface, from Strings.resx
    /// </summary>
    internal static class ResourceStrings
    {
        private static readonly ResourceManager resourceManager = new ResourceManager("EnterpriseInstaller.Strings", typeof(ResourceStrings).Assembly);

        /// <summary>
        /// Returns the text of the key
        /// </summary>
        public static string LoadString(string key)
        {
            return resourceManager.GetString(key);
        }
    }
}
