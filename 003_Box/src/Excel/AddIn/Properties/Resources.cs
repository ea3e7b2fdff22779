namespace Box.Excel.AddIn.Properties
{
    using System.Resources;

    /// <summary>
    /// The add-in's images (Properties/Resources.resx), looked up by key through CommonFunctions.GetObject.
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
                    resourceMan = new ResourceManager("Box.Excel.AddIn.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
