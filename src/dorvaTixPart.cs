/*
 * Keeps a part that sits on a linear rail servo lined up with the active vessel's center of mass
 * by driving the rail plus or minus on each physics step. OnStart accepts a parent of class
 * MuMechServo as the rail, records its speed and starting pose, and builds the two action
 * parameters that every later rail command reuses. FixedUpdate runs a small state machine held in
 * primaryAxis: it first moves the rail a little to learn which local axis the part travels along
 * and which rail direction closes the gap, then steers along that axis with speed tiers until the
 * gap is under a threshold. The action-group and menu handlers only flip trackCoM and the visible
 * buttons, and turning tracking off makes the next enable recalibrate. A separate method writes
 * many part properties to the log for inspection.
 */
using System;
using UnityEngine;
using KSP;
using KSP.IO;

namespace ixviLix
{
    /// <summary>
    /// Module on the tracked part; every rail command goes to its parent part, so nothing moves
    /// unless the part is attached directly to the rail.
    /// </summary>
    public class dorvaTixPart : PartModule
    {
        // for testing possible in KAS.
        public Part parentRail;
        /// <summary>
        /// The rail's orgPos when the rail was found or last re-based; on every tenth locked step
        /// it is compared with the current value, and a change beyond 0.01 on the untracked axes
        /// forces recalibration.
        /// </summary>
        Vector3 parentStartPos;
        /// <summary>
        /// Rotation counterpart of parentStartPos, compared with a tolerance of 0.1 degrees and
        /// re-based whenever that check fails.
        /// </summary>
        Quaternion parentStartRot;
        /// <summary>
        /// Built once in OnStart and passed to every MovePlusAction and MoveMinusAction call below;
        /// if construction throws, the catch only logs, so the field stays null and null is what
        /// gets passed.
        /// </summary>
        KSPActionParam actionActivate;
        /// <summary>
        /// Paired with actionActivate; each command releases one direction with this value before
        /// or instead of activating the other.
        /// </summary>
        KSPActionParam actionDeactivate;
        /// <summary>
        /// The last command sent: 1 for plus, -1 for minus, 0 with both released. FixedUpdate reads
        /// it so the release after tracking is switched off is sent only once, not on every step.
        /// </summary>
        public int currentMovement = 0;

        /// <summary>
        /// Saved with the part and logged in OnStart; FixedUpdate assigns 0.0001 to it in the
        /// locked state and then uses it as the stop threshold.
        /// </summary>
        [KSPField(isPersistant=true)]
        public float maxPosError = 0.004f;

        /// <summary>
        /// Not a KSPField, so it is not saved; it changes only through the action and menu handlers
        /// below.
        /// </summary>
        public bool trackCoM = false;
        /// <summary>
        /// Rail speed to put back on every step while tracking is off; OnStart replaces the 0.3
        /// default with the rail's own keyTranslateSpeed when a rail is found.
        /// </summary>
        public float origRailSpeed = 0.3f;
        /// <summary>
        /// Calibration state: -1 means start a new probe, -2 means a probe move is under way, and
        /// 0, 1 or 2 is the locked local axis (x, y or z), used directly as a Vector3 index.
        /// </summary>
        public int primaryAxis = -1;
        /// <summary>
        /// Maps the sign of the gap to a rail direction: when the part lies above the center of
        /// mass on the axis, MovementDir takes this value. With primaryDirection -1 and a gap of
        /// 0.01, MovementDir becomes -1 and minusMovement runs.
        /// </summary>
        public int primaryDirection = 1;

        //////////////////////
        // Servo/rail values
        int MovementDir = 0;

        // Throttles CoM checks

        int SkipCalibrateCheck = 0;
        //////////////////////

        static Vector3 lastAlmostEqualResult;
        /// <summary>
        /// Static like lastAlmostEqualResult, so both are shared by every instance and keep only
        /// the most recent call's value; FixedUpdate reads them right after a compare.
        /// </summary>
        static float lastAlmostEqualAngle;
        /// <summary>
        /// Compares per axis against precision rather than by vector length, skipping the component
        /// that ignoreAxis names; 0, 1 or 2 skips that axis, and any other value checks all three.
        /// Example: v1 - v2 = (0.005, 0.02, 0) with precision 0.01 and ignoreAxis 1 returns true,
        /// since only y exceeds the limit and y is skipped.
        /// </summary>
        public static bool VectorPosAlmostEqual(Vector3 v1, Vector3 v2, float precision, int ignoreAxis)
        {
            bool equal = true;
            // Stored in the static before any test, so after a failed comparison the caller can
            // log the raw per-axis difference.
            lastAlmostEqualResult = v1 - v2;

            // A difference exactly equal to precision passes; only a strictly larger absolute
            // value fails.
            if (ignoreAxis != 0 && Mathf.Abs(lastAlmostEqualResult.x) > precision)
            {
                equal = false;
            }
            if (ignoreAxis != 1 && Mathf.Abs(lastAlmostEqualResult.y) > precision)
            {
                equal = false;
            }
            if (ignoreAxis != 2 && Mathf.Abs(lastAlmostEqualResult.z) > precision)
            {
                equal = false;
            }

            return equal;
        }

