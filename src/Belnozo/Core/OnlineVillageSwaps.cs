using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.World;
using Belnozo.World.Features;


namespace Belnozo.Core;


/// <summary>
/// Prepares village swaps on a worker thread so the frame loop never waits on them.
/// </summary>
///
/// There is one job per village site.  Each job is tied to the edit (as its json) it was started
/// with.  Asking again with an equal edit does nothing.  Asking with a different edit while the
/// old job is still running does nothing either, so edits do not pile up behind each other.  The
/// frame loop only takes a finished result when the result matches the edit it asks with and the
/// planner still considers the result current.
public sealed class OnlineVillageSwaps
{
    // Per site: the job that was started, with the json of the edit it was given.
    private readonly Dictionary<(int X, int Z), Job> _jobs =
        new Dictionary<(int X, int Z), Job>();

    // The newest edit asked for at each site, as its json.
    private readonly Dictionary<(int X, int Z), string> _latest =
        new Dictionary<(int X, int Z), string>();

    /// Jobs that were started, for the record .

    public int Started
    {
        get; private set;
    }

    /// The thread the worker ran on last .  Zero until one has run

    public int LastWorkerThread => Volatile.Read( ref _workerThread );

    private int _workerThread;

    /// For tests only .  When set, a worker waits on it (up to a minute) before it starts preparing,
    ///  so a test can look at a job that is still running .

    internal ManualResetEventSlim HoldForChecks
    {
        get; set;
    }

    /// Results the frame loop was handed, for the record .

    public int Taken
    {
        get; private set;
    }

    /// Finished results that had to be thrown away, for the record .

    public int Dropped
    {
        get; private set;
    }

    /// <summary>
    /// Finished jobs that LetGo threw away, for the record.
    /// </summary>
    public int LetGone
    {
        get; private set;
    }

    /// <summary>
    /// Times LetGo put the standing edit back into the settlements, for the record.
    /// </summary>
    public int TablesPutBack
    {
        get; private set;
    }

    /// The json of an edit, "" for no edit .  Jobs are matched against edits by this text .

    private static string JsonOf(VillageEdit edit) => edit?.ToJson() ?? "";

    public bool Begin(TerrainGenerator generator, int siteX, int siteZ, VillageEdit edit)
    {
        var place = ( siteX, siteZ );

        var json = JsonOf( edit );
        // The newest edit is stored before any check, so Latest reports it even when no job is
        // started for it.
        _latest[place] = json;

        // The same edit is already there, or another one is still being worked out  .

        if( _jobs.TryGetValue( place, out var old ) )
        {
            // An equal edit is ignored even when its job has already finished, so a finished
            // result is never prepared twice; it has to be taken or let go first.
            if( old.Json == json )
            {
                return false;
            }

            // A finished job for a different edit is replaced here without being counted as
            // Dropped, and its result is lost.
            if( !old.Work.IsCompleted )
            {
                return false;
            }
        }

        // The worker is given what Copy returns now, not the caller's object.
        var wanted = edit?.Copy();
        // The event is read once here, so the worker waits on the one that was set when the job
        // began, even if the property changes later.
        var hold = HoldForChecks;
        _jobs[place] = new Job( json, Task.Run( () =>
        {
            // The thread is recorded before any wait, so a test held by HoldForChecks can already
            // see it.
            Volatile.Write( ref _workerThread, Environment.CurrentManagedThreadId );
            hold?.Wait( TimeSpan.FromSeconds( 60 ) );
            try
            {
                return VillageWorks.Prepare( generator, siteX, siteZ, wanted );
            }
            catch( Exception problem)
            {
                // Nothing else reports the failure, so it is written out here; the job then ends
                // faulted and its result is dropped when it is taken .

                Console.Error.WriteLine( $"Villages: the plan for the village at {siteX}, {siteZ} could not be made off the frame: {problem.GetBaseException().Message}"  );
                // Rethrowing leaves the task faulted; Take then counts it as Dropped instead of
                // handing it over.
                throw;
            }
        } ) );

        Started++;
        return true;
    }


    /// The newest edit asked for at this site, as its json — null when none was asked for .
    public string Latest(int siteX, int siteZ) =>
        _latest.GetValueOrDefault( ( siteX, siteZ ) );

