/*
 * Keeps a process-wide registry of G plugin sessions and bridges a native interop DLL to them: the
 * DLL calls back with a host id, and each callback looks up the matching session and forwards to
 * it. The first CreateSession hands a fixed set of managed delegates to the DLL once, and static
 * fields and GCHandles hold those delegates for the life of the process. Every session is stored
 * in two dictionaries, one by host id and one by definition, guarded by one lock. Closing has two
 * phases: PendingCloseTask is set and the session stays registered, so native callbacks can still
 * reach it, until the close work ends and CleanupSession removes it from both maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.LvDllDocument.Design.VIHosting;
using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;
using NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design
{
    internal static class GPluginSessionManager
    {
        #region Constants

        private const string InteropDll = "NationalInstruments.VIHost.Interop.dll";

        #endregion Constants

        #region SetCallbacks marshaling

        /// <summary>
        /// Each delegate is held both in a static field and by a GCHandle so the garbage collector
        /// cannot collect it while the native side still holds the function pointer marshaled from
        /// it; nothing in this class frees these handles, so they live as long as the process.
        /// </summary>
        private static InitializeFunction _initializeFunction;
        private static GCHandle _initializeFunctionHandle;
        private static GetEditTimeConfigurationFunction _getEditTimeConfigurationFunction;
        private static GCHandle _getEditTimeConfigurationFunctionHandle;
        private static GetRunTimeConfigurationFunction _getRunTimeConfigurationFunction;
        private static GCHandle _getRunTimeConfigurationFunctionHandle;
        private static SetEditTimeConfigurationFunction _setEditTimeConfigurationFunction;
        private static GCHandle _setEditTimeConfigurationFunctionHandle;
        private static SetRunTimeConfigurationFunction _setRunTimeConfigurationFunction;
        private static GCHandle _setRunTimeConfigurationFunctionHandle;
        private static FreeMarshaledStringFunction _freeMarshaledStringFunction;
        private static GCHandle _freeMarshaledStringFunctionHandle;
        private static RegisterEventFunction _registerShutdownFunction;
        private static GCHandle _registerShutdownFunctionHandle;
        private static RegisterEventFunction _registerStopAllOutputsFunction;
        private static GCHandle _registerStopAllOutputsFunctionHandle;
        private static RegisterEventFunction _registerProjectSavedFunction;
        private static GCHandle _registerProjectSavedFunctionHandle;
        private static EventCompleteFunction _eventCompleteFunction;
        private static GCHandle _eventCompleteFunctionHandle;
        private static GetProjectStoragePathFunction _getProjectStoragePathFunction;
        private static GCHandle _getProjectStoragePathFunctionHandle;
        private static UpdateRunningStateFunction _updateRunningStateFunction;
        private static GCHandle _updateRunningStateFunctionHandle;

        /// <summary>
        /// Every callback uses StdCall and Ansi marshaling, so its string parameters cross as
        /// single-byte character pointers; these signatures must match what the native side
        /// expects.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void InitializeFunction(ulong hostId, out int panelSize);

        /// <summary>
        /// The configuration getters return a raw pointer from Marshal.StringToHGlobalAnsi, so the
        /// native side owns that buffer until it passes it back through
        /// FreeMarshaledStringFunction.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate IntPtr GetEditTimeConfigurationFunction(ulong hostId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate IntPtr GetRunTimeConfigurationFunction(ulong hostId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void SetEditTimeConfigurationFunction(ulong hostId, string editTimeConfig);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void SetRunTimeConfigurationFunction(ulong hostId, string runTimeConfig);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void FreeMarshaledStringFunction(IntPtr marshaledString);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void RegisterEventFunction(ulong hostId, uint eventRef);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void EventCompleteFunction(ulong hostId, long completionId);

        /// <summary>
        /// Unlike the two configuration getters, this one returns a managed string and leaves the
        /// conversion of the return value to the runtime marshaler.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate string GetProjectStoragePathFunction(ulong hostId);

        /// <summary>
        /// I1 marshals the bool as one byte instead of the default four-byte Win32 BOOL.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        private delegate void UpdateRunningStateFunction(ulong hostId, [MarshalAs(UnmanagedType.I1)] bool isRunning);

        /// <summary>
        /// The parameter order here differs from the field order above (the free-string callback
        /// comes fourth), and the three RegisterEventFunction slots share a type, so swapping them
        /// would still compile; the call in RegisterPluginCallbacks must follow this exact order.
        /// </summary>
        [DllImport(InteropDll, EntryPoint = "SetCallbacks", CharSet = CharSet.Ansi)]
        private static extern void SetCallbacks(
            [MarshalAs(UnmanagedType.FunctionPtr)] InitializeFunction initializeCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] GetEditTimeConfigurationFunction getEditTimeConfigurationCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] GetRunTimeConfigurationFunction getRunTimeConfigurationCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] FreeMarshaledStringFunction freeMarshaledStringCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] SetEditTimeConfigurationFunction setEditTimeConfigurationCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] SetRunTimeConfigurationFunction setRunTimeConfigurationCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] RegisterEventFunction registerShutdownCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] RegisterEventFunction registerStopAllOutputsCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] RegisterEventFunction registerProjectSavedCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] EventCompleteFunction eventCompleteCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] GetProjectStoragePathFunction getProjectStoragePathCallback,
            [MarshalAs(UnmanagedType.FunctionPtr)] UpdateRunningStateFunction updateRunningStateCallback);

        #endregion SetCallbacks marshaling

        #region Private fields

        /// <summary>
        /// Guards both dictionaries, and also _callbacksRegistered, because RegisterPluginCallbacks
        /// runs only inside CreateSession's lock.
        /// </summary>
        private static readonly object _sessionsLock = new object();
        /// <summary>
        /// Both maps hold the same sessions: CreateSession adds to both and CleanupSession removes
        /// from both.
        /// </summary>
        private static readonly Dictionary<ulong, GPluginSession> _sessionsByHostId =
            new Dictionary<ulong, GPluginSession>();
        private static readonly Dictionary<GPluginDefinition, GPluginSession> _sessionsByDefinition =
            new Dictionary<GPluginDefinition, GPluginSession>();
        /// <summary>
        /// Set once on the first CreateSession and never reset, so the native callbacks are
        /// registered at most once per process.
        /// </summary>
        private static bool _callbacksRegistered = false;

        #endregion Private fields

        #region Internal Methods

        /// <summary>
        /// Creates a new plugin session. Also registers callbacks with VIHost.dll.
        /// </summary>
        public static void CreateSession(ulong hostId, GPluginDefinition definition)
        {
            lock (_sessionsLock)
            {
                // Registration happens inside the lock so two concurrent first calls cannot both
                // build and register the delegates.
                RegisterPluginCallbacks();
                GPluginSession session = new GPluginSession(hostId, definition);
                // Dictionary.Add throws ArgumentException on a duplicate key; a duplicate hostId
                // throws before either map changes.
                _sessionsByHostId.Add(hostId, session);
                _sessionsByDefinition.Add(definition, session);
            }
        }

        /// <summary>
        /// Closes a plugin session but doesn't release the session until the task has completed.
        /// </summary>
        public static void CloseSession(ulong hostId, Task closeTask, int viReference)
        {
            // An already-finished close skips Shutdown, the scheduled activity and the dialog, and
            // removes the session at once.
            if (closeTask.IsCompleted)
            {
                // The task is complete, so the VI has been closed, and the session can be released.
                CleanupSession(hostId);
                return;
            }

            // The token is copied into a local so the async lambda can replace it with
            // CancellationToken.None without touching the session's token source.
            CancellationToken abortDelayForDialogCancellationToken;
            string gpluginDisplayName;
            lock (_sessionsLock)
            {
                // hostId must belong to a registered session; LookupSession only asserts, and a
                // null result would throw on the next line.
                GPluginSession session = LookupSession(hostId);
                GPluginDefinition definition = session.Definition;
                gpluginDisplayName = definition.DisplayName;
                var scheduledActivityManager = definition.Host.GetSharedExportedValue<IScheduledActivityManager>();
                // The token source is stored on the session so WaitForCloseSessionCompleteAsync
                // can find it and shorten the first wait with CancelAfter.
                session.PendingCloseTaskDialogDelayCancellationTokenSource = new CancellationTokenSource();
                abortDelayForDialogCancellationToken = session.PendingCloseTaskDialogDelayCancellationTokenSource.Token;
                session.Shutdown();
                // Once PendingCloseTask is non-null, TryLookupSession by definition and
                // OnProjectSavedAsync ignore the session, while lookups by host id still find it
                // until CleanupSession runs.
                session.PendingCloseTask = scheduledActivityManager.RunUIActivityAsync(
                    AsyncTaskPriorityToken.WorkerNormal,
                    "Waiting for G plugin VI to close.",
                    async () =>
                    {
                        // The finally makes the session leave both maps however the wait ends,
                        // including a faulted closeTask or an exception from the abort.
                        try
                        {
                            // If viReference is zero, we just wait for the close task to complete.
                            if (viReference == 0)
                            {
                                // With no VI reference there is nothing to abort, so this branch
                                // waits with no timeout and never shows the dialog.
                                await closeTask;
                                return;
                            }

                            // This loop effectively provides a middle approach between running as fast as possible
                            // and running indefinitely. It waits for either the task to complete or a timeout.
                            // If the timeout is reached, it presents a message box to the user, allowing them to
                            // choose whether to keep waiting or to abort the plugin VI.
                            bool done = false;
                            // Each pass waits up to 10 seconds; choosing Keep Waiting (OK) starts
                            // another pass, and choosing Abort aborts the VI and then keeps
                            // waiting for closeTask to finish.
                            while (!done)
                            {
                                // Create a task that completes after a delay so we can check if the close task has completed.
                                Task delayTask = Task.Delay(
                                    millisecondsDelay: 10000,
                                    abortDelayForDialogCancellationToken);

                                // WhenAny does not throw when delayTask is cancelled; it just
                                // returns that task, so a cancelled delay leads straight to the
                                // dialog. For example, after WaitForCloseSessionCompleteAsync
                                // calls CancelAfter(2000), the dialog appears about 2 seconds into
                                // the first pass instead of 10.
                                if (await Task.WhenAny(closeTask, delayTask) == closeTask)
                                {
                                    // The close task has completed.
                                    await closeTask;
                                    // Awaiting the finished closeTask rethrows its exception if it
                                    // faulted, which leaves the loop through the finally.
                                    done = true;
                                    continue;
                                }

                                // Task.Delay given an already-cancelled token returns a cancelled
                                // task at once, so without switching to None every later pass
                                // would show the dialog immediately instead of waiting the full 10
                                // seconds.
                                if (abortDelayForDialogCancellationToken.IsCancellationRequested)
                                {
                                    // We already handled the dialog cancel event which waited a bit before presenting the dialog.
                                    // We shouldn't wait again before presenting the message.
                                    abortDelayForDialogCancellationToken = CancellationToken.None;
                                }

                                MessageBoxShowOptions options = new MessageBoxShowOptions
                                {
                                    CeipTitle = "GPluginShutdownAbortOrWaitDialog",
                                    OkayButtonText = Strings.KeepWaitingButtonText,
                                    CancelButtonText = Strings.AbortPluginButtonText,
                                    Caption = Strings.GPluginShutdownTimeoutCaption,
                                    MessageBoxText = string.Format(Strings.GPluginShutdownTimeoutMessage, gpluginDisplayName),
                                    Button = NIMessageBoxButton.OKCancel,
                                    Icon = NIMessageBoxImage.Warning
                                };

                                // NIMessageBox.Show blocks this activity until the user answers;
                                // any result other than Cancel just loops again.
                                if (NIMessageBox.Show(owner: null, options, compositionHost: null) == NIMessageBoxResult.Cancel)
                                {
                                    await Exports.AbortViAsync(viReference);
                                }
                            }
                        }
                        finally
                        {
                            CleanupSession(hostId);
                        }
                    });
            }
        }

        /// <summary>
        /// Waits for all of the close session tasks to complete.
        /// </summary>
        public static async Task WaitForCloseSessionCompleteAsync(Project project)
        {
            // The tasks are copied out under the lock and awaited outside it, because await is not
            // allowed inside a lock statement and each task's finally needs the lock for
            // CleanupSession.
            List<Task> pendingTasks;
            lock (_sessionsLock)
            {
                // Only sessions of this project that are already closing are selected; sessions
                // that are still active are left alone.
                List<GPluginSession> sessionsForProject = _sessionsByHostId.Values.Where(x => x.PendingCloseTask != null && x.Project == project).ToList();
                foreach (GPluginSession session in sessionsForProject)
                {
                    // This shortens the current 10-second wait to about 2 seconds, so a hung close
                    // shows its dialog sooner while the project waits.
                    session.PendingCloseTaskDialogDelayCancellationTokenSource.CancelAfter(2000);
                }

                pendingTasks = sessionsForProject.Select(x => x.PendingCloseTask).ToList();
            }

            // The tasks are awaited one after another; if one throws, the remaining tasks are not
            // awaited.
            foreach (Task closeTask in pendingTasks)
            {
                await closeTask;
            }
        }

        /// <summary>
        /// Tells the plugin that the project has been saved.
        /// </summary>
        public static async Task OnProjectSavedAsync(Project project)
        {
            List<Task> tasks = new List<Task>();
            lock (_sessionsLock)
            {
                // This is the opposite filter to WaitForCloseSessionCompleteAsync: only active
                // sessions of the project are told about the save.
                List<GPluginSession> sessions = _sessionsByHostId.Values.Where(x => x.PendingCloseTask == null && x.Project == project).ToList();

                foreach (GPluginSession session in sessions)
                {
                    tasks.Add(session.OnProjectSavedAsync(project.StoragePath));
                }
            }

            // With no matching sessions the list is empty and WhenAll completes at once.
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Tries to lookup an active plugin session.
        /// </summary>
        /// <returns><c>true</c> if the session is active.</returns>
        public static bool TryLookupSession(GPluginDefinition definition, out GPluginSession session)
        {
            lock (_sessionsLock)
            {
                // A closing session counts as not found here, so callers working by definition
                // never get a session that is shutting down.
                if (_sessionsByDefinition.TryGetValue(definition, out session) && session.PendingCloseTask == null)
                {
                    return true;
                }

                // The out value is reset because TryGetValue may already have set it to a closing
                // session.
                session = null;
                return false;
            }
        }

        /// <summary>
        /// Tries to lookup an active plugin session.
        /// </summary>
        /// <returns><c>true</c> if the session is active.</returns>
        internal static bool TryLookupSession(ulong hostId, out GPluginSession session)
        {
            lock (_sessionsLock)
            {
                // Unlike the definition overload, this one also returns sessions that are closing.
                if (_sessionsByHostId.TryGetValue(hostId, out session))
                {
                    return true;
                }

                session = null;
                return false;
            }
        }
        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Called either at once from CloseSession or from the finally of the scheduled close
        /// activity, whichever path the close takes.
        /// </summary>
        private static void CleanupSession(ulong hostId)
        {
            lock (_sessionsLock)
            {
                // The session is fetched before removal because its Definition is the key for the
                // second map.
                GPluginSession session = LookupSession(hostId);
                bool removeSuccess = _sessionsByHostId.Remove(hostId);
                Log.Assert(removeSuccess, "Failed to clean up GPluginSession properly");
                removeSuccess = _sessionsByDefinition.Remove(session.Definition);
                Log.Assert(removeSuccess, "Failed to clean up GPluginSession properly");
                // The null check covers sessions released on the immediate path in CloseSession,
                // which never got a token source.
                session.PendingCloseTaskDialogDelayCancellationTokenSource?.Dispose();
            }
        }

        /// <summary>
        /// Runs only inside CreateSession's lock, so the flag check and set cannot race.
        /// </summary>
        private static void RegisterPluginCallbacks()
        {
            if (_callbacksRegistered)
            {
                return;
            }

            // The flag is set before any delegate is built, so an exception further down still
            // leaves the callbacks marked as registered.
            _callbacksRegistered = true;

            _initializeFunction = new InitializeFunction(Initialize);
            // A Normal handle keeps the delegate reachable without pinning it; the function
            // pointer marshaled from the delegate stays valid while the delegate is alive.
            _initializeFunctionHandle = GCHandle.Alloc(_initializeFunction, GCHandleType.Normal);

            _getEditTimeConfigurationFunction = new GetEditTimeConfigurationFunction(GetEditTimeConfiguration);
            _getEditTimeConfigurationFunctionHandle = GCHandle.Alloc(_getEditTimeConfigurationFunction, GCHandleType.Normal);

            _getRunTimeConfigurationFunction = new GetRunTimeConfigurationFunction(GetRunTimeConfiguration);
            _getRunTimeConfigurationFunctionHandle = GCHandle.Alloc(_getRunTimeConfigurationFunction, GCHandleType.Normal);

            _setEditTimeConfigurationFunction = new SetEditTimeConfigurationFunction(SetEditTimeConfiguration);
            _setEditTimeConfigurationFunctionHandle = GCHandle.Alloc(_setEditTimeConfigurationFunction, GCHandleType.Normal);

            _setRunTimeConfigurationFunction = new SetRunTimeConfigurationFunction(SetRunTimeConfiguration);
            _setRunTimeConfigurationFunctionHandle = GCHandle.Alloc(_setRunTimeConfigurationFunction, GCHandleType.Normal);

            _freeMarshaledStringFunction = new FreeMarshaledStringFunction(FreeMarshaledString);
            _freeMarshaledStringFunctionHandle = GCHandle.Alloc(_freeMarshaledStringFunction, GCHandleType.Normal);

            _registerShutdownFunction = new RegisterEventFunction(RegisterShutdown);
            _registerShutdownFunctionHandle = GCHandle.Alloc(_registerShutdownFunction, GCHandleType.Normal);

            _registerStopAllOutputsFunction = new RegisterEventFunction(RegisterStopAllOutputs);
            _registerStopAllOutputsFunctionHandle = GCHandle.Alloc(_registerStopAllOutputsFunction, GCHandleType.Normal);

            _registerProjectSavedFunction = new RegisterEventFunction(RegisterProjectSaved);
            _registerProjectSavedFunctionHandle = GCHandle.Alloc(_registerProjectSavedFunction, GCHandleType.Normal);

            _eventCompleteFunction = new EventCompleteFunction(EventComplete);
            _eventCompleteFunctionHandle = GCHandle.Alloc(_eventCompleteFunction, GCHandleType.Normal);

            _getProjectStoragePathFunction = new GetProjectStoragePathFunction(GetProjectStoragePath);
            _getProjectStoragePathFunctionHandle = GCHandle.Alloc(_getProjectStoragePathFunction, GCHandleType.Normal);

            _updateRunningStateFunction = new UpdateRunningStateFunction(UpdateRunningState);
            _updateRunningStateFunctionHandle = GCHandle.Alloc(_updateRunningStateFunction, GCHandleType.Normal);

            // The arguments follow the declaration's order, with the free-string callback fourth,
            // not the order in which the fields were created above.
            SetCallbacks(
                _initializeFunction,
                _getEditTimeConfigurationFunction,
                _getRunTimeConfigurationFunction,
                _freeMarshaledStringFunction,
                _setEditTimeConfigurationFunction,
                _setRunTimeConfigurationFunction,
                _registerShutdownFunction,
                _registerStopAllOutputsFunction,
                _registerProjectSavedFunction,
                _eventCompleteFunction,
                _getProjectStoragePathFunction,
                _updateRunningStateFunction);
        }

        /// <summary>
        /// Monitor locks are reentrant, so CloseSession and CleanupSession can call this while
        /// already holding _sessionsLock.
        /// </summary>
        private static GPluginSession LookupSession(ulong hostId)
        {
            lock (_sessionsLock)
            {
                _sessionsByHostId.TryGetValue(hostId, out GPluginSession session);
                Log.Assert(session != null, $"Cannot find session for hostId: {hostId}");

                return session;
            }
        }
        #endregion Private Methods

        #region Interop methods

        /// <summary>
        /// The interop methods run on whatever thread the native side calls from; each resolves the
        /// session by host id, which still finds a closing session, and forwards the call.
        /// </summary>
        private static void Initialize(ulong hostId, out int panelSize)
        {
            LookupSession(hostId).Initialize(out panelSize);
        }

        private static void EventComplete(ulong hostId, long completionID)
        {
            LookupSession(hostId).EventComplete(completionID);
        }

        /// <summary>
        /// The returned buffer is an ANSI copy of the session's configuration; if
        /// GetEditTimeConfiguration returns null, StringToHGlobalAnsi returns IntPtr.Zero.
        /// </summary>
        private static IntPtr GetEditTimeConfiguration(ulong hostId)
        {
            // Someone needs to free this memory, so it must be done in the FreeMarshaledStringFunction.
            return Marshal.StringToHGlobalAnsi(LookupSession(hostId).GetEditTimeConfiguration());
        }

        private static IntPtr GetRunTimeConfiguration(ulong hostId)
        {
            // Someone needs to free this memory, so it must be done in the FreeMarshaledStringFunction.
            return Marshal.StringToHGlobalAnsi(LookupSession(hostId).GetRunTimeConfiguration());
        }

        private static void SetEditTimeConfiguration(ulong hostId, string editTimeConfig)
        {
            LookupSession(hostId).SetEditTimeConfiguration(editTimeConfig);
        }

        private static void SetRunTimeConfiguration(ulong hostId, string runTimeConfig)
        {
            LookupSession(hostId).SetRunTimeConfiguration(runTimeConfig);
        }

        /// <summary>
        /// Frees the buffers that GetEditTimeConfiguration and GetRunTimeConfiguration allocated
        /// with StringToHGlobalAnsi; FreeHGlobal does nothing for IntPtr.Zero.
        /// </summary>
        private static void FreeMarshaledString(IntPtr marshaledString)
        {
            // This function-reference is meant to be mirrored in the VIHost interop dll, so assume that the VIHost
            // dll always calls this function-pointer in a safe way.
            Marshal.FreeHGlobal(marshaledString);
        }

        private static void RegisterShutdown(ulong hostId, uint eventRef)
        {
            LookupSession(hostId).RegisterShutdown(eventRef);
        }

        private static void RegisterStopAllOutputs(ulong hostId, uint eventRef)
        {
            LookupSession(hostId).RegisterStopAllOutputs(eventRef);
        }

        private static void RegisterProjectSaved(ulong hostId, uint eventRef)
        {
            LookupSession(hostId).RegisterProjectSaved(eventRef);
        }

        /// <summary>
        /// The runtime marshaler converts the returned managed string for the native caller; no
        /// FreeMarshaledString call applies to it.
        /// </summary>
        private static string GetProjectStoragePath(ulong hostId)
        {
            return LookupSession(hostId).GetProjectStoragePath();
        }

        /// <summary>
        /// isRunning arrives as the one-byte value declared in UpdateRunningStateFunction and is
        /// forwarded unchanged.
        /// </summary>
        private static void UpdateRunningState(ulong hostId, bool isRunning)
        {
            LookupSession(hostId).UpdateRunningStatus(isRunning);
        }

        #endregion Interop methods
    }
}
