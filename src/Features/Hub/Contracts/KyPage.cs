/*
 * Page description that mod code fills in. Section appends a new KySection and returns it so rows
 * can be added to it, and Sections exposes the sections in the order they were created.
 */
using System.Collections.Generic;
using FenriRo.Common;

namespace FenriRo.Features.Hub.Contracts
{
    public sealed class KyPage
    {
        private readonly List<KySection> _sections = new List<KySection>();

        public KyPage()
        {
            ModLog.Every("KyPage.KyPage:28", 2d, "KyPage.KyPage");
        }

        /// <summary>
        /// Public field with no checks of its own; it starts as an empty string.
        /// </summary>
        public string State = "";

        public IReadOnlyList<KySection> Sections { get { return _sections; } }

        public KySection Section(string title)
        {
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KyPage.Section(title=" + global::FenriRo.Core.CoreLog.Shown(title) + ")");
            }
            KySection section = new KySection(title);
            _sections.Add(section);
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KyPage.Section: returns " + global::FenriRo.Core.CoreLog.Shown(section) + " (line 34)");
            }
            return section;
        }
    }
}