        /// <summary>
        /// The angle is left in lastAlmostEqualAngle for logging. It is in degrees, as
        /// Quaternion.Angle returns.
        /// </summary>
        public static bool QuaternionAngleAlmostEqual(Quaternion q1, Quaternion q2, float precisionDegrees)
        {
            bool equal = true;

            lastAlmostEqualAngle = Quaternion.Angle(q1, q2);
            // An angle exactly equal to precisionDegrees still counts as equal; only a strictly
            // larger angle fails.
            if (lastAlmostEqualAngle > precisionDegrees)
            {
                equal = false;
            }

            return equal;
        }

        /// <summary>
        /// Part position at the start of the current probe; the -2 step subtracts the new position
        /// from it. The locked state also refreshes it on every step.
        /// </summary>
        Vector3 LastPartPos;


        /// <summary>
        /// Writes a long run of Part properties to the log, each tagged with a running number so
        /// that entries can be matched up even when some of them are absent. Each read sits in its
        /// own empty catch, so a getter that throws is skipped without a message and the reads
        /// after it still run.
        /// </summary>
        public void debugPrintPart()
        {
            // Concatenating a string with null gives just the tag, so a null property prints as a
            // bare number; the catch only handles getters that throw.
            try
            {
                Debug.Log("001 " + this.part.Actions);
            }
            catch { }

            try
            {
                Debug.Log("002 " + this.part.ActivatesEvenIfDisconnected);
            }
            catch { }

            try
            {
                Debug.Log("003 " + this.part.airlock);
            }
            catch { }

            try
            {
                Debug.Log("004 " + this.part.angularDrag);
            }
            catch { }

            try
            {
                Debug.Log("005 " + this.part.animation);
            }
            catch { }

            try
            {
                Debug.Log("006 " + this.part.attachJoint);
            }
            catch { }

            try
            {
                Debug.Log("007 " + this.part.attachMethod);
            }
            catch { }

            try
            {
                Debug.Log("008 " + this.part.attachMode);
            }
            catch { }

            try
            {
                Debug.Log("009 " + this.part.attachNodes);
            }
            catch { }

            try
            {
                Debug.Log("010 " + this.part.attachRules);
            }
            catch { }

            try
            {
                Debug.Log("011 " + this.part.attRotation);
            }
            catch { }

            try
            {
                Debug.Log("012 " + this.part.audio);
            }
            catch { }

            try
            {
                Debug.Log("013 " + this.part.breakingForce);
            }
            catch { }

            try
            {
                Debug.Log("014 " + this.part.breakingTorque);
            }
            catch { }

            try
            {
                Debug.Log("015 " + this.part.buoyancy);
            }
            catch { }

            try
            {
                Debug.Log("016 " + this.part.CenterOfBuoyancy);
            }
            catch { }

            try
            {
                Debug.Log("017 " + this.part.children);
            }
            catch { }

            try
            {
                Debug.Log("018 " + this.part.childStageOffset);
            }
            catch { }

            try
            {
                Debug.Log("019 " + this.part.ClassID);
            }
            catch { }

            try
            {
                Debug.Log("020 " + this.part.ClassName);
            }
            catch { }

            try
            {
                Debug.Log("021 " + this.part.collider);
            }
            catch { }

            try
            {
                Debug.Log("022 " + this.part.collisionEnhancer);
            }
            catch { }

            try
            {
                Debug.Log("023 " + this.part.CoMOffset);
            }
            catch { }

            try
            {
                Debug.Log("024 " + this.part.constantForce);
            }
            catch { }

            try
            {
                Debug.Log("025 " + this.part.ConstructID);
            }
            catch { }

            try
            {
                Debug.Log("026 " + this.part.crashTolerance);
            }
            catch { }

            try
            {
                Debug.Log("027 " + this.part.CrewCapacity);
            }
            catch { }

            try
            {
                Debug.Log("028 " + this.part.currentCollisions);
            }
            catch { }

            try
            {
                Debug.Log("029 " + this.part.customPartData);
            }
            catch { }

            try
            {
                Debug.Log("030 " + this.part.defaultInverseStage);
            }
            catch { }

            try
            {
                Debug.Log("031 " + this.part.dragModel);
            }
            catch { }

            try
            {
                Debug.Log("032 " + this.part.dragModelType);
            }
            catch { }

            try
            {
                Debug.Log("033 " + this.part.dragReferenceVector);
            }
            catch { }

            try
            {
                Debug.Log("034 " + this.part.dynamicPressureAtm);
            }
            catch { }

            try
            {
                Debug.Log("035 " + this.part.editorCollision);
            }
            catch { }

            try
            {
                Debug.Log("036 " + this.part.editorLinks);
            }
            catch { }

            try
            {
                Debug.Log("037 " + this.part.Effects);
            }
            catch { }

            try
            {
                Debug.Log("038 " + this.part.enabled);
            }
            catch { }

            try
            {
                Debug.Log("039 " + this.part.Events);
            }
            catch { }

            try
            {
                Debug.Log("040 " + this.part.explosionPotential);
            }
            catch { }

            try
            {
                Debug.Log("041 " + this.part.Fields);
            }
            catch { }

            try
            {
                Debug.Log("042 " + this.part.flagURL);
            }
            catch { }

            try
            {
                Debug.Log("043 " + this.part.flightID);
            }
            catch { }

            try
            {
                Debug.Log("044 " + this.part.flightIntegrator);
            }
            catch { }

            try
            {
                Debug.Log("045 " + this.part.frozen);
            }
            catch { }

            try
            {
                Debug.Log("046 " + this.part.fuelCrossFeed);
            }
            catch { }

            try
            {
                Debug.Log("047 " + this.part.fuelLookupTargets);
            }
            catch { }

            try
            {
                Debug.Log("048 " + this.part.fxGroups);
            }
            catch { }

            try
            {
                Debug.Log("049 " + this.part.gameObject);
            }
            catch { }

            try
            {
                Debug.Log("050 " + this.part.GroundContact);
            }
            catch { }

            try
            {
                Debug.Log("051 " + this.part.hasHeiarchyModel);
            }
            catch { }

            try
            {
                Debug.Log("052 " + this.part.hasStagingIcon);
            }
            catch { }

            try
            {
                Debug.Log("053 " + this.part.hideFlags);
            }
            catch { }

            try
            {
                Debug.Log("054 " + this.part.highlightColor);
            }
            catch { }

            try
            {
                Debug.Log("055 " + this.part.highlightRecurse);
            }
            catch { }

            try
            {
                Debug.Log("056 " + this.part.highlightType);
            }
            catch { }

            try
            {
                Debug.Log("057 " + this.part.hingeJoint);
            }
            catch { }

            try
            {
                Debug.Log("058 " + this.part.initialVesselName);
            }
            catch { }

            try
            {
                Debug.Log("059 " + this.part.inStageIndex);
            }
            catch { }

            try
            {
                Debug.Log("060 " + this.part.internalModel);
            }
            catch { }

            try
            {
                Debug.Log("061 " + this.part.InternalModelName);
            }
            catch { }

            try
            {
                Debug.Log("062 " + this.part.inverseStage);
            }
            catch { }

            try
            {
                Debug.Log("063 " + this.part.isAttached);
            }
            catch { }

            try
            {
                Debug.Log("064 " + this.part.isClone);
            }
            catch { }

            try
            {
                Debug.Log("065 " + this.part.isConnected);
            }
            catch { }

            try
            {
                Debug.Log("066 " + this.part.isControllable);
            }
            catch { }

            try
            {
                Debug.Log("067 " + this.part.isControlSource);
            }
            catch { }

            try
            {
                Debug.Log("068 " + this.part.isMirrored);
            }
            catch { }

            try
            {
                Debug.Log("069 " + this.part.isPersistent);
            }
            catch { }

            try
            {
                Debug.Log("070 " + this.part.Landed);
            }
            catch { }

            try
            {
                Debug.Log("071 " + this.part.lastFuelRequestId);
            }
            catch { }

            try
            {
                Debug.Log("072 " + this.part.light);
            }
            catch { }

            try
            {
                Debug.Log("073 " + this.part.localRoot);
            }
            catch { }

            try
            {
                Debug.Log("074 " + this.part.manualStageOffset);
            }
            catch { }

            try
            {
                Debug.Log("075 " + this.part.mass);
            }
            catch { }

            try
            {
                Debug.Log("076 " + this.part.maximum_drag);
            }
            catch { }

            try
            {
                Debug.Log("077 " + this.part.maxTemp);
            }
            catch { }

            try
            {
                Debug.Log("078 " + this.part.minimum_drag);
            }
            catch { }

            try
            {
                Debug.Log("079 " + this.part.mirrorAxis);
            }
            catch { }

            try
            {
                Debug.Log("080 " + this.part.mirrorRefAxis);
            }
            catch { }

            try
            {
                Debug.Log("081 " + this.part.mirrorVector);
            }
            catch { }

            try
            {
                Debug.Log("082 " + this.part.missionID);
            }
            catch { }

            try
            {
                Debug.Log("083 " + this.part.Modules);
            }
            catch { }

            try
            {
                Debug.Log("084 " + this.part.name);
            }
            catch { }

            try
            {
                Debug.Log("085 " + this.part.networkView);
            }
            catch { }

            try
            {
                Debug.Log("086 " + this.part.NoCrossFeedNodeKey);
            }
            catch { }

            try
            {
                Debug.Log("087 " + this.part.OnEditorAttach);
            }
            catch { }

            try
            {
                Debug.Log("088 " + this.part.OnEditorDestroy);
            }
            catch { }

            try
            {
                Debug.Log("089 " + this.part.OnEditorDetach);
            }
            catch { }

            try
            {
                Debug.Log("090 " + this.part.OnJustAboutToBeDestroyed);
            }
            catch { }

            try
            {
                Debug.Log("091 " + this.part.orbit);
            }
            catch { }

            try
            {
                Debug.Log("092 " + this.part.orgPos);
            }
            catch { }

            try
            {
                Debug.Log("093 " + this.part.orgRot);
            }
            catch { }

            try
            {
                Debug.Log("094 " + this.part.originalStage);
            }
            catch { }

            try
            {
                Debug.Log("095 " + this.part.packed);
            }
            catch { }

            try
            {
                Debug.Log("096 " + this.part.parent);
            }
            catch { }

            try
            {
                Debug.Log("097 " + this.part.partBuoyancy);
            }
            catch { }

            try
            {
                Debug.Log("098 " + this.part.particleEmitter);
            }
            catch { }

            try
            {
                Debug.Log("099 " + this.part.particleSystem);
            }
            catch { }

            try
            {
                Debug.Log("100 " + this.part.partInfo);
            }
            catch { }

            try
            {
                Debug.Log("101 " + this.part.partName);
            }
            catch { }

            try
            {
                Debug.Log("102 " + this.part.physicalSignificance);
            }
            catch { }

            try
            {
                Debug.Log("103 " + this.part.PhysicsSignificance);
            }
            catch { }

            try
            {
                Debug.Log("104 " + this.part.potentialParent);
            }
            catch { }

            try
            {
                Debug.Log("105 " + this.part.protoModuleCrew);
            }
            catch { }

            try
            {
                Debug.Log("106 " + this.part.protoPartRef);
            }
            catch { }

            try
            {
                Debug.Log("107 " + this.part.protoPartSnapshot);
            }
            catch { }

            try
            {
                Debug.Log("108 " + this.part.renderer);
            }
            catch { }

            try
            {
                Debug.Log("109 " + this.part.rescaleFactor);
            }
            catch { }

            try
            {
                Debug.Log("110 " + this.part.Resources);
            }
            catch { }

            try
            {
                Debug.Log("111 " + this.part.ResumeState);
            }
            catch { }

            try
            {
                Debug.Log("112 " + this.part.rigidbody);
            }
            catch { }

            try
            {
                Debug.Log("113 " + this.part.Rigidbody);
            }
            catch { }

            try
            {
                Debug.Log("114 " + this.part.scaleFactor);
            }
            catch { }

            try
            {
                Debug.Log("115 " + this.part.Splashed);
            }
            catch { }

            try
            {
                Debug.Log("116 " + this.part.srfAttachNode);
            }
            catch { }

            try
            {
                Debug.Log("117 " + this.part.stackIcon);
            }
            catch { }

            try
            {
                Debug.Log("118 " + this.part.stackIconGrouping);
            }
            catch { }

            try
            {
                Debug.Log("119 " + this.part.stackSymmetry);
            }
            catch { }

            try
            {
                Debug.Log("120 " + this.part.stageAfter);
            }
            catch { }

            try
            {
                Debug.Log("121 " + this.part.stageBefore);
            }
            catch { }

            try
            {
                Debug.Log("122 " + this.part.stageOffset);
            }
            catch { }

            try
            {
                Debug.Log("123 " + this.part.stagingIcon);
            }
            catch { }

            try
            {
                Debug.Log("124 " + this.part.started);
            }
            catch { }

            try
            {
                Debug.Log("125 " + this.part.State);
            }
            catch { }

            try
            {
                Debug.Log("126 " + this.part.staticPressureAtm);
            }
            catch { }

            try
            {
                Debug.Log("127 " + this.part.surfaceAreas);
            }
            catch { }

            try
            {
                Debug.Log("128 " + this.part.symmetryCounterparts);
            }
            catch { }

            try
            {
                Debug.Log("129 " + this.part.symmetryMode);
            }
            catch { }

            try
            {
                Debug.Log("130 " + this.part.tag);
            }
            catch { }

            try
            {
                Debug.Log("131 " + this.part.temperature);
            }
            catch { }

            try
            {
                Debug.Log("132 " + this.part.terrainCollider);
            }
            catch { }

            try
            {
                Debug.Log("133 " + this.part.topNode);
            }
            catch { }

            try
            {
                Debug.Log("134 " + this.part.transform);
            }
            catch { }

            try
            {
                Debug.Log("135 " + this.part.uid);
            }
            catch { }

            try
            {
                Debug.Log("136 " + this.part.useGUILayout);
            }
            catch { }

            try
            {
                Debug.Log("137 " + this.part.vel);
            }
            catch { }

            try
            {
                Debug.Log("138 " + this.part.vessel);
            }
            catch { }

            try
            {
                Debug.Log("139 " + this.part.vesselType);
            }
            catch { }

            try
            {
                Debug.Log("140 " + this.part.WaterContact);
            }
            catch { }

            // The as-cast yields null for any part that is not of this engine type, so this group,
            // tagged from 1001 up, runs only for matching parts.
            if ((this.part as LiquidEngine) != null)
            {
                try
                {
                    Debug.Log("LiquidEngine");
                }
                catch { }

                try
                {
                    Debug.Log("1001 " + (this.part as LiquidEngine).draperPoint);
                }
                catch { }

                try
                {
                    Debug.Log("1002 " + (this.part as LiquidEngine).exhaustDamage);
                }
                catch { }

                try
                {
                    Debug.Log("1003 " + (this.part as LiquidEngine).fallbackGimbalName);
                }
                catch { }

                try
                {
                    Debug.Log("1004 " + (this.part as LiquidEngine).fuelConsumption);
                }
                catch { }

                try
                {
                    Debug.Log("1005 " + (this.part as LiquidEngine).gimbalAngleH);
                }
                catch { }

                try
                {
                    Debug.Log("1006 " + (this.part as LiquidEngine).gimbalAngleV);
                }
                catch { }

                try
                {
                    Debug.Log("1007 " + (this.part as LiquidEngine).gimbalRange);
                }
                catch { }

                try
                {
                    Debug.Log("1008 " + (this.part as LiquidEngine).heatProduction);
                }
                catch { }

                try
                {
                    Debug.Log("1009 " + (this.part as LiquidEngine).maxThrust);
                }
                catch { }

                try
                {
                    Debug.Log("1010 " + (this.part as LiquidEngine).minThrust);
                }
                catch { }

                try
                {
                    Debug.Log("1011 " + (this.part as LiquidEngine).ThermalAnim);
                }
                catch { }

                try
                {
                    Debug.Log("1012 " + (this.part as LiquidEngine).thrustVector);
                }
                catch { }

                try
                {
                    Debug.Log("1013 " + (this.part as LiquidEngine).thrustVectoringCapable);
                }
                catch { }
            }

            // Same pattern for a second engine type, tagged from 2001 up; a part that passes both
            // casts prints both groups.
            if ((this.part as LiquidFuelEngine) != null)
            {
                try
                {
                    Debug.Log("LiquidFuelEngine");
                }
                catch { }

                try
                {
                    Debug.Log("2001 " + (this.part as LiquidFuelEngine).draperPoint);
                }
                catch { }

                try
                {
                    Debug.Log("2002 " + (this.part as LiquidFuelEngine).exhaustDamage);
                }
                catch { }

                try
                {
                    Debug.Log("2003 " + (this.part as LiquidFuelEngine).fallbackGimbalName);
                }
                catch { }

                try
                {
                    Debug.Log("2004 " + (this.part as LiquidFuelEngine).fuelConsumption);
                }
                catch { }

                try
                {
                    Debug.Log("2005 " + (this.part as LiquidFuelEngine).gimbalAngleH);
                }
                catch { }

                try
                {
                    Debug.Log("2006 " + (this.part as LiquidFuelEngine).gimbalAngleV);
                }
                catch { }

                try
                {
                    Debug.Log("2007 " + (this.part as LiquidFuelEngine).gimbalRange);
                }
                catch { }

                try
                {
                    Debug.Log("2008 " + (this.part as LiquidFuelEngine).heatProduction);
                }
                catch { }

                try
                {
                    Debug.Log("2009 " + (this.part as LiquidFuelEngine).maxThrust);
                }
                catch { }

                try
                {
                    Debug.Log("2010 " + (this.part as LiquidFuelEngine).minThrust);
                }
                catch { }

                try
                {
                    Debug.Log("2011 " + (this.part as LiquidFuelEngine).ThermalAnim);
                }
                catch { }

                try
                {
                    Debug.Log("2012 " + (this.part as LiquidFuelEngine).thrustVector);
                }
                catch { }

                try
                {
                    Debug.Log("2013 " + (this.part as LiquidFuelEngine).thrustVectoringCapable);
                }
                catch { }
            }
        }

