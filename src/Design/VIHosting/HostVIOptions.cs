using System;
using System.Collections.Generic;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design.VIHosting
{
    /// <summary>
    /// Encapsulates options for hosting a VI using <see cref="VIHostControl"/>
    /// </summary>
    public class HostVIOptions
    {
        /// <summary>
        /// Copied from the caller's sequence at construction, so later changes to that sequence do
        /// not affect these options.
        /// </summary>
        List<string> _searchPaths = new List<string>();

        /// <summary>
        /// Private so options can only be built through the Create methods, which keep the context
        /// and its project path or context name consistent.
        /// </summary>
        private HostVIOptions(VIApplicationContext context,
            string viPath,
            string projectPath,
            string contextName,
            bool enableDebugging,
            bool reentrantExecution,
            bool setSessionId,
            IEnumerable<string> searchPaths,
            VIShutdownBehavior shutdownBehavior)
        {
            ApplicationContext = context;
            // Null strings become empty so the native call never receives null for these paths and
            // names.
            VIPath = viPath ?? String.Empty;
            ProjectPath = projectPath ?? String.Empty;
            ContextName = contextName ?? String.Empty;
            EnableDebugging = enableDebugging;
            ReentrantExecution = reentrantExecution;
            SetSessionId = setSessionId;
            // A null sequence leaves no extra search paths, which joins to an empty string for the
            // native host.
            if (searchPaths != null)
            {
                _searchPaths.AddRange(searchPaths);
            }
            ShutdownBehavior = shutdownBehavior;
        }

        /// <summary>
        /// <see cref="VIApplicationContext"/>
        /// </summary>
        public VIApplicationContext ApplicationContext { get; }

        /// <summary>
        /// Path of the .vi to be hosted. This must exists at the time <see cref="VIHostControl.HostVI(HostVIOptions)"/> is called.
        /// </summary>
        public string VIPath { get; }

        /// <summary>
        /// The full path to the .lvproj file that the VI should run in the context of. If specified, <see cref="VIApplicationContext"/>
        /// must be <see cref="VIApplicationContext.Project"/>. Empty when not specified, which will cause the VI to be run in the global
        /// context instead of a project.
        /// </summary>
        public string ProjectPath { get; }

        /// <summary>
        /// The name used to reference the application context that the specified VI should be run in. Empty when not specified.
        /// </summary>
        public string ContextName { get; }

        /// <summary>
        /// Whether the displayed VI will allow single step execution while debugging.
        /// </summary>
        public bool EnableDebugging { get; }

        /// <summary>
        /// Whether the displayed VI will allow multiple simultaneous executions.
        /// </summary>
        public bool ReentrantExecution { get; }

        /// <summary>
        /// Whether a new session should be registered and all VIs run under that session.
        /// <para/>
        /// This should be <see langword="false"/> in most cases. If
        /// <see langword="true"/>, this can cause the when specific process getting loaded
        /// to not contain connections it expects.
        /// </summary>
        public bool SetSessionId { get; }

        /// <summary>
        /// List of paths to search when resolving subVI in the VI to be hosted
        /// </summary>
        public IEnumerable<string> AdditionalSearchPaths
        {
            get
            {
                // Exposes the internal list; a caller that casts it back to a List can change
                // these options after construction.
                return _searchPaths;
            }
        }

        /// <summary>
        /// <see cref="VIShutdownBehavior"/>
        /// </summary>
        public VIShutdownBehavior ShutdownBehavior { get; }

        /// <summary>
        /// Generates a set of options that represents the global application context.
        /// </summary>
        /// <param name="viPath">The path to the VI to be hosted in the global application context.</param>
        /// <param name="enableDebugging">Allow debugging the VI from LabVIEW environment.</param>
        /// <param name="reentrantExecution">Allow executing multiple VIs with same reference.</param>
        /// <param name="setSessionId">Spawn a new session for the VI. This should almost always be false.</param>
        /// <param name="searchPaths">Paths to search for subVIs of the hosted VI.</param>
        /// <param name="shutdownBehavior">Specifies behavior when it is time to stop the hosted VI.</param>
        public static HostVIOptions CreateForGlobalContext(string viPath,
            bool enableDebugging, bool reentrantExecution, bool setSessionId, IEnumerable<string> searchPaths, VIShutdownBehavior shutdownBehavior)
        {
            // Both project path and context name are empty; VIHostExports_PanelHost sends an empty
            // string for the global context anyway.
            return new HostVIOptions(VIApplicationContext.Global, viPath, String.Empty, String.Empty,
                enableDebugging, reentrantExecution, setSessionId, searchPaths, shutdownBehavior);
        }

        /// <summary>
        /// Generates a set of options that represents the project application context.
        /// </summary>
        /// <param name="viPath">The path to the VI to be hosted within the project.</param>
        /// <param name="projectPath">The path to the LabVIEW project containing the VI to be hosted.</param>
        /// <param name="enableDebugging">Allow debugging the VI from LabVIEW environment.</param>
        /// <param name="reentrantExecution">Allow executing multiple VIs with same reference.</param>
        /// <param name="setSessionId">Spawn a new session for the VI. This should almost always be false.</param>
        /// <param name="searchPaths">Paths to search for subVIs of the hosted VI.</param>
        /// <param name="shutdownBehavior">Specifies behavior when it is time to stop the hosted VI.</param>
        public static HostVIOptions CreateForProjectContext(string viPath, string projectPath,
            bool enableDebugging, bool reentrantExecution, bool setSessionId, IEnumerable<string> searchPaths, VIShutdownBehavior shutdownBehavior)
        {
            // Only the project path is passed on to the native host for this context; the context
            // name stays empty.
            return new HostVIOptions(VIApplicationContext.Project, viPath, projectPath, String.Empty,
                enableDebugging, reentrantExecution, setSessionId, searchPaths, shutdownBehavior);
        }

        /// <summary>
        /// Generates a set of options that represents a named application context. Most applications do not require this. Each named context effectively spawns a new
        /// sub-process to host VIs run under it.
        /// </summary>
        /// <param name="viPath">The path to the VI to be hosted within the named context.</param>
        /// <param name="contextName">The name by which this context will be known.</param>
        /// <param name="enableDebugging">Allow debugging the VI from LabVIEW environment.</param>
        /// <param name="reentrantExecution">Allow executing multiple VIs with same reference.</param>
        /// <param name="setSessionId">Spawn a new session for the VI. This should almost always be false.</param>
        /// <param name="searchPaths">Paths to search for subVIs of the hosted VI.</param>
        /// <param name="shutdownBehavior">Specifies behavior when it is time to stop the hosted VI.</param>
        public static HostVIOptions CreateForNamedContext(string viPath, string contextName,
            bool enableDebugging, bool reentrantExecution, bool setSessionId, IEnumerable<string> searchPaths, VIShutdownBehavior shutdownBehavior)
        {
            // Only the context name is passed on to the native host for this context; the project
            // path stays empty.
            return new HostVIOptions(VIApplicationContext.Named, viPath, String.Empty, contextName,
                enableDebugging, reentrantExecution, setSessionId, searchPaths, shutdownBehavior);
        }
    }
}
