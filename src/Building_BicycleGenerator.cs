/*
 * Pedal-powered generator: a job walks a pawn to a cell beside the building, then calls
 * Notify_Pedaled on every tick of riding, which stores the rider, the tick and an efficiency score
 * and has the power comp recompute its output. The building counts as pedaling only while the last
 * pedal call is within a six-tick grace window, and Tick clears a rider whose calls have stopped.
 * Output is activePowerOutput times efficiency, or zero when idle or switched off. The active
 * sprite and glow are refreshed only when the pedaling state flips, tracked by lastVisualPedaling.
 * Each riding tick drains food and rest, and the job ends when either gets low.
 */
using System.Collections.Generic;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.AI;

namespace WarmWoodTechFurniture
{
    /// <summary>
    /// The attribute makes the game run the static constructor at startup, which is where the
    /// shared active graphic is loaded.
    /// </summary>
    [StaticConstructorOnStartup]
    public class Building_BicycleGenerator : Building
    {
        /// <summary>
        /// Example: last pedal call at tick 1000 means IsPedaling holds through tick 1006 and turns
        /// false at 1007.
        /// </summary>
        private const int ActiveGraceTicks = 6;
        /// <summary>
        /// Shared by every instance and drawn in place of the def graphic while pedaling.
        /// </summary>
        private static readonly Graphic ActiveGraphic;

        private Pawn pedaler;
        private CompHumanPoweredGenerator powerComp;
        private CompGlower glowComp;
        /// <summary>
        /// Starts far in the past so the grace check fails until the first pedal call.
        /// </summary>
        private int lastPedaledTick = -9999;
        private float pedalerEfficiency = 1f;
        /// <summary>
        /// The pedaling state last pushed to the mesh and glow; compared against IsPedaling so
        /// redraws happen only on a change.
        /// </summary>
        private bool lastVisualPedaling;

        static Building_BicycleGenerator()
        {
            ActiveGraphic = GraphicDatabase.Get<Graphic_Multi>("Things/Building/Furniture/Tech/Tech_BicycleGenerator_Active",
                ShaderDatabase.Cutout,
                new Vector2(1.95f, 1.65f),
                Color.white);
            // Requests the material for each of the four rotations once at startup.
            ActiveGraphic.MatAt(Rot4.South);
            ActiveGraphic.MatAt(Rot4.North);
            ActiveGraphic.MatAt(Rot4.East);
            ActiveGraphic.MatAt(Rot4.West);
        }

        public override Graphic Graphic
        {
            get
            {
                // Section meshes are not reprinted on their own, so this swap shows only after
                // Notify_VisualStateMayHaveChanged marks the cells dirty.
                return IsPedaling && ActiveGraphic != null ? ActiveGraphic : base.Graphic;
            }
        }
        public override IntVec3 InteractionCell
        {
            get
            {
                return PedalCell;
            }
        }

        public override List<IntVec3> InteractionCells
        {
            get
            {
                return new List<IntVec3> { PedalCell };
            }
        }

        /// <summary>
        /// Cached on first access; if the def has no such comp, GetComp is repeated on every access
        /// and the callers' null checks skip power updates.
        /// </summary>
        private CompHumanPoweredGenerator HumanPowerComp
        {
            get
            {
                if (powerComp == null)
                {
                    powerComp = GetComp<CompHumanPoweredGenerator>();
                }
                return powerComp;
            }
        }

        private CompGlower PedalGlowComp
        {
            get
            {
                if (glowComp == null)
                {
                    glowComp = GetComp<CompGlower>();
                }
                return glowComp;
            }
        }

        public bool IsPedaling
        {
            get
            {
                return Spawned && pedaler != null && Find.TickManager.TicksGame - lastPedaledTick <= ActiveGraceTicks;
            }
        }

        public float PedalerEfficiency
        {
            get
            {
                return IsPedaling ? pedalerEfficiency : 0f;
            }
        }

