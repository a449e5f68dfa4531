using System;
using System.Drawing;
using System.Windows.Forms;


namespace Obvirio.Telvivex.Util
{
    internal class ImageConverter
    {
        public static stdole.IPictureDisp Convert(Image image)
        {
            return _ImageConverter.Convert(image);
        }

        /// <summary>
        /// Inherits from AxHost to allow us to access GetIPictureDispFromPicture, which
        /// converts a System.Drawing.Image into an IPictureDisp.
        /// </summary>
        private class _ImageConverter : AxHost
        {
            /// <summary>
            /// Private so no instance is ever created; the class exists only to reach AxHost's
            /// protected static GetIPictureDispFromPicture, so no CLSID is passed.
            /// </summary>
            private _ImageConverter() : base(null) { }

            public static stdole.IPictureDisp Convert(Image image)
            {
                //returns an IPictureDisp object (stdole standard type library)
                try
                {
                    return (stdole.IPictureDisp)AxHost.GetIPictureDispFromPicture(image);
                }
                catch (NotImplementedException)
                {
                    // Without OLE (Mono) there is no picture; the control shows none.
                    return null;
                }
            }
        }
    }
}