    /// Whether the job for this site was started with this edit and has finished .
    public bool IsDone(int siteX, int siteZ, VillageEdit edit)
    {
        return _jobs.TryGetValue( ( siteX, siteZ ), out var job ) && job.Json == JsonOf( edit ) && job.Work.IsCompleted;
    }

    public bool Busy( int siteX, int siteZ)
    {
        // A job for this site is still running  .

        return _jobs.TryGetValue( ( siteX, siteZ ), out var job ) && !job.Work.IsCompleted;
    }

    public bool Holds(int siteX, int siteZ)
    {
        // A finished job is waiting to be taken or let go  .

        return _jobs.TryGetValue( ( siteX, siteZ ), out var job ) && job.Work.IsCompleted;
    }

    /// Drops a finished job for this site and makes sure the settlements hold the standing edit .
    ///  False when there is no finished job .

    public bool LetGo(TerrainGenerator generator, int siteX, int siteZ, VillageEdit standing)
    {
        if( !_jobs.TryGetValue( ( siteX, siteZ ), out var done ) || !done.Work.IsCompleted)
        {
            return false;
        }

        // The job is removed whatever its result was; it is never handed to the frame loop.
        _jobs.Remove( ( siteX, siteZ ) );
        LetGone++;

        // Put the standing edit back where the settlements now hold a different one  .

        if( !string.Equals( JsonOf( generator.Settlements.EditOf( siteX, siteZ ) ), JsonOf(standing), StringComparison.Ordinal ) && generator.Settlements.SetEdit( siteX, siteZ, standing) )
        {
            TablesPutBack++;
        }

        return true;
    }

    /// Hands over the finished result for this site when it was made for this edit, and removes the job .
    ///  Null when there is nothing to hand over .

    public Prepared? Take(int siteX, int siteZ, VillageEdit edit, FeaturePlanner planner)
    {
        var place = ( siteX, siteZ );
        if( !_jobs.TryGetValue( place, out var done ) || done.Json != JsonOf( edit ) || !done.Work.IsCompleted )
        {
            return null;
        }
        // The job is removed before its outcome is checked, so a dropped result still frees the
        // site for the next Begin.
        _jobs.Remove( place );

        if( done.Work.IsFaulted || done.Work.IsCanceled)
        {
            Dropped++;
            return null;
        }

        // This does not block because the task has already completed; a null swap is not checked
        // against the planner and is handed over as taken.
        var swap = done.Work.Result;

        // A result the planner no longer considers current is thrown away  .

        if( swap != null && !planner.IsCurrent( swap))
        {
            Dropped++;
            return null;
        }

        Taken++;
        return new Prepared( swap );
    }

    public VillageSwap Prepare(TerrainGenerator generator, int siteX, int siteZ, VillageEdit edit)
    {
        // Use the finished result when there is one, otherwise prepare it here  .

        if(Take( siteX, siteZ, edit, generator.Features ) is{} p)
        {
            return p.Swap;
        }

        // Without a matching finished job, the swap is prepared on the calling thread, which does
        // wait.
        return VillageWorks.Prepare(generator, siteX, siteZ, edit);
    }

    /// Blocks until the job for this site has finished, or the time is up .  Returns at once when there is no job  .

    internal void WaitFor(int siteX, int siteZ, int milliseconds = 60000)
    {
        // Only the wait handle is used, so a faulted job returns here without throwing.
        if( _jobs.TryGetValue( ( siteX, siteZ ), out var job ) )
        {
            ( (IAsyncResult) job.Work ).AsyncWaitHandle.WaitOne( milliseconds );
        }
    }

    public void Clear()
    {
        // Running tasks are not stopped; once forgotten, their results are never taken or counted.
        _jobs.Clear();
        _latest.Clear();
    }

    /// <summary>
    /// Ties a task to the json of the edit it was started with; both are fixed once it is made.
    /// </summary>
    private sealed class Job(string Json, Task< VillageSwap> Work)
    {
        public readonly string Json = Json;

        public readonly Task<VillageSwap> Work = Work;
    }

    public readonly record struct Prepared(VillageSwap Swap);
}