        /// <summary>
        /// Runs on load in the editor and in flight; the rail lookup happens only for flight
        /// states, so in the editor parentRail stays null and FixedUpdate returns at its rail
        /// check.
        /// </summary>
        public override void OnStart(StartState state)
        {
            // The base start runs first, before any of this module's setup.
            base.OnStart(state);

            try
            {
                // Created here once because every plus, minus and cancel command in this class
                // reuses these two objects.
                actionActivate = new KSPActionParam(KSPActionGroup.None, KSPActionType.Activate);
                actionDeactivate = new KSPActionParam(KSPActionGroup.None, KSPActionType.Deactivate);
            }
            catch
            {
                Debug.Log("dorvaTix action create fail");
            }

            // Filled with -1 on every axis so the log line below shows that value when the active
            // vessel cannot be read, as the message says happens in the editor.
            Vector3 vesselCOM_LOCAL = new Vector3();
            vesselCOM_LOCAL.z = vesselCOM_LOCAL.y = vesselCOM_LOCAL.x = -1f;
            try
            {
                vesselCOM_LOCAL = FlightGlobals.ActiveVessel.localCoM;
            }
            catch
            {
              Debug.Log("dorvaTix FlightGlobals.ActiveVessel fail. This is not unexpected while in the Editor.");
            }

            // Same -1 fallback for the part's CoM offset; this value and the vessel value above
            // are only logged, never stored.
            Vector3 partCOM_OFFSET = new Vector3();
            partCOM_OFFSET.z = partCOM_OFFSET.y = partCOM_OFFSET.x = -1f;
            try
            {
              partCOM_OFFSET = part.CoMOffset;
            }
            catch
            {
                Debug.Log("dorvaTix part.CoMOffset fail");
            }

            Debug.Log("dorvaTix maxPosError " + maxPosError);

            // Movement starts as none, so FixedUpdate sends no release while tracking is off until
            // a command has actually been issued.
            currentMovement = 0;

            // Matches the two menu buttons to trackCoM; with trackCoM false this also sets
            // primaryAxis to -1, so the first enabled step begins with a probe.
            SetGUICoMTrkEvents();


            Debug.Log("dorvaTix StartState " + (int)state);
            // Rail setup is skipped for the None and Editor states; every other state tries to
            // find the rail.
            if (state != StartState.None && state != StartState.Editor)
            {
              Debug.Log("dorvaTix Starting Part data1 P() R() (" + part.orgPos.x + ", " + part.orgPos.y + ", " + part.orgPos.z + ") (" + part.orgRot.x + ", " + part.orgRot.y + ", " + part.orgRot.z + ")");
              Debug.Log("dorvaTix Starting CoM data1 V() P() (" + vesselCOM_LOCAL.x + ", " + vesselCOM_LOCAL.y + ", " + vesselCOM_LOCAL.z + ") (" + partCOM_OFFSET.x + ", " + partCOM_OFFSET.y + ", " + partCOM_OFFSET.z + ")");

              // Set up the Rail
              if (part.parent != null && part.parent.ClassName == "MuMechServo")
              {
                // The parent is accepted as the rail only when its ClassName is exactly
                // "MuMechServo"; FixedUpdate checks the cast again before each use.
                parentRail = part.parent;
                // The MuMech Linear Actuator module
                origRailSpeed = (parentRail as MuMechServo).keyTranslateSpeed;
                // Ordinary parts seem to have this as (0.1, 0.2, 0.25) for some reason...

                parentStartPos = parentRail.orgPos;
                // The rail's starting pose becomes the baseline for the periodic bump check in
                // FixedUpdate.
                parentStartRot = parentRail.orgRot;
              }
              else
              {
                // Any other parent clears the rail, which makes every FixedUpdate return at its
                // first rail check.
                parentRail = null;
              }
            }
          }

