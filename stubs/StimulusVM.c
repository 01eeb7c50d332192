/* Stand-in for the native stimulus VM, VelreRa_StimulusVM.dll: an engine that is not rebuilt here.
   It runs no compiled sequence; it keeps the state that VMWrapper's calls read and write.
   Word i of a deployed image is variable i of its dataspace (8 bytes, starting at the word's value)
   and, for an instance, instruction i. Instance status: 0 running, 1 paused, 2 stopped, 3 timed out. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct Entry
{
    int64_t id, count, global, instruction, iteration;
    int isInstance, debug;
    uint64_t status;
    double dt, timeout;
    int64_t *values;
    char *faults, *breakpoints;
    struct Entry *next;
} Entry;

static Entry *entries; /* in deploy order */
static int64_t lastId;

static Entry *Find(int64_t id)
{
    Entry *e = entries;
    while (e && e->id != id)
        e = e->next;
    return e;
}

static Entry *Instance(int64_t instanceId)
{
    Entry *e = Find(instanceId);
    return e && e->isInstance ? e : NULL;
}

/* The instance's own dataspace or its global one, when the variable is in range. */
static Entry *Dataspace(int64_t instanceId, int64_t dataspaceId, int64_t variableId)
{
    Entry *i = Instance(instanceId), *d;
    if (!i || (dataspaceId != instanceId && dataspaceId != i->global))
        return NULL;
    d = Find(dataspaceId);
    return d && variableId >= 0 && variableId < d->count ? d : NULL;
}

static Entry *Deploy(const int64_t *words, int64_t count, int isInstance)
{
    Entry *e, **last = &entries;
    if (!words || count <= 0)
        return NULL;
    e = calloc(1, sizeof(Entry));
    e->id = ++lastId;
    e->count = count;
    e->isInstance = isInstance;
    e->values = malloc(count * sizeof(int64_t));
    memcpy(e->values, words, count * sizeof(int64_t));
    e->faults = calloc(count, 1);
    e->breakpoints = calloc(count, 1);
    while (*last)
        last = &(*last)->next;
    *last = e;
    return e;
}

static void Undeploy(int64_t id, int isInstance)
{
    Entry **p = &entries, *e;
    while (*p && (*p)->id != id)
        p = &(*p)->next;
    if (!(e = *p) || e->isInstance != isInstance)
        return;
    *p = e->next;
    free(e->values);
    free(e->faults);
    free(e->breakpoints);
    free(e);
}

/* One instruction; past the last one a time step ends. */
static void Step(Entry *e)
{
    if (++e->instruction >= e->count)
    {
        e->instruction = 0;
        e->iteration++;
        if (e->timeout >= 0 && e->iteration * e->dt >= e->timeout)
            e->status = 3;
    }
    if (e->status == 0 && e->debug && e->breakpoints[e->instruction])
        e->status = 1;
}

static int64_t Run(int64_t instanceId, uint64_t *instanceStatus, int untilTimeStep)
{
    Entry *e = Instance(instanceId);
    int64_t iteration;
    if (!e)
        return -1;
    if (e->status < 2)
    {
        e->status = 0;
        iteration = e->iteration;
        do
            Step(e);
        while (untilTimeStep && e->status == 0 && e->iteration == iteration);
    }
    *instanceStatus = e->status;
    return 0;
}

int64_t DeployInstance(const int64_t *compiledInstance, int64_t compiledSize, int debug, double dt, double timeout)
{
    Entry *e = Deploy(compiledInstance, compiledSize, 1);
    if (!e)
        return -1;
    e->debug = debug;
    e->dt = dt;
    e->timeout = timeout;
    return e->id;
}

int64_t DeployGlobalDataspace(const int64_t *compiledDataspace, int64_t compiledSize)
{
    Entry *e = Deploy(compiledDataspace, compiledSize, 0);
    return e ? e->id : -1;
}

void UndeployInstance(int64_t instanceId)
{
    Undeploy(instanceId, 1);
}

