// A small working replacement of the servo plug-in's linear rail, which can't be had here: the
// members that the module calls, and the physics tick that the host calls each step.
using UnityEngine;

public class MuMechServo : Part
{
    // The rail's speed in metres a second, and its direction of travel for plus, in the vessel's frame.
    public float keyTranslateSpeed = 1f;
    public Vector3 railAxis = new Vector3(1f, 0f, 0f);
    public bool isRotationLock;
    bool movingPlus;
    bool movingMinus;

    // Activate starts that direction and Deactivate stops it; both at once cancel out.
    public void MovePlusAction(KSPActionParam param)
    {
        movingPlus = param.type == KSPActionType.Activate;
    }

    public void MoveMinusAction(KSPActionParam param)
    {
        movingMinus = param.type == KSPActionType.Activate;
    }

    /// <summary>
    /// One physics step of the engine (0.02 s): the parts on the rail move along it.
    /// </summary>
    public void FixedUpdate()
    {
        int direction = (movingPlus ? 1 : 0) - (movingMinus ? 1 : 0);
        Vector3 step = railAxis * (keyTranslateSpeed * 0.02f * direction);
        foreach (Part child in children)
        {
            child.orgPos = child.orgPos + step;
        }
    }
}
