using System;
using System.IO;
using ixviLix;
using UnityEngine;
using Xunit;

// The module and the stand-in share statics (the active vessel, standard output), so the tests run
// one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Run
{
    /// <summary>
    /// What is logged (Debug.Log writes to standard output) while action runs.
    /// </summary>
    public static string Logged(Action action)
    {
        TextWriter output = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(output);
        }
        return log.ToString();
    }

    /// <summary>
    /// The example's vessel, with the module started in flight.
    /// </summary>
    public static dorvaTixPart StartedModule(Vector3 railAxis, float offset)
    {
        dorvaTixPart module = Host.BuildVessel(railAxis, offset);
        module.OnStart(StartState.Flying);
        return module;
    }

    public static void Ticks(dorvaTixPart module, int count)
    {
        for (int i = 0; i < count; i++)
            Host.Tick(module);
    }
}