        public Pawn Pedaler
        {
            get
            {
                return IsPedaling ? pedaler : null;
            }
        }

        /// <summary>
        /// Mirrors the sitting offset on x by rotation, on the same side that PedalCell picks.
        /// </summary>
        public Vector3 PedalerBodyOffset
        {
            get
            {
                return Rotation == Rot4.North || Rotation == Rot4.East
                    ? new Vector3(0.34f, 0f, 0.52f)
                    : new Vector3(-0.34f, 0f, 0.52f);
            }
        }

        private IntVec3 PedalCell
        {
            get
            {
                // The pedal cell is on the minZ row: at minX for North and East, at maxX
                // otherwise. Example: a rect spanning x 10 to 11 with minZ 5 gives (10,0,5) facing
                // North and (11,0,5) facing South.
                CellRect rect = OccupiedRect();
                int pedalX = Rotation == Rot4.North || Rotation == Rot4.East ? rect.minX : rect.maxX;
                return new IntVec3(pedalX, 0, rect.minZ);
            }
        }

        protected override void Tick()
        {
            base.Tick();
            // Clears a rider whose pedal calls have stopped without Notify_StoppedPedaling, once
            // the grace window has passed.
            if (pedaler != null && Find.TickManager.TicksGame - lastPedaledTick > ActiveGraceTicks)
            {
                pedaler = null;
                pedalerEfficiency = 0f;
                Notify_VisualStateMayHaveChanged();
            }
        }

        public void Notify_Pedaled(Pawn pawn)
        {
            // Read before the fields change, so a visual refresh is requested only on an
            // idle-to-pedaling transition.
            bool wasPedaling = IsPedaling;
            pedaler = pawn;
            lastPedaledTick = Find.TickManager.TicksGame;
            // Recomputed on every call, so a change in the rider's capacities takes effect on the
            // next tick.
            pedalerEfficiency = CalculatePedalerEfficiency(pawn);
            if (HumanPowerComp != null)
            {
                // Runs after the efficiency is stored because the output calculation reads
                // PedalerEfficiency.
                HumanPowerComp.UpdateDesiredPowerOutput();
            }

            if (!wasPedaling)
            {
                Notify_VisualStateMayHaveChanged();
            }
        }

        public void Notify_StoppedPedaling(Pawn pawn)
        {
            // Only the current rider can clear the state; a finish action from any other pawn does
            // nothing.
            if (pedaler == pawn)
            {
                pedaler = null;
                pedalerEfficiency = 0f;
                if (HumanPowerComp != null)
                {
                    HumanPowerComp.UpdateDesiredPowerOutput();
                }
                Notify_VisualStateMayHaveChanged();
            }
        }

        public IntVec3 PedalCellFor(Pawn pawn)
        {
            // Tries the interaction cell first, then the candidate cells, and falls back to the
            // interaction cell even when nothing is reachable, leaving the pathing to fail.
            if (GenGrid.InBounds(InteractionCell, Map) &&
                GenGrid.Walkable(InteractionCell, Map) &&
                pawn.CanReserveAndReach(InteractionCell, PathEndMode.OnCell, Danger.Some))
            {
                return InteractionCell;
            }

            foreach (IntVec3 cell in CandidatePedalCells())
            {
                if (GenGrid.InBounds(cell, Map) &&
                    GenGrid.Walkable(cell, Map) &&
                    pawn.CanReserveAndReach(cell, PathEndMode.OnCell, Danger.Some))
                {
                    return cell;
                }
            }

            return InteractionCell;
        }

        public override void Print(SectionLayer layer)
        {
            // Printing the current Graphic bakes the active or idle sprite into the section mesh.
            Graphic graphic = Graphic;
            if (graphic != null)
            {
                graphic.Print(layer, this, 0f);
            }
            else
            {
                base.Print(layer);
            }
        }

