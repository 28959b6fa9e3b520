/*
 * Checks whether a native plugin DLL can be used and lists the plugins it contains.
 * TryGetAssemblyInformation confirms the file exists and loads the library. It reads the two
 * version strings the DLL exports, then checks compatibility in both directions: the plugin
 * against the application's minimum, and the application against the plugin's minimum.
 * TryGetAssemblyPlugins runs that check first, then asks the DLL's information export for a plugin
 * count and reads each entry by index. It frees the library on each of its return paths. A single
 * instance is created lazily and shared through Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using NationalInstruments.Core;
using NationalInstruments.Core.IO;
using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Internal
{
    /// <summary>
    /// Handles reading information from labview dlls.
    /// </summary>
    internal class LabviewAssemblySupport : ILabviewAssemblySupport
    {
        /// <summary>
        /// Private so that the only instance is the one created by the Lazy field behind Instance.
        /// </summary>
        private LabviewAssemblySupport()
        {
        }

        /// <summary>
        /// Returns the singleton instance
        /// </summary>
        public static LabviewAssemblySupport Instance => Singleton.Value;

        /// <summary>
        /// The Version.
        /// </summary>
        public Version Version => LabviewPluginVersion;

        /// <summary>
        /// The MinimumSupportedVersion.
        /// </summary>
        public Version MinimumSupportedVersion => LabviewMinimumSupportedPluginVersion;

        /// <summary>
        /// Loads assembly via LoadLibraryA and gets the plugin version information.
        /// </summary>
        /// <param name="assemblyPath">The path to the assembly.</param>
        /// <param name="assemblyHandle">The HInstance, used as a handle.</param>
        /// <param name="labviewAssemblyVersion">The plugin version.</param>
        /// <param name="labviewAssemblyMinimumSupportedVersion">The plugin minimum supported version.</param>
        /// <returns>Validation result indicating if the given assembly is valid.</returns>
        public ValidationResult TryGetAssemblyInformation(string assemblyPath, out IntPtr assemblyHandle,
            out Version labviewAssemblyVersion, out Version labviewAssemblyMinimumSupportedVersion)
        {
            // The out values are set before any check, so every early return leaves them defined;
            // the two versions start as 0.0.
            assemblyHandle = IntPtr.Zero;
            labviewAssemblyVersion = new Version();
            labviewAssemblyMinimumSupportedVersion = new Version();
            // The bare file name is used only to fill the error messages below.
            string fileName = LongPath.GetFileName(assemblyPath);

            if (!LongPathFile.Exists(assemblyPath))
            {
                return new ValidationResult(
                    string.Format(Strings.InvalidPathMessageFormat, fileName));
            }

            // A load failure returns the shared InvalidAssemblyValidationResult, which
            // LvPluginDiscovery compares against to collect DLLs that failed to load.
            if (!LvPluginMethods.TryLoadLibrary(assemblyPath, out assemblyHandle))
            {
                return InvalidAssemblyValidationResult;
            }

            var validationResult = TryGetVersionInformationFromHandle(
                assemblyHandle,
                fileName,
                out labviewAssemblyVersion,
                out labviewAssemblyMinimumSupportedVersion);

            if (!validationResult.IsValid())
            {
                return validationResult;
            }

            if (!IsVersionSupported(labviewAssemblyVersion, MinimumSupportedVersion))
            {
                return new ValidationResult(
                    string.Format(Strings.PluginVersionIsTooOldErrorFormat, fileName, labviewAssemblyVersion, MinimumSupportedVersion));
            }

            // This is the reverse check: the application's own version must reach the minimum the
            // plugin declares. A plugin requiring 2.0 fails against an application version of
            // 1.0.0.0.
            if (!IsVersionSupported(Version, labviewAssemblyMinimumSupportedVersion))
            {
                return new ValidationResult(
                    string.Format(Strings.ApplicationSupportVersionIsTooOldErrorFormat, fileName));
            }

            // On success the library stays loaded, and the caller owns assemblyHandle and must
            // free it.
            return ValidationResult.Success;
        }

        /// <summary>
        /// Tries to get the plugins in the specified assembly.
        /// </summary>
        /// <param name="assemblyPath">The path to the assembly.</param>
        /// <param name="pluginInformationEnumerable">The list of plugins in the assembly</param>
        /// <returns>Whether or not it was able to read the list of plugins successfully.</returns>
        public ValidationResult TryGetAssemblyPlugins(string assemblyPath,
            out IEnumerable<LvPluginInformation> pluginInformationEnumerable)
        {
            IntPtr handle;
            Version labviewAssemblyVersion;
            Version labviewAssemblyMinimumSupportedVersion;
            var validationResult = TryGetAssemblyInformation(assemblyPath, out handle, out labviewAssemblyVersion, out labviewAssemblyMinimumSupportedVersion);
            if (!validationResult.IsValid())
            {
                // The library is freed even on failure, because loading may have succeeded before
                // the version checks failed.
                LvPluginMethods.FreeLibrary(handle);
                pluginInformationEnumerable = Enumerable.Empty<LvPluginInformation>();
                return validationResult;
            }

            if (!LvPluginMethods.TryGetInformationDelegateFromHandle(handle, out var getInformation))
            {
                LvPluginMethods.FreeLibrary(handle);
                pluginInformationEnumerable = Enumerable.Empty<LvPluginInformation>();
                // A missing information export yields a failed result with an empty message and no
                // plugins.
                return new ValidationResult(string.Empty);
            }
            // Each buffer's capacity and the size argument passed to the native call use this same
            // value of 100.
            const int GetInformationDelegateParamSize = 100;
            var labviewFileNameStringBuilder = new StringBuilder(GetInformationDelegateParamSize);
            var labviewViNameStringBuilder = new StringBuilder(GetInformationDelegateParamSize);
            byte isPlugin;
            int numberOfPlugins = 0;
            uint supportedPresentationsBitfield = 0;
            // Called so we get the number of plugins, but don't fill out the info
            getInformation(-1, labviewFileNameStringBuilder, GetInformationDelegateParamSize, labviewViNameStringBuilder, GetInformationDelegateParamSize, out isPlugin, out numberOfPlugins, out supportedPresentationsBitfield);
            var pluginInformationCollection = new List<LvPluginInformation>();
            // The loop condition re-reads numberOfPlugins, which each indexed call also writes, so
            // the count reported by the latest call bounds the loop.
            for (int pluginIndex = 0; pluginIndex < numberOfPlugins; pluginIndex++)
            {
                // Second call, we get the actual info we want.
                getInformation(
                    pluginIndex,
                    labviewFileNameStringBuilder,
                    GetInformationDelegateParamSize,
                    labviewViNameStringBuilder,
                    GetInformationDelegateParamSize,
                    out isPlugin,
                    out numberOfPlugins,
                    out supportedPresentationsBitfield);
                // Entries whose flag is zero are skipped, so the returned list can be shorter than
                // the reported count.
                if (isPlugin > 0)
                {
                    // The display name appends the DLL's base name in parentheses; for example,
                    // entry "Scope" from Tools.dll becomes "Scope (Tools)".
                    var displayNameString = $@"{labviewFileNameStringBuilder} ({LongPath.GetFileNameWithoutExtension(assemblyPath)})";
                    // The raw entry name becomes the unique name, which LvPluginDiscovery uses as
                    // its key when detecting duplicates across DLLs.
                    var uniqueNameString = labviewFileNameStringBuilder.ToString();
                    var viName = labviewViNameStringBuilder.ToString();
                    pluginInformationCollection.Add(new LvPluginInformation(assemblyPath, uniqueNameString, displayNameString, viName, supportedPresentationsBitfield));
                }
            }

            // The library is freed once the entries are read; each LvPluginInformation keeps only
            // the DLL path, not the handle.
            LvPluginMethods.FreeLibrary(handle);
            pluginInformationEnumerable = pluginInformationCollection;
            return ValidationResult.Success;
        }

        /// <summary>
        /// A null version is never supported. Version ordering treats undefined components as
        /// lower, so "1.0" parsed from a DLL compares below 1.0.0.0.
        /// </summary>
        private static bool IsVersionSupported(Version version, Version minimumSupportedVersion)
        {
            return version != null && version >= minimumSupportedVersion;
        }

        private static ValidationResult TryGetVersionInformationFromHandle(IntPtr assemblyHandle, string assemblyName, out Version labviewAssemblyVersion, out Version labviewAssemblyMinimumSupportedVersion)
        {
            labviewAssemblyVersion = new Version();
            labviewAssemblyMinimumSupportedVersion = new Version();
            // A zero handle is reported as the plugin not being found.
            if (assemblyHandle == IntPtr.Zero)
            {
                return new ValidationResult(
                    string.Format(Strings.PluginNotFoundErrorFormat, assemblyName));
            }

            if (!LvPluginMethods.TryGetVersionInformationDelegateFromHandle(assemblyHandle,
                out var getVersionInformation))
            {
                // A missing version export is reported with empty details.
                return new ValidationResult(string.Format(
                    Strings.VersionInformationNotAvailableErrorFormat,
                    assemblyName, string.Empty));
            }

            // Both version strings are read into buffers of capacity 50, and that same size is
            // passed to the native call.
            const int GetVersionInformationDelegateParamSize = 50;
            var versionString = new StringBuilder(GetVersionInformationDelegateParamSize);
            var minimumSupportedVersionString = new StringBuilder(GetVersionInformationDelegateParamSize);
            getVersionInformation(versionString, GetVersionInformationDelegateParamSize, minimumSupportedVersionString, GetVersionInformationDelegateParamSize);

            // Both strings must parse. If the first fails, the second is not attempted, and
            // Version.TryParse leaves a null in the failed out value. The error message shows both
            // raw strings separated by a newline.
            if (!(Version.TryParse(versionString.ToString(), out labviewAssemblyVersion) &&
                Version.TryParse(minimumSupportedVersionString.ToString(), out labviewAssemblyMinimumSupportedVersion)))
            {
                return new ValidationResult(string.Format(
                    Strings.VersionInformationNotAvailableErrorFormat,
                    assemblyName, versionString + Environment.NewLine + minimumSupportedVersionString));
            }

            return ValidationResult.Success;
        }

        /// <summary>
        /// ValidationResult returned when an assembly is invalid.
        /// </summary>
        public static readonly ValidationResult InvalidAssemblyValidationResult = new ValidationResult(String.Empty);

        /// <summary>
        /// The application version and its minimum accepted plugin version are both 1.0.0.0.
        /// </summary>
        private static readonly Version LabviewPluginVersion = new Version(1, 0, 0, 0);
        private static readonly Version LabviewMinimumSupportedPluginVersion = new Version(1, 0, 0, 0);
        /// <summary>
        /// Lazy creates the instance on the first read of Instance.
        /// </summary>
        private static readonly Lazy<LabviewAssemblySupport> Singleton =
            new Lazy<LabviewAssemblySupport>(() => new LabviewAssemblySupport());

    }
}
