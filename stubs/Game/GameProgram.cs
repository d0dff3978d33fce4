// Stand-in of the game program for the ZenneLor Afterlife mod: it loads the mod as the game does, builds a world from
// a world file, fires the world's load events and takes the player's commands, one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.Gameplay.CAS;
using Sims3.Gameplay.Core;
using Sims3.Gameplay.EventSystem;
using Sims3.Gameplay.Interactions;
using Sims3.Gameplay.Objects;
using Sims3.Gameplay.Utilities;
using Sims3.SimIFace;
using Sims3.SimIFace.CAS;

namespace Sims3.StandIn
{
    public class GameProgram
    {
        private readonly TextWriter mOut;
        private TextReader mIn;
        public bool Quit { get; private set; }

        public GameProgram(TextWriter output)
        {
            mOut = output;
            GameHost.Print = line => mOut.WriteLine(line);
            GameHost.Answer = (title, prompt, def) =>
            {
                mOut.Write("> ");
                // Any dialog the mod opens gets the next input line as its answer, trimmed, or
                // null before Run sets the input or once the input ends; its title, prompt and
                // default go unused and nothing is shown but "> ", unlike the game's dialogs,
                // which show their prompt to the player.
                string answer = mIn == null ? null : mIn.ReadLine();
                return answer == null ? null : answer.Trim();
            };
        }

