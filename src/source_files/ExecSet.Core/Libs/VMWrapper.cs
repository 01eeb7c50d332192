/*
 * Wraps a native stimulus virtual machine library through P/Invoke, so managed code can deploy
 * compiled instances and global dataspaces, step or run them, read and write variables, faults and
 * breakpoints, and inspect tasks and call stacks. The constructor loads the library by full path
 * and the finalizer frees it; the DllImport entry points name the library only by file name and
 * can resolve to that already loaded module. Most public methods forward straight to a native
 * entry point and return its Int64 status. Methods that fill arrays need the caller to size the
 * array first, usually from the matching count query, and then copy native results back through a
 * temporary unmanaged buffer.
 */
namespace NationalInstruments.VeriStand.VirtualMachine {

using NationalInstruments.VeriStand.Internal;
using System;
using System.Runtime.InteropServices;

internal class VMWrapper
{
    /// <summary>
    /// The file name serves both as the DllImport target for every native entry point and as the
    /// file that LoadVMLibrary combines with the installation directory, so renaming it changes
    /// both.
    /// </summary>
    private const string VMLibrary = "VelreRa_StimulusVM.dll";
    [DllImport(VMLibrary, EntryPoint = "UndeployInstance", CallingConvention = CallingConvention.Cdecl)]
    private static extern void _UndeployInstance(Int64 instanceId);
    [DllImport(VMLibrary, EntryPoint = "UndeployGlobalDataspace", CallingConvention = CallingConvention.Cdecl)]
    private static extern void _UndeployGlobalDataspace(Int64 globalDataspaceId);
    [DllImport(VMLibrary, EntryPoint = "SetGlobalDataspace", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _SetGlobalDataspace(Int64 instanceId, Int64 globalDataspaceId);
    [DllImport(VMLibrary, EntryPoint = "AssignTopLevelArgument", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _AssignTopLevelArgument(Int64 instanceId, UInt64 destVarId, UInt64 srcVarId);
    [DllImport(VMLibrary, EntryPoint = "SingleStepInstance", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _SingleStepInstance(Int64 instanceId, ref UInt64 instanceStatus );
    [DllImport(VMLibrary, EntryPoint = "RunUntilNextTimeStep", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _RunUntilNextTimeStep(Int64 instanceId, ref UInt64 instanceStatus);
    /// <summary>
    /// Takes raw pointers rather than arrays, so the public wrapper must pin the managed arrays for
    /// the length of the call.
    /// </summary>
    [DllImport(VMLibrary, EntryPoint = "RunUntilNextTimeStepInEngine", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe Int64 _RunUntilNextTimeStepInEngine(Int64 instanceId, ref UInt64 instanceStatus, double* dataArray, uint* faultBitfield, double* faultArray);
    [DllImport(VMLibrary, EntryPoint = "GetNumInstances", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _GetNumInstances(ref Int64 numInstances);
    [DllImport(VMLibrary, EntryPoint = "GetInstanceStatus", CallingConvention = CallingConvention.Cdecl)]
    private static extern UInt64 _GetInstanceStatus(Int64 instanceId);
    [DllImport(VMLibrary, EntryPoint = "GetNumTasks", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _GetNumTasks(Int64 instanceId, ref UInt64 numberOfTasks);
    [DllImport(VMLibrary, EntryPoint = "GetTaskInfo", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _GetTaskInfo(Int64 instanceId, Int64 taskId, ref UInt64 status, ref UInt64 parentTaskId, ref bool active);
    [DllImport(VMLibrary, EntryPoint = "GetNumVariables", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _GetNumVariables(Int64 instanceId, Int64 dataspaceId, ref UInt64 numberOfVariables);
    [DllImport(VMLibrary, EntryPoint = "GetVariableInfo", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _GetVariableInfo(Int64 instanceId, Int64 dataspaceId, Int64 variableId, ref UInt64 flags, ref UInt64 type, ref UInt64 size);
    [DllImport(VMLibrary, EntryPoint = "GetTaskCallStackSize", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _GetTaskCallStackSize(Int64 instanceId, Int64 taskId, ref UInt64 callStackSize);
    [DllImport(VMLibrary, EntryPoint = "GetVariableFaultFlag", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _GetVariableFaultFlag(Int64 instanceId, Int64 dataspaceId, Int64 variableId, ref bool faulted);
    [DllImport(VMLibrary, EntryPoint = "SetVariableFaultFlag", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _SetVariableFaultFlag(Int64 instanceId, Int64 dataspaceId, Int64 variableId, bool fault);    
    [DllImport(VMLibrary, EntryPoint = "GetGlobalDataspacePtr", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _GetGlobalDataspacePtr(Int64 instanceId, ref UInt32 dataPtr, ref UInt64 size);
    [DllImport(VMLibrary, EntryPoint = "DumpMemoryLeaks", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int32 _DumpMemoryLeaks();    
    [DllImport(VMLibrary, EntryPoint = "GetIteration", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _GetIteration(Int64 instanceId, ref Int64 iteration);
    [DllImport(VMLibrary, EntryPoint = "GetSequenceTime", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _GetSequenceTime(Int64 instanceId, ref double sequenceTime);
    [DllImport(VMLibrary, EntryPoint = "GetDeltaT", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _GetDeltaT(Int64 instanceId, ref double dt);
    [DllImport(VMLibrary, EntryPoint = "StopInstance", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _StopInstance(Int64 instanceId);
    [DllImport(VMLibrary, EntryPoint = "GetBreakpointStatus", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _GetBreakpointStatus(Int64 instanceId, Int64 instructionId, ref bool enabled);
    /// <summary>
    /// SizeParamIndex = 1 tells the marshaller that compiledSize holds the element count of
    /// compiledInstance, so the public overloads must pass the array's real Length.
    /// </summary>
    [DllImport(VMLibrary, CallingConvention = CallingConvention.Cdecl, EntryPoint = "DeployInstance")]
    private static extern Int64 DeployInstance([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] Int64[] compiledInstance, Int64 compiledSize, bool debug, double dt, double timeout);
    [DllImport(VMLibrary, CallingConvention = CallingConvention.Cdecl, EntryPoint = "DeployGlobalDataspace")]
    private static extern Int64 DeployGlobalDataspace([MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] Int64[] compiledDataspace, Int64 compiledSize);
    /// <summary>
    /// The native side writes up to numberOfInstances Int64 values into the buffer that instanceIds
    /// points to, so the buffer must hold at least that many.
    /// </summary>
    [DllImport(VMLibrary, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetAllInstanceIds")]
    private static extern unsafe Int64 GetAllInstanceIds(Int64* instanceIds, Int64 numberOfInstances);
    [DllImport(VMLibrary, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetTaskIds")]    
    private static extern unsafe Int64 GetTaskIds(Int64 instanceId, Int64* taskIds, UInt64 numberOfTasks);
    [DllImport(VMLibrary, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetTaskCallStack")]
    private static extern unsafe Int64 GetTaskCallStack(Int64 instanceId, Int64 taskId, Int64* dataspaceIds, Int64* instructionIds, UInt64 callStackSize);    
    [DllImport(VMLibrary, CallingConvention = CallingConvention.Cdecl, EntryPoint = "GetVariableValue")]
    private static extern unsafe Int64 GetVariableValue(Int64 instanceId, Int64 dataspaceId, Int64 variableId, char* value, UInt64 size);
    [DllImport(VMLibrary, EntryPoint = "SetVariableValue", CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe Int64 SetVariableValue(Int64 instanceId, Int64 dataspaceId, Int64 variableId, char* value, UInt64 size);
    [DllImport(VMLibrary, EntryPoint = "SetBreakpointStatus", CallingConvention = CallingConvention.Cdecl)]
    private static extern Int64 _SetBreakpointStatus(Int64 instanceId, Int64 instructionId, bool enabled);
    /// <summary>
    /// SetLastError = true keeps the Win32 error of a failed load readable through
    /// Marshal.GetLastWin32Error, which LoadVMLibrary uses for its exception message.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern IntPtr LoadLibrary(string fileName);
    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern bool FreeLibrary(IntPtr module);
    
    /// <summary>
    /// IntPtr.Zero means no module is held. If the constructor throws, the finalizer can still run
    /// on the new object, and this zero value makes it skip the free.
    /// </summary>
    private IntPtr _vmLibraryHandle = IntPtr.Zero;
    
    public VMWrapper() 
    { 
        _vmLibraryHandle = LoadVMLibrary();
    }
    
    /// <summary>
    /// There is no Dispose, so the library reference is released only when the garbage collector
    /// finalizes the wrapper. Each wrapper adds its own LoadLibrary reference, so the module stays
    /// loaded while any wrapper has not been finalized.
    /// </summary>
    ~VMWrapper() 
    { 
        if (_vmLibraryHandle != IntPtr.Zero)
        {
            FreeVMLibrary(_vmLibraryHandle);
        }
    }
    
    public Int64 DeployInstance(Int64[] compiledInstance, bool debug, double dt, double timeout)
    {
        return DeployInstance(compiledInstance, compiledInstance.Length, debug, dt, timeout);
    }
        
    /// <summary>
    /// Short form with debug off, dt of 1 and timeout of -1 passed unchanged to the native deploy.
    /// </summary>
    public Int64 DeployInstance(Int64[] compiledInstance)
    {
        return DeployInstance(compiledInstance, compiledInstance.Length, false, 1, -1);
    }

    public void UndeployInstance(Int64 instanceId)
    {
        _UndeployInstance(instanceId);
    }

    /// <summary>
    /// The dataspace image is passed with its own Length as compiledSize, in the same way as
    /// DeployInstance.
    /// </summary>
    public Int64 DeployGlobalDataspace(Int64[] compiledDataspace)
    {
        return DeployGlobalDataspace(compiledDataspace, compiledDataspace.Length);
    }

    public void UndeployGlobalDataspace(Int64 globalDataspaceId)
    {
        _UndeployGlobalDataspace(globalDataspaceId);
    }
    
    public Int64 SetGlobalDataspace(Int64 instanceId, Int64 globalDataspaceId)
    {
        return _SetGlobalDataspace(instanceId, globalDataspaceId);
    }

    public Int64 AssignTopLevelArgument(Int64 instanceId, UInt64 destinationVariableId, UInt64 sourceVariableId)
    {
        return _AssignTopLevelArgument(instanceId, destinationVariableId, sourceVariableId);
    }
    
    public Int64 SingleStepInstance(Int64 instanceId, ref UInt64 instanceStatus)
    {
        return _SingleStepInstance(instanceId, ref instanceStatus);
    }

    public Int64 RunUntilNextTimeStep(Int64 instanceId, ref UInt64 instanceStatus)
    {
        return _RunUntilNextTimeStep(instanceId, ref instanceStatus);
    }

    /// <summary>
    /// The fixed statements pin all three arrays, so the garbage collector cannot move them while
    /// native code writes through the pointers. A null or empty array yields a null pointer rather
    /// than an exception.
    /// </summary>
    public unsafe Int64 RunUntilNextTimeStepInEngine(Int64 instanceId, ref UInt64 instanceStatus, double[] dataArray, uint[] faultBitfield, double[] faultArray)
    {
        fixed (double* pDataArray = dataArray, pFaultArray = faultArray)
            fixed (uint* pFaultBitfield = faultBitfield)
            return _RunUntilNextTimeStepInEngine(instanceId, ref instanceStatus, pDataArray, pFaultBitfield, pFaultArray);
    }

    public Int64 GetNumInstances(ref Int64 numberOfInstances)
    {
        return _GetNumInstances(ref numberOfInstances);
    }

    /// <summary>
    /// The caller must pass an array already sized to the instance count, for example from
    /// GetNumInstances. The array object is not replaced, only its elements are overwritten. A null
    /// array throws at the Length read before any allocation.
    /// </summary>
    public unsafe Int64 GetAllInstanceIds(ref Int64[] instanceIds)
    {
        IntPtr unmanagedInstanceIds = IntPtr.Zero;
        Int64 retStatus = 0;
        try
        {
            // The byte count is element count times 8; three instances give a 24 byte buffer.
            unmanagedInstanceIds = Marshal.AllocHGlobal(instanceIds.Length * Marshal.SizeOf(typeof(Int64)));
            retStatus = GetAllInstanceIds((Int64*)unmanagedInstanceIds.ToPointer(), instanceIds.Length);            
            // The copy runs whatever the native status is, so the array contents should only be
            // trusted when retStatus reports success.
            Marshal.Copy(unmanagedInstanceIds, instanceIds, 0, instanceIds.Length);
        }
        finally
        {
            // Runs even if allocation or the native call threw; freeing IntPtr.Zero does nothing,
            // so an allocation failure does not cause a second error here.
            Marshal.FreeHGlobal(unmanagedInstanceIds);
        }
        return retStatus;
    }

    public UInt64 GetInstanceStatus(Int64 instanceId)
    {
        return _GetInstanceStatus(instanceId);
    }

    /// <summary>
    /// Call this first to learn how long the array passed to GetTaskIds must be.
    /// </summary>
    public Int64 GetNumTasks(Int64 instanceId, ref UInt64 numberOfTasks)
    {
        return _GetNumTasks(instanceId, ref numberOfTasks);
    }

    /// <summary>
    /// Works like GetAllInstanceIds: the caller sizes taskIds, usually from GetNumTasks, and the
    /// element count is passed to native as UInt64.
    /// </summary>
    public unsafe Int64 GetTaskIds(Int64 instanceId, ref Int64[] taskIds)
    {
        IntPtr unmanagedTaskIds = IntPtr.Zero;
        Int64 retStatus = 0;
        try
        {
            unmanagedTaskIds = Marshal.AllocHGlobal(taskIds.Length * Marshal.SizeOf(typeof(Int64)));
            retStatus = GetTaskIds(instanceId, (Int64*)unmanagedTaskIds.ToPointer(), (UInt64)taskIds.Length);            
            Marshal.Copy(unmanagedTaskIds, taskIds, 0, taskIds.Length);
        }
        finally
        {
            Marshal.FreeHGlobal(unmanagedTaskIds);
        }
        return retStatus;
    }

    public Int64 GetTaskInfo(Int64 instanceId, Int64 taskId, ref UInt64 status, ref UInt64 parentTaskId, ref bool active)
    {
        return _GetTaskInfo(instanceId, taskId, ref status, ref parentTaskId, ref active);
    }

    /// <summary>
    /// Gives the depth needed to size both arrays for GetTaskCallStack.
    /// </summary>
    public Int64 GetTaskCallStackSize(Int64 instanceId, Int64 taskId, ref UInt64 callStackSize)
    {
        return _GetTaskCallStackSize(instanceId, taskId, ref callStackSize);
    }

    /// <summary>
    /// Fills two parallel arrays, where index i of dataspaceIds and instructionIds describes the
    /// same call stack frame.
    /// </summary>
    public unsafe Int64 GetTaskCallStack(Int64 instanceId, Int64 taskId, ref Int64[] dataspaceIds, ref Int64[] instructionIds)
    {
        // Only one count reaches native code for both buffers, so different lengths would let
        // native code write past the shorter one. The check rejects that before anything is
        // allocated.
        if (dataspaceIds.Length != instructionIds.Length)
        {
            throw new ArgumentException("dataspaceIds and instructionIds must have the same length");
        }
        IntPtr unmanagedDataspaceIds = IntPtr.Zero;
        IntPtr unmanagedInstructionIds = IntPtr.Zero;
        Int64 retStatus = 0;
        try
        {
            unmanagedDataspaceIds = Marshal.AllocHGlobal(dataspaceIds.Length * Marshal.SizeOf(typeof(Int64)));
            // Sized from dataspaceIds.Length on purpose. The check above makes this equal to
            // instructionIds.Length.
            unmanagedInstructionIds = Marshal.AllocHGlobal(dataspaceIds.Length * Marshal.SizeOf(typeof(Int64)));
            retStatus = GetTaskCallStack(instanceId, taskId, (Int64*)unmanagedDataspaceIds.ToPointer(), (Int64*)unmanagedInstructionIds.ToPointer(), (UInt64)dataspaceIds.Length);
            Marshal.Copy(unmanagedDataspaceIds, dataspaceIds, 0, dataspaceIds.Length);
            Marshal.Copy(unmanagedInstructionIds, instructionIds, 0, instructionIds.Length);
        }
        finally
        {
            // Both frees run even if only the first allocation succeeded, since the second pointer
            // then stays IntPtr.Zero.
            Marshal.FreeHGlobal(unmanagedDataspaceIds);
            Marshal.FreeHGlobal(unmanagedInstructionIds);
        }
        return retStatus;
    }

    /// <summary>
    /// The dataspaceId argument selects which dataspace of the instance is counted; the same pair
    /// then addresses single variables in GetVariableInfo and the value calls.
    /// </summary>
    public Int64 GetNumVariables(Int64 instanceId, Int64 dataspaceId, ref UInt64 numberOfVariables)
    {
        return _GetNumVariables(instanceId, dataspaceId, ref numberOfVariables);
    }

    public Int64 GetVariableInfo(Int64 instanceId, Int64 dataspaceId, Int64 variableId, ref UInt64 flags, ref UInt64 type, ref UInt64 size)
    {
        return _GetVariableInfo(instanceId, dataspaceId, variableId, ref flags, ref type, ref size);
    }

    public long GetVariableFaultFlag(long instanceId, long dataspaceId, long variableId, ref bool faulted)
    {
        return _GetVariableFaultFlag(instanceId, dataspaceId, variableId, ref faulted);
    }

    public long SetVariableFaultFlag(long instanceId, long dataspaceId, long variableId, bool fault)
    {
        return _SetVariableFaultFlag(instanceId, dataspaceId, variableId, fault);
    }

    /// <summary>
    /// value must already be as long as the number of bytes to read, because its Length is passed
    /// as the size. The char* type only carries the address; the count is in bytes, not chars.
    /// </summary>
    public unsafe Int64 GetVariableValue(Int64 instanceId, Int64 dataspaceId, Int64 variableId, ref byte[] value)
    {
        IntPtr unmanagedValue = IntPtr.Zero;
        Int64 retStatus = 0;
        try
        {
            // SizeOf(byte) is 1, so the buffer is exactly value.Length bytes; a 4 byte variable
            // needs a 4 element array.
            unmanagedValue = Marshal.AllocHGlobal(value.Length * Marshal.SizeOf(typeof(byte)));            
            retStatus = GetVariableValue(instanceId, dataspaceId, variableId, (char*)unmanagedValue.ToPointer(), (UInt64)value.Length);
            // As in the other fill methods, the copy back ignores retStatus.
            Marshal.Copy(unmanagedValue, value, 0, value.Length);
        }
        finally
        {
            Marshal.FreeHGlobal(unmanagedValue);
        }
        return retStatus;
    }

    /// <summary>
    /// Mirrors GetVariableValue in the other direction, with the byte array's Length sent as the
    /// size.
    /// </summary>
    public unsafe Int64 SetVariableValue(Int64 instanceId, Int64 dataspaceId, Int64 variableId, byte[] value)
    {
        IntPtr unmanagedValue = IntPtr.Zero;
        Int64 retStatus = 0;
        try
        {
            unmanagedValue = Marshal.AllocHGlobal(value.Length * Marshal.SizeOf(typeof(byte)));
            // Data must be copied into the unmanaged buffer before the native call, the reverse of
            // the read path, or native code would see uninitialized memory.
            Marshal.Copy(value, 0, unmanagedValue, value.Length);
            retStatus = SetVariableValue(instanceId, dataspaceId, variableId, (char*)unmanagedValue.ToPointer(), (UInt64)value.Length);
        }
        finally
        {
            Marshal.FreeHGlobal(unmanagedValue);
        }
        return retStatus;
    }

    /// <summary>
    /// Forwards the caller's variables by reference; the native call writes the pointer value and
    /// the size into them.
    /// </summary>
    public Int64 GetGlobalDataspacePointer(Int64 instanceId, ref UInt32 dataPointer, ref UInt64 size)
    {
        return _GetGlobalDataspacePtr(instanceId, ref dataPointer, ref size);
    }

    public Int32 DumpMemoryLeaks()
    {
        return _DumpMemoryLeaks();
    }

    public Int64 GetIteration(Int64 instanceId, ref Int64 iteration)
    {
        return _GetIteration(instanceId, ref iteration);
    }

    public Int64 GetSequenceTime(Int64 instanceId, ref double sequenceTime)
    {
        return _GetSequenceTime(instanceId, ref sequenceTime);
    }

    public Int64 GetDeltaT(Int64 instanceId, ref double dt)
    {
        return _GetDeltaT(instanceId, ref dt);
    }

    public Int64 StopInstance(Int64 instanceId)
    {
        return _StopInstance(instanceId);
    }

    public Int64 GetBreakpointStatus(Int64 instanceId, Int64 instructionId, ref bool enabled)
    {
        return _GetBreakpointStatus(instanceId, instructionId, ref enabled);
    }

    public Int64 SetBreakpointStatus(Int64 instanceId, Int64 instructionId, bool enabled)
    {
        return _SetBreakpointStatus(instanceId, instructionId, enabled);
    }

    /// <summary>
    /// The Boolean result of FreeLibrary is returned but the finalizer ignores it.
    /// </summary>
    private bool FreeVMLibrary(IntPtr module)
    {
        return FreeLibrary(module);
    }
    
    /// <summary>
    /// Tries the bitness specific installation directory first, then a bitness named subfolder
    /// path, and throws only when both loads fail.
    /// </summary>
    private IntPtr LoadVMLibrary()
    {
        String vmLibLocation;
        IntPtr library = IntPtr.Zero;
            
        // first try to load the library from the installation directory based on bitness 
        vmLibLocation = System.IO.Path.Combine(DirectoryUtilities.BitnessSpecificInstallationDirectory, VMLibrary);

        // A full path makes Windows load this exact file instead of searching for the bare file
        // name.
        library = LoadLibrary(vmLibLocation);

        // The error code must be read right after the failed call, before the second LoadLibrary
        // can overwrite the thread's last error.
        if (library == IntPtr.Zero)
        {
            // failed to load the library, check for fallback
            int errorCode = Marshal.GetLastWin32Error();

            // Picks the x64 or x32 subfolder from the bitness of the running process, so a 32-bit
            // process never tries to load the 64-bit library.
            library = LoadLibrary((Environment.Is64BitProcess ? @"x64\" : @"x32\") + VMLibrary);
            
            if (library == IntPtr.Zero)
            {
                // The message reports the first path and the first attempt's error code, not the
                // fallback's, because errorCode was captured before the second attempt.
                throw new DllNotFoundException(String.Format("Unable to load module '{0}' into memory. Win32 returned error code: {1}", vmLibLocation, errorCode));
            }
        }

        return library;
    }
}

}
