/*
 * Deploys a two-value global dataspace and a three-variable instance, links them, runs three time
 * steps and prints status, iteration and sequence time. It then prints each instance variable as a
 * 64-bit integer, undeploys both and prints what DumpMemoryLeaks returns.
 */
namespace ExecSet.Core.Example {

using NationalInstruments.VeriStand.VirtualMachine;
using System;

internal static class Program
{
    private static void Main()
    {
        VMWrapper vm = new VMWrapper();
        Int64 global = vm.DeployGlobalDataspace(new Int64[] { 100, 200 });
        Int64 instance = vm.DeployInstance(new Int64[] { 1, 2, 3 }, true, 0.01, -1);
        vm.SetGlobalDataspace(instance, global);
        // The tests show this copying a global value into an instance variable, so here 200 from
        // global slot 1 should land in variable 0.
        vm.AssignTopLevelArgument(instance, 0, 1);

        UInt64 status = 0;
        Int64 iteration = 0;
        double sequenceTime = 0;
        for (int step = 0; step < 3; step++)
        {
            vm.RunUntilNextTimeStep(instance, ref status);
        }
        vm.GetIteration(instance, ref iteration);
        vm.GetSequenceTime(instance, ref sequenceTime);
        Console.WriteLine("status {0}, iteration {1}, sequence time {2}", status, iteration, sequenceTime);

        UInt64 numberOfVariables = 0;
        // Eight bytes hold one Int64, which BitConverter.ToInt64 decodes.
        byte[] value = new byte[8];
        // Passing the instance id as the dataspace id selects the instance's own variables rather
        // than the global dataspace.
        vm.GetNumVariables(instance, instance, ref numberOfVariables);
        for (Int64 variable = 0; variable < (Int64)numberOfVariables; variable++)
        {
            vm.GetVariableValue(instance, instance, variable, ref value);
            Console.WriteLine("variable {0} = {1}", variable, BitConverter.ToInt64(value));
        }

        vm.UndeployInstance(instance);
        vm.UndeployGlobalDataspace(global);
        Console.WriteLine("still deployed: {0}", vm.DumpMemoryLeaks());
    }
}

}
