// Stand-in of the game program for the ZenneLor Afterlife mod: reads the world file (installation, date and season,
// lots and rooms, households, sims, objects) into the stand-in's world. One entry a line, words and key=value pairs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.Objects;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;

namespace Sims3.StandIn
{
    public static class WorldFile
    {
        public static void Load(string path)
        {
            Dictionary<string, Household> households = new Dictionary<string, Household>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, Lot> lots = new Dictionary<string, Lot>(StringComparer.OrdinalIgnoreCase);
            // Each load starts with only the base game and the en-US locale, whatever was set
            // before; the game reads both from its installation instead, so here an expansion
            // counts as installed only where an expansions line of the file names it.
            GameHost.Installed = ProductVersion.BaseGame;
            GameHost.Locale = "en-US";
            GameWorld.InstalledContent.Clear();
            GameWorld.ContentClasses.Clear();
            GameWorld.ContentPresets.Clear();
            CASPart.sCatalogue.Clear();
            int number = 0;
            foreach (string raw in File.ReadAllLines(path))
            {
                number++;
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                List<string> words = new List<string>();
                Dictionary<string, string> keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string word in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = word.IndexOf('=');
                    if (eq > 0) keys[word.Substring(0, eq)] = word.Substring(eq + 1).Replace('_', ' ');
                    else words.Add(word.Replace('_', ' '));
                }
                try { Entry(words, keys, lots, households); }
                catch (Exception e) { throw new InvalidDataException(path + ":" + number + ": " + e.Message, e); }
            }
        }

