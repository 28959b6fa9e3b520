/*
 * Connects one hosted plugin to the project model and to native code reached through the VIHost
 * interop DLL. The constructor caches the definition's run-time and edit-time configuration
 * strings, and the getters and setters work on that cache under a lock. Setters also queue a model
 * write on the host, which runs only while the definition is still rooted. Native code first
 * registers event references. The post methods then send events to those references, and the
 * awaitable ones wait until native code reports back through EventComplete with the completion id
 * it was given.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel;
using NationalInstruments.InstrumentFramework.Plugins;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.SourceModel;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design
{
    internal class GPluginSession
    {
        /// <summary>
        /// Every DllImport below binds to this library, and each post function returns zero on
        /// success.
        /// </summary>
        private const string InteropDll = "NationalInstruments.VIHost.Interop.dll";

        public ulong HostId { get; }

        public GPluginDefinition Definition { get; }

        public Project Project { get; }

        public Task PendingCloseTask { get; set; }

        public CancellationTokenSource PendingCloseTaskDialogDelayCancellationTokenSource { get; set; }

        public uint ShutdownEventRef { get; private set; }

        public uint StopAllOutputsEventRef { get; private set; }

        public uint ProjectSavedEventRef { get; private set; }

        /// <summary>
        /// Holds the last issued completion id and is only advanced through Interlocked, so ids
        /// stay unique across threads. The first id issued is 1.
        /// </summary>
        private long _lastEventCompletionId;

        [DllImport(InteropDll)]
        private static extern int LVPostProjectSavedEvent(uint eventRef, string projectPath, long completionId);

        [DllImport(InteropDll)]
        private static extern int LVPostStopAllOutputsEvent(uint eventRef, long completionId);

        [DllImport(InteropDll)]
        private static extern int LVPostShutdownEvent(uint eventRef);

        /// <summary>
        /// Guards only the two cached configuration strings. Model access goes through the
        /// definition's own read lock or through host transactions.
        /// </summary>
        private readonly Object _cacheLock = new Object();

        private string _cachedRunTimeConfiguration;

        private string _cachedEditTimeConfiguration;

        /// <summary>
        /// Maps each completion id to the task that waits for it. An entry is added before its
        /// event is posted and removed by EventComplete or after a failed post. Every access locks
        /// the dictionary itself.
        /// </summary>
        private readonly Dictionary<long, TaskCompletionSource<bool>> _pendingEventCompletions =
            new Dictionary<long, TaskCompletionSource<bool>>();

        public GPluginSession(ulong hostId, GPluginDefinition definition)
        {
            HostId = hostId;
            Definition = definition;
            // The project is read once here; GetProjectStoragePath reads it again from the envoy
            // on each call.
            Project = definition.ReferencingEnvoy.Project;

            // The configurations are copied under the model read lock so that later getters can
            // return them without touching the model.
            using (Definition.AcquireModelReadLock())
            {
                _cachedRunTimeConfiguration = Definition.RunTimeConfiguration;
                _cachedEditTimeConfiguration = Definition.EditTimeConfiguration;
            }
        }

        public async Task OnProjectSavedAsync(string projectPath)
        {
            // A zero reference means native code has not registered for this event yet, so nothing
            // is posted and the task completes at once.
            if (ProjectSavedEventRef != 0)
            {
                var completionId = GetNextEventCompletionId();
                // The entry is registered before posting, so an EventComplete that arrives as soon
                // as the post returns still finds it.
                var completion = AddPendingEventCompletion(completionId);
                if (LVPostProjectSavedEvent(ProjectSavedEventRef, projectPath, completionId) != 0)
                {
                    // A failed post never completes, so its entry is dropped and nothing waits.
                    RemovePendingEventCompletion(completionId);
                    return;
                }

                // Completes when native code calls EventComplete with this completion id.
                await completion.Task;
            }
        }

        public void Shutdown()
        {
            if (ShutdownEventRef != 0)
            {
                LVPostShutdownEvent(ShutdownEventRef);
            }
        }

        public void StopAllOutputs()
        {
            if (StopAllOutputsEventRef != 0)
            {
                var completionId = GetNextEventCompletionId();
                // The returned task is not awaited. The entry exists only so that the matching
                // EventComplete call finds an id to remove.
                AddPendingEventCompletion(completionId);
                if (LVPostStopAllOutputsEvent(StopAllOutputsEventRef, completionId) != 0)
                {
                    RemovePendingEventCompletion(completionId);
                }
            }
        }

        public void Initialize(out int panelSize)
        {
            using (Definition.AcquireModelReadLock())
            {
                // Zero is reported when the Full flag is present, otherwise one. For example,
                // Full|Compact gives 0 and Compact alone gives 1.
                panelSize = Definition.PanelPresentation.HasFlag(PanelPresentation.Full) ? 0 : 1;
            }
        }

        /// <summary>
        /// The id must still be pending. An unknown or already completed id makes the dictionary
        /// indexer throw KeyNotFoundException.
        /// </summary>
        public void EventComplete(long completionId)
        {
            TaskCompletionSource<bool> completion;

            lock (_pendingEventCompletions)
            {
                completion = _pendingEventCompletions[completionId];
                _pendingEventCompletions.Remove(completionId);
            }

            // The result is set outside the lock, so continuations of an awaiting
            // OnProjectSavedAsync do not run while the dictionary is locked.
            completion.SetResult(true);
        }

        public string GetRunTimeConfiguration()
        {
            lock (_cacheLock)
            {
                return _cachedRunTimeConfiguration;
            }
        }

        public void SetRunTimeConfiguration(string configuration)
        {
            lock (_cacheLock)
            {
                // Updating the cache first lets GetRunTimeConfiguration return the new value
                // before the queued model write has run.
                _cachedRunTimeConfiguration = configuration;
            }

            Definition.Host.BeginInvoke(
                () =>
                {
                    // The queued write is skipped if the definition has been removed from the
                    // model by the time the host runs it.
                    if (Definition.Rooted)
                    {
                        using (var transaction = Definition.TransactionManager.BeginTransaction(
                            "Updating run time configuration",
                            TransactionPurpose.ModelOperationAndUserInteraction))
                        {
                            Definition.RunTimeConfiguration = configuration;
                            transaction.Commit();
                        }
                    }
                },
                "SetRunTimeConfiguration");
        }

        /// <summary>
        /// A registered reference turns on the matching post method. Passing zero turns it off
        /// again.
        /// </summary>
        public void RegisterShutdown(uint eventRef)
        {
            ShutdownEventRef = eventRef;
        }

        public void RegisterStopAllOutputs(uint eventRef)
        {
            StopAllOutputsEventRef = eventRef;
        }

        public void RegisterProjectSaved(uint eventRef)
        {
            ProjectSavedEventRef = eventRef;
        }

        public string GetEditTimeConfiguration()
        {
            lock (_cacheLock)
            {
                return _cachedEditTimeConfiguration;
            }
        }

        public void SetEditTimeConfiguration(string configuration)
        {
            lock (_cacheLock)
            {
                _cachedEditTimeConfiguration = configuration;
            }

            Definition.Host.BeginInvoke(
                () =>
                {
                    if (Definition.Rooted)
                    {
                        using (var transaction = Definition.TransactionManager.BeginTransaction(
                            "Updating edit time configuration",
                            TransactionPurpose.ModelOperationAndUserInteraction))
                        {
                            Definition.EditTimeConfiguration = configuration;
                            transaction.Commit();
                        }
                    }
                },
                "SetEditTimeConfiguration");
        }

        public void UpdateRunningStatus(bool running)
        {
            Definition.Host.BeginInvoke(
                () =>
                {
                    if (Definition.Rooted)
                    {
                        using (var transaction = Definition.TransactionManager.BeginTransaction(
                            "Updating running status",
                            TransactionPurpose.UndoableUserInteraction))
                        {
                            Definition.IsRunning = running;
                            // The running flag is written with CommitAndDiscardUnsafely, unlike
                            // the configuration setters, which use Commit.
                            transaction.CommitAndDiscardUnsafely();
                        }
                    }
                },
                "UpdateRunningStatus");
        }

        public string GetProjectStoragePath()
        {
            var project = Definition.ReferencingEnvoy.Project;
            // A project that is new and unsaved yields an empty string rather than a storage path.
            return project.IsNewAndUnsaved ? String.Empty : project.StoragePath;
        }

        private long GetNextEventCompletionId()
        {
            // Wraps at long.MaxValue only after 2^63 - 1 events.
            return Interlocked.Increment(ref _lastEventCompletionId);
        }

        private TaskCompletionSource<bool> AddPendingEventCompletion(long completionId)
        {
            var taskCompletionSource = new TaskCompletionSource<bool>();

            lock (_pendingEventCompletions)
            {
                _pendingEventCompletions.Add(completionId, taskCompletionSource);
            }

            return taskCompletionSource;
        }

        private void RemovePendingEventCompletion(long completionId)
        {
            lock (_pendingEventCompletions)
            {
                _pendingEventCompletions.Remove(completionId);
            }
        }
    }
}
