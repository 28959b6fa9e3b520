/*
 * Stand-in for the native VI host interop library (NationalInstruments.VIHost.Interop.dll), for
 * the exports that code running here calls. It keeps the callbacks that SetCallbacks hands it and
 * accepts posted events. In place of a hosted VI, StandInRegisterEvents registers a host's events
 * through the kept callbacks, and StandInCompletePostedEvents completes the events posted so far
 * through the kept event-complete callback, as a VI does when it has handled them.
 * StandInDestroyEvents destroys a host's events, as a VI does when it stops; posting to an event
 * that is not registered fails.
 */
#include <stdint.h>
#include <stddef.h>

typedef void (*register_event_fn)(uint64_t hostId, uint32_t eventRef);
typedef void (*event_complete_fn)(uint64_t hostId, int64_t completionId);

#define MAX_EVENTS 256

static register_event_fn registerShutdown;
static register_event_fn registerStopAllOutputs;
static register_event_fn registerProjectSaved;
static event_complete_fn eventComplete;

static struct { uint32_t eventRef; uint64_t hostId; } registered[MAX_EVENTS];
static int registeredCount;
static struct { uint32_t eventRef; int64_t completionId; } posted[MAX_EVENTS];
static int postedCount;

void SetCallbacks(void *initialize, void *getEditTimeConfiguration, void *getRunTimeConfiguration,
                  void *freeMarshaledString, void *setEditTimeConfiguration, void *setRunTimeConfiguration,
                  register_event_fn shutdown, register_event_fn stopAllOutputs, register_event_fn projectSaved,
                  event_complete_fn complete, void *getProjectStoragePath, void *updateRunningState)
{
    registerShutdown = shutdown;
    registerStopAllOutputs = stopAllOutputs;
    registerProjectSaved = projectSaved;
    eventComplete = complete;
}

static int post(uint32_t eventRef, int64_t completionId)
{
    int registeredEvent = 0;
    for (int i = 0; i < registeredCount; i++) {
        registeredEvent |= registered[i].eventRef == eventRef;
    }
    if (!registeredEvent || postedCount == MAX_EVENTS) {
        return -1;
    }
    posted[postedCount].eventRef = eventRef;
    posted[postedCount].completionId = completionId;
    postedCount++;
    return 0;
}

int LVPostProjectSavedEvent(uint32_t eventRef, const char *projectPath, int64_t completionId)
{
    return post(eventRef, completionId);
}

int LVPostStopAllOutputsEvent(uint32_t eventRef, int64_t completionId)
{
    return post(eventRef, completionId);
}

int LVPostShutdownEvent(uint32_t eventRef)
{
    return post(eventRef, 0);
}

static void registerEvent(register_event_fn callback, uint64_t hostId, uint32_t eventRef)
{
    if (callback != NULL && eventRef != 0 && registeredCount < MAX_EVENTS) {
        registered[registeredCount].eventRef = eventRef;
        registered[registeredCount].hostId = hostId;
        registeredCount++;
        callback(hostId, eventRef);
    }
}

/* Registers the host's shutdown, stop-all-outputs and project-saved events; 0 leaves one out. */
void StandInRegisterEvents(uint64_t hostId, uint32_t shutdownRef, uint32_t stopAllOutputsRef, uint32_t projectSavedRef)
{
    registerEvent(registerShutdown, hostId, shutdownRef);
    registerEvent(registerStopAllOutputs, hostId, stopAllOutputsRef);
    registerEvent(registerProjectSaved, hostId, projectSavedRef);
}

/* Destroys the host's registered events. */
void StandInDestroyEvents(uint64_t hostId)
{
    for (int i = 0; i < registeredCount; i++) {
        if (registered[i].hostId == hostId) {
            registered[i].eventRef = 0;
        }
    }
}

/* Returns how many events were posted to eventRef so far. */
int StandInPostedCount(uint32_t eventRef)
{
    int count = 0;
    for (int i = 0; i < postedCount; i++) {
        count += posted[i].eventRef == eventRef;
    }
    return count;
}

/* Completes every posted event that waits for completion; returns how many it completed. */
int StandInCompletePostedEvents(void)
{
    int completed = 0;
    for (int i = 0; i < postedCount; i++) {
        if (posted[i].completionId == 0) {
            continue;
        }
        for (int j = 0; j < registeredCount; j++) {
            if (registered[j].eventRef == posted[i].eventRef && eventComplete != NULL) {
                int64_t completionId = posted[i].completionId;
                posted[i].completionId = 0;
                eventComplete(registered[j].hostId, completionId);
                completed++;
                break;
            }
        }
    }
    return completed;
}