        private static void Entry(List<string> w, Dictionary<string, string> k, Dictionary<string, Lot> lots, Dictionary<string, Household> households)
        {
            switch (w[0].ToLowerInvariant())
            {
                case "expansions":
                    foreach (string ep in w.Skip(1)) GameHost.Installed |= (ProductVersion)Enum.Parse(typeof(ProductVersion), ep, true);
                    break;
                case "content":
                    ulong instance = ulong.Parse(w[1].Replace("0x", ""), NumberStyles.HexNumber);
                    GameWorld.InstalledContent.Add(instance);
                    if (w.Count > 2) GameWorld.ContentClasses[instance] = ClassNamed(w[2]);
                    if (k.ContainsKey("presets")) GameWorld.ContentPresets[instance] = Int(k, "presets", 0);
                    break;
                case "locale":
                    GameHost.Locale = w[1];
                    break;
                case "time":
                    GameClock.Now = (Int(k, "day", 1) - 1) * GameClock.TicksPerDay + (long)(Float(k, "hour", 8f) * 60f * GameClock.TicksPerMinute);
                    if (k.ContainsKey("season")) GameHost.StartSeason = k["season"];
                    GameHost.DaysPerSeason = Int(k, "seasonDays", GameHost.DaysPerSeason);
                    Sims3.Gameplay.Seasons.SeasonsManager.Rain = (Sims3.Gameplay.Seasons.PrecipitationIntensity)Enum.Parse(typeof(Sims3.Gameplay.Seasons.PrecipitationIntensity), Get(k, "rain", "None"), true);
                    break;
                case "lot":
                    Lot lot = new Lot { Name = w[1], IsResidentialLot = Get(k, "kind", "residential") == "residential", Width = Float(k, "w", 30f), Depth = Float(k, "d", 30f) };
                    lot.Corner = new Vector3(Float(k, "x", 0f), 0f, Float(k, "z", 0f));
                    if (k.ContainsKey("description")) lot.Description = k["description"];
                    lot.LotId = (ulong)(LotManager.sLots.Count + 1);
                    LotManager.sLots[lot.LotId] = lot;
                    lots[lot.Name] = lot;
                    break;
                case "room":
                case "fence":
                    Lot owner = lots[w[1]];
                    float[] box = k["box"].Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    List<Lot.Room> boxes = w[0] == "fence" ? owner.Fences : owner.Rooms;
                    boxes.Add(new Lot.Room { Id = boxes.Count + 1, Name = w.Count > 2 ? w[2] : "", X0 = owner.Corner.x + box[0], Z0 = owner.Corner.z + box[1], X1 = owner.Corner.x + box[2], Z1 = owner.Corner.z + box[3] });
                    break;
                case "household":
                    Household household = new Household { Name = w[1], FamilyFunds = Int(k, "funds", 0) };
                    if (k.ContainsKey("lot")) household.LotHome = lots[k["lot"]];
                    if (w.Contains("active")) Household.ActiveHousehold = household;
                    households[household.Name] = household;
                    break;
                case "sim":
                    SimDescription description = new SimDescription { FirstName = w[1], LastName = w.Count > 2 ? w[2] : "" };
                    description.Age = (CASAgeGenderFlags)Enum.Parse(typeof(CASAgeGenderFlags), Get(k, "age", "Adult"), true);
                    description.Gender = (CASAgeGenderFlags)Enum.Parse(typeof(CASAgeGenderFlags), Get(k, "gender", "Male"), true);
                    if (k.ContainsKey("household")) households[k["household"]].Add(description);
                    Vector3 position = Position(k, lots);
                    if (k.ContainsKey("dead"))
                    {
                        SimDescription.DeathType type = (SimDescription.DeathType)Enum.Parse(typeof(SimDescription.DeathType), k["dead"], true);
                        description.SetDeathStyle(type, w.Contains("ghost"));
                        // A dead sim of a household (not a ghost) has left it; its grave remembers the household.
                        if (!w.Contains("ghost")) Urnstone.FinalizeSimDeath(description, null);
                        if (w.Contains("ghost")) { Sim ghost = new Sim(description); ghost.SetPosition(position); ghost.AddToWorld(); }
                        else Death.MakeGrave(description, position).ResourceKeyMadeFrom = k.ContainsKey("grave") ? GlobalFunctions.CreateProductKey(k["grave"], ProductVersion.BaseGame) : ResourceKey.kInvalidResourceKey;
                    }
                    else
                    {
                        Sim sim = new Sim(description);
                        sim.SetPosition(position);
                        sim.AddToWorld();
                        if (w.Contains("selected")) Sim.ActiveActor = sim;
                    }
                    // agesIn=<hours>: the sim's time in its age is up after that many game hours.
                    if (k.ContainsKey("agesIn")) Sims3.Gameplay.Utilities.AlarmManager.Global.AddAlarm(Float(k, "agesIn", 1f), Sims3.Gameplay.Utilities.TimeUnit.Hours, description.AgeUp, "Aging " + description.FullName, Sims3.Gameplay.Utilities.AlarmType.NeverPersisted, null);
                    break;
                case "part":
                    // A CAS part of the installed game: its name (its instance is the FNV-64 hash of the name unless id= says),
                    // body type, and the ages and genders it fits.
                    string partName = w[1].Replace(' ', '_');
                    ulong partId = k.ContainsKey("id") ? ulong.Parse(k["id"], CultureInfo.InvariantCulture) : PartNameHash(partName);
                    CASAgeGenderFlags fits = CASAgeGenderFlags.Human;
                    foreach (string flag in (Get(k, "ages", "") + "," + Get(k, "genders", "")).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        fits |= (CASAgeGenderFlags)Enum.Parse(typeof(CASAgeGenderFlags), flag, true);
                    CASPart.sCatalogue[partId] = new CASPart(new ResourceKey(partId, 0x034AEECBU, 0U), (BodyTypes)Enum.Parse(typeof(BodyTypes), k["body"], true), fits, ResourceKey.kInvalidResourceKey, partName);
                    break;
                case "object":
                    // By its class, or by the key of installed content (0x...: the object that content makes).
                    GameObject made = w[1].StartsWith("0x") ? (GameObject)GlobalFunctions.CreateObjectOutOfWorld(new ResourceKey(ulong.Parse(w[1].Substring(2), NumberStyles.HexNumber), 0x319E4F1DU, 0U))
                        : (GameObject)Activator.CreateInstance(ClassNamed(w[1]));
                    if (made is Sims3.Gameplay.Objects.CookingObjects.PreparedFood) ((Sims3.Gameplay.Objects.CookingObjects.PreparedFood)made).Key = Get(k, "recipe", null);
                    made.SetPosition(Position(k, lots));
                    made.AddToWorld();
                    break;
                case "leaves":
                    int[] tiles = k["box"].Split(',').Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    for (int x = tiles[0]; x < tiles[2]; x++)
                        for (int z = tiles[1]; z < tiles[3]; z++) World.SetLeaves(lots[w[1]].LotId, new LotLocation(x, z, 0, 0), true);
                    break;
                default:
                    throw new InvalidDataException("unknown entry " + w[0]);
            }
        }

        /// <summary>A game object class of the stand-in by its name (TV, Urnstone, ChessTable, ...).</summary>
        public static Type ClassNamed(string name)
        {
            Type type = typeof(GameObject).Assembly.GetTypes().FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase) && typeof(GameObject).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null) throw new InvalidDataException("no object class " + name);
            return type;
        }

        private static Vector3 Position(Dictionary<string, string> k, Dictionary<string, Lot> lots)
        {
            Lot lot = lots[k["lot"]];
            float[] at = Get(k, "at", "1,1").Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(lot.Corner.x + at[0], 0f, lot.Corner.z + at[1]);
        }

        private static ulong PartNameHash(string name)
        {
            ulong hash = 14695981039346656037UL;
            foreach (char c in name.ToLowerInvariant()) { hash *= 1099511628211UL; hash ^= (byte)c; }
            return hash;
        }

        private static string Get(Dictionary<string, string> k, string key, string def) { string v; return k.TryGetValue(key, out v) ? v : def; }
        private static int Int(Dictionary<string, string> k, string key, int def) { return int.Parse(Get(k, key, def.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture); }
        private static float Float(Dictionary<string, string> k, string key, float def) { return float.Parse(Get(k, key, def.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture); }
    }
}
