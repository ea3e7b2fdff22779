namespace Box.OutLook_AddIn
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// Convert between different Image formats.
    /// </summary>
    public sealed class ConvertImage : AxHost
    {
        /// <summary>
        /// Prevents a default instance of the ConvertImage class from being created.
        /// </summary>
        private ConvertImage()
            : base(null)
        {
        }

        /// <summary>
        /// API Call to MS Office
        /// </summary>
        /// <param name="image">Image to convert.</param>
        /// <returns>Converted Ipicture.</returns>
        public static stdole.IPictureDisp Convert(Image image)
        {
             // AxHost.GetIPictureDispFromPicture is protected, so this wrapper is the public route
             // to it; the private constructor means the class exists only as a subclass, never as
             // an instance.
             return (stdole.IPictureDisp)AxHost.GetIPictureDispFromPicture(image);
        }
    }
}
