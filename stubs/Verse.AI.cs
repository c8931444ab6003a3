// A plain stand-in for the game's jobs, pathing and reservations, written from the mod's
// callers; not the game's code.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using UnityEngine;

namespace Verse.AI;

public enum TargetIndex
{
    A
}

public enum JobCondition
{
    Succeeded,
    Incompletable,
    InterruptForced
}

public enum ToilCompleteMode
{
    Never,
    PatherArrival
}

public enum PathEndMode
{
    OnCell,
    InteractionCell
}

public enum Danger
{
    Some
}

public struct LocalTargetInfo
{
    public Thing Thing;
    private IntVec3 cell;

    public IntVec3 Cell { get { return Thing != null ? Thing.Position : cell; } }

    public static implicit operator LocalTargetInfo(Thing thing)
    {
        return new LocalTargetInfo { Thing = thing };
    }

    public static implicit operator LocalTargetInfo(IntVec3 cell)
    {
        return new LocalTargetInfo { cell = cell };
    }
}

public class Job
{
    public JobDef def;
    public LocalTargetInfo targetA;

    public LocalTargetInfo GetTarget(TargetIndex ind)
    {
        return targetA;
    }
}

public static class JobMaker
{
    public static Job MakeJob(JobDef def, LocalTargetInfo targetA)
    {
        return new Job { def = def, targetA = targetA };
    }
}

public class Toil
{
    public Action initAction;
    public Action tickAction;
    public ToilCompleteMode defaultCompleteMode;
    public bool handlingFacing;
    public RandomSocialMode socialMode;
    public readonly List<Action> finishActions = new List<Action>();

    public void AddFinishAction(Action action)
    {
        finishActions.Add(action);
    }
}

public static class ToilMaker
{
    /// <summary>
    /// The debug name is dropped in this stub, unlike the game, which stores it on the toil.
    /// </summary>
    public static Toil MakeToil(string debugName)
    {
        return new Toil();
    }
}

public abstract class JobDriver
{
    public Pawn pawn;
    public Job job;
    public readonly List<Func<bool>> failConditions = new List<Func<bool>>();
    private List<Toil> toils;
    private int curToilIndex = -1;
    private bool ended;

    public virtual Vector3 ForcedBodyOffset { get { return Vector3.zero; } }

    public abstract bool TryMakePreToilReservations(bool errorOnFailed);

    protected abstract IEnumerable<Toil> MakeNewToils();

    private Toil CurToil { get { return curToilIndex >= 0 && curToilIndex < toils.Count ? toils[curToilIndex] : null; } }

    public void SetupToils()
    {
        toils = MakeNewToils().ToList();
        ReadyForNextToil();
    }

    public void ReadyForNextToil()
    {
        RunFinishActions();
        curToilIndex++;
        if (CurToil == null)
        {
            EndJobWith(JobCondition.Succeeded);
        }
        else if (CurToil.initAction != null)
        {
            CurToil.initAction();
        }
    }

    public void DriverTick()
    {
        // The game checks fail conditions before each toil tick.
        if (failConditions.Any(delegate(Func<bool> condition) { return condition(); }))
        {
            EndJobWith(JobCondition.Incompletable);
        }
        else if (CurToil != null && CurToil.tickAction != null)
        {
            CurToil.tickAction();
        }
    }

    public void Notify_PatherArrived()
    {
        if (!ended && CurToil != null && CurToil.defaultCompleteMode == ToilCompleteMode.PatherArrival)
        {
            ReadyForNextToil();
        }
    }

    public void EndJobWith(JobCondition condition)
    {
        if (!ended)
        {
            pawn.jobs.EndCurrentJob(condition);
        }
    }

    public void Cleanup()
    {
        ended = true;
        RunFinishActions();
    }

    private void RunFinishActions()
    {
        if (CurToil != null)
        {
            foreach (Action action in CurToil.finishActions)
            {
                action();
            }
        }
    }
}

public static class ToilFailConditions
{
    public static JobDriver FailOn(this JobDriver driver, Func<bool> condition)
    {
        driver.failConditions.Add(condition);
        return driver;
    }

    public static JobDriver FailOnDespawnedNullOrForbidden(this JobDriver driver, TargetIndex ind)
    {
        // No forbidding here; the target must still exist and be spawned.
        return driver.FailOn(delegate()
        {
            Thing thing = driver.job.GetTarget(ind).Thing;
            return thing == null || !thing.Spawned;
        });
    }

    public static JobDriver FailOnBurningImmobile(this JobDriver driver, TargetIndex ind)
    {
        // No fire here, so nothing burns.
        return driver;
    }
}

public class Pawn_JobTracker
{
    public Job curJob;
    public JobDriver curDriver;
    public Pawn pawn;

