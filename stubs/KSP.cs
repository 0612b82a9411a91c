// A plain stand-in of the game (KSP), which can't be had here: the part, module, vessel and action
// types with only the members that the module, the example and the tests call. Nothing here loads,
// saves or draws; the host's own work (building a vessel, starting and ticking it) is the example's.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace KSP.IO
{
    // The game's file namespace: the module names it in a using and calls nothing in it.
    internal class NamespaceMarker
    {
    }
}

public enum StartState
{
    None,
    Editor,
    Flying
}

public enum KSPActionGroup
{
    None
}

public enum KSPActionType
{
    Activate,
    Deactivate
}

public class KSPActionParam
{
    public KSPActionGroup group;
    public KSPActionType type;

    public KSPActionParam(KSPActionGroup group, KSPActionType type)
    {
        this.group = group;
        this.type = type;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;

    public KSPAction(string guiName)
    {
        this.guiName = guiName;
    }
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public string guiName;
    public bool active;
}

/// <summary>
/// One entry of a part's menu. Invoke is what a click does.
/// </summary>
public class BaseEvent
{
    public string guiName;
    public bool active;
    readonly Action invoke;

    public BaseEvent(string guiName, bool active, Action invoke)
    {
        this.guiName = guiName;
        this.active = active;
        this.invoke = invoke;
    }

    public void Invoke()
    {
        invoke();
    }
}

/// <summary>
/// A module's events by their method's name.
/// </summary>
public class BaseEventList : Dictionary<string, BaseEvent>
{
}

public class PartModule
{
    public Part part;
    public BaseEventList Events = new BaseEventList();

    /// <summary>
    /// As the game does when it loads a module, each [KSPEvent] method becomes an event, active
    /// or not as its attribute says.
    /// </summary>
    public PartModule()
    {
        foreach (MethodInfo method in GetType().GetMethods())
        {
            KSPEvent kspEvent = (KSPEvent)Attribute.GetCustomAttribute(method, typeof(KSPEvent));
            if (kspEvent != null)
                Events[method.Name] = new BaseEvent(kspEvent.guiName, kspEvent.active, (Action)Delegate.CreateDelegate(typeof(Action), this, method));
        }
    }

    public Vessel vessel
    {
        get { return part.vessel; }
    }

    public virtual void OnStart(StartState state)
    {
    }
}

/// <summary>
/// A part, with orgPos and orgRot in the vessel's frame. The rest are the names that the module's
/// debug dump logs, in plain types; nothing in the stand-in sets them.
/// </summary>
public class Part
{
    public Vector3 orgPos;
    public Quaternion orgRot = new Quaternion(0f, 0f, 0f, 1f);
    public Vector3 CoMOffset;
    public float mass;
    public Part parent;
    public List<Part> children = new List<Part>();
    public Vessel vessel;

    public string ClassName
    {
        get { return GetType().Name; }
    }

    public float angularDrag, breakingForce, breakingTorque, buoyancy, crashTolerance, dynamicPressureAtm,
        explosionPotential, maximum_drag, maxTemp, minimum_drag, rescaleFactor, scaleFactor, staticPressureAtm,
        temperature;
    public int childStageOffset, ClassID, CrewCapacity, defaultInverseStage, flightID, inStageIndex, inverseStage,
        lastFuelRequestId, manualStageOffset, missionID, originalStage, PhysicsSignificance, stackSymmetry,
        stageOffset, uid;
    public bool ActivatesEvenIfDisconnected, editorCollision, enabled, frozen, fuelCrossFeed, GroundContact,
        hasHeiarchyModel, hasStagingIcon, highlightRecurse, isAttached, isClone, isConnected, isControllable,
        isControlSource, isMirrored, isPersistent, Landed, packed, Splashed, stageAfter, stageBefore, started,
        useGUILayout, WaterContact;
    public string ConstructID, customPartData, flagURL, initialVesselName, InternalModelName, name,
        NoCrossFeedNodeKey, partName, tag;
    public Vector3 CenterOfBuoyancy, dragReferenceVector, mirrorAxis, mirrorRefAxis, mirrorVector, vel;
    public object Actions, airlock, animation, attachJoint, attachMethod, attachMode, attachNodes, attachRules,
        attRotation, audio, collider, collisionEnhancer, constantForce, currentCollisions, dragModel, dragModelType,
        editorLinks, Effects, Events, Fields, flightIntegrator, fuelLookupTargets, fxGroups, gameObject, hideFlags,
        highlightColor, highlightType, hingeJoint, internalModel, light, localRoot, Modules, networkView,
        OnEditorAttach, OnEditorDestroy, OnEditorDetach, OnJustAboutToBeDestroyed, orbit, partBuoyancy,
        particleEmitter, particleSystem, partInfo, physicalSignificance, potentialParent, protoModuleCrew,
        protoPartRef, protoPartSnapshot, renderer, Resources, ResumeState, rigidbody, Rigidbody, srfAttachNode,
        stackIcon, stackIconGrouping, stagingIcon, State, surfaceAreas, symmetryCounterparts, symmetryMode,
        terrainCollider, topNode, transform, vesselType;
}

public class LiquidEngine : Part
{
    public float draperPoint, fuelConsumption, gimbalAngleH, gimbalAngleV, gimbalRange, heatProduction, maxThrust,
        minThrust;
    public bool exhaustDamage, thrustVectoringCapable;
    public string fallbackGimbalName, ThermalAnim;
    public Vector3 thrustVector;
}

public class LiquidFuelEngine : Part
{
    public float draperPoint, fuelConsumption, gimbalAngleH, gimbalAngleV, gimbalRange, heatProduction, maxThrust,
        minThrust;
    public bool exhaustDamage, thrustVectoringCapable;
    public string fallbackGimbalName, ThermalAnim;
    public Vector3 thrustVector;
}

public class Vessel
{
    public List<Part> parts = new List<Part>();

    public Vector3 localCoM
    {
        get { return findLocalCenterOfMass(); }
    }

    /// <summary>
    /// The mass-weighted mean of the parts' orgPos.
    /// </summary>
    public Vector3 findLocalCenterOfMass()
    {
        Vector3 sum = Vector3.zero;
        float mass = 0f;
        foreach (Part p in parts)
        {
            sum = sum + p.orgPos * p.mass;
            mass += p.mass;
        }
        return sum * (1f / mass);
    }
}

public static class FlightGlobals
{
    public static Vessel ActiveVessel;
}
