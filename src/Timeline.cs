/*
 * Keeps an in-memory list of at most 80 time-stamped event strings, newest first.
 */
using System;
using System.Collections.Generic;

namespace TorriFen
{
    public static class Timeline
    {
        public static readonly List<string> Events = new List<string>();
        public static void Add(string s) { Events.Insert(0, string.Format("{0:h:mm:ss}  {1}", DateTime.Now, s)); if (Events.Count > 80) Events.RemoveAt(Events.Count - 1); }
    }
}