    public bool TryTakeOrderedJob(Job job)
    {
        EndCurrentJob(JobCondition.InterruptForced);
        JobDriver driver = (JobDriver)Activator.CreateInstance(job.def.driverClass);
        driver.pawn = pawn;
        driver.job = job;
        if (!driver.TryMakePreToilReservations(true))
        {
            return false;
        }
        curJob = job;
        curDriver = driver;
        driver.SetupToils();
        return true;
    }

    public void EndCurrentJob(JobCondition condition)
    {
        JobDriver driver = curDriver;
        if (driver == null)
        {
            return;
        }
        curJob = null;
        curDriver = null;
        driver.Cleanup();
        foreach (LocalTargetInfo target in pawn.Map.reservations.Keys.ToList())
        {
            if (pawn.Map.reservations[target] == pawn)
            {
                pawn.Map.reservations.Remove(target);
            }
        }
        pawn.pather.StopDead();
    }

    public void JobTrackerTick()
    {
        if (curDriver != null)
        {
            curDriver.DriverTick();
        }
    }
}

public class Pawn_PathFollower
{
    public Pawn pawn;
    private Queue<IntVec3> path;

    public void StartPath(LocalTargetInfo dest, PathEndMode peMode)
    {
        List<IntVec3> found = PathFinder.FindPath(pawn, PathFinder.DestCell(dest, peMode));
        if (found == null)
        {
            pawn.jobs.EndCurrentJob(JobCondition.Incompletable);
            return;
        }
        path = new Queue<IntVec3>(found);
    }

    public void StopDead()
    {
        path = null;
    }

    public void PatherTick()
    {
        if (path == null)
        {
            return;
        }
        if (path.Count > 0)
        {
            // One cell a tick.
            pawn.Position = path.Dequeue();
            return;
        }
        path = null;
        if (pawn.jobs.curDriver != null)
        {
            pawn.jobs.curDriver.Notify_PatherArrived();
        }
    }
}

public static class PathFinder
{
    public static IntVec3 DestCell(LocalTargetInfo target, PathEndMode peMode)
    {
        return peMode == PathEndMode.InteractionCell && target.Thing != null ? target.Thing.InteractionCell : target.Cell;
    }

    // Breadth-first over walkable cells: the cells after the pawn's own, or null.
    public static List<IntVec3> FindPath(Pawn pawn, IntVec3 dest)
    {
        Dictionary<IntVec3, IntVec3> cameFrom = new Dictionary<IntVec3, IntVec3>();
        Queue<IntVec3> open = new Queue<IntVec3>();
        open.Enqueue(pawn.Position);
        cameFrom[pawn.Position] = pawn.Position;
        int[] steps = { 1, 0, -1, 0, 0, 1, 0, -1 };
        while (open.Count > 0)
        {
            IntVec3 cell = open.Dequeue();
            if (cell == dest)
            {
                List<IntVec3> path = new List<IntVec3>();
                for (IntVec3 c = dest; c != pawn.Position; c = cameFrom[c])
                {
                    path.Insert(0, c);
                }
                return path;
            }
            // Only the four straight neighbours are tried, so paths never cut corners, unlike the
            // game, whose pawns also move diagonally; a path across open ground is as long in
            // cells as the sum of the x and z distances.
            for (int i = 0; i < 8; i += 2)
            {
                IntVec3 next = new IntVec3(cell.x + steps[i], 0, cell.z + steps[i + 1]);
                if (!cameFrom.ContainsKey(next) && GenGrid.Walkable(next, pawn.Map))
                {
                    cameFrom[next] = cell;
                    open.Enqueue(next);
                }
            }
        }
        return null;
    }
}

public static class ReservationUtility
{
    /// <summary>
    /// The danger limit is ignored in this stub, and reachability is a full path search to the
    /// target's cell or interaction cell.
    /// </summary>
    public static bool CanReserveAndReach(this Pawn p, LocalTargetInfo target, PathEndMode peMode, Danger maxDanger)
    {
        return CanReserve(p, target) && PathFinder.FindPath(p, PathFinder.DestCell(target, peMode)) != null;
    }

    /// <summary>
    /// In this stub maxPawns, stackCount and layer are ignored, so one pawn holds a target alone,
    /// and a failed reservation logs nothing, unlike the game, which logs an error when
    /// errorOnFailed is set.
    /// </summary>
    public static bool Reserve(this Pawn p, LocalTargetInfo target, Job job, int maxPawns, int stackCount, ReservationLayerDef layer, bool errorOnFailed)
    {
        if (CanReserve(p, target))
        {
            p.Map.reservations[target] = p;
            return true;
        }
        return false;
    }

    private static bool CanReserve(Pawn p, LocalTargetInfo target)
    {
        Pawn holder;
        return !p.Map.reservations.TryGetValue(target, out holder) || holder == p;
    }
}
