/*
 * Exercises the bicycle generator and its pedal job against a small in-memory map. Each test gets
 * a fresh instance from xUnit, so the constructor rebuilds the tick manager, map, generator and
 * pawn before every test. Tests either drive the real job through the float menu and tick loop, or
 * call the generator's notify methods directly to check output, efficiency, glow and the pedal
 * cell in isolation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Verse.AI;
using WarmWoodTechFurniture;
using Xunit;

public class JobTests
{
    private Map map;
    private Building_BicycleGenerator generator;
    private Pawn pawn;

    static JobTests()
    {
        // Runs once per test class and loads the mod from four directories above the test binary.
        // The defs fetched by name in the constructor depend on this.
        LoadedModManager.LoadMod(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
    }

    public JobTests()
    {
        // A new tick manager is needed so tick counts and the job from an earlier test cannot leak
        // into this one.
        Find.TickManager = new TickManager();
        map = new Map(10, 10);
        // The generator faces north at (5,0,5), and the pawn starts at the origin, so the pawn has
        // to walk before it can pedal.
        generator = (Building_BicycleGenerator)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("TECH_BicycleGenerator")), new IntVec3(5, 0, 5), map, Rot4.North);
        pawn = (Pawn)GenSpawn.Spawn(new Pawn { Name = "ada" }, new IntVec3(0, 0, 0), map, Rot4.South);
    }

    private void Ticks(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Find.TickManager.DoSingleTick();
        }
    }

    // The walk to the pedal cell takes ten ticks.
    private void Ride(int ticks)
    {
        // Assumes the menu offers exactly one option. Single throws if the generator offers none
        // or several.
        generator.GetFloatMenuOptions(pawn).Single().action();
        Ticks(ticks);
    }

    /// <summary>
    /// Reads the file name of the texture last printed for the generator, so tests can tell the
    /// active sprite from the idle one.
    /// </summary>
    private string Sprite { get { return Path.GetFileName(map.mapDrawer.thingsLayer.printed[generator].name); } }
    private float Output { get { return generator.GetComp<CompHumanPoweredGenerator>().PowerOutput; } }
    private CompFlickable Flick { get { return generator.GetComp<CompFlickable>(); } }

    [Fact]
    public void Job1_MenuOrdersThePedalJobOrSaysWhyNot()
    {
        Flick.SwitchIsOn = false;
        Assert.Null(generator.GetFloatMenuOptions(pawn).Single(o => o.Label == "Cannot pedal (switched off)").action);
        Flick.SwitchIsOn = true;
        // Blocks the whole column x = 2 from z = 0 to 9, cutting the pawn off from the generator,
        // so the menu must report that there is no path.
        map.impassableCells.UnionWith(new CellRect(2, 0, 1, 10));
        Assert.Null(generator.GetFloatMenuOptions(pawn).Single(o => o.Label == "Cannot pedal (No path)").action);
        map.impassableCells.Clear();
        Ride(0);
        Assert.Same(TechJobDefOf.TECH_PedalBicycleGenerator, pawn.CurJob.def);
    }

    [Fact]
    public void Job2_RidesOnThePedalCellWithTheBodyOffset()
    {
        // After ten ticks the pawn has only finished walking, so the body offset is still zero.
        // The eleventh tick is the first one spent pedaling.
        Ride(10);
        Assert.Equal(0f, pawn.jobs.curDriver.ForcedBodyOffset.z);
        Ticks(1);
        Assert.Equal(new IntVec3(5, 0, 5), pawn.Position);
        Assert.Equal(0.52f, pawn.jobs.curDriver.ForcedBodyOffset.z);
    }

    [Fact]
    public void Job3_OutputFollowsTheRiderAndDropsWhenTheJobEnds()
    {
        pawn.health.capacities.levels[PawnCapacityDefOf.Moving] = 0.5f;
        Ride(11);
        Assert.Equal(116.25f, Output, 3);
        Flick.SwitchIsOn = false;
        Ticks(1);
        Assert.Equal(0f, Output);
        Flick.SwitchIsOn = true;
        Ticks(1);
        // Ending the job, and not only flipping the switch, has to bring the output back to zero.
        pawn.jobs.EndCurrentJob(JobCondition.InterruptForced);
        Assert.Equal(0f, Output);
    }

    [Fact]
    public void Job4_InspectStringNamesTheRiderAfterTheBaseString()
    {
        Assert.Equal("Power output: 0 W\nNobody is pedaling.", generator.GetInspectString());
        Ride(11);
        // The rider's name is stored as "ada" but is expected with a capital letter in the text.
        Assert.Equal("Power output: 150 W\nPedaled by Ada: 150 W", generator.GetInspectString());
    }

    [Fact]
    public void Job5_ActiveSpriteAndGlowOnlyWhileRiding()
    {
        Ride(11);
        Assert.Equal("Tech_BicycleGenerator_Active_north", Sprite);
        Assert.True(generator.GetComp<CompGlower>().Glows);
        pawn.jobs.EndCurrentJob(JobCondition.InterruptForced);
        Ticks(1);
        Assert.Equal("Tech_BicycleGenerator_north", Sprite);
        Assert.False(generator.GetComp<CompGlower>().Glows);
    }

    [Fact]
    public void Job6_RidingDrainsNeedsUntilFoodRunsLow()
    {
        pawn.needs.food.CurLevel = 0.08003f;
        Ride(11);
        // One pedaling tick lowers food from 0.08003 to about 0.080022. Three more ticks then end
        // the job.
        Assert.Equal(0.080022f, pawn.needs.food.CurLevel, 6);
        Ticks(3);
        Assert.Null(pawn.CurJob);
    }

    [Fact]
    public void Job7_ModFolderLoadsDefsAndTextures()
    {
        Assert.Empty(Log.errors);
        Assert.Equal(typeof(JobDriver_PedalBicycleGenerator), TechJobDefOf.TECH_PedalBicycleGenerator.driverClass);
    }

    [Fact]
    public void EfficiencyWeighsCapacitiesClampsAndHandlesDeadOrMissingCapacities()
    {
        Dictionary<PawnCapacityDef, float> levels = pawn.health.capacities.levels;
        Func<float> efficiency = delegate()
        {
            // The efficiency is only recalculated when a pedal call is made, so each check
            // notifies first.
            generator.Notify_Pedaled(pawn);
            return generator.PedalerEfficiency;
        };
        levels[PawnCapacityDefOf.Manipulation] = 0f;
        levels[PawnCapacityDefOf.Consciousness] = 0.5f;
        Assert.Equal(0.6f, efficiency(), 5);
        levels[PawnCapacityDefOf.Moving] = 3f;
        Assert.Equal(1.35f, efficiency(), 5);
        levels[PawnCapacityDefOf.Moving] = levels[PawnCapacityDefOf.Consciousness] = 0f;
        Assert.Equal(0.2f, efficiency(), 5);
        // With no capacities object the result is full efficiency, but a dead pawn gives zero.
        pawn.health.capacities = null;
        Assert.Equal(1f, efficiency());
        pawn.health.Dead = true;
        Assert.Equal(0f, efficiency());
    }

    [Fact]
    public void PedalingLastsSixTicksAfterTheLastCallThenTickClearsTheRider()
    {
        // One tick is advanced first, so the pedal call lands on a tick counter that is already
        // running.
        Ticks(1);
        generator.Notify_Pedaled(pawn);
        Ticks(6);
        // Six ticks after a single pedal call the generator still counts as pedaling. The seventh
        // tick clears the rider and turns the glow off.
        Assert.True(generator.IsPedaling);
        Ticks(1);
        Assert.False(generator.GetComp<CompGlower>().Glows);
    }

    [Fact]
    public void OnlyTheRiderCanStopPedaling()
    {
        generator.Notify_Pedaled(pawn);
        generator.Notify_StoppedPedaling(new Pawn { Name = "bo" });
        // 150 W is the full output for a pawn with default capacities. It shows that a stop call
        // from a pawn who is not the rider was ignored.
        Assert.Equal(150f, Output);
    }

    [Fact]
    public void PedalCellDependsOnRotationAndFallsBackToTheOtherFrontCorner()
    {
        Assert.Equal(new IntVec3(5, 0, 5), generator.PedalCellFor(pawn));
        generator.Rotation = Rot4.South;
        Assert.Equal(new IntVec3(6, 0, 5), generator.PedalCellFor(pawn));
        // Another rider holds the pedal cell.
        new Pawn { Map = map }.Reserve(new IntVec3(6, 0, 5), null, 1, -1, null, true);
        Assert.Equal(new IntVec3(5, 0, 5), generator.PedalCellFor(pawn));
    }

    [Fact]
    public void RideStopsOnTheFirstTickThatLeavesRestUnderTenPercentAndCreditsIt()
    {
        pawn.needs.rest.CurLevel = 0.100002f;
        Ride(11);
        Assert.Null(pawn.CurJob);
        // Rest falls from 0.100002 to 0.099999 on the tick that crosses ten percent. That tick's
        // drain is still applied before the job ends.
        Assert.Equal(0.099999f, pawn.needs.rest.CurLevel, 6);
    }
}
