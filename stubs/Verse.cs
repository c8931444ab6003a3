// A plain stand-in for the game that loads this mod, written from the mod's callers; not the
// game's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;
using Verse.AI;

namespace Verse;

public class StaticConstructorOnStartupAttribute : Attribute
{
}

public class DefOfAttribute : Attribute
{
}

public static class DefOfHelper
{
    public static void EnsureInitializedInCtor(Type defOf)
    {
    }
}

public enum Traversability
{
    Standable,
    Impassable
}

public enum TickerType
{
    Never,
    Normal
}

public struct IntVec2
{
    public int x;
    public int z;
}

public struct ColorInt
{
    public int r;
    public int g;
    public int b;
    public int a;
}

// Value equality lets cells key the reservations and path searches.
public record struct IntVec3(int x, int y, int z);

public record struct Rot4(int AsInt)
{
    public static readonly Rot4 North = new Rot4(0);
    public static readonly Rot4 East = new Rot4(1);
    public static readonly Rot4 South = new Rot4(2);
    public static readonly Rot4 West = new Rot4(3);
    public bool IsHorizontal { get { return AsInt % 2 == 1; } }
}

public struct CellRect : IEnumerable<IntVec3>
{
    public int minX;
    public int maxX;
    public int minZ;
    public int maxZ;

    public CellRect(int minX, int minZ, int width, int height)
    {
        this.minX = minX;
        this.minZ = minZ;
        maxX = minX + width - 1;
        maxZ = minZ + height - 1;
    }

    public bool Contains(IntVec3 c)
    {
        return c.x >= minX && c.x <= maxX && c.z >= minZ && c.z <= maxZ;
    }

    public IEnumerator<IntVec3> GetEnumerator()
    {
        for (int z = minZ; z <= maxZ; z++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                yield return new IntVec3(x, 0, z);
            }
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}

public static class Log
{
    public static readonly List<string> errors = new List<string>();

    public static void Error(string text)
    {
        errors.Add(text);
        Console.WriteLine("[error] " + text);
    }
}

public static class GenText
{
    public static bool NullOrEmpty(this string text)
    {
        return string.IsNullOrEmpty(text);
    }
}

public static class Translator
{
    // The game's own strings that the mod uses; the mod's keyed files are added on load.
    public static readonly Dictionary<string, string> keyed = new Dictionary<string, string> { { "NoPath", "No path" } };

    public static string Translate(this string key, params object[] args)
    {
        string text;
        return keyed.TryGetValue(key, out text) ? string.Format(text, args) : key;
    }
}

public class Def
{
    public string defName;
    public string label;
}

public class ThingDef : Def
{
    public Type thingClass;
    public GraphicData graphicData;
    public IntVec2 size = new IntVec2 { x = 1, z = 1 };
    public Traversability passability;
    public TickerType tickerType;
    public bool hasInteractionCell;
    public List<CompProperties> comps = new List<CompProperties>();
}

public class JobDef : Def
{
    public Type driverClass;
    public string reportString;
}

public class PawnCapacityDef : Def
{
}

public class MapMeshFlagDef : Def
{
}

public class ReservationLayerDef : Def
{
}

// The game's own defs, which its core data would give.
public static class PawnCapacityDefOf
{
    public static readonly PawnCapacityDef Moving = new PawnCapacityDef();
    public static readonly PawnCapacityDef Manipulation = new PawnCapacityDef();
    public static readonly PawnCapacityDef Consciousness = new PawnCapacityDef();
}

public static class MapMeshFlagDefOf
{
    public static readonly MapMeshFlagDef Things = new MapMeshFlagDef();
}

public static class DefDatabase<T> where T : Def
{
    public static T GetNamed(string defName)
    {
        // A name with no def throws from First in this stub, unlike the game, which logs an error
        // and returns null.
        return LoadedModManager.defs.OfType<T>().First(delegate(T def) { return def.defName == defName; });
    }
}

public static class Find
{
    public static TickManager TickManager = new TickManager();
}

public class TickManager
{
    public int TicksGame;
    public readonly List<Map> Maps = new List<Map>();

    public void DoSingleTick()
    {
        TicksGame++;
        foreach (Map map in Maps)
        {
            foreach (Thing thing in map.things.ToArray())
            {
                if (thing.Spawned && thing.def.tickerType == TickerType.Normal)
                {
                    thing.DoTick();
                }
            }
            // The game reprints dirty sections when it next draws a frame.
            map.mapDrawer.RegenerateDirty();
        }
    }
}

public class Map
{
    public readonly int sizeX;
    public readonly int sizeZ;
    public readonly List<Thing> things = new List<Thing>();
    public readonly HashSet<IntVec3> impassableCells = new HashSet<IntVec3>();
    public readonly MapDrawer mapDrawer;
    public readonly Dictionary<LocalTargetInfo, Pawn> reservations = new Dictionary<LocalTargetInfo, Pawn>();

