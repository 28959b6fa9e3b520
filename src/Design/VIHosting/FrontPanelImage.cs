using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design.VIHosting
{
    /// <summary>
    /// Image that shows a copy of the native front-panel window, refreshed by calling Redraw.
    /// </summary>
    class FrontPanelImage : Image
    {
        private bool _firstRender = true;
        private int _imageWidth;
        private int _imageHeight;
        private WriteableBitmap _panelImage;

        [DllImport("NationalInstruments.VIHost.Interop.dll")]
        private static extern int GetWindowSize(IntPtr window, out int width, out int height);

        [DllImport("NationalInstruments.VIHost.Interop.dll")]
        private static extern bool ShouldPaint(IntPtr window);

        [DllImport("NationalInstruments.VIHost.Interop.dll")]
        private static extern unsafe int GetWindowBitmap(IntPtr window, int width, int height, void* img_ptr);

        /// <summary>
        /// Resizes the image if needed and paints the front panel of the VI.
        /// This is where WriteableBitmap writes are synchronized with rendering thread drawing of the image.
        /// Rendering typically happens after the end of this method when control passes back to the WPF message queue.
        /// </summary>
        /// <param name="panelHwnd"></param>
        public unsafe void Redraw(IntPtr panelHwnd)
        {
            // Avoid expensive bitmap copy between front panel and image if we don't need to
            if (!ShouldPaint(panelHwnd) && !_firstRender)
            {
                return;
            }

            // Get the VI's front panel window bitmap to copy in to the image
            int width, height;
            GetWindowSize(panelHwnd, out width, out height);

            if (_firstRender || width != _imageWidth || height != _imageHeight)
            {
                // SetImageSize ignores a zero width or height, so a hidden or minimized panel
                // keeps the previous bitmap.
                SetImageSize(width, height);
            }

            // Copy the VI front panel rendering in to our image buffer for WPF to display
            if (_panelImage != null)
            {
                try
                {
                    _panelImage.Lock();

                    IntPtr backBuffer = _panelImage.BackBuffer;
                    // The Bgr32 back buffer is width*4 bytes per row, e.g. 400x300 needs 480000
                    // bytes; the native copy writes into it using the size just read.
                    GetWindowBitmap(panelHwnd, width, height, backBuffer.ToPointer());

                    // Specify the area of the bitmap that changed.
                    _panelImage.AddDirtyRect(new Int32Rect(0, 0, _imageWidth, _imageHeight));
                }
                finally
                {
                    _panelImage.Unlock();
                }

                // Next WPF rendering should display the image updated above
                if (_firstRender)
                {
                    _firstRender = false;
                    // Source is only set once per bitmap; SetImageSize resets _firstRender so a
                    // new bitmap is attached after a resize.
                    Source = _panelImage;
                }
            }
        }

        private void SetImageSize(int width, int height)
        {
            const int LOGICAL_DPI = 96;

            // WriteableBitmap cannot be created with a zero dimension, and an unchanged size keeps
            // the existing buffer.
            if (width == 0 || height == 0 || (_imageWidth == width && _imageHeight == height))
            {
                return;
            }

            _imageWidth = width;
            _imageHeight = height;

            // 96 DPI makes one bitmap pixel one WPF unit, so the panel appears at its native pixel
            // size before layout scaling.
            _panelImage = new WriteableBitmap(_imageWidth, _imageHeight, LOGICAL_DPI, LOGICAL_DPI, PixelFormats.Bgr32, null);

            // Use high quality scaling if we are asked to resize this image.
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

            // Render edges aliased so the image stays crisp against the surrounding area
            RenderOptions.SetEdgeMode(this, EdgeMode.Aliased);
            SnapsToDevicePixels = true;

            // Forces the next Redraw to copy and attach the new bitmap as Source.
            _firstRender = true;
        }
    }
}
