using NationalInstruments;
using NationalInstruments.Core;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Resources
{
    /// <summary>
    /// Represents a class with a set of fields that correspond to nine grid image resources in this framework.
    /// </summary>
    public class NineGridImages
    {
        /// <summary>
        /// Not localized.  This string is recorded in source models.
        /// </summary>
        public const string ToastNotification_WarningSource = "resources/ninegridimages/toastnotification_warning.xml";
        /// <summary>
        /// Private constructor; the class only exposes static members.
        /// </summary>
        private NineGridImages()
        {
        }

        /// <summary>
        /// Gets a <see cref="NineGridData"/> from a resource with the specified <paramref name="name"/>. Passing null for
        /// the name returns null.
        /// </summary>
        /// <param name="name">Name of the resource to get.</param>
        /// <returns>
        /// NineGridData from the resource, or null if there is no resource with the specified name.
        /// </returns>
        public static NineGridData GetResource(string name)
        {
            // A null result from FromUri is passed straight back, so a missing resource gives null
            // rather than an exception.
            NineGridData data = NineGridData.FromUri(ResourceHelpers.MakeResourceUri(typeof(NineGridImages), name));
            if (data == null)
            {
                return null;
            }

            // Stretch is set on each load so the nine-grid fills whatever it backs.
            data.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            data.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
            return data;
        }

        /// <summary>
        /// Gets a <see cref="NineGridData"/> of the toast notification warning background.
        /// </summary>
        public static NineGridData ToastNotification_Warning
        {
            // A new instance is built on every get.
            get { return GetResource(ToastNotification_WarningSource); }
        }
    }
}