void UndeployGlobalDataspace(int64_t globalDataspaceId)
{
    Undeploy(globalDataspaceId, 0);
}

int64_t SetGlobalDataspace(int64_t instanceId, int64_t globalDataspaceId)
{
    Entry *e = Instance(instanceId), *g = Find(globalDataspaceId);
    if (!e || !g || g->isInstance)
        return -1;
    e->global = globalDataspaceId;
    return 0;
}

int64_t AssignTopLevelArgument(int64_t instanceId, uint64_t destVarId, uint64_t srcVarId)
{
    Entry *e = Instance(instanceId), *g = e ? Find(e->global) : NULL;
    if (!g || destVarId >= (uint64_t)e->count || srcVarId >= (uint64_t)g->count)
        return -1;
    e->values[destVarId] = g->values[srcVarId];
    return 0;
}

int64_t SingleStepInstance(int64_t instanceId, uint64_t *instanceStatus)
{
    return Run(instanceId, instanceStatus, 0);
}

int64_t RunUntilNextTimeStep(int64_t instanceId, uint64_t *instanceStatus)
{
    return Run(instanceId, instanceStatus, 1);
}

int64_t RunUntilNextTimeStepInEngine(int64_t instanceId, uint64_t *instanceStatus, double *dataArray, uint32_t *faultBitfield, double *faultArray)
{
    Entry *e = Instance(instanceId), *g = e ? Find(e->global) : NULL;
    int64_t i, result;
    for (i = 0; g && i < g->count; i++)
        memcpy(&g->values[i], faultBitfield[i / 32] >> (i % 32) & 1 ? &faultArray[i] : &dataArray[i], 8);
    result = Run(instanceId, instanceStatus, 1);
    for (i = 0; g && i < g->count; i++)
        memcpy(&dataArray[i], &g->values[i], 8);
    return result;
}

int64_t GetNumInstances(int64_t *numInstances)
{
    Entry *e;
    *numInstances = 0;
    for (e = entries; e; e = e->next)
        *numInstances += e->isInstance;
    return 0;
}

int64_t GetAllInstanceIds(int64_t *instanceIds, int64_t numberOfInstances)
{
    Entry *e;
    int64_t n = 0;
    for (e = entries; e && n < numberOfInstances; e = e->next)
        if (e->isInstance)
            instanceIds[n++] = e->id;
    return 0;
}

uint64_t GetInstanceStatus(int64_t instanceId)
{
    Entry *e = Instance(instanceId);
    return e ? e->status : UINT64_MAX;
}

int64_t StopInstance(int64_t instanceId)
{
    Entry *e = Instance(instanceId);
    if (!e)
        return -1;
    e->status = 2;
    return 0;
}

int64_t GetIteration(int64_t instanceId, int64_t *iteration)
{
    Entry *e = Instance(instanceId);
    if (!e)
        return -1;
    *iteration = e->iteration;
    return 0;
}

int64_t GetSequenceTime(int64_t instanceId, double *sequenceTime)
{
    Entry *e = Instance(instanceId);
    if (!e)
        return -1;
    *sequenceTime = e->iteration * e->dt;
    return 0;
}

int64_t GetDeltaT(int64_t instanceId, double *dt)
{
    Entry *e = Instance(instanceId);
    if (!e)
        return -1;
    *dt = e->dt;
    return 0;
}

int64_t GetNumTasks(int64_t instanceId, uint64_t *numberOfTasks)
{
    if (!Instance(instanceId))
        return -1;
    *numberOfTasks = 1;
    return 0;
}

int64_t GetTaskIds(int64_t instanceId, int64_t *taskIds, uint64_t numberOfTasks)
{
    if (!Instance(instanceId))
        return -1;
    if (numberOfTasks > 0)
        taskIds[0] = 0;
    return 0;
}

