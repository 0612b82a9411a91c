// The start: a console program that does the host's part for the module and no more. It builds a
// vessel with the module's part on a rail, starts the module in flight, clicks "CoM Trk On" and runs
// physics ticks until the rail stops.
using System;
using System.Linq;
using UnityEngine;
using ixviLix;

dorvaTixPart module = Host.BuildVessel(new Vector3(1f, 0f, 0f), 0.5f);
module.OnStart(StartState.Flying);
Host.Click(module, "CoM Trk On");

int ticks = Host.TickUntilStopped(module, 1000);

Console.WriteLine("after " + ticks + " ticks: part " + module.part.orgPos + ", CoM " + module.vessel.findLocalCenterOfMass());
Host.Click(module, "CoM Trk Off*");
Host.Tick(module);

/// <summary>
/// What the game does around the module: builds the vessel, clicks menu events and runs physics ticks.
/// </summary>
public static class Host
{
    /// <summary>
    /// A root part (mass 10) at the origin, a rail (mass 1) on it at (0, 1, 0) moving along railAxis,
    /// and the module's part (mass 0.5) on the rail at offset along railAxis from it, so the CoM is
    /// off the part. The vessel becomes the active one.
    /// </summary>
    public static dorvaTixPart BuildVessel(Vector3 railAxis, float offset)
    {
        Vessel vessel = new Vessel();
        Part root = Attach(vessel, new Part(), null, Vector3.zero, 10f);
        MuMechServo rail = new MuMechServo();
        rail.railAxis = railAxis;
        Attach(vessel, rail, root, new Vector3(0f, 1f, 0f), 1f);
        dorvaTixPart module = new dorvaTixPart();
        module.part = Attach(vessel, new Part(), rail, rail.orgPos + railAxis * offset, 0.5f);
        FlightGlobals.ActiveVessel = vessel;
        return module;
    }

    static Part Attach(Vessel vessel, Part part, Part parent, Vector3 orgPos, float mass)
    {
        part.vessel = vessel;
        part.parent = parent;
        part.orgPos = orgPos;
        part.mass = mass;
        if (parent != null)
            parent.children.Add(part);
        vessel.parts.Add(part);
        return part;
    }

    /// <summary>
    /// One physics step: the module's FixedUpdate, then each servo's.
    /// </summary>
    public static void Tick(dorvaTixPart module)
    {
        module.FixedUpdate();
        foreach (MuMechServo servo in module.vessel.parts.OfType<MuMechServo>())
            servo.FixedUpdate();
    }

    /// <summary>
    /// Ticks until the module has stopped the rail, or cap ticks have run; returns how many ran.
    /// </summary>
    public static int TickUntilStopped(dorvaTixPart module, int cap)
    {
        int ticks = 0;
        do
        {
            Tick(module);
            ticks++;
        } while (module.currentMovement != 0 && ticks < cap);
        return ticks;
    }

    /// <summary>
    /// Clicks the module's active menu event of that name.
    /// </summary>
    public static void Click(PartModule module, string guiName)
    {
        module.Events.Values.Single(e => e.active && e.guiName == guiName).Invoke();
    }
}
