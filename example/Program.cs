// Does the game's part through the stand-in: loads the mod folder, spawns the generator and a
// colonist, gives the pedal order from the float menu and runs the ticks.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;
using WarmWoodTechFurniture;

public static class Program
{
    public static void Main(string[] args)
    {
        // Fixes the culture so that float.Parse reads "0.5" as one half and ToString("F2") writes
        // a dot on any machine.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // The "off" and "walled" flags are taken out so the positional values keep their places:
        // "East off 0.5" gives values East and 0.5, so arg(1) is 0.5.
        string[] values = args.Where(delegate(string a) { return a != "off" && a != "walled"; }).ToArray();
        Func<int, string, string> arg = delegate(int i, string fallback) { return values.Length > i ? values[i] : fallback; };
        // Four levels up from the build output is the mod's root, holding About, Assemblies, Defs
        // and Textures; the defs must load before GetNamed below.
        LoadedModManager.LoadMod(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".."));
        Map map = new Map(15, 15);
        // The index in the array is the Rot4 number: "South" gives 2.
        Rot4 rotation = new Rot4(Array.IndexOf(new[] { "North", "East", "South", "West" }, arg(0, "North")));
        Building_BicycleGenerator generator = (Building_BicycleGenerator)GenSpawn.Spawn(ThingMaker.MakeThing(DefDatabase<ThingDef>.GetNamed("TECH_BicycleGenerator")), new IntVec3(7, 0, 7), map, rotation);
        Pawn pawn = (Pawn)GenSpawn.Spawn(new Pawn { Name = "ada" }, new IntVec3(1, 0, 1), map, Rot4.South);
        pawn.health.capacities.levels[PawnCapacityDefOf.Moving] = float.Parse(arg(1, "1"));
        pawn.needs.food.CurLevel = float.Parse(arg(2, "1"));
        pawn.needs.rest.CurLevel = float.Parse(arg(3, "1"));
        generator.GetComp<CompFlickable>().SwitchIsOn = !args.Contains("off");
        if (args.Contains("walled"))
        {
            // A wall across the map, between the colonist and the generator.
            map.impassableCells.UnionWith(new CellRect(4, 0, 1, 15));
        }
        Console.WriteLine(LoadedModManager.ModName + ": generator " + arg(0, "North") + " at " + generator.Position + ", " + pawn.LabelShortCap + " at " + pawn.Position);
        // Each option is printed with its state, and each enabled one runs at once, so the
        // colonist holds the ordered job before the first tick.
        foreach (FloatMenuOption option in generator.GetFloatMenuOptions(pawn).ToList())
        {
            Console.WriteLine("option: " + option.Label + (option.Disabled ? " (disabled)" : ""));
            if (!option.Disabled)
            {
                option.action();
            }
        }
        for (int tick = 1; tick <= int.Parse(arg(4, "600")); tick++)
        {
            // Taken before the tick, so the tick on which the job ends is printed too.
            bool hadJob = pawn.CurJob != null;
            Find.TickManager.DoSingleTick();
            // Prints at ticks 5, 10, 15, 20 and 25, then at 30, 60, 90 and so on, and also on the
            // tick the job ends.
            if ((tick < 30 ? tick % 5 : tick % 30) == 0 || hadJob && pawn.CurJob == null)
            {
                // Spawning marked the generator's cells dirty and each tick reprints dirty things,
                // so after the first tick this entry exists.
                Material printed = map.mapDrawer.thingsLayer.printed[generator];
                Console.WriteLine("tick " + tick + " cell " + pawn.Position + " job " + (pawn.CurJob == null ? "none" : pawn.CurJob.def.defName) + " pedaling " + generator.IsPedaling
                    + " power " + generator.GetComp<CompHumanPoweredGenerator>().PowerOutput.ToString("F2") + " W glow " + generator.GetComp<CompBicyclePedalGlow>().Glows + " sprite " + Path.GetFileName(printed.name)
                    + " offset " + (pawn.jobs.curDriver == null ? "none" : pawn.jobs.curDriver.ForcedBodyOffset.ToString()) + " food " + pawn.needs.food.CurLevel.ToString("F4") + " rest " + pawn.needs.rest.CurLevel.ToString("F4"));
            }
        }
        // The comps' lines are joined with newlines; this keeps the report on one line.
        Console.WriteLine("inspect: " + generator.GetInspectString().Replace("\n", " | "));
    }
}
