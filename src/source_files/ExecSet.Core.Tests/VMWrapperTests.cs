/*
 * Tests VMWrapper with xUnit facts that deploy instances and global dataspaces from Int64 arrays
 * of initial values, then drive them, inspect them and undeploy them. Most calls are expected to
 * return 0 on success and -1 for unknown ids or indexes. The instance id doubles as the dataspace
 * id for reaching an instance's own variables. Because VM state is shared across facts, counts are
 * compared with a value read first rather than with fixed numbers.
 */
namespace ExecSet.Core.Tests {

using NationalInstruments.VeriStand.VirtualMachine;
using System;
using Xunit;

// One class: the VM's state is one per process, so these tests run one after another.
public class VMWrapperTests
{
    /// <summary>
    /// xUnit builds a new class object per fact, but the VM state behind each wrapper is still
    /// shared by the process.
    /// </summary>
    private readonly VMWrapper vm = new VMWrapper();

    /// <summary>
    /// Fails the fact when the read does not return 0, so callers only need to decode the eight
    /// bytes.
    /// </summary>
    private byte[] ReadVariable(Int64 instanceId, Int64 dataspaceId, Int64 variableId)
    {
        byte[] value = new byte[8];
        Assert.Equal(0, vm.GetVariableValue(instanceId, dataspaceId, variableId, ref value));
        return value;
    }

    [Fact]
    public void DeployListAndUndeployInstances()
    {
        // Other facts may leave instances deployed, so the count is read before and compared by
        // difference.
        Int64 before = 0, after = 0;
        vm.GetNumInstances(ref before);
        Int64 first = vm.DeployInstance(new Int64[] { 1, 2 });
        Int64 second = vm.DeployInstance(new Int64[] { 3 }, true, 0.1, 5);
        vm.GetNumInstances(ref after);
        Assert.Equal(before + 2, after);
        // Sized from the count just read; the two new ids are expected last, in deployment order.
        Int64[] ids = new Int64[after];
        Assert.Equal(0, vm.GetAllInstanceIds(ref ids));
        Assert.Equal(new[] { first, second }, ids[^2..]);
        vm.UndeployInstance(first);
        vm.UndeployInstance(second);
        vm.GetNumInstances(ref after);
        Assert.Equal(before, after);
    }

    [Fact]
    public void GlobalDataspaceIsAttachedAndPassesArguments()
    {
        Int64 global = vm.DeployGlobalDataspace(new Int64[] { 10, 20 });
        Int64 instance = vm.DeployInstance(new Int64[] { 0, 0, 0 });
        Assert.Equal(0, vm.SetGlobalDataspace(instance, global));
        // With the global dataspace {10, 20}, the value at global index 1 (20) is expected in
        // instance variable 2.
        Assert.Equal(0, vm.AssignTopLevelArgument(instance, 2, 1));
        Assert.Equal(20, BitConverter.ToInt64(ReadVariable(instance, instance, 2)));
        UInt32 pointer = 0;
        UInt64 size = 0;
        Assert.Equal(0, vm.GetGlobalDataspacePointer(instance, ref pointer, ref size));
        // Two Int64 values of 8 bytes each give 16.
        Assert.Equal(16UL, size);
        vm.UndeployGlobalDataspace(global);
        // Once the global dataspace is undeployed, the instance's lookup of it returns -1.
        Assert.Equal(-1, vm.GetGlobalDataspacePointer(instance, ref pointer, ref size));
        vm.UndeployInstance(instance);
    }

