/*
 * Stand-in for an LV plug-in DLL: exports every entry point that the plug-in's LvPluginMethods
 * looks up. Its plug-ins and version strings are compile-time definitions, so another build of
 * this file is another plug-in DLL:
 *   LV_PLUGINS                    PLUGIN(name, VI name, panel-size bits) entries, one after another
 *   LV_VERSION                    the DLL's version
 *   LV_MINIMUM_SUPPORTED_VERSION  the oldest application version it works with
 * Launching a VI keeps its edit-time and run-time configuration strings under a configuration
 * reference, and get-configuration returns them; close and destroy release what launch and
 * create-event made.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifndef LV_PLUGINS
#define LV_PLUGINS PLUGIN("Scope", "Scope.vi", 3) PLUGIN("Meter", "Meter.vi", 1)
#endif
#ifndef LV_VERSION
#define LV_VERSION "1.0.0.0"
#endif
#ifndef LV_MINIMUM_SUPPORTED_VERSION
#define LV_MINIMUM_SUPPORTED_VERSION "1.0.0.0"
#endif

#define PLUGIN(name, vi, bits) { name, vi, bits },
static const struct { const char *name; const char *vi; unsigned int bits; } plugins[] = { LV_PLUGINS };
#undef PLUGIN
#define PLUGIN_COUNT ((int)(sizeof(plugins) / sizeof(plugins[0])))
#define MAX_SLOTS 64

/* A launched VI: its configuration strings, and whether it runs. */
static struct { int used; int running; char *editTime; char *runTime; } vis[MAX_SLOTS];
/* An application event: its name and how often it was fired. */
static struct { int used; char name[64]; int fired; } events[MAX_SLOTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void copy(char *target, int size, const char *source)
{
    if (target != NULL && size > 0) {
        snprintf(target, (size_t)size, "%s", source != NULL ? source : "");
    }
}

void GetInformation(int index, char *name, int nameSize, char *vi, int viSize,
                    unsigned char *isPlugin, int *numberOfPlugins, unsigned int *supportedPresentations)
{
    *numberOfPlugins = PLUGIN_COUNT;
    *isPlugin = index >= 0 && index < PLUGIN_COUNT;
    if (*isPlugin) {
        copy(name, nameSize, plugins[index].name);
        copy(vi, viSize, plugins[index].vi);
        *supportedPresentations = plugins[index].bits;
    }
}

void GetVersionInformation(char *version, int versionSize, char *minimumSupportedVersion, int minimumSize)
{
    copy(version, versionSize, LV_VERSION);
    copy(minimumSupportedVersion, minimumSize, LV_MINIMUM_SUPPORTED_VERSION);
}

/* A VI reference and a configuration reference are the VI's slot plus one; zero means failure. */
void Launch(const char *vi, unsigned int panelPresentation, const char *editTime, const char *runTime,
            uint64_t *configurationReference, uint64_t *windowHandle, uint64_t *viReference,
            uint64_t *closeEvent, char *error, int errorSize)
{
    *configurationReference = *windowHandle = *viReference = *closeEvent = 0;
    int known = 0;
    for (int i = 0; i < PLUGIN_COUNT; i++) {
        known |= vi != NULL && strcmp(vi, plugins[i].vi) == 0;
    }
    if (!known) {
        if (error != NULL && errorSize > 0) {
            snprintf(error, (size_t)errorSize, "%s is not a VI of this plug-in", vi != NULL ? vi : "");
        }
        return;
    }
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_SLOTS; i++) {
        if (!vis[i].used) {
            vis[i].used = 1;
            vis[i].running = 0;
            vis[i].editTime = strdup(editTime != NULL ? editTime : "");
            vis[i].runTime = strdup(runTime != NULL ? runTime : "");
            *configurationReference = *viReference = (uint64_t)i + 1;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    if (*viReference == 0) {
        copy(error, errorSize, "too many VIs are open");
    }
}

static int viSlot(uint64_t reference)
{
    return reference >= 1 && reference <= MAX_SLOTS && vis[reference - 1].used ? (int)reference - 1 : -1;
}

void CreateApplicationEvent(uint64_t viReference, const char *eventName, uint64_t *event)
{
    *event = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_SLOTS; i++) {
        if (!events[i].used) {
            events[i].used = 1;
            events[i].fired = 0;
            copy(events[i].name, sizeof(events[i].name), eventName);
            *event = (uint64_t)i + 1;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
}

void Start(uint64_t viReference, char *error, int errorSize)
{
    pthread_mutex_lock(&lock);
    int slot = viSlot(viReference);
    if (slot >= 0) {
        vis[slot].running = 1;
    }
    pthread_mutex_unlock(&lock);
    copy(error, errorSize, slot >= 0 ? "" : "no such VI");
}

void GetConfiguration(uint64_t configurationReference, char *editTime, int editTimeSize, char *runTime, int runTimeSize)
{
    pthread_mutex_lock(&lock);
    int slot = viSlot(configurationReference);
    copy(editTime, editTimeSize, slot >= 0 ? vis[slot].editTime : "");
    copy(runTime, runTimeSize, slot >= 0 ? vis[slot].runTime : "");
    pthread_mutex_unlock(&lock);
}

void StopAllOutputs(uint64_t event)
{
    pthread_mutex_lock(&lock);
    if (event >= 1 && event <= MAX_SLOTS && events[event - 1].used) {
        events[event - 1].fired++;
    }
    pthread_mutex_unlock(&lock);
}

void DestroyApplicationEvent(const char *eventName, uint64_t event)
{
    pthread_mutex_lock(&lock);
    if (event >= 1 && event <= MAX_SLOTS) {
        events[event - 1].used = 0;
    }
    pthread_mutex_unlock(&lock);
}

void Close(uint64_t viReference, uint64_t closeEvent, uint64_t configurationReference)
{
    pthread_mutex_lock(&lock);
    int slot = viSlot(configurationReference);
    if (slot >= 0) {
        free(vis[slot].editTime);
        free(vis[slot].runTime);
        vis[slot].used = vis[slot].running = 0;
    }
    pthread_mutex_unlock(&lock);
}

/* For tests: how often the application events of this name were fired, or -1 when none exists. */
int StandInEventFiredCount(const char *eventName)
{
    int fired = -1;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_SLOTS; i++) {
        if (events[i].used && strcmp(events[i].name, eventName) == 0) {
            fired = (fired < 0 ? 0 : fired) + events[i].fired;
        }
    }
    pthread_mutex_unlock(&lock);
    return fired;
}
