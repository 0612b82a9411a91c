/*
 * Checks tracking tick by tick on the example's vessel. The first ticks probe which axis the rail
 * moves and which way; after that the part is driven toward the CoM, the rail slows near it and
 * stops there. A knocked rail brings a new probe, and switching off, a locked rail or another
 * active vessel stop all movement.
 */
using System;
using ixviLix;
using UnityEngine;
using Xunit;

public class TrackingTests
{
    [Theory]
    [InlineData(1f, 0.5f)]
    [InlineData(1f, -0.5f)]
    [InlineData(-1f, 0.5f)]
    [InlineData(-1f, -0.5f)]
    public void ProbeTakesTheAxisThatMovedAndTheDirectionTowardTheCoM(float railDirection, float offset)
    {
        // A z rail with both directions and both sides of the CoM, so the way toward the CoM must
        // come from the probe.
        dorvaTixPart module = Run.StartedModule(new Vector3(0f, 0f, railDirection), offset);
        Host.Click(module, "CoM Trk On");
        Run.Ticks(module, 2);
        Assert.Equal(2, module.primaryAxis);

        float before = Math.Abs(module.part.orgPos.z - module.vessel.localCoM.z);
        Run.Ticks(module, 1);

        Assert.True(Math.Abs(module.part.orgPos.z - module.vessel.localCoM.z) < before);
    }

    [Fact]
    public void ProbeThatDidNotMoveTheRailFlipsAndProbesAgain()
    {
        dorvaTixPart module = Run.StartedModule(new Vector3(1f, 0f, 0f), 0.5f);
        Host.Click(module, "CoM Trk On");

        module.FixedUpdate();
        // The module asks for minus, but no servo tick runs, so nothing moves; its next call finds
        // that, sets primaryAxis to -2 and tries plus.
        Assert.Equal(-1, module.currentMovement);
        module.FixedUpdate();

        Assert.Equal(-2, module.primaryAxis);
        Assert.Equal(1, module.currentMovement);
    }

    [Theory]
    [InlineData(0.5f)]
    [InlineData(-0.5f)]
    public void TrackingBringsThePartToRestAtTheCoM(float offset)
    {
        dorvaTixPart module = Run.StartedModule(new Vector3(1f, 0f, 0f), offset);
        Host.Click(module, "CoM Trk On");
        Host.TickUntilStopped(module, 1000);

        Assert.Equal(0, module.currentMovement);
        Assert.True(Math.Abs(module.part.orgPos.x - module.vessel.localCoM.x) < 0.0001f);
    }

    [Theory]
    [InlineData(0.1f, 0.3f)]
    [InlineData(0.002f, 0.03f)]
    [InlineData(0.0003f, 0.003f)]
    public void SpeedStepsDownAsThePartNearsTheCoM(float partX, float speed)
    {
        dorvaTixPart module = Run.StartedModule(new Vector3(1f, 0f, 0f), 0.5f);
        Host.Click(module, "CoM Trk On");
        Run.Ticks(module, 2);

        // With the root (10) and rail (1) at x 0, the CoM x is partX*0.5/11.5; for 0.1 that is
        // about 0.0043, a gap near 0.096, answered one tick later with speed 0.3.
        module.part.orgPos = new Vector3(partX, 1f, 0f);
        Run.Ticks(module, 1);

        Assert.Equal(speed, ((MuMechServo)module.part.parent).keyTranslateSpeed);
    }

    [Theory]
    [InlineData(0f, 0.05f, 0f, 0f, true)]
    [InlineData(0.05f, 0f, 0f, 0f, false)]
    [InlineData(0f, 0f, 0f, 1f, true)]
    public void KnockedRailRecalibratesUnlessMovedAlongTheTrackedAxis(float dx, float dy, float dz, float degrees, bool recalibrates)
    {
        dorvaTixPart module = Run.StartedModule(new Vector3(1f, 0f, 0f), 0.5f);
        Host.Click(module, "CoM Trk On");
        Run.Ticks(module, 3);
        Assert.Equal(0, module.primaryAxis);

        Part rail = module.part.parent;
        rail.orgPos = rail.orgPos + new Vector3(dx, dy, dz);
        // Half the angle in radians builds a turn about y whose Quaternion.Angle from the identity
        // is the given degrees.
        double half = degrees * Math.PI / 360.0;
        rail.orgRot = new Quaternion(0f, (float)Math.Sin(half), 0f, (float)Math.Cos(half));
        bool probed = false;
        for (int i = 0; i < 10; i++)
        {
            Host.Tick(module);
            // A negative primaryAxis on any tick means a new probe began.
            probed |= module.primaryAxis < 0;
        }

        Assert.Equal(recalibrates, probed);
    }

    [Fact]
    public void SwitchingOffStopsTheRailAndRestoresItsSpeed()
    {
        dorvaTixPart module = Run.StartedModule(new Vector3(1f, 0f, 0f), 0.5f);
        MuMechServo rail = (MuMechServo)module.part.parent;
        Host.Click(module, "CoM Trk On");
        Run.Ticks(module, 3);
        Assert.NotEqual(0, module.currentMovement);

        Host.Click(module, "CoM Trk Off*");
        // Read right after the click; five more ticks must leave x unchanged, so the rail stopped
        // rather than slowed.
        float stoppedAt = module.part.orgPos.x;
        Run.Ticks(module, 5);

        Assert.Equal(0, module.currentMovement);
        Assert.Equal(module.origRailSpeed, rail.keyTranslateSpeed);
        Assert.Equal(stoppedAt, module.part.orgPos.x);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NothingMovesWhileLockedOrNotTheActiveVessel(bool locked)
    {
        dorvaTixPart module = Run.StartedModule(new Vector3(1f, 0f, 0f), 0.5f);
        // Either block leaves the part at its built x.
        if (locked)
            ((MuMechServo)module.part.parent).isRotationLock = true;
        else
            FlightGlobals.ActiveVessel = new Vessel();
        Host.Click(module, "CoM Trk On");
        Run.Ticks(module, 3);

        Assert.Equal(0, module.currentMovement);
        Assert.Equal(0.5f, module.part.orgPos.x);
    }
}
