// A plain stand-in for the game's power, switch and need types, written from this mod's
// callers; not the game's code. No power grid here: a comp only keeps its output.
using UnityEngine;
using Verse;

namespace RimWorld;

public enum RandomSocialMode
{
    Off
}

public class CompProperties_Power : CompProperties
{
    public bool transmitsPower;
}

public class CompPowerTrader : ThingComp
{
    public float PowerOutput { get; set; }

    public override string CompInspectStringExtra()
    {
        return "Power output: " + PowerOutput.ToString("F0") + " W";
    }
}

public class CompPowerPlant : CompPowerTrader
{
    protected virtual float DesiredPowerOutput { get { return PowerOutput; } }

    public override void CompTick()
    {
        UpdateDesiredPowerOutput();
    }

    public virtual void UpdateDesiredPowerOutput()
    {
        PowerOutput = DesiredPowerOutput;
    }
}

public class CompProperties_Flickable : CompProperties
{
    public CompProperties_Flickable()
    {
        compClass = typeof(CompFlickable);
    }
}

public class CompFlickable : ThingComp
{
    /// <summary>
    /// A plain field in this stub, so setting it sends no signal to the other comps, unlike the
    /// game, whose setter broadcasts FlickedOn or FlickedOff.
    /// </summary>
    public bool SwitchIsOn = true;
}

public static class FlickUtility
{
    public static bool WantsToBeOn(Thing t)
    {
        ThingWithComps withComps = t as ThingWithComps;
        CompFlickable flickable = withComps == null ? null : withComps.GetComp<CompFlickable>();
        return flickable == null || flickable.SwitchIsOn;
    }
}

public class Pawn_NeedsTracker
{
    public Need_Food food = new Need_Food();
    public Need_Rest rest = new Need_Rest();
}

public class Need
{
    private float curLevel = 1f;

    public virtual float MaxLevel { get { return 1f; } }

    public float CurLevel
    {
        get
        {
            return curLevel;
        }
        set
        {
            curLevel = Mathf.Clamp(value, 0f, MaxLevel);
        }
    }

    public float CurLevelPercentage { get { return CurLevel / MaxLevel; } }
}

public class Need_Food : Need
{
}

public class Need_Rest : Need
{
}