        /// <summary>
        /// Picks the next probe direction: -1 becomes 1, and 1 or 0 becomes -1, so the first probe
        /// from the initial 0 moves minus.
        /// </summary>
        private void SwitchMovementDir()
        {
            if (MovementDir < 0)
                MovementDir = 1;
            else
                MovementDir = -1;
        }

        /// <summary>
        /// Runs on every physics step. It returns unless this vessel is active and a rail is
        /// present; with tracking off it releases the rail and restores its speed. Otherwise it
        /// advances the calibration state or steers along the locked axis, then sends one of plus,
        /// minus or cancel based on MovementDir, except when a bump reset returns first.
        /// </summary>
        public void FixedUpdate()
        {
            // Skip a bunch of PhysX errors that
            // tend to land us on or near our ass.
            if (FlightGlobals.ActiveVessel != vessel)
            {
                return;
            }

            // temp transfers while I test and fine tune subtly
            // different CoM tracking methods.
            if (parentRail == null || part.parent == null) { return; }
            // Both the stored rail and a current parent are required, and the cast check also
            // stops a part whose ClassName matched but which is not of that type.
            if ((parentRail as MuMechServo) == null) { return; }
            // With tracking off, the rail is released only while currentMovement is non-zero, and
            // its speed is set back to the OnStart value on every step.
            if (trackCoM == false)
            {
                if (currentMovement != 0)
                    cancelMovement();
                (parentRail as MuMechServo).keyTranslateSpeed = origRailSpeed;
                return;
            }

            // While the rail reports isRotationLock, the step returns before sending any command,
            // so the rail keeps whatever action it last received.
            if ((parentRail as MuMechServo).isRotationLock == true) { return; }


            // Recomputed on every step, because moving the part along the rail can shift the
            // center of mass itself.
            Vector3 vesselCOM_LOCAL = FlightGlobals.ActiveVessel.findLocalCenterOfMass();
            // orgPos and the local center of mass are compared component by component below, so
            // the code treats them as being in the same vessel-local frame.
            Vector3 partPos = part.orgPos;
            float deltaPos = 0f;
            Vector3 deltaV = Vector3.zero;

            // If primaryAxis is not set, check which one has moved
            // and compare the direction of the COM and part, IF
            // they are substantially different.
            if (primaryAxis < 0)
            {
                // Probe result: LastPartPos was taken one step earlier, when the rail was told to
                // move, so deltaV is how far that move carried the part.
                if (primaryAxis == -2)
                {
                    deltaV = LastPartPos - partPos;

                    // Picks the axis with the largest absolute movement; ties keep the lower index
                    // because the comparisons are strict. Example: deltaV = (0.0002, -0.003,
                    // 0.0005) gives axis 1 with maxDelta 0.003.
                    int axis = 0;
                    float maxDelta = Math.Abs(deltaV[0]);

                    if (Math.Abs(deltaV[1]) > maxDelta)
                    {
                        maxDelta = Math.Abs(deltaV[1]);
                        axis = 1;
                    }

                    if (Math.Abs(deltaV[2]) > maxDelta)
                    {
                        maxDelta = Math.Abs(deltaV[2]);
                        axis = 2;
                    }

                    // A move of 0.001 or less is too small to read. The probe is dropped, and the
                    // -1 block below, in this same step, starts a new one in the other direction
                    // from the current position.
                    if (maxDelta > 0.001)
                    {
                        primaryAxis = axis;
                        Debug.Log("dorvaTix Got pAxis. maxDelta, L-V, P-V " + maxDelta + " " + Math.Abs(LastPartPos[primaryAxis] - vesselCOM_LOCAL[primaryAxis]) + " " + Math.Abs(partPos[primaryAxis] - vesselCOM_LOCAL[primaryAxis]));

                        // The direction is chosen by whether the probe brought the part closer to
                        // the center of mass on that axis. Example: the distance falls from 0.05
                        // to 0.04, the part is above the center of mass and MovementDir is -1, so
                        // primaryDirection becomes -1; a positive gap then moves minus again,
                        // which closes it.
                        if (Math.Abs(LastPartPos[primaryAxis] - vesselCOM_LOCAL[primaryAxis]) > Math.Abs(partPos[primaryAxis] - vesselCOM_LOCAL[primaryAxis]))
                        {
                            if (partPos[primaryAxis] > vesselCOM_LOCAL[primaryAxis])
                                primaryDirection = MovementDir;
                            else
                                primaryDirection = -MovementDir;
                        }
                        else if (Math.Abs(LastPartPos[primaryAxis] - vesselCOM_LOCAL[primaryAxis]) < Math.Abs(partPos[primaryAxis] - vesselCOM_LOCAL[primaryAxis]))
                        {
                            // The probe moved the part away, so the direction opposite to the
                            // probe is the one that closes the gap on this side.
                            if (partPos[primaryAxis] > vesselCOM_LOCAL[primaryAxis])
                                primaryDirection = -MovementDir;
                            else
                                primaryDirection = MovementDir;
                        }
                        else
                        {
                            // Equal distances before and after give no direction, so the -1 block
                            // below restarts calibration in this same step.
                            primaryAxis = -1;
                        }
                        Debug.Log("dorvaTix Got pAxis. pDir, LastPartPos, partPos, deltaPos " + primaryAxis + " " + primaryDirection + " (" + LastPartPos.x + ", " + LastPartPos.y + ", " + LastPartPos.z + ")" + "(" + partPos.x + ", " + partPos.y + ", " + partPos.z + ")" + "(" + deltaV.x + ", " + deltaV.y + ", " + deltaV.z +")");
                    }
                    else
                        primaryAxis = -1;
                }

                // Starts a probe: it records the position, sets the state to -2 and flips
                // MovementDir, so the command at the end of this step moves the rail and the next
                // step can measure the result.
                if (primaryAxis == -1)
                {
                    LastPartPos = partPos;
                    primaryAxis = -2;

                    // Because of this flip, repeated failed probes alternate between plus and
                    // minus until one moves far enough to read.
                    SwitchMovementDir();

                    // Keep it low until we make sure
                    // it's good.
                    (parentRail as MuMechServo).keyTranslateSpeed = 0.3f;

                    Debug.Log("dorvaTix primaryAxis was == -1, Dir, primaryAxis,  " + MovementDir + " " + primaryAxis + " " + deltaPos + " " + (parentRail as MuMechServo).keyTranslateSpeed);
                }
            }
            else
            {
                // Locked state: this step steers along primaryAxis using the direction learned
                // during calibration.
                LastPartPos = partPos;

                // The bump check runs on every tenth locked step; the counter advances only here,
                // so probe steps do not count toward it.
                if (++SkipCalibrateCheck >= 10)
                {
                    SkipCalibrateCheck = 0;

                    // A change in the rail's own position off the tracked axis, or in its
                    // rotation, resets calibration, and the new pose becomes the baseline.
                    bool reset = false;

                    // Make sure the parents hasn't been hit.
                    if (!VectorPosAlmostEqual(parentStartPos, parentRail.orgPos, 0.01f, primaryAxis))
                    {
                        Debug.Log("dorvaTix Parent Position Changed (" + lastAlmostEqualResult.x + ", " + lastAlmostEqualResult.y + ", " + lastAlmostEqualResult.z + ")");
                        parentStartPos = parentRail.orgPos;
                        reset = true;
                    }

                    // Rotation is checked even when the position check has already failed, so both
                    // baselines are re-based in the same pass.
                    if (!QuaternionAngleAlmostEqual(parentStartRot, parentRail.orgRot, 0.1f))
                    {
                        Debug.Log("dorvaTix Parent Rotation Changed " + lastAlmostEqualAngle);
                        parentStartRot = parentRail.orgRot;
                        reset = true;
                    }

                    // On a reset the step returns without sending a command; the next step starts
                    // a fresh probe from state -1.
                    if (reset)
                    {
                        primaryAxis = -1;
                        return;
                    }
                }

                // Signed gap along the locked axis, positive when the part lies above the center
                // of mass on that axis.
                deltaPos = partPos[primaryAxis] - vesselCOM_LOCAL[primaryAxis];

                // Speed tiers by gap size: above 0.0055 the speed is 0.3, above 0.00055 it is
                // 0.03, otherwise 0.003. Example: a gap of -0.002 gives 0.03, and below,
                // MovementDir becomes -primaryDirection.
                if (Math.Abs(deltaPos) > 0.0055f)
                    (parentRail as MuMechServo).keyTranslateSpeed = 0.3f;
                else if (Math.Abs(deltaPos) > 0.00055f)
                    (parentRail as MuMechServo).keyTranslateSpeed = 0.03f;
                else
                    (parentRail as MuMechServo).keyTranslateSpeed = 0.003f;

                // A gap of exactly zero matches neither sign, so MovementDir keeps its old value
                // until the threshold test below sets it to 0.
                if (deltaPos < 0)
                    MovementDir = -primaryDirection;
                if (deltaPos > 0)
                    MovementDir = primaryDirection;

                // The threshold is assigned on every locked step, so this value replaces the saved
                // one before it is used.
                maxPosError = 0.0001f;

                // Inside the threshold the rail is stopped: with a gap of 0.00005, MovementDir
                // becomes 0 and cancelMovement runs.
                if (Math.Abs(deltaPos) < maxPosError)
                    MovementDir = 0;
            }

            // During calibration MovementDir is the probe direction; in the locked state it comes
            // from the sign of the gap and the threshold test.
            if (MovementDir > 0)
            {
                plusMovement();
            }
            else if (MovementDir < 0)
            {
                minusMovement();
            }
            else
            {
                cancelMovement();
            }
        }