        public override string GetInspectString()
        {
            string baseInspectString = base.GetInspectString();
            if (HumanPowerComp != null)
            {
                // Pedaler is non-null whenever IsPedaling is true; watts are shown with no
                // decimals.
                string outputString = IsPedaling
                    ? "TECH_BicycleGeneratorPedaling".Translate(Pedaler.LabelShortCap, HumanPowerComp.CurrentOutputWatts.ToString("F0"))
                    : "TECH_BicycleGeneratorIdle".Translate();
                baseInspectString = baseInspectString.NullOrEmpty() ? outputString : baseInspectString + "\n" + outputString;
            }

            return baseInspectString;
        }

        private void Notify_VisualStateMayHaveChanged()
        {
            bool isPedaling = IsPedaling;
            // The stored state updates even when unspawned, but the redraw and glow update happen
            // only while spawned.
            if (lastVisualPedaling == isPedaling)
            {
                return;
            }

            lastVisualPedaling = isPedaling;
            if (!Spawned)
            {
                return;
            }

            foreach (IntVec3 cell in OccupiedRect())
            {
                // Marks every occupied cell so the Things layer reprints with the other Graphic.
                Map.mapDrawer.MapMeshDirty(cell, MapMeshFlagDefOf.Things);
            }
            if (PedalGlowComp != null)
            {
                PedalGlowComp.UpdateLit(Map);
            }
        }

        private static float CalculatePedalerEfficiency(Pawn pawn)
        {
            if (pawn == null || pawn.Dead)
            {
                return 0f;
            }

            PawnCapacitiesHandler capacities = pawn.health == null ? null : pawn.health.capacities;
            if (capacities == null)
            {
                // A pawn without a capacities handler rides at full efficiency.
                return 1f;
            }

            float moving = capacities.GetLevel(PawnCapacityDefOf.Moving);
            float manipulation = capacities.GetLevel(PawnCapacityDefOf.Manipulation);
            float consciousness = capacities.GetLevel(PawnCapacityDefOf.Consciousness);
            // The weights sum to 1, so a fully healthy pawn scores 1.0. Example: moving 0.5 with
            // the other two at 1 gives 0.225 + 0.25 + 0.3 = 0.775. The clamp keeps scores between
            // 0.2 and 1.35.
            return Mathf.Clamp((moving * 0.45f) + (manipulation * 0.25f) + (consciousness * 0.3f), 0.2f, 1.35f);
        }

        public override IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
        {
            foreach (FloatMenuOption option in base.GetFloatMenuOptions(selPawn))
            {
                yield return option;
            }

            // Unreachable generators and switched-off ones each get a single disabled option and
            // no order.
            if (!selPawn.CanReserveAndReach(this, PathEndMode.InteractionCell, Danger.Some))
            {
                yield return new FloatMenuOption("TECH_CannotPedalGenerator".Translate("NoPath".Translate()), null);
                yield break;
            }

            // The switched-off check only applies when the power comp exists.
            if (HumanPowerComp != null && !FlickUtility.WantsToBeOn(this))
            {
                yield return new FloatMenuOption("TECH_CannotPedalGenerator".Translate("TECH_GeneratorSwitchedOff".Translate()), null);
                yield break;
            }

            // Taking the ordered job starts the pedal job driver against this building as target
            // A.
            yield return FloatMenuUtility.DecoratePrioritizedTask(new FloatMenuOption("TECH_PedalBicycleGenerator".Translate(), delegate()
            {
                Job job = JobMaker.MakeJob(TechJobDefOf.TECH_PedalBicycleGenerator, this);
                selPawn.jobs.TryTakeOrderedJob(job);
            }), selPawn, this);
        }

        private IEnumerable<IntVec3> CandidatePedalCells()
        {
            CellRect rect = OccupiedRect();
            // PedalCell is also one of the two front corners, so one cell is yielded twice.
            yield return PedalCell;
            yield return new IntVec3(rect.minX, 0, rect.minZ);
            yield return new IntVec3(rect.maxX, 0, rect.minZ);
        }
    }

