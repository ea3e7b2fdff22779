namespace Box.OutLook_AddIn.Properties
{
    using System.Resources;

    /// <summary>
    /// The add-in's images and ribbon XML (Properties/Resources.resx): images are looked up by key
    /// through CommonFunctions.GetObject, the three ribbons by BoxRibbon.GetCustomUI.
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
                    resourceMan = new ResourceManager("Box.OutLook_AddIn.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>The picture shown in the settings until the user's own has loaded.</summary>
        internal static System.Drawing.Bitmap options_account_icon
        {
            get { return (System.Drawing.Bitmap)ResourceManager.GetObject("options_account_icon"); }
        }

        /// <summary>The ribbon of a mail being written.</summary>
        internal static string BoxRibbon_Compose
        {
            get { return ResourceManager.GetString("BoxRibbon_Compose"); }
        }

        /// <summary>The ribbon of a received mail opened in its own window.</summary>
        internal static string BoxRibbon_Read
        {
            get { return ResourceManager.GetString("BoxRibbon_Read"); }
        }

        /// <summary>The main window's ribbon and the attachment context menu.</summary>
        internal static string BoxRibbon_Preview
        {
            get { return ResourceManager.GetString("BoxRibbon_Preview"); }
        }
    }
}
