using System;
using System.IO;
using ixviLix;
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

    public static void Ticks(dorvaTixPart module, int count)
    {
        for (int i = 0; i < count; i++)
            Host.Tick(module);
    }
}
