// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// Design presets: a preset is the XML of its complates (<preset><complate name reskey><value key value/>...).
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using Sims3.Gameplay.Abstracts;
using Sims3.SimIFace;
using Sims3.StandIn;

namespace Sims3.Metadata
{
    public class Complate
    {
        public class Variable
        {
            public enum Types { Bool, Float, Int, String, Color, Vector, Key }
            public Types Type;
            public string Name;
            public string Value;
        }

        public string Name;
        public string ResKey;
        public Variable[] Variables;
        public uint SoundMaterial;

        /// <summary>The complates of a preset by name, in the preset's order (null if it is not a preset).</summary>
        internal static Dictionary<string, Complate> ParsePreset(string preset)
        {
            if (string.IsNullOrEmpty(preset)) return null;
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            try { doc.LoadXml(preset); } catch (XmlException) { return null; }
            Dictionary<string, Complate> result = new Dictionary<string, Complate>();
            foreach (XmlElement e in doc.GetElementsByTagName("complate"))
            {
                List<Variable> vars = new List<Variable>();
                foreach (XmlNode n in e.ChildNodes)
                {
                    XmlElement v = n as XmlElement;
                    if (v == null || v.Name != "value") continue;
                    string value = v.GetAttribute("value");
                    bool b;
                    vars.Add(new Variable { Name = v.GetAttribute("key"), Value = value, Type = bool.TryParse(value, out b) ? Variable.Types.Bool : value.StartsWith("key:") ? Variable.Types.Key : Variable.Types.String });
                }
                Complate c = new Complate { Name = e.GetAttribute("name"), ResKey = e.GetAttribute("reskey"), Variables = vars.ToArray() };
                if (!result.ContainsKey(c.Name)) result.Add(c.Name, c);
            }
            return result;
        }

        internal static string ToPreset(IEnumerable<Complate> complates)
        {
            StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<preset>\n");
            foreach (Complate c in complates)
            {
                sb.Append("  <complate name=\"").Append(Escape(c.Name)).Append("\" reskey=\"").Append(Escape(c.ResKey)).Append("\">\n");
                foreach (Variable v in c.Variables ?? new Variable[0])
                    sb.Append("    <value key=\"").Append(Escape(v.Name)).Append("\" value=\"").Append(Escape(v.Value)).Append("\"/>\n");
                sb.Append("  </complate>\n");
            }
            return sb.Append("</preset>").ToString();
        }

        private static string Escape(string s) { return System.Security.SecurityElement.Escape(s ?? ""); }

        /// <summary>The patterns (complates) of an object's current design.</summary>
        public static SortedList<string, Complate> ExtractPatterns(ObjectGuid id, SortedList<string, bool> visibility)
        {
            SortedList<string, Complate> result = new SortedList<string, Complate>();
            Dictionary<string, Complate> parsed = ParsePreset(ObjectDesigner.GetObjectDesignPreset(id));
            if (parsed != null) foreach (KeyValuePair<string, Complate> p in parsed) result[p.Key] = p.Value;
            return result;
        }

        /// <summary>A swap that applies the given patterns, or else the object's designed preset, to the object.</summary>
        public static DesignModeSwap SetupDesignSwap(ObjectGuid id, SortedList<string, Complate> patterns, bool unused, SortedList<string, bool> visibility)
        {
            if (!GameWorld.Objects.Exists(o => o.ObjectId == id && !o.HasBeenDestroyed)) return null;
            DesignModeSwap swap = new DesignModeSwap();
            swap.SetSourceObject(id);
            swap.mPreset = patterns != null && patterns.Count > 0 ? ToPreset(patterns.Values) : ObjectDesigner.GetObjectDesignPreset(id);
            return swap;
        }

        public static void SetupDesignSwap(DesignModeSwap swap, SortedList<string, Complate> patterns, string preset, bool unused, SortedList<string, bool> visibility)
        {
            if (swap != null) swap.mPreset = preset ?? (patterns == null ? null : ToPreset(patterns.Values));
        }
    }
}

namespace Sims3.SystemObjects
{
    public static class ResourceKeys { }
}
