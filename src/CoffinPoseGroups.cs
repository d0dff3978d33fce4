/*
 * Maps eight age and sex group keys to Russian display labels and to built-in pose profiles. It
 * also stores and reads serialized per-group profiles in a string dictionary. Resolve tries a
 * stored record that parses first, then the built-in profile for the group, then a copy of the
 * caller's fallback or the default. Save stores only text that reads back through TryRead, so
 * Resolve can always parse what Save wrote.
 */
using System.Collections.Generic;

namespace ZenneLor
{
    internal static class CoffinPoseGroups
    {
        /// <summary>
        /// Keys, Labels and AuthorHeights are parallel arrays: Label and Author look up an index in
        /// Keys and use the same index in the other arrays.
        /// </summary>
        private static readonly string[] Keys = new string[] { "teen-female", "teen-male", "young-female", "young-male", "adult-female", "adult-male", "elder-female", "elder-male" };
        private static readonly string[] Labels = new string[] { "Девушка-подросток", "Юноша-подросток", "Молодая женщина", "Молодой мужчина", "Взрослая женщина", "Взрослый мужчина", "Пожилая женщина", "Пожилой мужчина" };
        private static readonly double[] AuthorHeights = new double[] { 0.15000152587890625, 0.09999847412109375, 0.049999237060546875, 0.09999847412109375, 0.09999847412109375, 0.09999847412109375, 0.060001373291015625, 0.0 };

        /// <summary>
        /// An out-of-range index gives an empty string instead of throwing.
        /// </summary>
        internal static string KeyAt(int index) { return index >= 0 && index < Keys.Length ? Keys[index] : ""; }
        /// <summary>
        /// An exact, case-sensitive match. An empty result marks an unknown key, and Save and
        /// Resolve use it as their validity check.
        /// </summary>
        internal static string Label(string key) { for (int i = 0; i < Keys.Length; i++) if (Keys[i] == key) return Labels[i]; return ""; }

        /// <summary>
        /// Builds a new profile on each call, so callers may change it freely. Only the second
        /// value varies by group, taken from AuthorHeights. MoveStep is 0.01 for index 7 and 0.05
        /// for the others. An unknown group returns null.
        /// </summary>
        internal static CoffinPoseProfile Author(string group)
        {
            for (int i = 0; i < Keys.Length; i++) if (Keys[i] == group) return new CoffinPoseProfile
            {
                Values = new double[] { 0.0, AuthorHeights[i], 0.0, 1.1920928955078125E-07, -1.86264514923096E-09, -0.9999998807907104, 0.06975647062063217, 0.9975640773773193, 7.450580596923828E-09, 0.9975639581680298, -0.06975647062063217, 2.0861625671386719E-07 },
                MoveStep = i == 7 ? 0.01 : 0.05, TurnStep = 1.0
            };
            return null;
        }

        internal static bool Save(Dictionary<string, string> records, string group, CoffinPoseProfile profile)
        {
            if (records == null || Label(group).Length == 0 || profile == null || !profile.IsValid()) return false;
            // Serializes the profile and parses it back before storing, so a record that cannot be
            // read never reaches the dictionary.
            string value = profile.Serialize(); CoffinPoseProfile check; if (!CoffinPoseProfile.TryRead(value, out check)) return false;
            records[group] = value; return true;
        }

        internal static CoffinPoseProfile Resolve(Dictionary<string, string> records, string group, CoffinPoseProfile fallback)
        {
            string value; CoffinPoseProfile profile;
            // A stored record is used only when the key is a known group and its text parses.
            if (Label(group).Length != 0 && records != null && records.TryGetValue(group, out value) && CoffinPoseProfile.TryRead(value, out profile)) return profile;
            profile = Author(group); if (profile != null) return profile;
            // The result is a copy, so the caller's fallback instance is never returned itself.
            return (fallback != null ? fallback : CoffinPoseProfile.Default()).Copy();
        }
    }
}
