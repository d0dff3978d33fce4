using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sims3.Gameplay.Abstracts;
using Sims3.Gameplay.Actors;
using Sims3.StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZenneLor.Tests;

/// <summary>The mod started as the game starts it, on the shipped world (or an edited copy), through the game program.</summary>
public sealed class Play : IDisposable
{
    private static bool sModLoaded;
    public readonly StringWriter Output = new StringWriter();
    public readonly GameProgram Game;
    public readonly string Folder;
    public readonly Queue<string> Answers = new Queue<string>();

    public Play(Func<string, string> editWorld = null)
    {
        Folder = Directory.CreateTempSubdirectory("afterlife").FullName;
        GameHost.OutputFolder = Folder;
        GameHost.Shown.Clear();
        GameHost.ScriptErrors.Clear();
        Game = new GameProgram(Output);
        GameHost.Answer = (title, prompt, def) => Answers.Count > 0 ? Answers.Dequeue() : def;
        if (!sModLoaded) { GameProgram.LoadMod(typeof(Bootstrap).Assembly); sModLoaded = true; }
        string world = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "world.txt"));
        string path = Path.Combine(Folder, "world.txt");
        File.WriteAllText(path, editWorld == null ? world : editWorld(world));
        Game.LoadWorld(path);
    }

    public Sim Sim(string name) { return (Sim)GameWorld.Find(name); }

    /// <summary>The grave of a dead sim, by first name (Cornelia's is of the Goth household).</summary>
    public static Sims3.Gameplay.Objects.Urnstone Grave(string firstName = "Cornelia")
    {
        return GameWorld.Objects.OfType<Sims3.Gameplay.Objects.Urnstone>().FirstOrDefault(u => u.InWorld && !u.HasBeenDestroyed && u.DeadSimsDescription != null && u.DeadSimsDescription.FirstName == firstName);
    }
    public GameObject Obj(string name) { return GameWorld.Find(name); }
    public T First<T>() where T : GameObject { return GameWorld.Objects.OfType<T>().First(o => o.InWorld && !o.HasBeenDestroyed); }

    public List<string> Menu(string actor, GameObject target) { return GameProgram.Menu(Sim(actor), target).Select(e => e.Key).ToList(); }
    public List<string> Menu(string actor, string target) { return Menu(actor, Obj(target)); }
    public bool Do(string actor, GameObject target, string entry) { return Game.Do(Sim(actor), target, entry); }
    public bool Do(string actor, string target, string entry) { return Do(actor, Obj(target), entry); }
    public void Run(string command) { Game.Execute(command); }

    /// <summary>The town's cemetery setup (which the mod keeps across worlds) cleared through the mod's own menu; diagnostics on.</summary>
    public void ResetTown()
    {
        Run("cheat Afterlife on");
        Answers.Enqueue("СБРОСИТЬ");
        Do("Gunther", "Gunther", "Начать настройку города с нуля...");
    }
    public void Wait(float minutes) { Game.Execute("wait " + minutes.ToString(System.Globalization.CultureInfo.InvariantCulture)); }

    /// <summary>The mod's log file, as written so far.</summary>
    public string Log
    {
        get
        {
            foreach (string file in Directory.GetFiles(Folder, "Afterlife__2*"))
                using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream))
                {
                    string text = reader.ReadToEnd();
                    if (text.Contains("AFTERLIFE LOG READY")) return text;
                }
            return "";
        }
    }

    public string Shown { get { return string.Join("\n", GameHost.Shown); } }

    /// <summary>Quits the world; a script error that the game caught meanwhile (in an alarm, a task, an interaction, ...) fails the test.</summary>
    public void Dispose()
    {
        if (!Game.Quit) Game.Execute("quit");
        Assert.True(GameHost.ScriptErrors.Count == 0, "script errors:\n" + string.Join("\n", GameHost.ScriptErrors));
    }
}
