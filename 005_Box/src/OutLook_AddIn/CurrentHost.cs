namespace Box.OutLook_AddIn
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Convert between different Image formats.
    /// </summary>
    public class CurrentHost : AxHost
    {
        /// <summary>
        /// Initializes a new instance of the CurrentHost class.
        /// </summary>
        public CurrentHost()
            : base("59EE46BA-677D-4d20-BF10-8D8067CB8B33")
        {
        }

        /// <summary>
        /// API Call to MS Office
        /// </summary>
        /// <param name="image">image to convert</param>
        /// <returns>return the converted Ipicture</returns>
        public static stdole.IPictureDisp GetIPictureDispFromPicture(Image image)
        {
            // Exposes the protected AxHost.GetIPictureDispFromPicture as a static call, so
            // converting an image needs no instance of this control and never uses the class
            // identifier passed to the constructor.
            return (stdole.IPictureDisp)AxHost.GetIPictureDispFromPicture(image);
        }
    }
}