        // Rail controls
        private void plusMovement()
        {
            // Releases minus before activating plus, so these calls never leave both directions
            // activated at once.
            currentMovement = 1;
            (parentRail as MuMechServo).MoveMinusAction(actionDeactivate);
            (parentRail as MuMechServo).MovePlusAction(actionActivate);
        }

        private void minusMovement()
        {
            // Mirror of plusMovement: plus is released before minus is activated.
            currentMovement = -1;
            (parentRail as MuMechServo).MovePlusAction(actionDeactivate);
            (parentRail as MuMechServo).MoveMinusAction(actionActivate);
        }

        /// <summary>
        /// Releases both directions and records no movement; FixedUpdate calls it when the gap is
        /// inside the threshold, and when tracking is off while a movement is recorded.
        /// </summary>
        public void cancelMovement()
        {
            currentMovement = 0;
            (parentRail as MuMechServo).MovePlusAction(actionDeactivate);
            (parentRail as MuMechServo).MoveMinusAction(actionDeactivate);
        }

        /// <summary>
        /// Action-group entries go through the same handlers as the menu buttons, so the buttons
        /// stay in step with trackCoM whichever way tracking is switched.
        /// </summary>
        [KSPAction("Toggle CoM Trk")]
        public void ToggleCoMTrk(KSPActionParam param)
        {
            if (trackCoM)
                GUICoMTrkOff();
            else
                GUICoMTrkOn();
        }