    public Map(int sizeX, int sizeZ)
    {
        this.sizeX = sizeX;
        this.sizeZ = sizeZ;
        mapDrawer = new MapDrawer { map = this };
        Find.TickManager.Maps.Add(this);
    }
}

public static class GenGrid
{
    public static bool InBounds(IntVec3 c, Map map)
    {
        return c.x >= 0 && c.z >= 0 && c.x < map.sizeX && c.z < map.sizeZ;
    }

    public static bool Walkable(IntVec3 c, Map map)
    {
        return InBounds(c, map) && !map.impassableCells.Contains(c) && !map.things.Any(delegate(Thing t) { return t.def.passability == Traversability.Impassable && t.OccupiedRect().Contains(c); });
    }
}

public class SectionLayer
{
    // Stands in for the mesh: the material each thing printed last.
    public readonly Dictionary<Thing, Material> printed = new Dictionary<Thing, Material>();
}

public class MapDrawer
{
    public readonly SectionLayer thingsLayer = new SectionLayer();
    public Map map;
    private readonly HashSet<IntVec3> dirtyCells = new HashSet<IntVec3>();

    public void MapMeshDirty(IntVec3 loc, MapMeshFlagDef dirtyFlags)
    {
        dirtyCells.Add(loc);
    }

    public void RegenerateDirty()
    {
        foreach (Thing thing in map.things)
        {
            if (dirtyCells.Overlaps(thing.OccupiedRect()))
            {
                thing.Print(thingsLayer);
            }
        }
        dirtyCells.Clear();
    }
}

public static class ShaderDatabase
{
    public static readonly Shader Cutout = new Shader();
}

public class GraphicData
{
    public string texPath;
    public Type graphicClass;
    public Vector2 drawSize;
    private Graphic graphic;

    public Graphic Graphic { get { return graphic ?? (graphic = GraphicDatabase.Get(graphicClass, texPath)); } }
}

public static class GraphicDatabase
{
    /// <summary>
    /// In this stub the shader, size and colour are ignored and each call builds a new graphic,
    /// unlike the game, which caches one graphic per request.
    /// </summary>
    public static T Get<T>(string path, Shader shader, Vector2 drawSize, Color color) where T : Graphic
    {
        return (T)Get(typeof(T), path);
    }

    public static Graphic Get(Type graphicClass, string path)
    {
        Graphic graphic = (Graphic)Activator.CreateInstance(graphicClass);
        graphic.Init(path);
        return graphic;
    }
}

public abstract class Graphic
{
    public abstract void Init(string path);

    public abstract Material MatAt(Rot4 rot);

    public void Print(SectionLayer layer, Thing thing, float extraRotation)
    {
        layer.printed[thing] = MatAt(thing.Rotation);
    }
}

public class Graphic_Multi : Graphic
{
    private readonly Material[] mats = new Material[4];

    public override void Init(string path)
    {
        for (int i = 0; i < 4; i++)
        {
            // West draws the east texture mirrored.
            string texPath = path + new[] { "_north", "_east", "_south", "_east" }[i];
            if (File.Exists(Path.Combine(LoadedModManager.RootDir, "Textures", texPath + ".png")))
            {
                mats[i] = new Material { name = texPath };
            }
            else
            {
                Log.Error("Could not load texture " + texPath);
            }
        }
    }

    public override Material MatAt(Rot4 rot)
    {
        return mats[rot.AsInt];
    }
}

public class FloatMenuOption
{
    public string Label;
    public Action action;

    public FloatMenuOption(string label, Action action)
    {
        Label = label;
        this.action = action;
    }

    public bool Disabled { get { return action == null; } }
}

public class CompProperties
{
    public Type compClass;
}

public class ThingComp
{
    public ThingWithComps parent;
    public CompProperties props;

    public virtual void CompTick()
    {
    }

    public virtual string CompInspectStringExtra()
    {
        return null;
    }
}

public static class ThingMaker
{
    public static Thing MakeThing(ThingDef def)
    {
        Thing thing = (Thing)Activator.CreateInstance(def.thingClass);
        thing.def = def;
        thing.PostMake();
        return thing;
    }
}

public static class GenSpawn
{
    public static Thing Spawn(Thing thing, IntVec3 loc, Map map, Rot4 rot)
    {
        thing.Position = loc;
        thing.Rotation = rot;
        thing.Map = map;
        map.things.Add(thing);
        // This stub calls no SpawnSetup and no comp PostSpawnSetup, unlike the game, so a thing or
        // comp that sets itself up on spawn does not do so here.
        foreach (IntVec3 cell in thing.OccupiedRect())
        {
            map.mapDrawer.MapMeshDirty(cell, MapMeshFlagDefOf.Things);
        }
        return thing;
    }
}

public class Thing
{
    public ThingDef def;
    public IntVec3 Position;
    public Rot4 Rotation;
    public Map Map;

