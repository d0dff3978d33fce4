// Stand-in of The Sims 3's script API for the ZenneLor Afterlife mod: only what the mod calls.
// The player's side: notifications, message and input dialogs and pickers go through GameHost (printed, answered).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sims3.SimIFace;
using Sims3.StandIn;

namespace Sims3.UI
{
    public class ModalDialog
    {
        public enum PauseMode { NoPause, PauseTask, PauseSimulator, SemiModal, PauseTutorial }
    }

    public static class SimpleMessageDialog
    {
        public static void Show(string title, string message) { GameHost.Show("DIALOG", title + " — " + message); }
        /// <summary>
        /// The pause mode is ignored here and only the printed message is shown; in the game this
        /// argument sets whether the dialog pauses the simulation while it is open.
        /// </summary>
        public static void Show(string title, string message, ModalDialog.PauseMode pause) { Show(title, message); }
    }

    public static class StringInputDialog
    {
        /// <summary>The player's typed answer, or null when the dialog is cancelled.</summary>
        public static string Show(string title, string prompt, string defaultText) { return GameHost.Ask(title, prompt, defaultText); }
        /// <summary>
        /// The numbers-only flag and the pause mode are ignored, so any typed text comes back; in
        /// the game the flag limits the field to digits and the mode sets how the dialog pauses
        /// play.
        /// </summary>
        public static string Show(string title, string prompt, string defaultText, bool numbersOnly, ModalDialog.PauseMode pause) { return GameHost.Ask(title, prompt, defaultText); }
    }

    public class StyledNotification
    {
        public enum NotificationStyle { kGameMessagePositive, kGameMessageNegative, kSimTalking, kDebugAlert, kSystemMessage, kCelebrityUpdate }

        public class Format
        {
            public string mTNSText;
            public NotificationStyle mStyle;
            public Format(string text, NotificationStyle style) { mTNSText = text; mStyle = style; }
        }

        public static StyledNotification Show(Format format)
        {
            if (format == null) return null;
            GameHost.Show("NOTIFICATION", format.mTNSText);
            return new StyledNotification();
        }
    }

    public class ObjectPicker
    {
        public class HeaderInfo
        {
            public string Title, Tooltip;
            public int Width;
            public HeaderInfo(string title, string tooltip, int width) { Title = title; Tooltip = tooltip; Width = width; }
        }

        public class ColumnInfo
        {
            public virtual string Text { get { return ""; } }
        }

        public class TextColumn : ColumnInfo
        {
            private readonly string mText;
            public TextColumn(string text) { mText = text; }
            public override string Text { get { return mText; } }
        }

        public class RowInfo
        {
            public object Item;
            public List<ColumnInfo> ColumnInfo;
            public RowInfo(object item, List<ColumnInfo> columns) { Item = item; ColumnInfo = columns ?? new List<ColumnInfo>(); }
        }

        public class TabInfo
        {
            public string Icon, Label;
            public List<RowInfo> RowInfo;
            public TabInfo(string icon, string label, List<RowInfo> rows) { Icon = icon; Label = label; RowInfo = rows ?? new List<RowInfo>(); }
        }
    }

    public static class ObjectPickerDialog
    {
        /// <summary>Prints the rows, numbered; the player answers with row numbers (comma separated). Null when cancelled.</summary>
        public static List<ObjectPicker.RowInfo> Show(string title, string ok, string cancel, List<ObjectPicker.TabInfo> tabs, List<ObjectPicker.HeaderInfo> headers, int numSelectable)
        {
            List<ObjectPicker.RowInfo> rows = new List<ObjectPicker.RowInfo>();
            List<string> lines = new List<string>();
            if (headers != null && headers.Count > 0) lines.Add("   " + string.Join(" | ", headers.Select(h => h.Title)));
            foreach (ObjectPicker.TabInfo tab in tabs ?? new List<ObjectPicker.TabInfo>())
                foreach (ObjectPicker.RowInfo row in tab.RowInfo)
                {
                    rows.Add(row);
                    lines.Add(rows.Count + ". " + string.Join(" | ", row.ColumnInfo.Select(c => c == null ? "" : c.Text)));
                }
            GameHost.Show("PICKER", title + "\n" + string.Join("\n", lines));
            string answer = GameHost.Ask(title, ok + " (1-" + rows.Count + (numSelectable > 1 ? ", up to " + numSelectable : "") + ") / " + cancel, rows.Count > 0 ? "1" : "");
            if (string.IsNullOrEmpty(answer)) return null;
            List<ObjectPicker.RowInfo> picked = new List<ObjectPicker.RowInfo>();
            foreach (string part in answer.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int n;
                if (int.TryParse(part, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n >= 1 && n <= rows.Count && !picked.Contains(rows[n - 1])) picked.Add(rows[n - 1]);
                if (numSelectable > 0 && picked.Count >= numSelectable) break;
            }
            return picked.Count == 0 ? null : picked;
        }
    }

    public class UIImage
    {
        private static uint sNext = 1;
        public uint UIImageHandle { get; internal set; }
        public ResourceKey Key { get; private set; }
        internal UIImage(ResourceKey key) { Key = key; UIImageHandle = sNext++; }
    }

    /// <summary>Images load from resources that exist (installed content, pictures made in play).</summary>
    public static class UIManager
    {
        public static UIImage LoadUIImage(ResourceKey key) { return World.ResourceExists(key) ? new UIImage(key) : null; }
        public static UIImage GetThumbnailImage(ThumbnailKey key) { return ThumbnailManager.KeyExistsInDB(key) ? new UIImage(key.mDescKey) : null; }
        public static void DestroyUIImage(UIImage image) { if (image != null) image.UIImageHandle = 0; }
    }
}

namespace Sims3.UI.Hud
{
    [Flags]
    public enum OccultTypes : uint
    {
        None = 0, Mummy = 1, Frankenstein = 2, Vampire = 4, ImaginaryFriend = 8, Unicorn = 16, Genie = 32, Werewolf = 64,
        PlayableGhost = 128, Witch = 256, Fairy = 512, Robot = 1024, Mermaid = 2048, TimeTraveler = 4096, Alien = 8192
    }
}
