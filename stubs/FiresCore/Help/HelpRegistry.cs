// Stand-in for FiresCore.Help.HelpRegistry (FiresUnifiedCore): the shared help book. Mods register
// pages (plugin id, category, title, order, builder, admin-only); the host lists and renders them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FiresCore.Help
{
    public sealed class HelpPage
    {
        internal HelpPage(string pluginId, string category, string title, int order, Action<HelpContentWriter> build, bool adminOnly)
        {
            PluginId = pluginId;
            Category = category;
            Title = title;
            Order = order;
            Build = build;
            AdminOnly = adminOnly;
        }

        public string PluginId { get; }

        /// <summary>Grouping inside the plugin's part of the book; empty = the plugin's own section.</summary>
        public string Category { get; }

        public string Title { get; }

        public int Order { get; }

        public bool AdminOnly { get; }

        public Action<HelpContentWriter> Build { get; }

        /// <summary>Runs the builder and returns the page as text (built each time, as when opened).</summary>
        public string Render()
        {
            var writer = new HelpContentWriter();
            Build?.Invoke(writer);
            return writer.ToString();
        }

        public override string ToString()
        {
            return PluginId + " / " + Title + (AdminOnly ? " (admin)" : string.Empty);
        }
    }

    public static class HelpRegistry
    {
        private static readonly List<HelpPage> s_Pages = new List<HelpPage>();

        /// <summary>Adds a page; the same plugin id + title again replaces the earlier page.</summary>
        public static void RegisterSection(string pluginId, string category, string title, int order, Action<HelpContentWriter> build, bool adminOnly)
        {
            if (string.IsNullOrEmpty(pluginId)) throw new ArgumentException("plugin id is required", nameof(pluginId));
            if (string.IsNullOrEmpty(title)) throw new ArgumentException("title is required", nameof(title));
            if (build == null) throw new ArgumentNullException(nameof(build));
            lock (s_Pages)
            {
                s_Pages.RemoveAll(p => p.PluginId == pluginId && p.Title == title);
                s_Pages.Add(new HelpPage(pluginId, category ?? string.Empty, title, order, build, adminOnly));
            }
        }

        /// <summary>Every page, by plugin id, then order, then title.</summary>
        public static IReadOnlyList<HelpPage> Pages
        {
            get
            {
                lock (s_Pages)
                {
                    return s_Pages.OrderBy(p => p.PluginId, StringComparer.Ordinal).ThenBy(p => p.Order).ThenBy(p => p.Title, StringComparer.Ordinal).ToList();
                }
            }
        }

        public static IReadOnlyList<string> PluginIds => Pages.Select(p => p.PluginId).Distinct().ToList();

        public static IReadOnlyList<HelpPage> GetPages(string pluginId, bool includeAdmin = true)
        {
            return Pages.Where(p => p.PluginId == pluginId && (includeAdmin || !p.AdminOnly)).ToList();
        }

        /// <summary>The page with this title (case-insensitive), or null.</summary>
        public static HelpPage Find(string pluginId, string title)
        {
            return Pages.FirstOrDefault(p => p.PluginId == pluginId && string.Equals(p.Title, title, StringComparison.OrdinalIgnoreCase));
        }

        public static void Unregister(string pluginId)
        {
            lock (s_Pages) s_Pages.RemoveAll(p => p.PluginId == pluginId);
        }
    }
}
