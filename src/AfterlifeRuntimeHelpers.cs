/*
 * Converts text into a null-terminated char buffer that keeps printable ASCII, CR, LF and tab and
 * escapes every other char, and gathers interaction objects into a list without reference
 * duplicates.
 */
using System.Collections.Generic;

namespace ZenneLor
{
    internal static class AfterlifeRuntimeHelpers
    {
        internal static char[] NativeTextBuffer(string text)
        {
            if (text == null) text = string.Empty;
            int count = 0;
            for (int i = 0; i < text.Length; i++)
                count += (text[i] >= ' ' && text[i] <= '~') ||
                    (text[i] == '\r' || text[i] == '\n' || text[i] == '\t') ? 1 : 6;
            char[] buffer = new char[count + 1];
            int p = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if ((c >= ' ' && c <= '~') || c == '\r' || c == '\n' || c == '\t')
                    buffer[p++] = c;
                else
                {
                    buffer[p++] = '\\';
                    buffer[p++] = 'u';
                    buffer[p++] = "0123456789ABCDEF"[(c >> 12) & 15];
                    buffer[p++] = "0123456789ABCDEF"[(c >> 8) & 15];
                    buffer[p++] = "0123456789ABCDEF"[(c >> 4) & 15];
                    buffer[p++] = "0123456789ABCDEF"[c & 15];
                }
            }
            buffer[p] = '\0';
            return buffer;
        }

        /// <summary>
        /// Order is current, transition, running, then pending; nulls are skipped, and an object
        /// already added by reference is not added again.
        /// </summary>
        internal static List<T> InteractionSnapshot<T>(IEnumerable<T> pending,
            IEnumerable<T> running, T current, T transition) where T : class
        {
            List<T> result = new List<T>();
            AddIdentity(result, current);
            AddIdentity(result, transition);
            if (running != null) foreach (T item in running) AddIdentity(result, item);
            if (pending != null) foreach (T item in pending) AddIdentity(result, item);
            return result;
        }

        private static void AddIdentity<T>(List<T> result, T item) where T : class
        {
            if (item == null) return;
            for (int i = 0; i < result.Count; i++)
                if (object.ReferenceEquals(result[i], item)) return;
            result.Add(item);
        }
    }
}