        /// <summary>
        /// Turning off only clears the flag; the next FixedUpdate releases the rail and restores
        /// its speed.
        /// </summary>
        [KSPAction("CoM Trk Off*")]
        public void CoMTrkOff(KSPActionParam param)
        {
            GUICoMTrkOff();
        }

        [KSPAction("CoM Trk On")]
        public void CoMTrkOn(KSPActionParam param)
        {
            GUICoMTrkOn();
        }

        /// <summary>
        /// This menu button starts hidden; after that, SetGUICoMTrkEvents decides which of the two
        /// buttons shows.
        /// </summary>
        [KSPEvent(guiActive = true, guiName = "CoM Trk Off*", active = false)]
        public void GUICoMTrkOff()
        {
            trackCoM = false;
            SetGUICoMTrkEvents();
        }

        /// <summary>
        /// When switched on from off, primaryAxis is already -1, so the first tracked step begins
        /// with a probe.
        /// </summary>
        [KSPEvent(guiActive = true, guiName = "CoM Trk On", active = true)]
        public void GUICoMTrkOn()
        {
            trackCoM = true;
            SetGUICoMTrkEvents();
        }

        /// <summary>
        /// The keys must match the handler method names because Events is looked up by name;
        /// renaming a handler means updating these strings.
        /// </summary>
        public void SetGUICoMTrkEvents()
        {
            if (trackCoM)
            {
                // Exactly one of the two buttons is active at a time, chosen by trackCoM.
                Events["GUICoMTrkOn"].active = false;
                Events["GUICoMTrkOff"].active = true;
            }
            else
            {
                // Clearing the axis here means a later enable recalibrates from scratch instead of
                // reusing the axis learned before.
                primaryAxis = -1;
                Events["GUICoMTrkOn"].active = true;
                Events["GUICoMTrkOff"].active = false;
            }
        }
    }
}