    public class CompProperties_HumanPoweredGenerator : CompProperties_Power
    {
        public float activePowerOutput;
        public float foodFallPerTick;
        public float restFallPerTick;

        /// <summary>
        /// Defaults are set here, before any def fields are loaded over them.
        /// </summary>
        public CompProperties_HumanPoweredGenerator()
        {
            activePowerOutput = 150f;
            // Amounts are subtracted from the need's CurLevel on every riding tick. Example: over
            // 10,000 ticks that is 0.08 food and 0.03 rest.
            foodFallPerTick = 0.000008f;
            restFallPerTick = 0.000003f;
            compClass = typeof(CompHumanPoweredGenerator);
            transmitsPower = true;
        }
    }

    public class CompHumanPoweredGenerator : CompPowerPlant
    {
        private CompProperties_HumanPoweredGenerator Props
        {
            get
            {
                return (CompProperties_HumanPoweredGenerator)props;
            }
        }

        public float CurrentOutputWatts { get; private set; }

        protected override float DesiredPowerOutput
        {
            get
            {
                // Refreshing CurrentOutputWatts here keeps the inspect string in step whichever
                // path recomputes output.
                CurrentOutputWatts = CalculateCurrentOutputWatts();
                return CurrentOutputWatts;
            }
        }

        public override void UpdateDesiredPowerOutput()
        {
            CurrentOutputWatts = CalculateCurrentOutputWatts();
            // Setting PowerOutput directly lets a pedal call change grid output on the same tick.
            PowerOutput = CurrentOutputWatts;
        }

        private float CalculateCurrentOutputWatts()
        {
            Building_BicycleGenerator generator = parent as Building_BicycleGenerator;
            // Zero when the parent is not this building, when nobody is pedaling, or when the
            // building is switched off.
            if (generator == null || !generator.IsPedaling || !FlickUtility.WantsToBeOn(parent))
            {
                return 0f;
            }

            // Example: 150 W times efficiency 0.775 gives 116.25 W, shown as "116".
            return Props.activePowerOutput * generator.PedalerEfficiency;
        }
    }

    public class CompBicyclePedalGlow : CompGlower
    {
        protected override bool ShouldBeLitNow
        {
            get
            {
                Building_BicycleGenerator generator = parent as Building_BicycleGenerator;
                // Lit only when the base glow conditions hold, someone is pedaling and the
                // building is switched on; UpdateLit is called when the pedaling state flips.
                return base.ShouldBeLitNow && generator != null && generator.IsPedaling && FlickUtility.WantsToBeOn(parent);
            }
        }
    }

    public class JobDriver_PedalBicycleGenerator : JobDriver
    {
        private const TargetIndex GeneratorInd = TargetIndex.A;

        /// <summary>
        /// True only while the pedal toil runs, so the body offset applies only while riding, not
        /// while walking there.
        /// </summary>
        private bool pedaling;

        private Building_BicycleGenerator Generator
        {
            get
            {
                return job.GetTarget(GeneratorInd).Thing as Building_BicycleGenerator;
            }
        }

        public override Vector3 ForcedBodyOffset
        {
            get
            {
                Building_BicycleGenerator generator = Generator;
                return pedaling && generator != null ? generator.PedalerBodyOffset : Vector3.zero;
            }
        }

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            // Reserves the generator for one pawn.
            return pawn.Reserve(job.GetTarget(GeneratorInd), job, 1, -1, null, errorOnFailed);
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // These fail conditions apply to both toils.
            this.FailOnDespawnedNullOrForbidden(GeneratorInd);
            this.FailOnBurningImmobile(GeneratorInd);
            this.FailOn(() => Generator == null);