    public bool Spawned { get { return Map != null; } }
    public virtual Graphic Graphic { get { return def.graphicData == null ? null : def.graphicData.Graphic; } }
    /// <summary>
    /// Unless overridden, the interaction cell here is the thing's own position, unlike the game,
    /// which offsets it by the def's interaction cell offset turned with the rotation.
    /// </summary>
    public virtual IntVec3 InteractionCell { get { return Position; } }
    public virtual List<IntVec3> InteractionCells { get { return new List<IntVec3> { InteractionCell }; } }

    public CellRect OccupiedRect()
    {
        int width = Rotation.IsHorizontal ? def.size.z : def.size.x;
        int height = Rotation.IsHorizontal ? def.size.x : def.size.z;
        return new CellRect(Position.x - (width - 1) / 2, Position.z - (height - 1) / 2, width, height);
    }

    public virtual void PostMake()
    {
    }

    // Lets the tick manager reach the protected Tick.
    public void DoTick()
    {
        Tick();
    }

    protected virtual void Tick()
    {
    }

    public virtual void Print(SectionLayer layer)
    {
        if (Graphic != null)
        {
            Graphic.Print(layer, this, 0f);
        }
    }

    public virtual string GetInspectString()
    {
        return "";
    }

    public virtual IEnumerable<FloatMenuOption> GetFloatMenuOptions(Pawn selPawn)
    {
        yield break;
    }
}

public class ThingWithComps : Thing
{
    private readonly List<ThingComp> comps = new List<ThingComp>();

    public override void PostMake()
    {
        foreach (CompProperties props in def.comps)
        {
            ThingComp comp = (ThingComp)Activator.CreateInstance(props.compClass);
            comp.parent = this;
            comp.props = props;
            comps.Add(comp);
        }
    }

    public T GetComp<T>() where T : ThingComp
    {
        return comps.OfType<T>().FirstOrDefault();
    }

    protected override void Tick()
    {
        foreach (ThingComp comp in comps)
        {
            comp.CompTick();
        }
    }

    public override string GetInspectString()
    {
        return string.Join("\n", comps.Select(delegate(ThingComp c) { return c.CompInspectStringExtra(); }).Where(delegate(string t) { return !t.NullOrEmpty(); }));
    }
}

public class Building : ThingWithComps
{
}

public class CompProperties_Glower : CompProperties
{
    public float glowRadius;
    public ColorInt glowColor;
}

// No glow grid here: the comp only keeps whether it is lit.
public class CompGlower : ThingComp
{
    public bool Glows;

    protected virtual bool ShouldBeLitNow { get { return parent.Spawned && RimWorld.FlickUtility.WantsToBeOn(parent); } }

    public void UpdateLit(Map map)
    {
        Glows = ShouldBeLitNow;
    }
}

public class Pawn : ThingWithComps
{
    public string Name;
    public Pawn_HealthTracker health = new Pawn_HealthTracker();
    public Pawn_NeedsTracker needs = new Pawn_NeedsTracker();
    public Pawn_JobTracker jobs;
    public Pawn_PathFollower pather;
    public Pawn_RotationTracker rotationTracker;

    public Pawn()
    {
        def = new ThingDef { tickerType = TickerType.Normal };
        jobs = new Pawn_JobTracker { pawn = this };
        pather = new Pawn_PathFollower { pawn = this };
        rotationTracker = new Pawn_RotationTracker { pawn = this };
    }

    public bool Dead { get { return health != null && health.Dead; } }
    public string LabelShortCap { get { return char.ToUpper(Name[0]) + Name.Substring(1); } }
    public Job CurJob { get { return jobs.curJob; } }

    protected override void Tick()
    {
        base.Tick();
        pather.PatherTick();
        jobs.JobTrackerTick();
    }
}

public class Pawn_HealthTracker
{
    public bool Dead;
    public PawnCapacitiesHandler capacities = new PawnCapacitiesHandler();
}

public class PawnCapacitiesHandler
{
    public readonly Dictionary<PawnCapacityDef, float> levels = new Dictionary<PawnCapacityDef, float>();

    public float GetLevel(PawnCapacityDef capacity)
    {
        float level;
        // A capacity that nothing has lowered stands at full health.
        return levels.TryGetValue(capacity, out level) ? level : 1f;
    }
}

public class Pawn_RotationTracker
{
    public Pawn pawn;