        /// <summary>The game installs the mod package (its XML resources), then its tuning loader applies each tuning resource the package holds
        /// to the class whose full name hashes to its instance: setting the class's [Tunable] static fields runs its class constructor.</summary>
        public static int LoadMod(Assembly mod)
        {
            int count = 0;
            foreach (string name in mod.GetManifestResourceNames())
                using (StreamReader reader = new StreamReader(mod.GetManifestResourceStream(name)))
                    GameWorld.PackageXml[ResourceUtils.HashString64(name)] = reader.ReadToEnd();
            foreach (Type type in mod.GetTypes())
            {
                string xml;
                if (type.IsGenericTypeDefinition || !GameWorld.PackageXml.TryGetValue(ResourceUtils.HashString64(type.FullName), out xml)) continue;
                XElement tuning = XDocument.Parse(xml).Root.Element("Current_Tuning");
                bool applied = false;
                foreach (XElement entry in tuning == null ? Enumerable.Empty<XElement>() : tuning.Elements())
                {
                    FieldInfo field = type.GetField(entry.Name.LocalName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                    if (field == null || !field.IsDefined(typeof(TunableAttribute), false) || entry.Attribute("value") == null) continue;
                    field.SetValue(null, Convert.ChangeType(entry.Attribute("value").Value, field.FieldType, CultureInfo.InvariantCulture));
                    applied = true;
                }
                if (applied) count++;
            }
            return count;
        }

        /// <summary>Builds the world from the world file, then fires the preload and world-load events.</summary>
        public void LoadWorld(string path)
        {
            GameClock.Reset();
            GameWorld.Clear();
            WorldFile.Load(path);
            GameClock.AllowSleep(GameClock.TicksPerDay);
            LoadSaveManager.FirePreLoad();
            if (World.sOnWorldLoadFinishedEventHandler != null) GameHost.Guard("world load", () => World.sOnWorldLoadFinishedEventHandler(null, EventArgs.Empty));
            foreach (Sim sim in GameWorld.Sims()) EventTracker.SendEvent(EventTypeId.kSimInstantiated, null, sim);
            mOut.WriteLine("World loaded: " + LotManager.AllLots.Count() + " lots, " + GameWorld.Sims().Count() + " sims, " + SimClock.CurrentTime());
        }

        public void Run(TextReader input)
        {
            mIn = input;
            string line;
            while (!Quit && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                mOut.WriteLine("$ " + line);
                Execute(line);
            }
            if (!Quit) Execute("quit");
        }

        public void Execute(string line)
        {
            List<string> words = Split(line);
            string verb = words[0].ToLowerInvariant();
            GameClock.AllowSleep(GameClock.TicksPerDay);
            try
            {
                switch (verb)
                {
                    case "lots":
                        foreach (Lot lot in LotManager.AllLots)
                            mOut.WriteLine("  " + lot.Name + " (" + (lot.IsResidentialLot ? "residential" : "community") + ", id " + lot.LotId + ")" +
                                (lot.Household != null ? " home of " + lot.Household.Name + " (funds " + lot.Household.FamilyFunds + " §)" : "") +
                                (string.IsNullOrEmpty(lot.Description) ? "" : "\n    description: " + lot.Description.Replace("\n", "\n    ")));
                        break;
                    case "sims":
                        foreach (SimDescription d in SimDescription.GetAll())
                            mOut.WriteLine("  " + d.FullName + ": " + d.Age + " " + d.Gender + (d.Household != null ? ", " + d.Household.Name : "") +
                                (d.IsDead ? ", dead (" + d.DeathStyle + ")" : "") + (d.IsGhost ? ", ghost" : "") +
                                (d.CreatedSim != null && d.CreatedSim.InWorld ? ", at " + Where(d.CreatedSim) : ", not in the world"));
                        break;
                    case "objects":
                        Lot only = words.Count > 1 ? GameWorld.Find(Rest(words, 1)) as Lot : null;
                        foreach (GameObject o in GameWorld.Objects.Where(o => o.InWorld && !(o is Sim) && (only == null || o.LotCurrent == only)))
                            mOut.WriteLine("  " + GameWorld.Label(o) + " at " + Where(o) + Preset(o.DesignPreset));
                        break;
                    case "select":
                        Sim selected = Need<Sim>(words, 1);
                        if (!selected.IsSelectable) { mOut.WriteLine(selected.FullName + " cannot be selected"); break; }
                        Sim.ActiveActor = selected;
                        EventTracker.SendEvent(EventTypeId.kEventSimSelected, selected);
                        mOut.WriteLine("Selected " + selected.FullName);
                        break;
                    case "menu":
                        Sim actor = Need<Sim>(words, 1);
                        GameObject target = Need<GameObject>(words, 2);
                        foreach (KeyValuePair<string, InteractionObjectPair> entry in Menu(actor, target)) mOut.WriteLine("  " + entry.Key);
                        break;
                    case "do":
                        Do(Need<Sim>(words, 1), Need<GameObject>(words, 2), Rest(words, 3));
                        break;
                    case "wait":
                        float minutes = words.Count > 1 ? float.Parse(words[1], CultureInfo.InvariantCulture) : 60f;
                        // At a game speed (1, 2, 3) a game minute takes real time, as in the game: 1 s, 1/3 s, 1/10 s.
                        int speed = words.Count > 2 ? int.Parse(words[2], CultureInfo.InvariantCulture) : 0;
                        GameClock.RealMillisecondsPerMinute = speed == 1 ? 1000 : speed == 2 ? 333 : speed == 3 ? 100 : 0;
                        try { GameClock.Advance(SimClock.ConvertToTicks(minutes, TimeUnit.Minutes)); }
                        finally { GameClock.RealMillisecondsPerMinute = 0; }
                        mOut.WriteLine("Time: " + SimClock.CurrentTime());
                        break;
                    case "kill":
                        Sim dying = Need<Sim>(words, 1);
                        SimDescription.DeathType type = words.Count > 2 ? (SimDescription.DeathType)Enum.Parse(typeof(SimDescription.DeathType), words[2], true) : dying.SimDescription.Elder ? SimDescription.DeathType.OldAge : SimDescription.DeathType.Burn;
                        // As the game does it: the kill interaction is pushed on the sim and time passes until it ends.
                        InteractionInstance killing = dying.Kill(type) ? dying.InteractionQueue.InteractionList.FirstOrDefault(i => i is Urnstone.KillSim) : null;
                        for (int passed = 0; killing != null && passed < 24 * 60 && (dying.InteractionQueue.InteractionList.Contains(killing) || dying.InteractionQueue.IsRunning(killing, false)); passed++)
                            GameClock.Advance(GameClock.TicksPerMinute);
                        Urnstone grave = dying.SimDescription.IsDead ? Urnstone.FindGhostsGrave(dying.SimDescription) : null;
                        mOut.WriteLine(dying.SimDescription.FullName + (dying.SimDescription.IsDead ? " died (" + type + ")" : " did not die") + (grave != null ? "; grave " + GameWorld.Label(grave) + " at " + Where(grave) : ""));
                        break;
                    case "cheat":
                        mOut.WriteLine("Command result: " + CommandSystem.ExecuteCommandString(Rest(words, 1)));
                        break;
                    case "quit":
                        if (World.sOnWorldQuitEventHandler != null) GameHost.Guard("world quit", () => World.sOnWorldQuitEventHandler(null, EventArgs.Empty));
                        GameClock.Reset(); EventTracker.Clear(); // the world ends as the game ends it: its alarms, tasks and listeners go with it
                        Quit = true;
                        mOut.WriteLine("World quit.");
                        break;
                    default:
                        mOut.WriteLine("Commands: lots, sims, objects [lot], select <sim>, menu <sim> <target>, do <sim> <target> <menu entry>, wait <minutes> [speed 1|2|3], kill <sim> [death type], cheat <text>, quit");
                        break;
                }
            }
            catch (ArgumentException e) { mOut.WriteLine(e.Message); }
        }

        /// <summary>The mark after a greyed-out entry's name, before its tooltip: "name [greyed: tooltip]".</summary>
        public const string Greyed = " [greyed: ";

        /// <summary>The pie menu a player sees: path and name of each entry whose Test passes, and greyed, with its tooltip, each whose Test fails but gives one.</summary>
        public static List<KeyValuePair<string, InteractionObjectPair>> Menu(Sim actor, GameObject target)
        {
            List<KeyValuePair<string, InteractionObjectPair>> menu = new List<KeyValuePair<string, InteractionObjectPair>>();
            foreach (InteractionObjectPair pair in target.Interactions.ToList())
            {
                InteractionDefinition definition = pair.InteractionDefinition;
                if (definition == null) continue;
                InteractionInstanceParameters parameters = new InteractionInstanceParameters(pair, actor, new InteractionPriority(InteractionPriorityLevel.UserDirected), false, true);
                GreyedOutTooltipCallback tooltip = null;
                try
                {
                    bool passed = definition.Test(ref parameters, ref tooltip) == InteractionTestResult.Pass;
                    if (!passed && tooltip == null) continue;
                    List<string> path = new List<string>(definition.GetPathFor(actor));
                    path.Add(definition.GetNameFor(actor, target, pair));
                    menu.Add(new KeyValuePair<string, InteractionObjectPair>(string.Join(" › ", path) + (passed ? "" : Greyed + tooltip() + "]"), pair));
                }
                catch (Exception e) { GameHost.ScriptError("menu " + definition.GetType().FullName, e); }
            }
            return menu;
        }

        /// <summary>Runs a menu entry (its name, or its whole path) as the player's choice, letting time pass until it ends.</summary>
        public bool Do(Sim actor, GameObject target, string entry)
        {
            // The entry by its name (a greyed-out one only where no other of that name runs): a greyed-out one is refused with its tooltip.
            KeyValuePair<string, InteractionObjectPair> choice = Menu(actor, target).Where(e =>
            {
                string name = e.Key.Contains(Greyed) ? e.Key.Substring(0, e.Key.IndexOf(Greyed)) : e.Key;
                return string.Equals(name, entry, StringComparison.OrdinalIgnoreCase) || name.EndsWith("› " + entry, StringComparison.OrdinalIgnoreCase) || string.Equals(name.Split('›').Last().Trim(), entry, StringComparison.OrdinalIgnoreCase);
            }).OrderBy(e => e.Key.Contains(Greyed)).FirstOrDefault();
            if (choice.Value != null && choice.Key.Contains(Greyed))
            { int from = choice.Key.IndexOf(Greyed) + Greyed.Length; mOut.WriteLine("Greyed out: " + choice.Key.Substring(from, choice.Key.Length - from - 1)); return false; }
            if (choice.Value == null) { mOut.WriteLine("No such menu entry: " + entry); return false; }
            InteractionInstance instance = choice.Value.InteractionDefinition.CreateInstance(target, actor, new InteractionPriority(InteractionPriorityLevel.UserDirected), false, true);
            if (instance == null) { mOut.WriteLine("The entry made no interaction."); return false; }
            actor.InteractionQueue.Add(instance);
            // Time passes until the interaction ends, not to the end of that game minute: the player may act at once.
            if (actor.InteractionQueue.IsBusyWith(instance))
                GameClock.Advance(24 * 60 * GameClock.TicksPerMinute, () => !actor.InteractionQueue.IsBusyWith(instance));
            mOut.WriteLine("Done: " + choice.Key + " (" + SimClock.CurrentTime() + ")");
            return true;
        }

        /// <summary>An object's design: the index of its resource's colour preset, or that it has another design.</summary>
        private static string Preset(string preset)
        {
            if (preset == null) return "";
            System.Text.RegularExpressions.Match index = System.Text.RegularExpressions.Regex.Match(preset, "key=\"Index\" value=\"(\\d+)\"");
            return index.Success ? " preset " + index.Groups[1].Value : " (designed)";
        }

        private static string Where(GameObject o)
        {
            Lot lot = o.LotCurrent;
            return (lot != null ? lot.Name : "no lot") + " (" + o.Position.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " + o.Position.z.ToString("0.0", CultureInfo.InvariantCulture) + ")";
        }

        private static T Need<T>(List<string> words, int index) where T : GameObject
        {
            T found = index < words.Count ? GameWorld.Find(words[index]) as T : null;
            if (found == null) throw new ArgumentException("Not found: " + (index < words.Count ? words[index] : "(missing name)"));
            return found;
        }

        private static string Rest(List<string> words, int from) { return string.Join(" ", words.Skip(from)); }

        private static List<string> Split(string line)
        {
            List<string> words = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                int start = line[i] == '"' ? i + 1 : i;
                int end = line[i] == '"' ? line.IndexOf('"', start) : line.IndexOf(' ', start);
                if (end < 0) end = line.Length;
                words.Add(line.Substring(start, end - start));
                i = end + 1;
            }
            return words;
        }

        public static int Main(string[] args)
        {
            string world = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "world.txt");
            GameProgram game = new GameProgram(Console.Out);
            LoadMod(Assembly.Load("ZenneLor"));
            game.LoadWorld(world);
            game.Run(Console.In);
            return 0;
        }
    }
}
