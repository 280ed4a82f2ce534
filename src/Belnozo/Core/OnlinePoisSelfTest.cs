/*
 * Runs a console self-test of the online side of the wild places and returns how many checks
 * failed. Run adds up the failure counts of seven groups. Each group is built from Check calls:
 * Check runs a lambda, catches anything it throws, prints pass or FAIL and returns 0 or 1. Most
 * lambdas build a throwaway Camp, move Players with Place, advance the keeper with Frame
 * (PoiKeeper.UpdateMany over every joined player), then read live mobs, bosses and the crowd
 * ledger through the keeper's ForChecks accessors. The wire checks round-trip messages through a
 * NetDataWriter and Read, and the last check searches the game's own source files, found by
 * walking up to the solution.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// The game's own checks that the wild places live on the server too: the wire and its limits, the chests (the seed
/// that decides what a chest holds, whether a roll fits a bag, and the lid a chest is drawn with, which is the
/// opener's own), the way a camp wakes and sleeps for everyone near it, how its packs grow with the players who come,
/// the group's trim, the shared clearing, the siege and the restart from what was stored.
/// </summary>
public static class OnlinePoisSelfTest
{
    /// <summary>Runs them all and returns how many failed (0 is all passing).</summary>
    public static int Run()
    {
        // The leading 0 only starts the sum. Addition evaluates every operand, so all seven groups
        // run even when an earlier one fails, and the total is the number of failed Check calls
        // across them.
        return 0 + WireChecks() + ChestChecks() + WakeChecks() + ScalingChecks() + GroupChecks() + SharedChecks()
            + SingleChecks();
    }

    /// <summary>
    /// Prints a reason and always returns false, so a test lambda can fail with a message in one
    /// statement: return Say("...").
    /// </summary>
    private static bool Say(string line)
    {
        // A reason line is printed before Check prints the verdict, so on the console it sits
        // above the FAIL it explains.
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Turns one named test into a count of 0 or 1. An exception thrown inside the test is caught
    /// and counted as a failure, so one broken check cannot stop the others in the same sum.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception e)
        {
            // Only the exception's type name and message are printed, indented under the check's
            // verdict.
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            // Only the first line of the stack trace is kept, trimmed. When StackTrace is null,
            // the null-conditional chain passes null and an empty line is printed.
            Console.WriteLine(e.StackTrace?.Split('\n').FirstOrDefault()?.Trim());
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        // The verdict becomes the integer the group sums adds up: 0 for a pass, 1 for a fail or a
        // throw.
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Damage of 1e6 is far above any probe blueprint's health (40, 10 and 300 in Camp), so one
    /// call kills the creature. It also credits by as the attacker, which the AREA CLEARED partner
    /// check depends on.
    /// </summary>
    private static void Strike(Mob mob, Player by)
    {
        mob.ApplyDamage(1e6f, Vector3.Zero, by);
    }

    /// <summary>A reader over what was written, past the message's id.</summary>
    private static NetDataReader Read(NetDataWriter w)
    {
        // Each message's Write puts its id byte first. Reading one byte here leaves the reader at
        // the first field, where the message's own Read begins. A message written without an id
        // byte would lose its first field.
        NetDataReader reader = new(w);
        reader.GetByte();
        return reader;
    }

    /// <summary>
    /// The wire: a chest request, its answer, the lids and a camp's words read back as written, the messages hold a
    /// hostile sender to their limits, a chest's key reads back whole, and the client's book keeps what the server said.
    /// </summary>
    private static int WireChecks()
    {
        // Each message is written, read back through a fresh reader and compared field by field,
        // and the lambda returns at the first mismatch. The three helper checks are added after
        // this one, each contributing its own 0 or 1.
        return Check("the wire: ids 160-163 are the places' (inside the 160-169 this package owns), and a chest request, its answer, the lids and a camp's words each read back exactly as written", () =>
               {
                   // One writer is reused for every message. Reset empties it between them, so
                   // each Read sees only the message just written.
                   NetDataWriter w = new();
                   // The site string has the same shape PoiChests.SiteKey produces, and the index
                   // 5 is arbitrary; both must come back unchanged.
                   new OpenChest { Site = "poi:redfang_camp@3000,3000", Index = 5 }.Write(w);
                   OpenChest got = OpenChest.Read(Read(w));
                   if (got.Site != "poi:redfang_camp@3000,3000" || got.Index != 5) return Say("    asking for a chest does not read back");

                   w.Reset();
                   // Lines is a string array, and the check compares its length and its second
                   // entry, so both order and count survive the trip.
                   new ChestResult { Site = "poi:redfang_camp@3000,3000", Index = 2, Outcome = ChestOutcome.Opened, Lines = ["You open the camp's chest and take up 3 wood", "(it holds 3 wood)"] }.Write(w);
                   ChestResult result = ChestResult.Read(Read(w));
                   if (result.Site != "poi:redfang_camp@3000,3000" || result.Index != 2 || result.Outcome != ChestOutcome.Opened
                       || result.Lines.Length != 2 || result.Lines[1] != "(it holds 3 wood)") return Say("    an answer from the chest does not read back");

                   // The empty answer is still an answer.
                   w.Reset();
                   // An AlreadyOpened answer with an empty Lines array must read back as zero
                   // lines, not as null or with leftover entries.
                   new ChestResult { Site = "poi:redfang_camp@3000,3000", Index = 2, Outcome = ChestOutcome.AlreadyOpened, Lines = [] }.Write(w);
                   if (ChestResult.Read(Read(w)).Lines.Length != 0) return Say("    an empty answer grew lines");

                   w.Reset();
                   // Places is a list of (site key, chest indices) tuples; Item1 is the key and
                   // Item2 the opened indices, here 0 and 2.
                   new ChestsOpened { Places = [("poi:redfang_camp@3000,3000", [0, 2])] }.Write(w);
                   ChestsOpened lids = ChestsOpened.Read(Read(w));
                   return lids.Places.Count == 1 && lids.Places[0].Item1 == "poi:redfang_camp@3000,3000"
                          && lids.Places[0].Item2.SequenceEqual(new[] { 0, 2 })
                              ? true
                              : Say("    the lids the place was woken with do not read back");
               }) + WireLimitCheck() + ChestKeyCheck() + PoiBookCheck();
    }

    /// <summary>The wire holds a hostile sender to its own limits.</summary>
    private static int WireLimitCheck()
    {
        // The writer here is unbounded: a 500-character key, 40 lines, 5000 places. The readers
        // must clamp them. Each sub-check resets the writer first, and any one breach fails the
        // whole check.
        return Check("the wire holds a hostile sender to its limits: a key past 120 characters reads as nothing, no message reads more than sixteen lines, and a page of places is bounded", () =>
               {
                   NetDataWriter w = new();
                   new OpenChest { Site = new string('x', 500), Index = 1 }.Write(w);
                   // An over-long key must read as an empty string, not as a cut-off prefix, so a
                   // 500-character key gives length 0.
                   if (OpenChest.Read(Read(w)).Site.Length != 0) return Say("    a 500-character key was read in full");

                   w.Reset();
                   // Site "s" with forty numbered lines; the other fields keep their defaults.
                   new ChestResult { Site = "s", Lines = Enumerable.Range(0, 40).Select(i => $"line {i}").ToArray() }.Write(w);
                   // Exactly sixteen lines must come back, so the reader keeps a bounded number of
                   // lines rather than refusing the message.
                   if (ChestResult.Read(Read(w)).Lines.Length != 16) return Say("    forty lines went on the wire");

                   w.Reset();
                   // Five thousand distinct site keys, each with one chest index, make a page far
                   // past the limit. It must read back as exactly 4096 places.
                   new ChestsOpened { Places = Enumerable.Range(0, 5000).Select(i => ($"poi:p{i}@{i},0", new[] { 0 })).ToList() }.Write(w);
                   return ChestsOpened.Read(Read(w)).Places.Count == 4096 ? true : Say("    five thousand places went on the wire");
               });
    }

    /// <summary>A chest's key is the place's blueprint, its spot and its chest's place in that blueprint's list.</summary>
    private static int ChestKeyCheck()
    {
        return Check("a chest's key names the place's blueprint as well as its spot, reads back whole, and refuses a dungeon's key, junk and a key past the limit", () =>
               {
                   // Traced: blueprint id poi_redfang_camp at x -300 and z 4500 gives
                   // "poi:poi_redfang_camp@-300,4500", keeping the minus sign. The ground height
                   // 80 and the terrain generator are needed only to construct the feature.
                   string site = PoiChests.SiteKey(new PoiFeature(new PoiBlueprint { Id = "poi_redfang_camp" }, -300, 4500, 80, new World.TerrainGenerator(12)));
                   if (site != "poi:poi_redfang_camp@-300,4500") return Say($"    the key is {site}");
                   // TryParseSiteKey must recover the blueprint id and both coordinates exactly,
                   // so SiteKey and TryParseSiteKey have to stay inverses of each other.
                   if (!PoiChests.TryParseSiteKey(site, out string wBlueprint, out int wx, out int wz)
                       || wBlueprint != "poi_redfang_camp" || wx != -300 || wz != 4500) return Say("    the key does not read back");
                   // ChestKey appends a chest index to a site key, and TryParseChestKey must split
                   // it back into the very same site string and the index 3.
                   if (!PoiChests.TryParseChestKey(PoiChests.ChestKey(site, 3), out string cKey, out int cIndex) || cKey != site || cIndex != 3)
                       return Say("    the chest's key does not read back");
                   // Each string must be refused: empty, the prefix alone, an empty blueprint, a
                   // missing z, non-numeric coordinates, the dungeon prefix, a 200-character
                   // blueprint, and no prefix. Math.Min keeps the slice for the failure message in
                   // range for strings shorter than 20, the empty one included.
                   foreach (string bad in new[] { "", "poi:", "poi:@1,2", "poi:x@1", "poi:x@a,b", "dungeon:ember_deep@1,2", "poi:" + new string('x', 200) + "@1,2", "x@1,2" })
                       if (PoiChests.TryParseSiteKey(bad, out _, out _, out _)) return Say($"    '{bad[..Math.Min(20, bad.Length)]}' was read as a place");
                   // A negative chest index and a site key with no chest part must both be
                   // refused. Either one being accepted fails the check.
                   return PoiChests.TryParseChestKey("poi:x@1,2#-1", out _, out _) || PoiChests.TryParseChestKey("poi:x@1,2", out _, out _)
                       ? Say("    a chest key with no index or a negative one was read") : true;
               });
    }

    /// <summary>The client's book: what the server said waits in order, the lids land once, and the growth is bounded.</summary>
    private static int PoiBookCheck()
    {
        // The book is RemotePois. Handles decides which ids it takes, Receive queues a message by
        // id, and the Take methods drain the queue for one kind at a time.
        return Check("the client's book of what the server said: the three server messages are its (not the request, not a creature's), they wait in the order they came, and a game that never takes them keeps the newest two hundred", () =>
               {
                   // 161, 162 and 163 must be taken. 160, which the check's title calls the
                   // request, must not be, and neither must 90 or Msg.Notice.
                   if (!RemotePois.Handles((Msg)161) || !RemotePois.Handles((Msg)162) || !RemotePois.Handles((Msg)163))
                       return Say("    the book does not take a message of the places");
                   if (RemotePois.Handles((Msg)160) || RemotePois.Handles((Msg)90) || RemotePois.Handles(Msg.Notice))
                       return Say("    the book takes a message that is not the places'");
                   RemotePois book = new();
                   NetDataWriter w = new();
                   // 250 InventoryFull results arrive with indices 0 to 249. With the book keeping
                   // the newest two hundred, indices 0 to 49 must be gone and 50 to 249 must
                   // remain.
                   for (int i = 0; i < 250; i++)
                   {
                       w.Reset();
                       new ChestResult { Site = "poi:a@1,2", Index = i, Outcome = ChestOutcome.InventoryFull, Lines = [] }.Write(w);
                       book.Receive((Msg)161, Read(w));
                   }
                   w.Reset();
                   // An announcement and a lids message arrive after the overflow of results. They
                   // must still be there, so each kind is queued on its own and the results'
                   // trimming does not push them out.
                   new PoiAnnounce { Kind = AnnounceKind.Float, Title = "THE CAMP FALLS QUIET", Lines = [] }.Write(w);
                   book.Receive((Msg)163, Read(w));
                   w.Reset();
                   // Replace = true is checked again after TakeOpened, so the flag itself must
                   // survive the book.
                   new ChestsOpened { Replace = true, Places = [("poi:a@1,2", [4])] }.Write(w);
                   book.Receive((Msg)162, Read(w));

                   // TakeResult returns false once the results are used up, which ends the loop.
                   List<int> kept = new();
                   while (book.TakeResult(out ChestResult r)) kept.Add(r.Index);
                   // With kept[0] == 50, kept[^1] == 249 and an already-sorted list, the book
                   // hands results out oldest-first after dropping the oldest fifty.
                   if (kept.Count != 200 || kept[0] != 50 || kept[^1] != 249 || !kept.SequenceEqual(kept.Order()))
                       return Say($"    {kept.Count} results kept, from {kept.FirstOrDefault()} to {kept.LastOrDefault()}");
                   // Each queue must give up exactly one message. The final TakeResult and
                   // TakeAnnounce must both return false, so nothing is left over or handed out
                   // twice.
                   return book.TakeAnnounce(out PoiAnnounce a) && a.Title == "THE CAMP FALLS QUIET"
                          && book.TakeOpened(out ChestsOpened opened) && opened.Replace
                          && !book.TakeResult(out _) && !book.TakeAnnounce(out _)
                              ? true
                              : Say("    an announcement or the lids were lost, or something was left over");
               });
    }

    /// <summary>
    /// The chests: the seed of a chest's roll is pinned and differs per account, epoch, world and chest; a roll fits
    /// a bag exactly when the bag's own adding would take it; the lid is the opener's own; and the reach agrees with the prompt.
    /// </summary>
    private static int ChestChecks()
    {
        // The first chest check pins PoiChests.Seed and checks that it spreads rolls across
        // inputs. The second compares Fits with the bag's own TryAdd. The lid and reach checks are
        // added after both.
        return Check("a chest's roll is fixed by (world seed, epoch, account, chest): the very number in every process, another for another account, epoch, world or chest - and the same roll every time one player asks, a different one for another player", () =>
               {
                   // Arguments are, in the title's order, world seed 4242, epoch 1, account 7, and
                   // the chest key with index 0. The expected value is a fixed constant, so any
                   // change to how Seed hashes its inputs changes every chest's contents and fails
                   // here.
                   int seed = PoiChests.Seed(4242, 1, 7, "poi:probe_camp@3000,3000#0");
                   if (seed != 1732475527)
                       return Say($"    the seed is {seed} - pinned at 1732475527, and a seed that moves between processes or releases moves every roll");
                   // Account 8 and epoch 2 are each pinned to their own constants as well, not
                   // merely required to differ.
                   if (PoiChests.Seed(4242, 1, 8, "poi:probe_camp@3000,3000#0") != -762694521 || PoiChests.Seed(4242, 2, 7, "poi:probe_camp@3000,3000#0") != 1050982628)
                       return Say("    another account's or epoch's seed is not the pinned one");
                   // Changing only the world seed, only the chest index (#1) or only the place
                   // must each give a seed other than the base one. This compares each against the
                   // base value, not against one another.
                   if (new[]
                       {
                           PoiChests.Seed(4243, 1, 7, "poi:probe_camp@3000,3000#0"),
                           PoiChests.Seed(4242, 1, 7, "poi:probe_camp@3000,3000#1"),
                           PoiChests.Seed(4242, 1, 7, "poi:other@3000,3000#0"),
                       }.Contains(seed))
                       return Say("    a different world, chest or place seeded the same roll");

                   using Camp camp = new();
                   // Roll takes the feature, chest index 0, the item database and the seed, and
                   // LootText turns the result into a comparable string.
                   string first = LootText(PoiChests.Roll(camp.Feature, 0, camp.Items, seed));
                   // Twenty more rolls with the same seed must match the first text exactly, so a
                   // roll depends on nothing but its inputs.
                   for (int i = 0; i < 20; i++)
                       if (LootText(PoiChests.Roll(camp.Feature, 0, camp.Items, seed)) != first)
                           return Say("    the same player and chest rolled differently on a retry");
                   HashSet<string> rolls = new();
                   // Thirty accounts, 1 to 30, at the same chest and epoch, each give their own
                   // seed and roll; the set keeps the distinct roll texts.
                   for (long account = 1; account <= 30; account++)
                       rolls.Add(LootText(PoiChests.Roll(camp.Feature, 0, camp.Items, PoiChests.Seed(4242, 1, account, "poi:probe_camp@3000,3000#0"))));
                   Console.WriteLine($"    thirty players rolled {rolls.Count} different chests");
                   // At least ten distinct rolls out of thirty are needed. The printed count is
                   // for information only.
                   return rolls.Count >= 10 ? true : Say("    players hardly differ in what the chest holds");
               })
               + Check("'full' is no room for EVERYTHING the chest holds: a bag with a slot to spare takes a roll of one, not of two; stackables merge into the stacks held (and only so far); coins need no room - and the answer is the one Inventory.TryAdd gives, over three hundred bags", () =>
               {
                   using Camp camp = new();
                   // The first item that is neither stackable nor a material serves as an item
                   // that always takes a whole slot.
                   ItemDefinition weapon = camp.Items.All.First(i => !i.Stackable && i.Category != ItemCategory.Material);
                   ItemDefinition wood = camp.Items.Find(ItemDefinition.MaterialId(ForgeMaterial.Wood));
                   // Wood must stack to at least four, because the merge case below needs room for
                   // three more on a stack of max minus 3.
                   if (!wood.Stackable || wood.MaxStack < 4)
                       return Say($"    FLOOR: wood is not a stack of four or more ({wood.Stackable}, {wood.MaxStack})");
                   Inventory bag = new();
                   // TryAdd returns false once nothing more fits, which ends the loop with the bag
                   // full of weapons.
                   while (bag.TryAdd(weapon.Clone())) { }
                   // A filled slot 29 is taken as the sign that the bag filled; the FLOOR prefix
                   // marks a failed setup rather than a failed rule.
                   if (bag.At(29) == null) return Say("    FLOOR: the bag did not fill");
                   // The coin is cloned so the check gets its own copy rather than the database's
                   // definition.
                   ItemDefinition coin = camp.Items.Find("coin").Clone();
                   // With no free slot, a weapon must not fit. Wood must not fit either, because
                   // no wood stack is held for it to merge into.
                   if (PoiChests.Fits(bag, [weapon.Clone()])) return Say("    a full bag took a weapon");
                   if (PoiChests.Fits(bag, [Wood(1)])) return Say("    a full bag with no wood in it took wood");
                   // An empty roll and a coin must both fit a full bag; the title says coins need
                   // no room.
                   if (!PoiChests.Fits(bag, []) || !PoiChests.Fits(bag, [coin])) return Say("    an empty roll or a coin needs room");

                   // Freeing slot 5 leaves exactly one free slot. One weapon must fit and two must
                   // not, so Fits weighs the whole roll together, not each item alone.
                   bag.Remove(bag.At(5));
                   if (!PoiChests.Fits(bag, [weapon.Clone()]) || PoiChests.Fits(bag, [weapon.Clone(), weapon.Clone()]))
                       return Say("    a bag with one slot free did not take one weapon and refuse two");
                   // Slot 5 is filled again, so the merge case below starts from a full bag.
                   bag.TryAdd(weapon.Clone());

                   // Worked through with a max stack of 20: slot 29 now holds 17 wood, 3 more make
                   // 20 and fit, and 4 would make 21, which needs a free slot there is none of.
                   ItemDefinition nearlyFull = Wood(wood.MaxStack - 3);
                   bag.Remove(bag.At(29));
                   bag.Place(29, nearlyFull);
                   if (!PoiChests.Fits(bag, [Wood(3)]) || PoiChests.Fits(bag, [Wood(4)]))
                       return Say("    three wood should merge into a stack at max - 3, and four should not");
                   // The hand-made cases are followed by three hundred random bags, and the check
                   // passes only if those agree too.
                   return RandomBagsAgree(camp.Items);

                   // Each stack is a clone of the database's wood with its own Count, so changing
                   // one stack's count leaves the others untouched.
                   ItemDefinition Wood(int n)
                   {
                       ItemDefinition stack = wood.Clone();
                       stack.Count = n;
                       return stack;
                   }
               })
               + ChestLidCheck() + ChestReachCheck();
    }

    /// <summary>A chest is the player's to open, and a player who was told nothing of it still has it shut.</summary>
    private static int ChestLidCheck()
    {
        // Both keepers are built the same way over the same feature, but only serverPlace is told
        // a chest was opened. clientPlace stands for a player who was told nothing, and both are
        // asked about the same opener.
        return Check("the chest's lid is the player's own: a client told it opened a chest draws that chest open and drops the E prompt for it - and a second client, told nothing, sees the same chest shut and offers it", () =>
               {
                   using Camp camp = new();
                   // Chest 0 is the only chest in the probe blueprint, so index 0 is what every
                   // ChestToOpen pattern below expects.
                   PoiChest chest = camp.Feature.Blueprint.Chests[0];
                   (float cx, float cy, float cz) = camp.Feature.ChestWorld(chest);
                   PoiKeeper serverPlace = Keeper(), clientPlace = Keeper();
                   Player opener = new();
                   // The opener stands one unit along x from the chest's world position, in reach
                   // of it.
                   opener.TeleportTo(new Vector3(cx + 1, cy, cz));

                   // ChestToOpen returns a nullable tuple whose second item is the chest index.
                   // The pattern (_, 0) fails both on null and on any other index.
                   if (serverPlace.ChestToOpen(opener) is not (_, 0)
                       || clientPlace.ChestToOpen(opener) is not (_, 0)) return Say("    FLOOR: a shut chest in reach was not offered");
                   if (serverPlace.Prompt(opener) == null) return Say("    FLOOR: no E prompt at a shut chest");

                   // ApplyOpened names the place by blueprint id and site coordinates, then lists
                   // the opened indices, here only chest 0.
                   serverPlace.ApplyOpened(camp.Feature.Blueprint.Id, camp.Feature.SiteX, camp.Feature.SiteZ, [0]);
                   if (!DrawnOpen(serverPlace)) return Say("    the chest the server said was opened is not drawn open for that player");
                   // Once opened, the chest must be neither offered by ChestToOpen nor prompted,
                   // for this keeper's player.
                   if (serverPlace.ChestToOpen(opener).HasValue || serverPlace.Prompt(opener) != null)
                       return Say("    an opened chest is still offered to the player who opened it");
                   // The same chest stays shut and offered for the player who was told nothing.
                   if (DrawnOpen(clientPlace) || clientPlace.ChestToOpen(opener) is not (_, 0))
                       return Say("    another player's chest was opened by this one's");

                   // ForgetOpened clears the keeper's list of opened chests. The chest must then
                   // be drawn shut and offered again, as it is for a player told afresh.
                   serverPlace.ForgetOpened();
                   return !DrawnOpen(serverPlace) && serverPlace.ChestToOpen(opener).HasValue
                       ? true : Say("    a list told afresh left a lid open");

                   // The last constructor argument is 2 here and 1 in Camp.NewKeeper.
                   // FeatureSource makes every nearby-places lookup return only the probe feature.
                   PoiKeeper Keeper() => new(camp.World, camp.Entities, camp.Items, camp.Mobs, 2)
                   {
                       FeatureSource = _ => [camp.Feature],
                   };
                   // VisibleProps yields tuples in which Item1 is the asset and Item3 marks a prop
                   // drawn open, so this asks whether the chest's asset is among the open props.
                   bool DrawnOpen(PoiKeeper keeper) => keeper.VisibleProps(opener.Position)
                                                             .Any(p => p.Item3 && p.Item1 == chest.Asset);
               });
    }

    /// <summary>PoiKeeper.ChestInReach agrees with the E prompt everywhere round a chest.</summary>
    private static int ChestReachCheck()
    {
        // The whole check fails on the first run of the grid only if the static rule and the
        // prompt disagree even once, or the grid is not split between in and out of reach.
        return
            Check("the chest's reach is the single-player keeper's own: over a grid of 4,375 spots round an outdoor chest (and a band of heights), PoiKeeper.ChestInReach answers exactly as the E prompt does", () =>
                  {
                      using Camp camp = new();
                      PoiChest chest = camp.Feature.Blueprint.Chests[0];
                      (float cx, float cy, float cz) = camp.Feature.ChestWorld(chest);
                      // The prompt comes from the Camp's own keeper, and the rule from the static
                      // PoiKeeper.ChestInReach with the same feature and chest.
                      PoiKeeper keeper = camp.Keeper;
                      Player player = new();
                      int agreed = 0, tried = 0, close = 0;
                      // dx and dz each take 25 values from -6 to 6 in steps of 0.5, exact in
                      // floating point, and each spot is tried at 7 heights: 25 x 25 x 7 = 4,375
                      // spots. Some heights are close pairs, 3.9 and 4.1, and -1.9 sits near -2.5.
                      for (float dx = -6f; dx <= 6f; dx += 0.5f)
                      for (float dz = -6f; dz <= 6f; dz += 0.5f)
                      foreach (float hy in new[] { -5f, -2.5f, -1.9f, 0f, 3.9f, 4.1f, 6f })
                      {
                          Vector3 at = new(cx + dx, cy + hy, cz + dz);
                          // Teleporting the same player each time makes the prompt see exactly the
                          // spot handed to ChestInReach.
                          player.TeleportTo(at);
                          bool beside = PoiKeeper.ChestInReach(at, camp.Feature, chest);
                          bool offered = keeper.Prompt(player) != null;
                          tried++;
                          if (beside == offered) agreed++;
                          if (beside) close++;
                      }

                      Console.WriteLine($"    {close} of {tried} spots are in reach");
                      // Besides agreeing everywhere, more than 100 spots must be in reach and
                      // fewer than half of them (2,187), so the grid really crosses the edge of
                      // reach.
                      return agreed == tried && close > 100 && close < tried / 2 ? true : Say($"    the two disagreed at {tried - agreed} of {tried} spots");
                  });
    }

    /// <summary>
    /// Over three hundred bags of different shapes, PoiChests.Fits answers exactly as adding the roll item by item
    /// through Inventory.TryAdd does.
    /// </summary>
    private static bool RandomBagsAgree(ItemDatabase items)
    {
        // The fixed seed 77 makes the three hundred trials the same on every run, so a failure can
        // be replayed.
        Random random = new(77);
        // Up to six whole-slot items are taken, and the four materials count only when stackable.
        // At least one weapon and two stack kinds are needed.
        List<ItemDefinition> weapons = items.All.Where(i => !i.Stackable && i.Category != ItemCategory.Material).Take(6).ToList();
        List<ItemDefinition> stacks = new[] { ForgeMaterial.Wood, ForgeMaterial.Copper, ForgeMaterial.Iron, ForgeMaterial.Leather }
                                      .Select(m => items.Find(ItemDefinition.MaterialId(m)))
                                      .Where(i => i.Stackable)
                                      .ToList();
        if (weapons.Count == 0 || stacks.Count < 2) return Say("    FLOOR: the library has too little to fill bags with");

        int fitted = 0, refused = 0;
        for (int trial = 0; trial < 300; trial++)
        {
            // Each trial draws its own seed, which Bag uses to build both copies of the bag and
            // roll.
            int seed = random.Next();
            (Inventory bag, List<ItemDefinition> roll) = Bag(seed);
            (Inventory walked, List<ItemDefinition> again) = Bag(seed);
            // Bag runs twice with one seed, giving two identical but separate bags and rolls. One
            // pair goes to Fits and the other is walked through TryAdd, so neither answer sees the
            // other's changes.
            bool fits = PoiChests.Fits(bag, roll);
            // All stops at the first TryAdd that fails, so walk is true only when every item of
            // the roll went into the bag.
            bool walk = again.All(walked.TryAdd);
            if (fits != walk) return Say($"    trial {trial}: Fits said {fits}, the bag's own walk said {walk}");
            if (fits) fitted++;
            else refused++;
        }
        Console.WriteLine($"    300 bags: {fitted} fitted, {refused} refused, never disagreeing");
        // Each answer must come up more than thirty times, so the agreement covers both fitting
        // and refusing bags.
        return fitted > 30 && refused > 30 ? true : Say("    the random bags were all one answer");

        (Inventory, List<ItemDefinition>) Bag(int bagSeed)
        {
            // All randomness in a bag comes from this generator, so the same bagSeed always yields
            // the same bag and roll.
            Random r = new(bagSeed);
            Inventory bag = new();
            // 18 to 69 adds are tried, half weapons and half stacks of random size. Adds past a
            // full bag are refused and the result is ignored, so bags run from part-filled to
            // packed.
            int held = r.Next(18, 70);
            for (int i = 0; i < held; i++)
            {
                ItemDefinition item;
                if (r.Next(2) == 0)
                {
                    item = weapons[r.Next(weapons.Count)].Clone();
                }
                else
                {
                    item = stacks[r.Next(stacks.Count)].Clone();
                    item.Count = r.Next(1, item.MaxStack + 1);
                }
                bag.TryAdd(item);
            }
            List<ItemDefinition> roll = new();
            // Rolls hold 0 to 7 items, a third of them weapons and the rest stacks of 1 to
            // min(MaxStack, 20), so empty rolls are tried too.
            for (int n = r.Next(0, 8); n > 0; n--)
            {
                ItemDefinition item;
                if (r.Next(3) == 0)
                {
                    item = weapons[r.Next(weapons.Count)].Clone();
                }
                else
                {
                    item = stacks[r.Next(stacks.Count)].Clone();
                    item.Count = r.Next(1, Math.Min(item.MaxStack, 20) + 1);
                }
                roll.Add(item);
            }
            return (bag, roll);
        }
    }

    /// <summary>
    /// A camp wakes for any one of the players and sleeps only once all of them are gone, and two players near it
    /// share one set of creatures.
    /// </summary>
    private static int WakeChecks()
    {
        // The check walks one camp through wake, growth, one player leaving, both leaving and the
        // fallen player's body leaving, checking the keeper after each Frame.
        return Check("a camp wakes for EITHER player and sleeps only when ALL are gone: the second player alone wakes it; with both near, the first leaving past the sleep range leaves it standing; the second leaving puts it down; a dead player wakes nothing, and keeps a camp only while the body lies in it (A DEATH IS NOT A RESET: docs/online-poideath.md)", () =>
               {
                   using Camp camp = new(boss: true);
                   // Both living players start 300 m away. The fallen one is at 10 m, but Join
                   // sets its health to 0 after placing it.
                   Player first = camp.Join(300f), second = camp.Join(300f), fallen = camp.Join(10f, alive: false);
                   camp.Frame();
                   // Only a dead player is near and the living are far, so the first frame must
                   // leave the camp asleep.
                   if (camp.Keeper.AwakeForChecks(camp.Feature)) return Say("    a camp woke for nobody - a dead player beside it, the living far away");

                   camp.Place(second, 20f);
                   camp.Frame();
                   // The second player alone wakes it at the blueprint counts: 4 + 3 = 7 raiders,
                   // 2 lambs and the one boss.
                   if (!camp.Keeper.AwakeForChecks(camp.Feature) || camp.Raiders != 7 || camp.Lambs != 2 || camp.Bosses.Count != 1)
                       return Say($"    the second player alone woke {camp.Raiders} raiders, {camp.Lambs} lambs, {camp.Bosses.Count} bosses (7, 2, 1)");

                   // The first player then comes in as a newcomer, and each raider pack grows by
                   // half, rounded up: ceil(4 x 1.5) = 6 and ceil(3 x 1.5) = 5, 11 raiders.
                   camp.Place(first, 30f);
                   camp.Frame();
                   List<Mob> standing = camp.Live.Select(p => p.Mob).ToList();
                   int raiders = camp.Raiders;
                   if (raiders != 11) return Say($"    a second player coming in made it {raiders} raiders, not 11");

                   // The second player goes back out to 300 m while the first stays. The camp must
                   // stay awake, and standing is compared with the live set both ways, so no
                   // creature may be added or removed.
                   camp.Place(second, 300f);
                   camp.Frame();
                   if (!camp.Keeper.AwakeForChecks(camp.Feature) || camp.Live.Select(p => p.Mob).Except(standing).Any()
                       || standing.Except(camp.Live.Select(p => p.Mob)).Any())
                       return Say("    the camp changed when one of the two left it");

                   // Both at 90 m lie outside the 20-40 m used to wake or join in these checks,
                   // yet the camp must stay awake: sleeping takes a greater distance than waking.
                   camp.Place(second, 90f);
                   camp.Place(first, 90f);
                   camp.Frame();
                   if (!camp.Keeper.AwakeForChecks(camp.Feature)) return Say("    a camp stood down while the players were inside its sleep range");

                   // Both living players are far now, but the dead player's body still lies at 10
                   // m, which must keep the camp awake.
                   camp.Place(first, 300f);
                   camp.Place(second, 300f);
                   camp.Frame();
                   if (!camp.Keeper.AwakeForChecks(camp.Feature)) return Say("    the camp sat down with a fallen player's body still lying in it");

                   // Only when the body leaves too must the camp sleep. Standing then returns -1
                   // and no living creature may be left in the entity manager.
                   camp.Place(fallen, 300f);
                   camp.Frame();
                   if (camp.Keeper.AwakeForChecks(camp.Feature) || camp.Keeper.Standing(camp.Feature) != -1)
                       return Say("    the camp did not sleep with everyone gone");
                   if (camp.Entities.Mobs.Any(m => m.IsAlive))
                       return Say($"    {camp.Entities.Mobs.Count(m => m.IsAlive)} creatures were left in the world by a camp put down");
                   (int, int, int) crowd = camp.Keeper.CrowdOf(camp.Feature);
                   // A camp that slept must drop its ledger. CrowdOf returning (0, 0, 0) is what
                   // lets the next waking start fresh.
                   return crowd is (0, 0, 0) ? true : Say($"    a camp that slept kept its ledger: {crowd}");
               })
               + Check("a camp is shared: the packs and bosses one player stands are the packs and bosses another meets - two players near it share ONE set of creatures, not one set each", () =>
               {
                   using Camp camp = new(boss: true);
                   // The shared-set check continues here: one player wakes the camp at 20 m and
                   // the creatures standing are recorded.
                   camp.Join(20f);
                   camp.Frame();
                   List<Mob> first = camp.Live.Select(p => p.Mob).ToList();
                   camp.Join(25f);
                   camp.Frame();
                   List<Mob> after = camp.Live.Select(p => p.Mob).ToList();
                   // Every creature from before the second player came must still be live, and
                   // there must be exactly one boss.
                   return first.All(after.Contains) && camp.Bosses.Count == 1
                       ? true : Say("    a second player met other creatures than the first, or a second boss");
               });
    }

    /// <summary>
    /// How a camp's packs grow: half again (rounded up) per newly counted player, once per ten minutes, never the
    /// flock, counted at the wake, capped at fifty living, and known by the account rather than the body.
    /// </summary>
    private static int ScalingChecks()
    {
        return Check("the arithmetic: ceil(base x (1 + 0.5 x steps)) - 4 is 6, 8, 10; 3 is 5, 6, 8; 1 is 2, 2, 3 - and a step is always at least the share it was given", () =>
               {
                   // Worked through: base 4 with 1 step is 4 x 1.5 = 6, with 3 steps 4 x 2.5 = 10.
                   // Base 3 gives 4.5 and 7.5, rounded up to 5 and 8. Base 1 gives 1.5, 2 and 2.5,
                   // rounded up to 2, 2 and 3.
                   int[] four = new[] { 0, 1, 2, 3 }.Select(s => PoiKeeper.ScaledCount(4, s)).ToArray();
                   int[] three = new[] { 0, 1, 2, 3 }.Select(s => PoiKeeper.ScaledCount(3, s)).ToArray();
                   int[] one = new[] { 0, 1, 2, 3 }.Select(s => PoiKeeper.ScaledCount(1, s)).ToArray();
                   if (!four.SequenceEqual(new[] { 4, 6, 8, 10 }) || !three.SequenceEqual(new[] { 3, 5, 6, 8 }) || !one.SequenceEqual(new[] { 1, 2, 2, 3 }))
                       return Say($"    4: {string.Join(",", four)}, 3: {string.Join(",", three)}, 1: {string.Join(",", one)}");
                   // Beyond the table, bases 1 to 8 and steps 0 to 39 must equal the float ceiling
                   // formula exactly.
                   for (int count = 1; count <= 8; count++)
                   for (int steps = 0; steps < 40; steps++)
                       if (PoiKeeper.ScaledCount(count, steps) != (int)MathF.Ceiling(count * (1f + 0.5f * steps)))
                           return Say($"    ceil disagrees at base {count}, step {steps}");
                   return true;
               })
               + Check("+50% PER NEWLY COUNTED PLAYER, once: a second player coming in while the fight is on adds half of each pack (rounded up); walking out and back inside ten minutes adds nothing; a third adds another half; the second walking in again after ten minutes adds another - and the flock is no part of it", () =>
               {
                   using Camp camp = new();
                   // The first player wakes the camp at 20 m, and the second at 300 m is not
                   // counted, so the ledger's steps stay 0.
                   camp.Join(20f);
                   Player second = camp.Join(300f);
                   camp.Frame();
                   if (camp.Count(0) != 4 || camp.Count(1) != 3 || camp.Lambs != 2 || camp.Keeper.CrowdOf(camp.Feature).Item1 != 0)
                       return Say($"    a camp woken by one player stood {camp.Count(0)}+{camp.Count(1)} raiders, {camp.Lambs} lambs");

                   // The second player comes into 30 m while the camp stands and is one step: 6 +
                   // 5 with the flock still 2.
                   camp.Place(second, 30f);
                   camp.Frame();
                   if (camp.Count(0) != 6 || camp.Count(1) != 5 || camp.Lambs != 2)
                       return Say($"    a second player made it {camp.Count(0)}+{camp.Count(1)} (6+5), flock {camp.Lambs}");

                   // Frame's dt is in seconds. Out to 90 m, still inside the sleep range, then
                   // back, twice, over 120 + 240 = 360 seconds, inside ten minutes, so no step is
                   // added and the raiders stay 11.
                   camp.Place(second, 90f);
                   camp.Frame(120f);
                   camp.Place(second, 30f);
                   camp.Frame();
                   camp.Place(second, 90f);
                   camp.Frame(240f);
                   camp.Place(second, 30f);
                   camp.Frame();
                   if (camp.Raiders != 11)
                       return Say($"    a player walking out and back inside the ten minutes made it {camp.Raiders} raiders, not 11");

                   // A third player counts as a second step: 4 x 2 = 8 and 3 x 2 = 6, 14 raiders.
                   Player third = camp.Join(300f);
                   camp.Frame();
                   camp.Place(third, 40f);
                   camp.Frame();
                   if (camp.Count(0) != 8 || camp.Count(1) != 6)
                       return Say($"    a third player made it {camp.Count(0)}+{camp.Count(1)} (8+6)");

                   // About 560 seconds have now passed since the second player was counted, still
                   // under ten minutes, so walking in again adds nothing.
                   camp.Place(second, 90f);
                   camp.Frame(200f);
                   camp.Place(second, 30f);
                   camp.Frame();
                   if (camp.Raiders != 14)
                       return Say($"    walking in again at nine minutes added {camp.Raiders - 14} - nothing was owed yet");

                   // 100 more seconds take it past ten minutes. The second player's return is a
                   // third step: 4 x 2.5 = 10 and ceil(3 x 2.5) = 8, while the flock stays 2.
                   camp.Place(second, 90f);
                   camp.Frame(100f);
                   camp.Place(second, 30f);
                   camp.Frame();
                   if (camp.Count(0) != 10 || camp.Count(1) != 8 || camp.Lambs != 2)
                       return Say($"    walking in after ten minutes made it {camp.Count(0)}+{camp.Count(1)} (10+8), flock {camp.Lambs}");
                   // The ledger's first value must read 3 steps after these three countings.
                   return camp.Keeper.CrowdOf(camp.Feature).Item1 == 3 ? true : Say("    the ledger's steps are not three");
               })
               + Check("the player who wakes a camp and anyone inside its radius at that moment are counted at the wake: two players arriving together stand a camp for two - and a camp that has slept forgets the ledger and wakes fresh", () =>
               {
                   using Camp camp = new();
                   // Two players within range on the same first frame are both counted at the
                   // wake, so the packs stand at the one-step sizes 6 and 5 at once.
                   camp.Join(20f);
                   camp.Join(35f);
                   camp.Frame();
                   if (camp.Count(0) != 6 || camp.Count(1) != 5)
                       return Say($"    two players in range at the wake stood {camp.Count(0)}+{camp.Count(1)} (6+5)");
                   // Moving every player out to 300 m puts the camp to sleep on the next frame.
                   foreach (Player player in camp.Players) camp.Place(player, 300f);
                   camp.Frame();
                   if (camp.Keeper.AwakeForChecks(camp.Feature)) return Say("    the camp did not sleep");
                   // One player returning wakes a fresh camp: 4 + 3 = 7 raiders and a ledger back
                   // at 0 steps.
                   camp.Place(camp.Players[0], 20f);
                   camp.Frame();
                   return camp.Raiders == 7 && camp.Keeper.CrowdOf(camp.Feature).Item1 == 0
                       ? true : Say($"    a camp woken again by one player stood {camp.Raiders} raiders - the ledger was kept through the sleep");
               })
               + Check("a pack already beaten is not raised again by a newcomer, and the packs that stand grow; a camp that attacks and a flock that does not are different things - the newcomer's step adds raiders, no lambs", () =>
               {
                   using Camp camp = new();
                   Player first = camp.Join(20f);
                   camp.Frame();
                   // Pack 0 is killed off by the first player before anyone else arrives. ToList
                   // takes a snapshot first, so killing does not disturb the query.
                   foreach (Mob mob in camp.Live.Where(p => p.Pack == 0).Select(p => p.Mob).ToList()) Strike(mob, first);
                   camp.Frame();
                   Player second = camp.Join(300f);
                   camp.Frame();
                   camp.Place(second, 30f);
                   camp.Frame();
                   // After the newcomer, pack 0 must stay at 0, not be raised again, while pack 1
                   // grows 3 to 5 and the lambs stay 2.
                   return camp.Count(0) == 0 && camp.Count(1) == 5 && camp.Lambs == 2
                       ? true : Say($"    after one pack was beaten and a player came in: {camp.Count(0)}+{camp.Count(1)} raiders (0+5), {camp.Lambs} lambs");
               })
               + Check("A FLOOD OF JOINERS cannot run the camp away: forty players walking in one after another never leave more than 50 living creatures in the place (its boss and flock counted), the ledger goes on counting, and the cap is reached", () =>
               {
                   using Camp camp = new(boss: true);
                   // The camp has a boss, so the fifty counted below include raiders, lambs and
                   // boss.
                   camp.Join(20f);
                   camp.Frame();
                   // most tracks the largest living count seen after any joiner, so a passing peak
                   // over 50 fails even if it later falls.
                   int most = 0;
                   for (int i = 0; i < 40; i++)
                   {
                       // Each joiner starts at 300 m, is framed once, and then comes in to 30 m,
                       // so each counts as its own newcomer.
                       Player joiner = camp.Join(300f);
                       camp.Frame();
                       camp.Place(joiner, 30f);
                       camp.Frame();
                       most = Math.Max(most, camp.Keeper.Living(camp.Feature));
                       if (most > 50) return Say($"    {most} creatures lived in one place after {i + 1} joiners");
                   }
                   // Every one of the forty joiners must be counted as a step even once the cap
                   // stops growth, and living must sit at exactly 50.
                   int steps = camp.Keeper.CrowdOf(camp.Feature).Item1;
                   int living = camp.Keeper.Living(camp.Feature);
                   Console.WriteLine($"    {steps} steps counted; {camp.Raiders} raiders, {camp.Lambs} lambs, {camp.Bosses.Count} boss = {living} living");
                   if (steps != 40) return Say($"    the ledger counted {steps} joiners of 40");
                   if (living != 50) return Say($"    the cap was never reached ({living})");

                   // Twenty raiders from packs 0 and 1 are killed, then one more joiner comes in.
                   // The cap must still hold after the losses have been refilled.
                   foreach (Mob mob in camp.Live.Where(p => p.Pack < 2).Take(20).Select(p => p.Mob).ToList()) Strike(mob, camp.Players[0]);
                   camp.Frame();
                   Player late = camp.Join(300f);
                   camp.Frame();
                   camp.Place(late, 30f);
                   camp.Frame();
                   return camp.Keeper.Living(camp.Feature) <= 50 ? true : Say("    a joiner after a loss took the place past the cap");
               })
               + Check("the clamp of eight is the single-player base, not a ceiling on a scaled count: a spawner of 8 stands 12 for one newcomer and 16 for two; a spawner written as 20 stands 8 alone (as ever), 12, then 16 - the cap of 50 is the only cap", () =>
               {
                   // Spawners written as 8 and as 20 must both stand 8 alone, then ceil(8 x 1.5) =
                   // 12 with one newcomer and 8 x 2 = 16 with two, so the scaling starts from the
                   // clamped base.
                   foreach (int written in new[] { 8, 20 })
                   {
                       using Camp camp = new(firstPack: written, secondPack: 1);
                       // Pack 1 is written as 1 here, so only pack 0's counts are checked.
                       camp.Join(20f);
                       camp.Frame();
                       if (camp.Count(0) != 8) return Say($"    a spawner written as {written} stood {camp.Count(0)} alone, not 8");

                       Player one = camp.Join(300f);
                       camp.Frame();
                       camp.Place(one, 30f);
                       camp.Frame();
                       if (camp.Count(0) != 12) return Say($"    with one newcomer a spawner of {written} stood {camp.Count(0)}, not 12");

                       Player two = camp.Join(300f);
                       camp.Frame();
                       camp.Place(two, 30f);
                       camp.Frame();
                       if (camp.Count(0) != 16) return Say($"    with two newcomers a spawner of {written} stood {camp.Count(0)}, not 16");
                   }
                   return true;
               })
               + Check("the ledger knows a player by their account, not their body: the same account signing out and in again (a new Player) inside ten minutes is not a newcomer, and the other account is", () =>
               {
                   using Camp camp = new();
                   // Players are keyed by reference, so two different Player objects are never
                   // merged by any equality of their own.
                   Dictionary<Player, long> ids = new(ReferenceEqualityComparer.Instance);
                   // IdentityOf maps a player to its account id, boxed as object, or falls back to
                   // the Player itself. The keeper's newcomer rule then compares these identities.
                   camp.Keeper.IdentityOf = p => ids.TryGetValue(p, out long id) ? (object)id : p;

                   Player first = camp.Join(20f);
                   ids[first] = 1;
                   Player second = camp.Join(300f);
                   ids[second] = 2;
                   camp.Frame();
                   camp.Place(second, 30f);
                   camp.Frame();
                   if (camp.Raiders != 11) return Say($"    a second account made it {camp.Raiders} raiders, not 11");

                   // Removing the second player from Players stands for signing out, and the
                   // 60-second frame keeps the return well inside ten minutes.
                   camp.Players.Remove(second);
                   camp.Frame(60f);
                   // A new Player object with the same account id 2 must not count as a newcomer,
                   // so the raiders stay 11.
                   Player again = camp.Join(300f);
                   ids[again] = 2;
                   camp.Frame();
                   camp.Place(again, 30f);
                   camp.Frame();
                   if (camp.Raiders != 11) return Say($"    signing out and in made it {camp.Raiders} raiders - a relog is a way to spawn more");

                   // Account 3 is new, so it adds a second step: 8 + 6 = 14.
                   Player third = camp.Join(300f);
                   ids[third] = 3;
                   camp.Frame();
                   camp.Place(third, 30f);
                   camp.Frame();
                   return camp.Raiders == 14 ? true : Say($"    a third account made it {camp.Raiders}, not 14");
               });
    }

    /// <summary>
    /// The group's trim: a creature's health set as an absolute scale keeps its wounds, group members raise the
    /// attackers' health where strangers do not, and a boss takes its own smaller health and larger damage step.
    /// </summary>
    private static int GroupChecks()
    {
        return Check("a creature's trim for the party: health set as an absolute scale keeps the share it had (half-dead stays half-dead), damage follows, and nothing is changed for a creature never trimmed", () =>
               {
                   // Both wolves are made from one Random seeded 1. measure is left untouched as
                   // the source of the base MaxHealth and Damage.
                   Random random = new(1);
                   Mob measure = new(MobKind.Wolf, new Vector3(1000f, 100f, 1000f), 1, random);
                   Mob wolf = new(MobKind.Wolf, new Vector3(1000f, 100f, 1000f), 1, random);
                   float health = measure.MaxHealth;
                   float damage = measure.Damage;
                   // A new creature must carry scales of exactly 1 and its base damage.
                   if (wolf.PartyHealthScale != 1f || wolf.PartyDamageScale != 1f || measure.Damage != damage)
                       return Say("    an untrimmed creature is not at 1");

                   // Worked through with a base of 40: half damage leaves 20/40, and a scale of
                   // 1.2 gives a max of 48 with 24 health, still half.
                   wolf.ApplyDamage(health * 0.5f, Vector3.Zero, null);
                   wolf.SetPartyScale(1.2f, 1.2f);
                   if (MathF.Abs(wolf.MaxHealth - health * 1.2f) > 0.01f || MathF.Abs(wolf.Health - wolf.MaxHealth * 0.5f) > 0.01f)
                       return Say($"    health {wolf.Health}/{wolf.MaxHealth} for a wolf of {health} cut in half and trimmed by 1.2");
                   // Damage must follow the damage scale: base times 1.2.
                   if (MathF.Abs(wolf.Damage - damage * 1.2f) > 0.001f)
                       return Say($"    damage {wolf.Damage} against {damage * 1.2f}");

                   // Scales are absolute, not stacked: 1.4 and then 1 must land back on the base
                   // health and damage, not on 1.4 times anything.
                   wolf.SetPartyScale(1.4f, 1f);
                   wolf.SetPartyScale(1f, 1f);
                   return MathF.Abs(wolf.MaxHealth - health) < 0.01f && MathF.Abs(wolf.Damage - damage) < 0.001f
                       ? true : Say("    a trim raised and lowered did not come back to nothing");
               })
               + Check("THE GROUP SEAM: with a fake provider saying three players are one group, two members coming in count (2 steps: 4 stands 8) AND make every attacker x1.2 health; with no provider the same three strangers count the same and the health stays 1.0 - and the flock is never touched", () =>
               {
                   // The loop runs the same arrivals twice, once with a group and once with
                   // strangers. The counts must match in both runs, and only the health trim may
                   // differ.
                   foreach (bool grouped in new[] { true, false })
                   {
                       using Camp camp = new();
                       Player first = camp.Join(20f);
                       Player second = camp.Join(300f);
                       Player third = camp.Join(300f);
                       // GroupOf returns null for anyone outside the three, and the full list of
                       // three for any of them.
                       if (grouped)
                           camp.Keeper.GroupOf = who =>
                           {
                               if (who != first && who != second && who != third) return null;
                               return [first, second, third];
                           };
                       camp.Frame();
                       // The base health is read from a pack 0 raider before anyone else arrives,
                       // and every attacker's health below is divided by it.
                       float baseHealth = camp.Live.First(p => p.Pack == 0).Mob.MaxHealth;
                       camp.Place(second, 30f);
                       camp.Frame();
                       camp.Place(third, 35f);
                       camp.Frame();
                       // Two arrivals make two steps either way: 4 x 2 = 8 and 3 x 2 = 6.
                       if (camp.Count(0) != 8 || camp.Count(1) != 6)
                           return Say($"    ({(grouped ? "group" : "strangers")}) the count is {camp.Count(0)}+{camp.Count(1)}, not 8+6");

                       // Two group members make 1.2, 0.1 each, the same per-member rate as the 1.1
                       // in the mid-fight check below.
                       float expected = grouped ? 1.2f : 1f;
                       foreach ((int pack, Mob mob) in camp.Live)
                       {
                           // Packs 0 and 1 are the attackers and take the trim. Pack 2 is the
                           // flock, whose PartyHealthScale must stay 1.
                           float want = pack < 2 ? expected : 1f;
                           float scale = mob.MaxHealth / baseHealth;
                           if (pack < 2 && MathF.Abs(scale - want) > 0.001f)
                               return Say($"    ({(grouped ? "group" : "strangers")}) an attacker has x{scale:F3} health, not x{want:F2}");
                           if (pack == 2 && MathF.Abs(mob.PartyHealthScale - 1f) > 1e-6f)
                               return Say("    the flock was trimmed");
                       }
                       (int, int, int) crowd = camp.Keeper.CrowdOf(camp.Feature);
                       // CrowdOf's first value must be 2 steps and its second the member count, 2
                       // grouped and 0 for strangers. Its third must be 3 in both runs.
                       int members = grouped ? 2 : 0;
                       if (crowd.Item1 != 2 || crowd.Item2 != members || crowd.Item3 != 3)
                           return Say($"    the ledger is {camp.Keeper.CrowdOf(camp.Feature)}");
                   }
                   return true;
               })
               + Check("a group member arriving mid-fight tops the camp up AND raises the health of what already stands without healing it; a stranger arriving does the first and not the second", () =>
               {
                   using Camp camp = new();
                   // Only first and friend are a group. stranger is outside it.
                   Player first = camp.Join(20f);
                   Player friend = camp.Join(300f);
                   Player stranger = camp.Join(300f);
                   camp.Keeper.GroupOf = who =>
                   {
                       if (who != first && who != friend) return null;
                       return [first, friend];
                   };
                   camp.Frame();
                   // A pack 0 raider is wounded by a quarter before the friend arrives, so its
                   // share of health can be followed.
                   Mob raider = camp.Live.First(p => p.Pack == 0).Mob;
                   float health = raider.MaxHealth;
                   raider.ApplyDamage(health * 0.25f, Vector3.Zero, first);

                   camp.Place(friend, 30f);
                   camp.Frame();
                   // Worked through with a base of 40: it is 30/40 before the friend and 33/44
                   // after, x1.1 with the three-quarter share kept, so nothing is healed.
                   if (MathF.Abs(raider.MaxHealth - health * 1.1f) > 0.01f || MathF.Abs(raider.Health / raider.MaxHealth - 0.75f) > 0.001f)
                       return Say($"    the wounded raider is {raider.Health:F1}/{raider.MaxHealth:F1} after a group member came (x1.1 of {health}, three quarters of it)");
                   // The friend's arrival also counts as a step: pack 0 grows from 4 to 6.
                   if (camp.Count(0) != 6) return Say($"    the member's step made pack 0 {camp.Count(0)}, not 6");

                   camp.Place(stranger, 35f);
                   camp.Frame();
                   // The stranger adds a step, 4 x 2 = 8, but leaves the raider's health trim at
                   // 1.1.
                   return camp.Count(0) == 8 && MathF.Abs(raider.MaxHealth - health * 1.1f) < 0.01f
                       ? true : Say("    a stranger made the raiders healthier, or did not top the camp up");
               })
               + Check("A POI BOSS takes +5% health and +10% damage per extra member INSTEAD of the +10% the mobs take, counted as members come in; a stranger does not move him; he is not duplicated", () =>
               {
                   using Camp camp = new(boss: true);
                   // Three group members and one outsider. The boss's health and damage and one
                   // raider's health are read before anyone else arrives.
                   Player first = camp.Join(20f);
                   Player second = camp.Join(300f);
                   Player third = camp.Join(300f);
                   Player stranger = camp.Join(300f);
                   camp.Keeper.GroupOf = who =>
                   {
                       if (who != first && who != second && who != third) return null;
                       return [first, second, third];
                   };
                   camp.Frame();
                   // Single throws unless exactly one boss stands, which already guards against a
                   // duplicate boss.
                   Mob boss = camp.Bosses.Single();
                   float bossHealth = boss.MaxHealth;
                   float bossDamage = boss.Damage;
                   Mob raider = camp.Live.First(p => p.Pack == 0).Mob;
                   float raiderHealth = raider.MaxHealth;

                   // Two members and then the stranger arrive, one frame each.
                   camp.Place(second, 30f);
                   camp.Frame();
                   camp.Place(third, 35f);
                   camp.Frame();
                   camp.Place(stranger, 40f);
                   camp.Frame();

                   // The boss is fetched again in case the keeper now holds a different Mob for
                   // it.
                   boss = camp.Bosses.Single();
                   // Two members give the boss 1 + 2 x 0.05 = 1.1 health and 1 + 2 x 0.1 = 1.2
                   // damage, while a raider gets 1.2 health and unchanged damage.
                   if (MathF.Abs(boss.MaxHealth / bossHealth - 1.1f) > 0.001f)
                       return Say($"    the boss has x{boss.MaxHealth / bossHealth:F3} health with two members (x1.10, not the mobs' x1.20)");
                   if (MathF.Abs(boss.Damage / bossDamage - 1.2f) > 0.001f)
                       return Say($"    the boss has x{boss.Damage / bossDamage:F3} damage with two members (x1.20)");
                   if (MathF.Abs(raider.MaxHealth / raiderHealth - 1.2f) > 0.001f)
                       return Say($"    a raider has x{raider.MaxHealth / raiderHealth:F3} health (x1.20)");
                   // Only the boss's damage is scaled, so a raider's PartyDamageScale must stay 1.
                   if (MathF.Abs(raider.PartyDamageScale - 1f) > 1e-6f)
                       return Say("    the mobs' damage was scaled - only the boss's is");
                   return camp.Bosses.Count == 1 ? true : Say("    a joiner made a second boss");
               });
    }

    /// <summary>
    /// What is shared: AREA CLEARED goes to those who took part, a cleared place is held for everyone and through a
    /// restart from what was stored, what was beaten for good stays beaten, and a siege runs with the players in reach.
    /// </summary>
    private static int SharedChecks()
    {
        return Check("AREA CLEARED is paid to those who took part: the player who struck the most and the one who struck once are the partners - the one who stood by inside the radius, and the one who struck and then left the server, are not; it is told once, and the set is taken", () =>
               {
                   using Camp camp = new(boss: true);
                   // Four players stand within 26 m. Two frames pass before anyone strikes.
                   Player fighter = camp.Join(20f);
                   Player helper = camp.Join(22f);
                   Player bystander = camp.Join(24f);
                   Player leaver = camp.Join(26f);
                   camp.Frame();
                   camp.Frame();
                   // The snapshot holds the raiders of both packs; the first is the leaver's, the
                   // second the helper's, and the fighter takes the rest.
                   List<Mob> raiders = camp.Live.Where(p => p.Pack < 2).Select(p => p.Mob).ToList();
                   Strike(raiders[0], leaver);
                   camp.Frame();
                   // The leaver strikes and is then removed from Players, as one leaving the
                   // server, so its hit must not make it a partner.
                   camp.Players.Remove(leaver);
                   Strike(raiders[1], helper);
                   foreach (Mob mob in raiders.Skip(2)) Strike(mob, fighter);
                   camp.Frame();
                   // With every raider dead and the boss alive, the area must not count as
                   // cleared.
                   if (camp.Clears != 0) return Say("    cleared with the boss standing");

                   // Killing the boss finishes the clear. Two frames pass before the count is
                   // read.
                   Strike(camp.Bosses.Single(), fighter);
                   camp.Frame();
                   camp.Frame();
                   // AREA CLEARED must fire once, and Cleared must hold just the fighter and the
                   // helper. The bystander never struck, so it is no partner.
                   if (camp.Clears != 1) return Say($"    AREA CLEARED fired {camp.Clears} times");
                   if (camp.Cleared.Count != 2 || !camp.Cleared.Contains(fighter) || !camp.Cleared.Contains(helper))
                       return Say($"    the partners were {camp.Cleared.Count}: the fighter {camp.Cleared.Contains(fighter)}, the helper {camp.Cleared.Contains(helper)}, the bystander {camp.Cleared.Contains(bystander)}, the leaver {camp.Cleared.Contains(leaver)}");
                   // Camp's AreaCleared handler already took the partners, so a second
                   // TakePartners must come back empty.
                   return camp.Keeper.TakePartners(camp.Feature).Count == 0 ? true : Say("    the partners were not taken");
               })
               + Check("POI RESETTING IS SHARED: one player clears the camp and the next to come finds it cleared and held by its people - and the same is true of a keeper started again from the stored state (the shipped SavedPoi, as JSON), whose packs that were put down for good stay down", () =>
               {
                   using Camp camp = new(boss: true, neverRespawn: true);
                   // Respawn "never" on both raider packs, so beaten packs stay down for good.
                   Player first = camp.Join(20f);
                   camp.Frame();
                   // All attackers in packs 0 and 1 and the boss are killed by one player.
                   foreach (Mob mob in camp.Live.Where(p => p.Pack < 2).Select(p => p.Mob).ToList()) Strike(mob, first);
                   Strike(camp.Bosses.Single(), first);
                   camp.Frame();
                   camp.Frame();
                   // The stored record of the place must be held, with at least three people in
                   // it, packs 0 and 1 among the cleared packs, and boss 0 among the killed
                   // bosses.
                   SavedPoi memory = camp.Keeper.MemoryForChecks(camp.Feature);
                   if (camp.Clears != 1 || !memory.Held || memory.People.Count < 3)
                       return Say($"    cleared {camp.Clears}, held {memory.Held}, {memory.People.Count} people");
                   if (!memory.ClearedPacks.Contains(0) || !memory.ClearedPacks.Contains(1) || !memory.KilledBosses.Contains(0))
                       return Say("    the memory does not hold the packs and the boss beaten");

                   // Every other player is dropped so only next is near. next wakes the place from
                   // 300 m at 20 m and must meet no raiders and as many people as the record has.
                   Player next = camp.Join(300f);
                   camp.Players.RemoveAll(p => p != next);
                   camp.Frame();
                   camp.Place(next, 20f);
                   camp.Frame();
                   List<Mob> people = camp.Keeper.HoldOfForChecks(camp.Feature).Item1;
                   if (camp.Raiders != 0 || people.Count != memory.People.Count)
                       return Say($"    the next player found {camp.Raiders} raiders and {people.Count} people");

                   // A JSON round trip with System.Text.Json stands for the state as it is stored.
                   // OpenedChests is emptied before the restart.
                   SavedPoi stored = JsonSerializer.Deserialize<SavedPoi>(JsonSerializer.Serialize(memory));
                   stored.OpenedChests = [];
                   // Restarted gives a fresh keeper and entity manager over the same world. The
                   // keeper has no AreaCleared handlers, so Clears and Cleared do not move for it.
                   PoiKeeper restarted = camp.Restarted().Keeper;
                   restarted.RestoreFrom([stored]);
                   Player player = new();
                   // The player is 30 units east of the site and 2 above the ground, set by hand
                   // since Camp.Place works with Camp's own players.
                   player.TeleportTo(new Vector3(3030, camp.Feature.GroundY + 2, 3000));
                   restarted.UpdateMany(1f / 30f, [player]);
                   List<(int Pack, Mob Mob)> live = restarted.LiveForChecks(camp.Feature);
                   SavedPoi kept = restarted.MemoryForChecks(camp.Feature);
                   // After one update the restored place must still be held, with only flock
                   // creatures standing, no boss, and the stored number of people.
                   return kept.Held && live.All(p => p.Pack == 2) && restarted.BossesForChecks(camp.Feature).Count == 0
                          && restarted.HoldOfForChecks(camp.Feature).Item1.Count == stored.People.Count
                              ? true
                              : Say($"    a server started again stood {live.Count(p => p.Pack < 2)} raiders, {restarted.BossesForChecks(camp.Feature).Count} bosses, held {kept.Held}");
               })
               + Check("a restarted server keeps what was beaten for good even when the place is not held: packs that never return stay down, and a boss killed for good does not stand again", () =>
               {
                   using Camp camp = new(boss: true, neverRespawn: true);
                   // This record is not held. It says only that pack 0 and boss 0 were beaten for
                   // good.
                   SavedPoi saved = new() { X = 3000, Z = 3000, Poi = "probe_camp", ClearedPacks = [0], KilledBosses = [0] };
                   SavedPoi stored = JsonSerializer.Deserialize<SavedPoi>(JsonSerializer.Serialize(saved));
                   PoiKeeper restarted = camp.Restarted().Keeper;
                   restarted.RestoreFrom([stored]);
                   Player player = new();
                   player.TeleportTo(new Vector3(3030, camp.Feature.GroundY + 2, 3000));
                   restarted.UpdateMany(1f / 30f, [player]);
                   List<(int Pack, Mob Mob)> live = restarted.LiveForChecks(camp.Feature);
                   // After the restart, pack 0 must stay at 0, pack 1 must stand its base 3 and no
                   // boss may stand, although the camp was built with one.
                   return live.Count(p => p.Pack == 0) == 0 && live.Count(p => p.Pack == 1) == 3 && restarted.BossesForChecks(camp.Feature).Count == 0
                       ? true
                       : Say($"    the restarted camp stood {live.Count(p => p.Pack == 0)}+{live.Count(p => p.Pack == 1)} raiders (0+3), {restarted.BossesForChecks(camp.Feature).Count} bosses");
               })
               + Check("a siege is everyone's: a held place's clock runs with the players wherever they are, and the mobs that come for it come for the people there - the keeper's own siege, now with a party", () =>
               {
                   using Camp camp = new(neverRespawn: true);
                   // The rules are set so a siege comes fast: one safe minute, a chance of 100 per
                   // minute and no trader. RulesSource makes the keeper read these rules.
                   AreaClearingRules rules = new() { SafeMinutes = 1, ChancePerMinute = 100, TraderChance = 0, PeopleHealth = 20f, PeopleBlow = 200f };
                   camp.Keeper.RulesSource = () => rules;
                   Player player = camp.Join(20f);
                   camp.Frame();
                   // Only the raider packs are killed; the camp has no boss here. Two frames later
                   // the place must be held, or the rest of the check has nothing to test.
                   foreach (Mob mob in camp.Live.Where(p => p.Pack < 2).Select(p => p.Mob).ToList()) Strike(mob, player);
                   camp.Frame();
                   camp.Frame();
                   // memory is read again after later frames without another MemoryForChecks call,
                   // so the check depends on it being the keeper's own live record.
                   SavedPoi memory = camp.Keeper.MemoryForChecks(camp.Feature);
                   if (!memory.Held) return Say("    FLOOR: the camp was not cleared");

                   // With the player 400 m away, 200 seconds pass. No siege may start and no roll
                   // may be counted.
                   camp.Place(player, 400f);
                   camp.Frame(200f);
                   camp.Frame();
                   if (memory.Besieged || !memory.Held || memory.Rolls != 0)
                       return Say($"    with nobody near the siege was not fought out: besieged {memory.Besieged}, held {memory.Held}, roll {memory.Rolls}");

                   // With the player back at 20 m, the same 200 seconds must bring a siege of 7
                   // attackers against at least one person still standing.
                   camp.Place(player, 20f);
                   camp.Frame();
                   camp.Frame(200f);
                   camp.Frame();
                   (List<Mob> people, _, _, List<Mob> attackers) = camp.Keeper.HoldOfForChecks(camp.Feature);
                   return memory.Besieged && attackers.Count == 7 && people.Count >= 1
                       ? true : Say($"    the siege stood {attackers.Count} against {people.Count} people (7 against at least 1), besieged {memory.Besieged}");
               });
    }

    /// <summary>
    /// With no party nothing changes: single-player's Update keeps the keeper's own numbers. And the seams in the
    /// game's source are where this package left them.
    /// </summary>
    private static int SingleChecks()
    {
        // A plain keeper updated through single-player Update must behave as before: a spawner
        // written as 20 stands 8, pack 1 stands 3, no creature is trimmed, and the crowd ledger
        // stays empty.
        return Check("with no party nothing changes: single-player's Update stands a spawner of 20 as 8, never scales, never counts a crowd, trims no creature - and a second player's Update is the same player", () =>
               {
                   using Camp camp = new(firstPack: 20);
                   // Built like Camp's keeper, with the same FeatureSource, but driven only
                   // through Update, one player at a time.
                   PoiKeeper single = new(camp.World, camp.Entities, camp.Items, camp.Mobs, 1)
                   {
                       FeatureSource = _ => [camp.Feature],
                   };
                   Player player = new();
                   // The player is 30 units east of the site, and five frames of 1/30 s are enough
                   // for the camp to stand.
                   player.TeleportTo(new Vector3(3030, camp.Feature.GroundY + 2, 3000));
                   for (int i = 0; i < 5; i++) single.Update(1f / 30f, player);
                   List<(int Pack, Mob Mob)> live = single.LiveForChecks(camp.Feature);
                   // IsPartyKeeper must stay false under Update alone. Every live creature's
                   // health and damage scales must be exactly 1.
                   return !single.IsPartyKeeper && live.Count(p => p.Pack == 0) == 8 && live.Count(p => p.Pack == 1) == 3 && live.All(p => p.Mob.PartyHealthScale == 1 && p.Mob.PartyDamageScale == 1)
                           && single.CrowdOf(camp.Feature) is (0, 0, 0)
                              ? true
                              : Say($"    single-player stood {live.Count(p => p.Pack == 0)}+{live.Count(p => p.Pack == 1)} (8+3), a party keeper {single.IsPartyKeeper}");
               })
               + Check("the seams in the game are where this package left them: E at a chest online asks the server (after, never instead of, the single-player press, which stays shut online), the frame reads the server's word on places, the session keeps the three messages, and a creature's damage reads the party's trim", () =>
               {
                   // The root is empty when no solution file was found. Then the paths below are
                   // relative, reading fails, and Check counts the throw as a failure.
                   string root = SourceRoot();
                   string game = Source("Core", "Game.cs");
                   // The single-player press must appear in Game.cs, and the online press after
                   // it. A missing online press gives -1, below any found index, so it also fails.
                   int single = game.IndexOf("else if (!Online && _pois.Interact(_player)) { }", StringComparison.Ordinal);
                   int online = game.IndexOf("else if (Online && OnlinePoiPress()) { }", StringComparison.Ordinal);
                   if (single < 0 || online < single)
                       return Say("    Game.cs: the online chest press is not wired after the single-player one");
                   // Each remaining source check is one exact, single-line text search with
                   // ordinal comparison, so changing the spacing or wording of that line breaks
                   // it.
                   if (!Source("Core", "GameOnlineSession.cs").Contains("TickOnlinePois(session);", StringComparison.Ordinal))
                       return Say("    GameOnlineSession.cs does not read the server's word on places each frame");
                   if (!Source("Online", "OnlineSession.cs").Contains("else if (RemotePois.Handles(msg)) Places.Receive(msg, r);", StringComparison.Ordinal))
                       return Say("    OnlineSession.cs does not keep the places' messages");
                   if (!Source("Entities", "Mob.cs").Contains("* PartyDamageScale;", StringComparison.Ordinal))
                       return Say("    Mob.Damage does not read the party's trim");
                   return Source("Entities", "PoiKeeper.cs").Contains("if (FeatureSource is { } source) return [.. source(position)];", StringComparison.Ordinal)
                       ? true : Say("    PoiKeeper.Nearby does not take the finder's seam");

                   string Source(params string[] parts)
                   {
                       // Line endings are turned into \n so the text reads the same whichever way
                       // the files were checked out.
                       return File.ReadAllText(Path.Combine([root, .. parts])).Replace("\r\n", "\n");
                   }
               });
    }

    /// <summary>The game's source folder, found by walking up from the running program to the solution; empty when there is none.</summary>
    private static string SourceRoot()
    {
        // Walks up from the running program's folder until a folder holds Belnozo.slnx or
        // Belnozo.sln. Parent becomes null past the file-system root, which ends the loop.
        DirectoryInfo dir = new(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")) && !File.Exists(Path.Combine(dir.FullName, "Belnozo.sln")))
            dir = dir.Parent;
        // The source root is src/Belnozo under the solution folder.
        return dir != null ? Path.Combine(dir.FullName, "src", "Belnozo") : "";
    }

    /// <summary>A roll written out as id x count, in order.</summary>
    internal static string LootText(List<ItemDefinition> loot)
    {
        // Example: items a with count 3 and b with count 1 give "ax3,bx1". The order is kept, so
        // the same items in another order compare unequal.
        return string.Join(",", loot.Select(i => $"{i.Id}x{i.Count}"));
    }

    /// <summary>
    /// A probe camp in a throwaway world: two raider packs, a flock of two lambs, a chest and (when asked) a boss,
    /// kept by a keeper that counts how often the area was cleared and who took part.
    /// </summary>
    private sealed class Camp : IDisposable
    {
        /// <summary>
        /// The site where the probe camp stands. Camp.Place measures every player's distance east
        /// along x from here.
        /// </summary>
        public const int SiteX = 3000;
        public const int SiteZ = 3000;

        /// <summary>
        /// A unique folder under the temp path for this camp's item and mob databases, deleted by
        /// Dispose.
        /// </summary>
        public readonly string Dir;
        public readonly ItemDatabase Items;
        public readonly MobDatabase Mobs;
        public readonly VoxelWorld World;
        public readonly EntityManager Entities;
        public readonly PoiKeeper Keeper;
        public readonly PoiFeature Feature;
        /// <summary>
        /// Every player passed to the keeper each frame. Removing one stands for leaving the
        /// server.
        /// </summary>
        public readonly List<Player> Players;
        /// <summary>
        /// Partners taken at each AREA CLEARED. Clears counts how often it fired.
        /// </summary>
        public readonly List<Player> Cleared;
        public int Clears;

        /// <summary>
        /// The pack counts default to 4 and 3. neverRespawn switches both raider packs from
        /// "onReEntry" to "never".
        /// </summary>
        public Camp(bool boss = false, int firstPack = 4, int secondPack = 3, bool neverRespawn = false)
        {
            Dir = Path.Combine(Path.GetTempPath(), "belnozo-onlinepois-" + Guid.NewGuid().ToString("N"));
            World = new VoxelWorld(null, 6);
            Players = new List<Player>();
            Cleared = new List<Player>();
            // Both databases live under Dir and are loaded before the probe blueprints are saved,
            // so the saves add to what was loaded.
            Items = new ItemDatabase(Path.Combine(Dir, "items"), true);
            Items.Load();
            Mobs = new MobDatabase(Path.Combine(Dir, "mobs"));
            Mobs.Load();
            // Raiders and the chief are hostile NPCs. The lamb has Aggressive = false, which makes
            // pack 2 the flock in the checks.
            Mobs.Save(new MobBlueprint { Id = "probe_raider", Name = "Raider", IsNpc = true, Hostile = true, HealthPoints = 40f, DamagePoints = 6f });
            Mobs.Save(new MobBlueprint { Id = "probe_lamb", Name = "Lamb", Aggressive = false, HealthPoints = 10f });
            Mobs.Save(new MobBlueprint { Id = "probe_chief", Name = "Chief", IsNpc = true, Hostile = true, HealthPoints = 300f, DamagePoints = 20f });
            // A carpenter blueprint is saved only when none was loaded or the loaded one is not a
            // non-hostile NPC.
            MobBlueprint carpenter = Mobs.Find("carpenter");
            if (carpenter == null || !carpenter.IsNpc || carpenter.Hostile)
                Mobs.Save(new MobBlueprint { Id = "carpenter", Name = "Carpenter", IsNpc = true, HealthPoints = 30f, DamagePoints = 6f });

            // The respawn rule is set on the two raider spawners only. The lamb spawner keeps its
            // default, and the boss is always "never".
            string respawn = neverRespawn ? "never" : "onReEntry";
            // Spawner order sets the pack numbers used everywhere: 0 is the first raider pack, 1
            // the second and 2 the lambs. The single chest is index 0.
            PoiBlueprint blueprint = new()
            {
                Id = "probe_camp",
                Name = "Probe Camp",
                Tier = 5,
                Spawners =
                [
                    new PoiSpawner { X = 10, Z = 10, Mob = "probe_raider", Count = firstPack, Respawn = respawn },
                    new PoiSpawner { X = -12, Z = 6, Mob = "probe_raider", Count = secondPack, Respawn = respawn },
                    new PoiSpawner { X = 4, Z = -14, Mob = "probe_lamb", Count = 2 },
                ],
                Chests = [new PoiChest { X = 0, Z = 3, Loot = ChestTable() }],
            };
            // The boss always appears at size 1, from a DungeonBoss card naming the chief
            // blueprint.
            if (boss)
                blueprint.Bosses.Add(new PoiBoss { X = 0, Z = -4, Appears = "always", Respawn = "never", Card = new DungeonBoss { Mob = "probe_chief", SizeMultiplier = 1f } });

            TerrainGenerator terrain = new(12);
            // The feature sits at the terrain's natural height at the site, from a generator with
            // seed 12, the same seed ChestKeyCheck uses.
            Feature = new PoiFeature(blueprint, SiteX, SiteZ, terrain.NaturalHeight(SiteX, SiteZ), terrain);
            Entities = new EntityManager(World, Items, 3, Mobs) { SuppressWildSpawns = true };
            // AreaCleared is wired to the keeper made here. The keeper from Restarted has no
            // handlers.
            Keeper = NewKeeper(Entities);
            Keeper.AreaCleared += _ => Clears++;
            // Handlers run in the order added. This one takes the partners into Cleared, so a
            // later TakePartners call finds nothing left.
            Keeper.AreaCleared += feature => Cleared.AddRange(Keeper.TakePartners(feature));
        }

        private static List<LootEntry> ChestTable()
        {
            // Six materials, each with a chance of 50 and 1 to 5 of it, so one chest's roll varies
            // in both items and counts.
            return new[] { ForgeMaterial.Wood, ForgeMaterial.Copper, ForgeMaterial.Iron, ForgeMaterial.Leather, ForgeMaterial.Stone, ForgeMaterial.Brass }
                   .Select(m => new LootEntry { ItemId = ItemDefinition.MaterialId(m), Chance = 50f, CountMin = 1, CountMax = 5 })
                   .ToList();
        }

        private PoiKeeper NewKeeper(EntityManager entities)
        {
            // Shared by the constructor and Restarted, so both keepers see only the probe feature.
            return new PoiKeeper(World, entities, Items, Mobs, 1)
            {
                FeatureSource = _ => [Feature],
            };
        }

        /// <summary>A fresh keeper and entity manager over the same world, as a server started again would have.</summary>
        public (PoiKeeper Keeper, EntityManager Entities) Restarted()
        {
            // Suppressing wild spawns here as in the constructor keeps the restarted world as
            // quiet as the first.
            EntityManager entities = new(World, Items, 3, Mobs) { SuppressWildSpawns = true };
            return (NewKeeper(entities), entities);
        }

        public Player Join(float metres = 20f, bool alive = true)
        {
            // The player is added to Players before being placed, so every joined player, living
            // or dead, goes into the next Frame.
            Player player = new();
            Players.Add(player);
            Place(player, metres);
            // Health is set to 0 after placing, leaving a dead body at the given distance.
            if (!alive) player.SetHealthFromServer(0f);
            return player;
        }

        public void Place(Player player, float metres)
        {
            // The distance in metres is turned into voxels with WorldScale.ToVoxels and laid along
            // x from the site, 2 above the feature's ground.
            player.TeleportTo(new Vector3(SiteX + WorldScale.ToVoxels(metres), Feature.GroundY + 2f, SiteZ));
        }

        public void Frame(float dt = 1f / 30f)
        {
            // Always the Camp's own keeper. dt is in seconds, 1/30 by default, so Frame(200f)
            // jumps 200 seconds in one update.
            Keeper.UpdateMany(dt, Players);
        }

        /// <summary>
        /// Recomputed from the keeper on every access, so each read reflects the latest frame.
        /// </summary>
        public List<(int Pack, Mob Mob)> Live => Keeper.LiveForChecks(Feature);

        public int Count(int pack) => Live.Count(p => p.Pack == pack);

        public int Raiders => Count(0) + Count(1);

        public int Lambs => Count(2);

        public List<Mob> Bosses => Keeper.BossesForChecks(Feature);

        public void Dispose()
        {
            // Deletes the temp folder recursively if it exists. The world, keeper and entities are
            // left for the garbage collector.
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
        }
    }
}
