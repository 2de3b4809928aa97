using System;
using DalbeNia.Emvvm.Enums;

namespace DalbeNia.Emvvm.Models
{
    /// <summary>
    /// Measures of the device's screen and of the app's window on it, with the sizes derived from
    /// them. Pixel sizes are physical pixels; virtual sizes are pixels divided by the scale factor.
    /// </summary>
    public class Screen
    {
        /// <summary>Current orientation.</summary>
        public ScreenOrientation Orientation { get; set; }

        /// <summary>Horizontal pixels per inch.</summary>
        public double RawDpiX { get; set; }

        /// <summary>Vertical pixels per inch.</summary>
        public double RawDpiY { get; set; }

        /// <summary>Width of the app's window, in pixels.</summary>
        public double Width { get; set; }

        /// <summary>Height of the app's window, in pixels.</summary>
        public double Height { get; set; }

        /// <summary>Width of the whole display, in pixels.</summary>
        public double MaxWidth { get; set; }

        /// <summary>Height of the whole display, in pixels.</summary>
        public double MaxHeight { get; set; }

        /// <summary>Pixels per virtual unit; 1 when unknown.</summary>
        public double ScaleFactor { get; set; } = 1;

        private double Scale => ScaleFactor > 0 ? ScaleFactor : 1;

        /// <summary>Diagonal of the display in inches, 0 while the density is unknown.</summary>
        public double DiagonalScreenSizeInInches =>
            RawDpiX > 0 && RawDpiY > 0 ? Math.Sqrt(Math.Pow(MaxWidth / RawDpiX, 2) + Math.Pow(MaxHeight / RawDpiY, 2)) : 0;

        /// <summary>Width of the app's window in inches, 0 while the density is unknown.</summary>
        public double HorizontalAppSizeInInches => RawDpiX > 0 ? Width / RawDpiX : 0;

        /// <summary>Window width in virtual units.</summary>
        public double VirtualWidth => Width / Scale;

        /// <summary>Window height in virtual units.</summary>
        public double VirtualHeight => Height / Scale;

        /// <summary>Display width in virtual units.</summary>
        public double VirtualMaxWidth => MaxWidth / Scale;

        /// <summary>Pixels in the app's window.</summary>
        public double Pixels => Width * Height;
    }
}
