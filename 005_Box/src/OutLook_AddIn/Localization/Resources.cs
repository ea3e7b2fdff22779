/*
 * Lazily creates one ResourceManager over this assembly's embedded Localization.Resources strings
 * and caches it for later lookups.
 */
namespace Box.OutLook_AddIn.Localization
{
    using System.Resources;

    /// <summary>
    /// The add-in's strings (Localization/Resources.resx), looked up by key through CommonFunctions.GetString.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    // The base name must equal the embedded resource's qualified name, or lookups
                    // throw MissingManifestResourceException.
                    resourceMan = new ResourceManager("Box.OutLook_AddIn.Localization.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