int64_t GetTaskInfo(int64_t instanceId, int64_t taskId, uint64_t *status, uint64_t *parentTaskId, int *active)
{
    Entry *e = Instance(instanceId);
    if (!e || taskId != 0)
        return -1;
    *status = e->status;
    *parentTaskId = UINT64_MAX;
    *active = e->status < 2;
    return 0;
}

int64_t GetTaskCallStackSize(int64_t instanceId, int64_t taskId, uint64_t *callStackSize)
{
    if (!Instance(instanceId) || taskId != 0)
        return -1;
    *callStackSize = 1;
    return 0;
}

int64_t GetTaskCallStack(int64_t instanceId, int64_t taskId, int64_t *dataspaceIds, int64_t *instructionIds, uint64_t callStackSize)
{
    Entry *e = Instance(instanceId);
    if (!e || taskId != 0)
        return -1;
    if (callStackSize > 0)
    {
        dataspaceIds[0] = e->id;
        instructionIds[0] = e->instruction;
    }
    return 0;
}

int64_t GetNumVariables(int64_t instanceId, int64_t dataspaceId, uint64_t *numberOfVariables)
{
    Entry *d = Dataspace(instanceId, dataspaceId, 0);
    if (!d)
        return -1;
    *numberOfVariables = d->count;
    return 0;
}

int64_t GetVariableInfo(int64_t instanceId, int64_t dataspaceId, int64_t variableId, uint64_t *flags, uint64_t *type, uint64_t *size)
{
    Entry *d = Dataspace(instanceId, dataspaceId, variableId);
    if (!d)
        return -1;
    *flags = d->faults[variableId];
    *type = 0;
    *size = 8;
    return 0;
}

int64_t GetVariableValue(int64_t instanceId, int64_t dataspaceId, int64_t variableId, char *value, uint64_t size)
{
    Entry *d = Dataspace(instanceId, dataspaceId, variableId);
    if (!d)
        return -1;
    memcpy(value, &d->values[variableId], size < 8 ? size : 8);
    return 0;
}

int64_t SetVariableValue(int64_t instanceId, int64_t dataspaceId, int64_t variableId, char *value, uint64_t size)
{
    Entry *d = Dataspace(instanceId, dataspaceId, variableId);
    if (!d)
        return -1;
    memcpy(&d->values[variableId], value, size < 8 ? size : 8);
    return 0;
}

int64_t GetVariableFaultFlag(int64_t instanceId, int64_t dataspaceId, int64_t variableId, int *faulted)
{
    Entry *d = Dataspace(instanceId, dataspaceId, variableId);
    if (!d)
        return -1;
    *faulted = d->faults[variableId];
    return 0;
}

int64_t SetVariableFaultFlag(int64_t instanceId, int64_t dataspaceId, int64_t variableId, int fault)
{
    Entry *d = Dataspace(instanceId, dataspaceId, variableId);
    if (!d)
        return -1;
    d->faults[variableId] = fault != 0;
    return 0;
}

int64_t GetGlobalDataspacePtr(int64_t instanceId, uint32_t *dataPtr, uint64_t *size)
{
    Entry *e = Instance(instanceId), *g = e ? Find(e->global) : NULL;
    if (!g)
        return -1;
    *dataPtr = (uint32_t)(uintptr_t)g->values;
    *size = g->count * sizeof(int64_t);
    return 0;
}

int64_t GetBreakpointStatus(int64_t instanceId, int64_t instructionId, int *enabled)
{
    Entry *e = Instance(instanceId);
    if (!e || instructionId < 0 || instructionId >= e->count)
        return -1;
    *enabled = e->breakpoints[instructionId];
    return 0;
}

int64_t SetBreakpointStatus(int64_t instanceId, int64_t instructionId, int enabled)
{
    Entry *e = Instance(instanceId);
    if (!e || instructionId < 0 || instructionId >= e->count)
        return -1;
    e->breakpoints[instructionId] = enabled != 0;
    return 0;
}

int32_t DumpMemoryLeaks(void)
{
    int32_t n = 0;
    Entry *e;
    for (e = entries; e; e = e->next)
        n++;
    return n;
}