    [Fact]
    public void InstanceStepsRunsTimesOutAndStops()
    {
        // The third argument reappears below as deltaT 0.5; the fourth is 1.0, twice that step.
        Int64 instance = vm.DeployInstance(new Int64[] { 0, 0 }, false, 0.5, 1.0);
        UInt64 status = 99;
        Int64 iteration = -1;
        double time = -1, dt = 0;
        // A single step leaves the iteration at 0, while a full time step below advances it to 1
        // and the sequence time to 0.5.
        Assert.Equal(0, vm.SingleStepInstance(instance, ref status));
        vm.GetIteration(instance, ref iteration);
        Assert.Equal((0UL, 0L), (status, iteration));
        Assert.Equal(0, vm.RunUntilNextTimeStep(instance, ref status));
        vm.GetIteration(instance, ref iteration);
        vm.GetSequenceTime(instance, ref time);
        vm.GetDeltaT(instance, ref dt);
        Assert.Equal((0UL, 1L, 0.5, 0.5), (status, iteration, time, dt));
        // The second time step would reach 1.0; status 3 is expected here and from
        // GetInstanceStatus.
        vm.RunUntilNextTimeStep(instance, ref status);
        Assert.Equal(3UL, status);
        Assert.Equal(3UL, vm.GetInstanceStatus(instance));

        Int64 stopped = vm.DeployInstance(new Int64[] { 0 });
        // Stopped before any run, so the next time step reports status 2 and the iteration stays
        // 0.
        Assert.Equal(0, vm.StopInstance(stopped));
        vm.RunUntilNextTimeStep(stopped, ref status);
        vm.GetIteration(stopped, ref iteration);
        Assert.Equal((2UL, 0L), (status, iteration));
        vm.UndeployInstance(instance);
        vm.UndeployInstance(stopped);
    }

    [Fact]
    public void EngineRunExchangesChannelDataAndFaults()
    {
        Int64 global = vm.DeployGlobalDataspace(new Int64[] { 0, 0, 0 });
        Int64 instance = vm.DeployInstance(new Int64[] { 0 });
        vm.SetGlobalDataspace(instance, global);
        double[] data = { 1.5, 2.5, 3.5 };
        UInt64 status = 99;
        // Only slot 1 is expected to change: data becomes {1.5, 9, 3.5}, taking 9 from slot 1 of
        // the last array.
        Assert.Equal(0, vm.RunUntilNextTimeStepInEngine(instance, ref status, data, new uint[] { 2 }, new double[] { 0, 9, 0 }));
        Assert.Equal(new[] { 1.5, 9, 3.5 }, data);
        // Passing the global id as the dataspace id reads the global variable that received the 9.
        Assert.Equal(9, BitConverter.ToDouble(ReadVariable(instance, global, 1)));
        vm.UndeployInstance(instance);
        vm.UndeployGlobalDataspace(global);
    }

    [Fact]
    public void TasksAndCallStacksFollowTheInstance()
    {
        Int64 instance = vm.DeployInstance(new Int64[] { 0, 0, 0 });
        UInt64 count = 0, status = 99, parent = 0;
        bool active = false;
        Assert.Equal(0, vm.GetNumTasks(instance, ref count));
        // count is reused below for the call stack size, which sizes the call stack arrays.
        Int64[] taskIds = new Int64[count];
        Assert.Equal(0, vm.GetTaskIds(instance, ref taskIds));
        Assert.Equal(0, vm.GetTaskInfo(instance, taskIds[0], ref status, ref parent, ref active));
        // The first task is expected to have parent UInt64.MaxValue and be active.
        Assert.Equal((UInt64.MaxValue, true), (parent, active));
        Assert.Equal(0, vm.GetTaskCallStackSize(instance, taskIds[0], ref count));
        vm.SingleStepInstance(instance, ref status);
        Int64[] dataspaceIds = new Int64[count], instructionIds = new Int64[count];
        // The arrays were sized before the step; after it, frame 0 is expected to be the instance
        // dataspace at instruction 1.
        Assert.Equal(0, vm.GetTaskCallStack(instance, taskIds[0], ref dataspaceIds, ref instructionIds));
        Assert.Equal((instance, 1L), (dataspaceIds[0], instructionIds[0]));
        vm.StopInstance(instance);
        vm.GetTaskInfo(instance, taskIds[0], ref status, ref parent, ref active);
        Assert.False(active);
        vm.UndeployInstance(instance);
    }