    public void FaceTarget(LocalTargetInfo target)
    {
        int dx = target.Cell.x - pawn.Position.x;
        int dz = target.Cell.z - pawn.Position.z;
        if (dx != 0 || dz != 0)
        {
            pawn.Rotation = Math.Abs(dx) > Math.Abs(dz) ? (dx > 0 ? Rot4.East : Rot4.West) : (dz > 0 ? Rot4.North : Rot4.South);
        }
    }
}

public static class FloatMenuUtility
{
    /// <summary>
    /// The option comes back unchanged in this stub, unlike the game, which wraps its action so
    /// that the job it starts counts as forced by the player.
    /// </summary>
    public static FloatMenuOption DecoratePrioritizedTask(FloatMenuOption option, Pawn pawn, LocalTargetInfo target)
    {
        return option;
    }
}

public static class LoadedModManager
{
    public static string RootDir;
    public static string ModName;
    public static readonly List<Def> defs = new List<Def>();
    private static readonly List<Assembly> assemblies = new List<Assembly> { typeof(Def).Assembly };
    private static List<Type> types;

    public static void LoadMod(string rootDir)
    {
        RootDir = rootDir;
        ModName = XDocument.Load(Path.Combine(rootDir, "About", "About.xml")).Root.Element("name").Value;
        foreach (string dll in Directory.GetFiles(Path.Combine(rootDir, "Assemblies"), "*.dll"))
        {
            assemblies.Add(Assembly.Load(AssemblyName.GetAssemblyName(dll)));
        }
        types = assemblies.SelectMany(delegate(Assembly a) { return a.GetTypes(); }).ToList();
        foreach (XElement element in Elements("Defs"))
        {
            defs.Add((Def)Read(element, TypeNamed(element.Name.LocalName)));
        }
        foreach (XElement element in Elements("Languages/English/Keyed"))
        {
            Translator.keyed[element.Name.LocalName] = element.Value;
        }
        foreach (Type type in types)
        {
            if (type.IsDefined(typeof(DefOfAttribute), false))
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    // A DefOf field with no matching def is silently set to null in this stub,
                    // unlike the game, which logs an error for it.
                    field.SetValue(null, defs.FirstOrDefault(delegate(Def d) { return d.defName == field.Name && field.FieldType.IsInstanceOfType(d); }));
                }
            }
        }
        foreach (ThingDef thingDef in defs.OfType<ThingDef>())
        {
            // Loads the textures, which the game does at startup.
            thingDef.graphicData.Graphic.MatAt(Rot4.North);
        }
        foreach (Type type in types)
        {
            if (type.IsDefined(typeof(StaticConstructorOnStartupAttribute), false))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }
        }
    }

    private static IEnumerable<XElement> Elements(string folder)
    {
        return Directory.GetFiles(Path.Combine(RootDir, folder), "*.xml", SearchOption.AllDirectories).SelectMany(delegate(string file) { return XDocument.Load(file).Root.Elements(); });
    }

    private static Type TypeNamed(string name)
    {
        return types.First(delegate(Type t) { return t.FullName == name || t.Name == name; });
    }

    private static object Read(XElement element, Type type)
    {
        XAttribute classAttribute = element.Attribute("Class");
        if (classAttribute != null)
        {
            type = TypeNamed(classAttribute.Value);
        }
        string text = element.Value.Trim();
        if (type == typeof(Type))
        {
            return TypeNamed(text);
        }
        if (type.IsEnum)
        {
            return Enum.Parse(type, text);
        }
        if (type.IsPrimitive || type == typeof(string))
        {
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        object value = Activator.CreateInstance(type);
        IList list = value as IList;
        if (list != null)
        {
            foreach (XElement li in element.Elements("li"))
            {
                list.Add(Read(li, type.GetGenericArguments()[0]));
            }
            return value;
        }
        FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.Instance);
        if (!element.HasElements && text.StartsWith("("))
        {
            // Vectors, sizes and colours are written as "(a,b,...)", one number per field.
            string[] parts = text.Trim('(', ')').Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                fields[i].SetValue(value, Convert.ChangeType(parts[i].Trim(), fields[i].FieldType, CultureInfo.InvariantCulture));
            }
            return value;
        }
        foreach (XElement child in element.Elements())
        {
            // A child element that names no field leaves field null, and the next line then
            // throws, unlike the game's XML loader, which logs an error and goes on.
            FieldInfo field = type.GetField(child.Name.LocalName);
            field.SetValue(value, Read(child, field.FieldType));
        }
        return value;
    }
}
