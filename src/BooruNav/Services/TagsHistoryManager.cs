/*
 * Keeps a per-device history of used tags for prefix lookups and persists it as JSON. Initialize
 * loads the history into State.TagsHistory and remembers the loaded JSON. Every other call does
 * nothing until then, and also whenever the device setting for tag history is off. Recording a tag
 * either adds a record and re-sorts the list by text, or updates the existing record's count and
 * time. SaveTagsHistory passes the last JSON to SettingsManager.TrySaving and keeps the text it
 * returns.
 */
using BooruNav.Models.TagsHistory;
using DalbeNia.Common.Enums;
using DalbeNia.Common.Services;
using DalbeNia.Booru.Enums;
using DalbeNia.Booru.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Console = DalbeNia.Common.Services.UnifiedConsole;

namespace BooruNav.Services
{
    static class TagsHistoryManager
    {
        /// <summary>
        /// The last loaded or saved JSON text; it goes to TrySaving with the history object on each
        /// save and is replaced by the result.
        /// </summary>
        static internal string Json { get; set; }
        static internal bool initialized;

        static internal async Task Initialize()
        {
            var tagsHistoryTuple = await SettingsManager.TryLoadingOrGetNew<TagsHistory>(AppFolder.Data, "TagsHistory.json");
            State.TagsHistory = tagsHistoryTuple.Object;
            Json = tagsHistoryTuple.Json;
            TagsHistoryManager.initialized = true;
        }
        static internal ObservableCollection<TagRecord> GetTagRecordsForInput(string userInput, int limit)
        {
            if (!initialized || !State.SettingsSet.DeviceSettings.UseTagsHistory)
                return new ObservableCollection<TagRecord>();
            // Input is trimmed and lower-cased before an ordinal prefix match, so only lower-case
            // stored texts can match. For example, " Blue" becomes "blue", which finds "blue eyes"
            // but not "Blue eyes".
            userInput = userInput.Trim().ToLower();
            if (string.IsNullOrEmpty(userInput))
                return new ObservableCollection<TagRecord>();
            return new ObservableCollection<TagRecord>(State.TagsHistory.TagRecords.Where(tr => tr.Text.StartsWith(userInput, StringComparison.Ordinal)).OrderBy(tr => tr.Text).Take(limit));
        }

        static internal void AddToUsageCountOf(TagReference tagReference)
        {
            if (!initialized || !State.SettingsSet.DeviceSettings.UseTagsHistory)
                return;
            // Finds a record whose text equals the composite text under string.Compare's
            // culture-aware comparison.
            var trx = State.TagsHistory.TagRecords.Where(tr => string.Compare(tr.Text, tagReference.CompositeText) == 0).OrderBy(tr => tr.Text).FirstOrDefault();
            if (trx == null)
            {
                State.TagsHistory.TagRecords.Add(new TagRecord() { TagType = tagReference.Type, Text = tagReference.CompositeText, UsageCount = 1, LastTimeUsed = DateTime.Now });
                // Re-sorting after each insert keeps the records in text order.
                State.TagsHistory.TagRecords.Sort(new Comparison<TagRecord>((a, b) => string.Compare(a.Text, b.Text)));
            }
            else
            {
                // The type is overwritten only when the new reference carries a flag other than
                // Raw, so a use as a plain Raw tag does not erase a known type.
                if ((tagReference.Type & ~TagType.Raw) != 0)
                    trx.TagType = tagReference.Type;
                trx.LastTimeUsed = DateTime.Now;
                trx.UsageCount++;
            }
            return;
        }

        static internal async Task SaveTagsHistory()
        {
            if (!initialized || !State.SettingsSet.DeviceSettings.UseTagsHistory)
                return;
            Json = await SettingsManager.TrySaving<TagsHistory>(State.TagsHistory, Json, AppFolder.Data, "TagsHistory.json");
        }
        class TagComparer : IComparer<TagRecord>
        {
            public int Compare(TagRecord a, TagRecord b)
            {
                return a.Text.CompareTo(b.Text);
            }
        }
    }
}
