/*
 * Checks the module's part dump by the first word of each logged line: 001 to 140 for any part,
 * then, for either engine type, the class name and thirteen numbers of its own.
 */
using System;
using System.Linq;
using ixviLix;
using Xunit;

public class DebugDumpTests
{
    [Theory]
    [InlineData(typeof(Part), 0)]
    [InlineData(typeof(LiquidEngine), 1000)]
    [InlineData(typeof(LiquidFuelEngine), 2000)]
    public void DumpLogsThePartThenOnlyItsOwnEngineFields(Type partType, int engineNumbers)
    {
        dorvaTixPart module = new dorvaTixPart();
        module.part = (Part)Activator.CreateInstance(partType);

        string[] lines = Run.Logged(module.debugPrintPart).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);

        var expected = Enumerable.Range(1, 140).Select(i => i.ToString("000"));
        if (engineNumbers > 0)
            expected = expected.Append(partType.Name).Concat(Enumerable.Range(engineNumbers + 1, 13).Select(i => i.ToString()));
        Assert.Equal(expected, lines.Select(line => line.Split(' ')[0]));
    }
}
