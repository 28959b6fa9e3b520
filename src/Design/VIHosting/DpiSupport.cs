using System.Windows;
using System.Windows.Media;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design.VIHosting
{
    /// <summary>
    /// Converts between WPF device-independent units (1/96 inch) and physical pixels, using the
    /// horizontal scale of the visual's presentation source.
    /// </summary>
    internal static class DpiSupport
    {
        /// <summary>
        /// Gets the visual DPI scaling.  1 Device Independent Unit = 1/96th inch
        /// </summary>        
        public static double GetDpiScaling(this Visual visual)
        {
            PresentationSource presentationSource = PresentationSource.FromVisual(visual);
            // M11 is the horizontal device scale. For example, 144 DPI gives 1.5. A visual that
            // isn't connected to a presentation source falls back to 1, which means no scaling.
            return presentationSource != null ? presentationSource.CompositionTarget.TransformToDevice.M11 : 1;
        }

        /// <summary>
        /// Converts device independent units (DIU - 1/96th inch) to pixels based off DPI scaling.
        /// </summary>        
        public static double ConvertDeviceIndependentUnitsToPixels(Visual visual, double deviceIndependentUnits)
        {
            double dpiScaling = GetDpiScaling(visual);
            // For example, 100 DIU at a scale of 1.5 gives 150 pixels.
            return deviceIndependentUnits * dpiScaling;
        }

        /// <summary>
        /// Converts pixels to device independent units (DIU - 1/96th inch) based off DPI scaling.
        /// </summary>        
        public static double ConvertPixelsToDeviceIndependentUnits(Visual visual, double pixels)
        {
            double dpiScaling = GetDpiScaling(visual);
            // For example, 150 pixels at a scale of 1.5 gives 100 DIU. Without a presentation
            // source the value is returned unchanged.
            return pixels / dpiScaling;
        }
    }
}
