// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: the game's side that the player sees.
// Notifications and dialogs reach the player here; the game program (or a test) prints them and answers.
using System;
using System.Collections.Generic;
using System.IO;

namespace Sims3.StandIn
{
    public static class GameHost
    {
        /// <summary>The working folder where export files (the mod's log) are written.</summary>
        public static string OutputFolder = Directory.GetCurrentDirectory();
        /// <summary>Everything the player was shown: notifications and dialogs, in order.</summary>
        public static readonly List<string> Shown = new List<string>();
        /// <summary>Prints what the player sees (the game program writes it to its output).</summary>
        public static Action<string> Print = delegate { };
        /// <summary>Answers a dialog: (title, prompt, default) gives the player's answer; null cancels.</summary>
        public static Func<string, string, string, string> Answer = (title, prompt, def) => def;
        /// <summary>Script errors caught by the game (as the game writes them to its script error log).</summary>
        public static readonly List<string> ScriptErrors = new List<string>();
        /// <summary>The game's locale (StringTable.GetLocale).</summary>
        public static string Locale = "en-US";
        /// <summary>The expansion packs installed (ProductVersion flags), from the world file.</summary>
        public static Sims3.SimIFace.ProductVersion Installed = Sims3.SimIFace.ProductVersion.BaseGame;
        /// <summary>The season at the start and the days each season lasts, from the world file.</summary>
        public static string StartSeason = "Summer";
        public static int DaysPerSeason = 7;

        public static void Show(string kind, string text)
        {
            string line = kind + ": " + text;
            Shown.Add(line);
            Print(line);
        }

        public static string Ask(string title, string prompt, string defaultText)
        {
            Show("DIALOG", title + " — " + prompt);
            string answer = Answer(title, prompt, defaultText);
            Print("ANSWER: " + (answer ?? "(cancel)"));
            return answer;
        }

        public static void Guard(string what, Action action)
        {
            try { action(); }
            catch (Sims3.SimIFace.ResetException) { }
            catch (Exception e) { ScriptError(what, e); }
        }

        public static void ScriptError(string what, Exception e)
        {
            string line = "script error in " + what + ": " + e.GetType().Name + ": " + e.Message;
            ScriptErrors.Add(line + "\n" + e.StackTrace);
            Print(line);
        }
    }
}
