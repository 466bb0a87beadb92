// Stand-in for RuneheimCore's shared settings menu: it keeps the pages that mods add, and shows a
// page as text, a row a line.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace RuneheimCore
{
    public static class RhSettings
    {
        /// <summary>The menu's pages, as mods added them.</summary>
        public static readonly List<Page> Pages = new List<Page>();

        public static Page AddPage(string id, string title, string category, int order)
        {
            Page page = new Page(id, title);
            Pages.Add(page);
            return page;
        }

        public class Page
        {
            public readonly string Id;
            readonly string title;
            readonly List<Func<string>> rows = new List<Func<string>>();

            internal Page(string id, string title)
            {
                Id = id;
                this.title = title;
            }

            public void Info(string text)
            {
                rows.Add(() => text);
            }

            public void Section(string title)
            {
                rows.Add(() => "-- " + title);
            }

            public void Toggle(ConfigEntry<bool> entry, string label, string tip, Func<bool> enabled = null)
            {
                rows.Add(() => Row(label, entry.Value ? "on" : "off", enabled));
            }

            public void Slider(ConfigEntry<float> entry, string label, string tip, float min, float max,
                Func<float, string> format, Func<bool> enabled = null)
            {
                rows.Add(() => Row(label, format(entry.Value), enabled));
            }

            static string Row(string label, string value, Func<bool> enabled)
            {
                return label + ": " + value + (enabled != null && !enabled() ? " (greyed out)" : "");
            }

            /// <summary>The host's part: the page as the menu shows it now.</summary>
            public string Show()
            {
                List<string> lines = new List<string> { "== " + title };
                foreach (Func<string> row in rows) lines.Add(row());
                return string.Join(Environment.NewLine, lines);
            }
        }
    }
}
