using System.Windows.Media.Imaging;
using NationalInstruments;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Resources
{
    /// <summary>
    /// Represents a class with a set of fields that correspond to image resources in this framework.
    /// </summary>
    public class Images
    {
        /// <summary>
        /// Not localized. This string is recorded in source models.
        /// </summary>
        public const string lvdll_16x16Source = "resources/images/lvdll_16x16.png";

        /// <summary>
        /// Private constructor; the class only exposes static members.
        /// </summary>
        private Images()
        {
        }
        
        /// <summary>
        /// Gets a bitmap from a resource with the specified <paramref name="name"/>. Passing null for
        /// the name returns null.
        /// </summary>
        /// <param name="name">Name of the resource to get.</param>
        /// <returns>Bitmap from the resource, or null if there is no resource with the specified name.</returns>
        public static BitmapImage GetResource(string name)
        {
            // Only an IOException counts as "not found"; any other exception from the lookup
            // reaches the caller.
            System.Windows.Resources.StreamResourceInfo streamInfo;
            try
            {
                streamInfo = System.Windows.Application.GetResourceStream(ResourceHelpers.MakeResourceUri(typeof(Images), name));
            }
            catch (System.IO.IOException)
            {
                return null;
            }

            BitmapImage image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = streamInfo.Stream;
            image.EndInit();
            // Freezing makes the bitmap read-only, so it can be shared across threads and
            // bindings.
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Gets an icon with 16 x 16 dimensions that represents a Lab VIEW DLL document in application.
        /// </summary>
        public static BitmapImage lvdll_16x16
        {
            // A new bitmap is decoded on every get; callers that need it often should keep their
            // own reference.
            get { return GetResource(lvdll_16x16Source); }
        }
    }
}
