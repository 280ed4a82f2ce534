using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    void TraceOnline(float dt, OnlineSession session)
    {
        if (!OnlineTrace) return;
        float flash = _player.DamageFlash;
        if (flash > _traceTint + 0.001f)
            Console.WriteLine($"Online trace: red flash, tint {flash:F2}, health {_player.Health:F1}/{_player.MaxHealth:F0}" +
                              $" (the server's {session.ServerHealth?.ToString("F1") ?? "-"}), scene {(InStoryPhase ? session.SceneName ?? "?" : "none")}, {_traceHurtCues} hurt cues told so far");
        _traceTint = flash;
        _traceIn -= dt;
        if (_traceIn > 0f) return;
        _traceIn = 2f;
        Vector3 feet = _player.Position;
        string others = string.Join(", ", _remotes.All.Take(6).Select(r =>
            r.Name + (r.Visible ? "" : " (hidden)") + $" {Vector3.Distance(r.State.Position, feet) / 2f:F0}m"));
        Console.WriteLine($"Online trace: at {feet:F1} (server {session.ServerFeet:F1}), ping {session.Latency} ms, {session.Snapshots} snapshots, " +
                          $"{_remotes.Count} others ({_remotes.All.Count(r => r.Visible)} drawn)" +
                          (others.Length > 0 ? ": " + others : ""));
        if (session.Corrections.Disagreements > 0) Console.WriteLine($"Online trace: corrections so far: {session.Corrections}.");
        var near = _entities.Mobs.Where(m => m.IsAlive).OrderBy(m => Vector3.DistanceSquared(m.Feet, feet)).ToList();
        string creatures = string.Join(", ", near.Take(4).Select(m =>
            $"{m.Kind.Name}{(m.IsPuppet ? "" : " (own)")} {Vector3.Distance(m.Feet, feet) / 2f:F0}m y {m.Feet.Y:F1}" +
            (_world.GetBlock((int)MathF.Floor(m.Position.X), (int)MathF.Floor(m.Position.Y), (int)MathF.Floor(m.Position.Z)) != 0 ? " INSIDE A BLOCK" : "")));
        Console.WriteLine($"Online trace: health {_player.Health:F0}, scene {(InStoryPhase ? session.SceneName ?? "?" : "none")}, " +
                          $"puppets only {_entities.PuppetsOnly}, {near.Count(m => m.IsPuppet)} server creatures, {near.Count(m => !m.IsPuppet)} own" +
                          (creatures.Length > 0 ? ": " + creatures : ""));
        var mine = _personalHomes;
        if (mine != null)
        {
            int laidCells = _homes.Deeds.Sum(d => mine.FurnitureOf(d.X, d.Z)?.Count ?? 0);
            Console.WriteLine($"Online trace [{DateTime.UtcNow:HH:mm:ss.fff}] homes: {_homes.Deeds.Count()} own, {mine.Houses} laid ({laidCells} furniture cells, " +
                              $"{mine.HeldCells} door cells held: {mine.SharedOpenCells} open in the shared world, {mine.OpenDoorCells} open in this player's own), " +
                              $"viewing {(_homes.Viewing is { } viewing ? viewing.Host + " (" + _homes.ViewedProps().Count() + " pieces)" : "-")}, prompt '{DesignPromptLine(_design, DesignInvitationLeft(session)) ?? "-"}', " +
                              $"{_remotes.Count} others ({_remotes.All.Count(r => r.Visible)} drawn)" +
                              (others.Length > 0 ? ": " + others : ""));
        }
    }

    /// <summary>Every half second while tracing online: each town guard within sixty metres that is after a
    /// target or on its way back to its post.</summary>
    void TraceGuards(float dt)
    {
        if (!OnlineTrace) return;
        _traceGuardsIn -= dt;
        if (_traceGuardsIn > 0f) return;
        _traceGuardsIn = 0.5f;
        Vector3 feet = _player.Position;
        float reach = WorldScale.ToVoxels(60f);
        foreach (var life in _villagerSpawner.Lives)
            foreach (var guard in life.Reports())
            {
                if (Vector3.Distance(guard.Guard.Feet, feet) > reach) continue;
                float from = MathF.Sqrt((guard.Guard.Feet.X - guard.Post.X) * (guard.Guard.Feet.X - guard.Post.X)
                                      + (guard.Guard.Feet.Z - guard.Post.Z) * (guard.Guard.Feet.Z - guard.Post.Z)) / 2f;
                if (guard.Target == null && from < 0.25f) continue;
                string blow = guard.Target == null
                    ? "going back"
                    : $"after a {guard.Target.Kind.Name} {guard.Target.Health:F0}/{guard.Target.MaxHealth:F0}{(guard.Target.IsPuppet ? " (the server's)" : "")} {Vector3.Distance(guard.Guard.Feet, guard.Target.Position) / 2f:F1} m off, blow {guard.Swing:F2}, {guard.Blows} begun";
                Console.WriteLine($"Online trace [{DateTime.UtcNow:HH:mm:ss.fff}] guard {guard.Guard.Name} of {life.Site}: {from:F1} m from the post, {blow}");
            }
    }

    /// <summary>At the main menu, signs in once from BW_ONLINE_AUTOJOIN and joins as soon as the answer is in.
    /// The variable is name:password (a login, or a sign-up when the login fails), name@secret for a key
    /// given as it is, or just a name.</summary>
    void TickOnlineAutoJoin()
    {
        // The auto-join task is polled each frame; a finished task is dropped first so a failed or
        // null sign-in never retries, and only a successful result joins.
        if (_autoJoin is { IsCompleted: true } done)
        {
            _autoJoin = null;
            if (done.IsCompletedSuccessfully && done.Result is { } signIn) BeginOnline(signIn);
            return;
        }
        // The variable is read only once per run, and only on the main menu with no session and
        // nothing else on screen; the latch is set before parsing so a bad value is reported once.
        if (_autoJoinTried || _online != null || _screen != Screen.MainMenu || Splashing || NotingMaker) return;
        var wanted = Environment.GetEnvironmentVariable("BW_ONLINE_AUTOJOIN");
        if (string.IsNullOrEmpty(wanted)) return;
        _autoJoinTried = true;
        // The colon is tested before the at sign, so "a@b:c" is a login as "a@b" with password
        // "c", and a password may itself hold an at sign.
        int colon = wanted.IndexOf(':'), at = wanted.IndexOf('@');
        // A colon at index 0 means an empty name, which falls through to the later branches
        // instead of logging in.
        if (colon > 0)
        {
            string name = wanted[..colon], password = wanted[(colon + 1)..];
            _autoJoin = Task.Run(async () =>
            {
                var accounts = new OnlineAccounts();
                var sign = await accounts.LoginAsync(name, password);
                // Any failed login, not only an unknown name, is followed by a sign-up with the
                // same name and password.
                if (!sign.Ok) sign = await accounts.RegisterAsync(name, password);
                Console.WriteLine(sign.Ok ? "Online: signed in as " + sign.Name + "." : "Online: the automatic sign-in failed - " + sign.Error + ".");
                // A failed sign-in yields null, which the poll above treats as nothing to join.
                return sign.Ok ? new OnlineSignIn(accounts.UdpHost, accounts.UdpPort, sign.Token!, sign.Name!) : null;
            });
        }
        else if (at > 0 && at < wanted.Length - 1)
        {
            // A key given with the name: used as it stands.
            var accounts = new OnlineAccounts();
            Console.WriteLine("Online: signing in as " + wanted[..at] + " with the key given.");
            _autoJoin = Task.FromResult<OnlineSignIn?>(new OnlineSignIn(accounts.UdpHost, accounts.UdpPort, wanted[(at + 1)..], wanted[..at]));
        }
        else if (wanted.Trim().Length > 0 && NetProtocol.NameProblem(wanted.Trim()) == null)
        {
            // Just a name: the key kept for it on this machine, or a new identity made for it and kept.
            string name = wanted.Trim();
            // Runs off the main thread because it reads and writes the key file and waits on the
            // server.
            _autoJoin = Task.Run(() => AutoJoinWithoutPassword(name, new OnlineAccounts(), Path.Combine(Paths.Saves, "online", "autojoin.json")));
        }
        else Console.WriteLine("Online: BW_ONLINE_AUTOJOIN wants name:password, name@secret, or just a name (3 to 16 letters, numbers, - and _).");
    }

    /// <summary>Signs in with a name alone: with the key kept for it in the file, unless the server turns
    /// that key away; otherwise a new identity is made for the name and its key kept in the file.</summary>
    internal static async Task<OnlineSignIn?> AutoJoinWithoutPassword(string name, OnlineAccounts accounts, string file)
    {
        // Keys are kept per host and per name, both lower-cased, so "Ann" and "ann" on the same
        // server share one stored key.
        string key = accounts.Host.ToLowerInvariant() + "/" + name.ToLowerInvariant();
        Dictionary<string, string> kept = new();
        // A missing, unreadable or malformed file leaves an empty map, so the first run simply
        // makes a new identity.
        try { kept = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new(); }
        catch (Exception) { }
        if (kept.TryGetValue(key, out string? known) && known.Length > 0)
        {
            var again = await accounts.SignInAsync(known);
            // Only a 401 counts as the key being turned away; any other status, including a
            // network failure, still signs in with the kept key.
            if (again.Status != 401) { Console.WriteLine("Online: signed in as " + name + " with the key kept for it."); return new OnlineSignIn(accounts.UdpHost, accounts.UdpPort, known, name); }
        }
        // Reached on no kept key or a rejected one; a rejected key is overwritten below by the new
        // identity's secret.
        var made = await accounts.RegisterIdentityAsync(name);
        if (!made.Ok) { Console.WriteLine("Online: the automatic sign-up failed - " + made.Error + "."); return null; }
        // Failing to save the key does not stop the sign-in; the next run would make yet another
        // identity for the name.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            kept[key] = made.Secret!;
            File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(kept));
        }
        catch (Exception) { }
        Console.WriteLine("Online: made " + made.Name + " (no password) and signed in.");
        // The name the server gave back is used, which may differ from the one asked for.
        return new OnlineSignIn(accounts.UdpHost, accounts.UdpPort, made.Secret!, made.Name!);
    }

    void RecordOnlineInput(float dt, Vector3 wish, bool jump, bool sprint, bool descend, float? faceYaw,
                           CombatHands hands, AimState aimed)
    {
        var session = _online;
        if (session == null) return;
        var flags = InputFlags.None;
        if (jump) flags |= InputFlags.Jump;
        if (sprint) flags |= InputFlags.Sprint;
        if (descend) flags |= InputFlags.Descend;
        if (faceYaw.HasValue) flags |= InputFlags.Face;
        var (swing, combatKeys, secondary) = TakeOnlineCombat(hands, aimed);
        // A missing face yaw is sent as 0, with the Face flag left clear so the zero is not read
        // as a heading.
        session.RecordInput(dt, wish, flags | swing | RideFlags(), faceYaw ?? 0f, _camera.Pitch, _player.Position, combatKeys, secondary);
    }

    /// <summary>Whether an online world is in play: started, showing, past the intro, and the session
    /// joined.</summary>
    bool OnlineInPlay => _onlineStarted && WorldInPlay && _intro == null
                         && _online is { Now: OnlineSession.Phase.Joined };

    /// <summary>This player's own record for the server, in the save's shape: quests, what was learned and
    /// explored, the map marker, the beds, the wreck's chest and a waiting ambush.</summary>
    SaveData CapturePersonalRecord()
    {
        var save = new SaveData();
        _quests.CaptureTo(save.Quests);
        save.Learned = _tutorials.Save();
        _explored.CaptureTo(save.Explored);
        CaptureMapMarker(save);
        save.BedsExplained = _bedsExplained;
        save.WreckChest = _wreckChest?.Save();
        save.Ambush = _savedAmbush;
        return save;
    }

    /// <summary>Sends this player's record to the server now, while an online world is in play; a record that
    /// cannot be taken is only logged.</summary>
    void SendOnlinePersonal()
    {
        // Sent only while joined and in play, so nothing goes out during the intro or before the
        // world shows.
        if (!OnlineInPlay || _online is not { } session) return;
        try { session.SendPersonal(CapturePersonalRecord()); }
        catch (Exception ex) { Console.Error.WriteLine("Online: the personal record could not be taken: " + ex.Message); }
    }

    /// <summary>Leaves the session, taking this player's record along while an online world is in play.</summary>
    void LeaveOnline() => LeaveOnline(OnlineInPlay ? TakeThePersonalRecord() : null);

    /// <summary>This player's record, or null when it cannot be taken.</summary>
    SaveData? TakeThePersonalRecord()
    {
        // A failure to capture must not block leaving, so it is logged and the leave proceeds
        // without a record.
        try { return CapturePersonalRecord(); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Online: the personal record could not be taken: " + ex.Message);
            return null;
        }
    }

    /// <summary>Sends the leaving word with the record given and lets the session go.</summary>
    void LeaveOnline(SaveData? record)
    {
        var session = _online;
        if (session == null) return;
        session.Leave(record);
        // Cleared after Leave so the leaving word goes through the live session.
        _online = null;
    }

    /// <summary>Draws the online overlay while a session is on, unless the main menu's online page is
    /// showing.</summary>
    void DrawOnlineOverlay(int width, int height)
    {
        var session = _online;
        if (session == null || (_mainMenu?.Online.Showing ?? false)) return;
        OnlineOverlay.Draw(_widgets, width, height,
                            OnlineOverlay.ModeOf(session.Now, _onlineStarted),
                            session.SignIn.Host, session.SignIn.Name, session.Failure, _onlineNote,
                            ForgetOnline, () => _window.Close());
    }

    /// <summary>Drops the session and forgets everything of it, unless an online world has already
    /// started.</summary>
    void ForgetOnline()
    {
        // Once an online world has started the session is kept; only a session still joining or
        // failed can be dropped here.
        if (_onlineStarted) return;
        _online?.Dispose();
        _online = null;
        ForgetTheOnlineSession();
    }

    /// <summary>Forgets everything this machine held for one online session, so the next one starts the way
    /// the first one did.</summary>
    void ForgetTheOnlineSession()
    {
        // Each line returns one piece of online state to its default, so a second session starts
        // like the first.
        _pause.Online = false;
        _map.HidesGamemaker = false;
        OnlineShopOff();
        _story?.Begin();
        _hostedParty?.Reset();
        _handOver.Release();
        _partyWalls = null;
        _wallsWord.Forget();
        WearTheWalls();
        _player?.SetQuestClamp(null, 1f);
        _balancedCap = 0f; _balancedScale = 1f;
        _onlineNote = "";
        _onlineDayLength = null;
        VillageTiers.Clear();
        ForgetTheOnlineMayors();
        _onlineStarted = false;
        _onlineLanding = null;
        // The personal-record countdown starts again from 30 seconds.
        _onlinePersonalIn = 30f;
        ForgetTheSessionsLatches();
    }

    /// <summary>The places the session holds for this account, or none without a session.</summary>
    IReadOnlyCollection<(int X, int Z)> OnlineClearedPlaces() => _online?.Places.Held ?? [];

    /// <summary>Hands an item from the bag to a settler: sent to the server, which decides whether it is taken.
    /// False outside an online world in play, or when the item is not in the bag.</summary>
    bool OnlineGiveToSettler(Mob settler, ItemDefinition item)
    {
        if (_online is not { } session || !OnlineInPlay) return false;
        int slot = _player.Inventory.IndexOf(item);
        // Only the first 24 inventory slots can be given from; an item found only beyond them is
        // refused here.
        if (slot is < 0 or >= 24) return false;
        return session.SendGiveSettler(settler.NetId, slot, item.Id);
    }

    /// <summary>Asks for something a settler wears back into the bag; a full bag stops the request here.</summary>
    bool OnlineTakeFromSettler(Mob settler, EquipSlot slot)
    {
        if (_online is not { } session || !OnlineInPlay) return false;
        // Checked here so a full bag never costs a round trip; the server still answers BagFull
        // when it is the one to find the bag full.
        if (_player.Inventory.IsFull) { Told("INVENTORY FULL"); return false; }
        return session.SendTakeBackSettler(settler.NetId, slot);
    }

    /// <summary>Tells the player how a give to a settler or a take-back went.</summary>
    /// <param name="result">The server's answer.</param>
    void ShowSettlerResult(SettlerResult result)
    {
        switch (result.Outcome)
        {
            case SettlerOutcome.Done:
                // A take-back that succeeds plays no sound here; only a give plays the pickup
                // sound.
                if (!result.TakeBack) Sfx.Play("pickup", 0.6f, 1f);
                break;
            case SettlerOutcome.NoSuchSettler: Told("THEY ARE NOT HERE ANY MORE"); break;
            case SettlerOutcome.TooFar: Told("MOVE CLOSER"); break;
            case SettlerOutcome.Stale: Told("THAT IS NOT IN YOUR BAG ANY MORE"); break;
            case SettlerOutcome.CannotUse: Told("THEY CANNOT USE THAT"); break;
            case SettlerOutcome.BagFull: Told("INVENTORY FULL"); break;
            case SettlerOutcome.NothingWorn: Told("THEY WEAR NOTHING THERE"); break;
            case SettlerOutcome.NotBetter: Told("THEY WEAR SOMETHING AS GOOD, GIVEN BY SOMEONE ELSE"); break;
            case SettlerOutcome.NotYours: Told("ONLY WHOEVER GAVE THAT CAN TAKE IT BACK"); break;
            case SettlerOutcome.NotNow: Told("NOT NOW"); break;
            // TooFast is left silent, so rapid repeats produce no notice.
            case SettlerOutcome.TooFast:
            default: break;
        }
    }
}