            Toil gotoPedalCell = ToilMaker.MakeToil("GotoPedalCell");
            gotoPedalCell.initAction = delegate()
            {
                Building_BicycleGenerator generator = Generator;
                if (generator == null)
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }
                // Paths to whichever cell PedalCellFor picks, which may differ from the
                // interaction cell.
                pawn.pather.StartPath(generator.PedalCellFor(pawn), PathEndMode.OnCell);
            };
            gotoPedalCell.defaultCompleteMode = ToilCompleteMode.PatherArrival;
            yield return gotoPedalCell;

            Toil pedal = ToilMaker.MakeToil("PedalBicycleGenerator");
            pedal.initAction = delegate()
            {
                pedaling = true;
            };
            // The toil never completes by itself and ends only through EndJobWith, a fail
            // condition or an interruption.
            pedal.defaultCompleteMode = ToilCompleteMode.Never;
            pedal.handlingFacing = true;
            pedal.socialMode = RandomSocialMode.Off;
            pedal.tickAction = delegate()
            {
                Building_BicycleGenerator generator = Generator;
                if (generator == null)
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                // Power is credited before the needs drain and the stop check, so the tick that
                // ends the ride still counts.
                pawn.rotationTracker.FaceTarget(generator);
                generator.Notify_Pedaled(pawn);
                ConsumePedalingNeeds(pawn);

                if (ShouldStopForNeeds(pawn))
                {
                    EndJobWith(JobCondition.Succeeded);
                }
            };
            // Runs however the toil ends, so output drops at once instead of waiting out the grace
            // window.
            pedal.AddFinishAction(delegate()
            {
                pedaling = false;
                Building_BicycleGenerator generator = Generator;
                if (generator != null)
                {
                    generator.Notify_StoppedPedaling(pawn);
                }
            });
            yield return pedal;
        }

        private static void ConsumePedalingNeeds(Pawn pawn)
        {
            CompProperties_HumanPoweredGenerator props = null;
            // Reads target A, the same target the job driver uses as GeneratorInd.
            Building_BicycleGenerator generator = pawn.CurJob.targetA.Thing as Building_BicycleGenerator;
            if (generator != null)
            {
                CompHumanPoweredGenerator powerComp = generator.GetComp<CompHumanPoweredGenerator>();
                if (powerComp != null)
                {
                    props = powerComp.props as CompProperties_HumanPoweredGenerator;
                }
            }
            // Fallbacks equal the property defaults and apply when the generator or its comp
            // cannot be found.
            float foodFallPerTick = props == null ? 0.000008f : props.foodFallPerTick;
            float restFallPerTick = props == null ? 0.000003f : props.restFallPerTick;

            if (pawn.needs != null && pawn.needs.food != null)
            {
                // Clamped so the level never goes below zero.
                pawn.needs.food.CurLevel = Mathf.Max(0f, pawn.needs.food.CurLevel - foodFallPerTick);
            }
            if (pawn.needs != null && pawn.needs.rest != null)
            {
                pawn.needs.rest.CurLevel = Mathf.Max(0f, pawn.needs.rest.CurLevel - restFallPerTick);
            }
        }

        private static bool ShouldStopForNeeds(Pawn pawn)
        {
            // Stops when food falls below 8% or rest falls below 10% of its maximum; the drain
            // works on absolute levels, but the stop check uses percentages.
            if (pawn.needs != null && pawn.needs.food != null && pawn.needs.food.CurLevelPercentage < 0.08f)
            {
                return true;
            }
            return pawn.needs != null && pawn.needs.rest != null && pawn.needs.rest.CurLevelPercentage < 0.1f;
        }
    }

    /// <summary>
    /// The field is filled from the JobDef whose defName matches its name.
    /// </summary>
    [DefOf]
    public static class TechJobDefOf
    {
        public static JobDef TECH_PedalBicycleGenerator;

        static TechJobDefOf()
        {
            DefOfHelper.EnsureInitializedInCtor(typeof(TechJobDefOf));
        }
    }
}
