/*
 * Checks both ways of switching tracking: the menu events, whose active flags mirror trackCoM, and
 * the action groups, where the toggle flips the state and On and Off set it.
 */
using ixviLix;
using UnityEngine;
using Xunit;

public class SwitchTests
{
    static void AssertTracking(dorvaTixPart module, bool on)
    {
        Assert.Equal(on, module.trackCoM);
        Assert.Equal(!on, module.Events["GUICoMTrkOn"].active);
        Assert.Equal(on, module.Events["GUICoMTrkOff"].active);
    }

    [Fact]
    public void MenuEventsSwitchTrackingAndOffClearsCalibration()
    {
        dorvaTixPart module = Run.StartedModule(new Vector3(1f, 0f, 0f), 0.5f);

        Host.Click(module, "CoM Trk On");
        AssertTracking(module, true);
        Run.Ticks(module, 2);
        // Two ticks calibrate the x axis (0), and switching off must reset primaryAxis to -1.
        Assert.Equal(0, module.primaryAxis);

        Host.Click(module, "CoM Trk Off*");
        AssertTracking(module, false);
        Assert.Equal(-1, module.primaryAxis);
    }

    [Fact]
    public void ActionGroupsSwitchTracking()
    {
        dorvaTixPart module = Run.StartedModule(new Vector3(1f, 0f, 0f), 0.5f);
        // Every action gets the same Activate param, so each result comes from the action called.
        KSPActionParam param = new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate);

        module.ToggleCoMTrk(param);
        AssertTracking(module, true);
        module.ToggleCoMTrk(param);
        AssertTracking(module, false);
        module.CoMTrkOn(param);
        AssertTracking(module, true);
        module.CoMTrkOff(param);
        AssertTracking(module, false);
    }
}
