/*
 * Checks what starting the module does. In flight it logs maxPosError and the vessel's CoM, shows
 * only the On event, and takes the parent rail and that rail's speed. On a plain parent, or in the
 * editor without a vessel, it takes no rail, so switching on moves nothing.
 */
using ixviLix;
using UnityEngine;
using Xunit;

public class StartTests
{
    [Fact]
    public void FlightStartTakesTheParentRail()
    {
        dorvaTixPart module = Host.BuildVessel(new Vector3(1f, 0f, 0f), 0.5f);
        MuMechServo rail = (MuMechServo)module.part.parent;
        // A speed other than the stub's default 1, so origRailSpeed can only have come from this
        // rail.
        rail.keyTranslateSpeed = 0.7f;
        // Taken before start and written out as the stub's Vector3.ToString would, to match the
        // logged line.
        Vector3 com = module.vessel.localCoM;

        string log = Run.Logged(() => module.OnStart(StartState.Flying));

        Assert.Contains("dorvaTix maxPosError " + module.maxPosError, log);
        Assert.Contains("dorvaTix Starting CoM data1 V() P() (" + com.x + ", " + com.y + ", " + com.z + ")", log);
        Assert.True(module.Events["GUICoMTrkOn"].active);
        Assert.False(module.Events["GUICoMTrkOff"].active);
        Assert.Same(rail, module.parentRail);
        Assert.Equal(0.7f, module.origRailSpeed);
        Host.Click(module, "CoM Trk On");
        Run.Ticks(module, 1);
        Assert.NotEqual(0.5f, module.part.orgPos.x);
    }

    [Fact]
    public void FlightStartOnAPlainParentTakesNoRail()
    {
        dorvaTixPart module = Host.BuildVessel(new Vector3(1f, 0f, 0f), 0.5f);
        // Moves the part onto the root, a plain Part, so no MuMechServo is its parent.
        module.part.parent = module.part.parent.parent;

        module.OnStart(StartState.Flying);
        Host.Click(module, "CoM Trk On");
        Run.Ticks(module, 3);

        Assert.Null(module.parentRail);
        Assert.Equal(0, module.currentMovement);
        Assert.Equal(0.5f, module.part.orgPos.x);
    }

    [Fact]
    public void EditorStartTakesNoRail()
    {
        dorvaTixPart module = Host.BuildVessel(new Vector3(1f, 0f, 0f), 0.5f);
        MuMechServo rail = (MuMechServo)module.part.parent;
        FlightGlobals.ActiveVessel = null;
        module.part.vessel = null;

        string log = Run.Logged(() => module.OnStart(StartState.Editor));
        Host.Click(module, "CoM Trk On");
        module.FixedUpdate();
        rail.FixedUpdate();

        Assert.Contains("This is not unexpected while in the Editor.", log);
        Assert.Null(module.parentRail);
        Assert.Equal(0, module.currentMovement);
        Assert.Equal(0.5f, module.part.orgPos.x);
    }
}