    [Fact]
    public void VariablesHoldValuesAndFaultFlags()
    {
        Int64 instance = vm.DeployInstance(new Int64[] { 5, 7 });
        UInt64 count = 0, flags = 9, type = 9, size = 0;
        bool faulted = false;
        Assert.Equal(0, vm.GetNumVariables(instance, instance, ref count));
        Assert.Equal(2UL, count);
        Assert.Equal(7, BitConverter.ToInt64(ReadVariable(instance, instance, 1)));
        Assert.Equal(0, vm.SetVariableValue(instance, instance, 1, BitConverter.GetBytes(42L)));
        Assert.Equal(42, BitConverter.ToInt64(ReadVariable(instance, instance, 1)));
        Assert.Equal(0, vm.SetVariableFaultFlag(instance, instance, 1, true));
        Assert.Equal(0, vm.GetVariableFaultFlag(instance, instance, 1, ref faulted));
        Assert.Equal(0, vm.GetVariableInfo(instance, instance, 1, ref flags, ref type, ref size));
        // After setting the fault flag, flags reads 1, type 0 and size 8, one Int64.
        Assert.Equal((true, 1UL, 0UL, 8UL), (faulted, flags, type, size));
        vm.UndeployInstance(instance);
    }

    [Fact]
    public void DebugRunStopsAtBreakpoint()
    {
        Int64 instance = vm.DeployInstance(new Int64[] { 0, 0, 0, 0 }, true, 1, -1);
        bool enabled = false;
        // Breakpoint on instruction 2; the run should halt there with status 1 and iteration still
        // 0, with task 0's top frame at instruction 2.
        Assert.Equal(0, vm.SetBreakpointStatus(instance, 2, true));
        Assert.Equal(0, vm.GetBreakpointStatus(instance, 2, ref enabled));
        Assert.True(enabled);
        UInt64 status = 99;
        Int64 iteration = -1;
        vm.RunUntilNextTimeStep(instance, ref status);
        vm.GetIteration(instance, ref iteration);
        Int64[] dataspaceIds = new Int64[1], instructionIds = new Int64[1];
        vm.GetTaskCallStack(instance, 0, ref dataspaceIds, ref instructionIds);
        Assert.Equal((1UL, 0L, 2L), (status, iteration, instructionIds[0]));
        vm.UndeployInstance(instance);
    }

    [Fact]
    public void DumpMemoryLeaksCountsWhatIsStillDeployed()
    {
        Int32 before = vm.DumpMemoryLeaks();
        Int64 global = vm.DeployGlobalDataspace(new Int64[] { 1 });
        // Each still-deployed global dataspace adds one to the count.
        Assert.Equal(before + 1, vm.DumpMemoryLeaks());
        vm.UndeployGlobalDataspace(global);
        Assert.Equal(before, vm.DumpMemoryLeaks());
    }

    [Fact]
    public void CallStackArraysOfDifferentLengthsAreRejected()
    {
        Int64[] dataspaceIds = new Int64[1], instructionIds = new Int64[2];
        // The lengths are expected to be rejected with an exception even though this fact deploys
        // no instance 1.
        Assert.Throws<ArgumentException>(() => vm.GetTaskCallStack(1, 0, ref dataspaceIds, ref instructionIds));
    }

    [Fact]
    public void UnknownIdsAndIndexesAreRefused()
    {
        Int64 instance = vm.DeployInstance(new Int64[] { 0 });
        Int64 iteration = 0;
        byte[] value = new byte[8];
        Assert.Equal(-1, vm.GetIteration(-5, ref iteration));
        Assert.Equal(-1, vm.SetGlobalDataspace(instance, -5));
        // The instance has one variable, so index 1 is refused, as is breakpoint 1 below.
        Assert.Equal(-1, vm.GetVariableValue(instance, instance, 1, ref value));
        Assert.Equal(-1, vm.SetBreakpointStatus(instance, 1, true));
        vm.UndeployInstance(instance);
    }
}

}
