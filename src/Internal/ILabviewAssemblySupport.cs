/*
 * Declares how LV plug-in DLLs are examined: the version range this side supports, plus two Try
 * methods that return a ValidationResult and hand back the DLL's handle, versions or plug-in list
 * through out parameters.
 */
using System;
using System.Collections.Generic;
using NationalInstruments.Core;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Internal
{
    /// <summary>
    /// Reads the versions and plug-ins of LV plug-in DLLs.
    /// </summary>
    internal interface ILabviewAssemblySupport
    {
        Version Version { get; }

        Version MinimumSupportedVersion { get; }

        ValidationResult TryGetAssemblyInformation(string assemblyPath, out IntPtr assemblyHandle, out Version labviewAssemblyVersion, out Version labviewAssemblyMinimumSupportedVersion);

        ValidationResult TryGetAssemblyPlugins(string assemblyPath, out IEnumerable<LvPluginInformation> pluginInformationEnumerable);
    }
}
