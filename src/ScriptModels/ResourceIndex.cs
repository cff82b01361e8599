/*
 * Records named resources, each with a category, listed and selected flags, a target extension and
 * keyed channel settings. It then turns the selected resources into copies stamped with paths,
 * plus one RangeList of their active settings. AddEntry must run for a name before TryAddSetting
 * can attach settings to it. FindMatches reads the stored entries without changing them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using BlockModel;

namespace ScriptModels
{
    class ResourceIndex
    {
        public struct ChannelSetting
        {
            public bool IsActive;
            public UInt32 Offset;
            public UInt32 Size;
            public UInt32 FileOffset;
            public Boolean Flag;
        }

        public struct IndexEntry
        {
            public string Name;
            public string Category;
            public Boolean Listed;
            public Boolean Selected;
            public Dictionary<string, ChannelSetting> Settings;
            public string SourcePath;
            public string TargetPath, Extension;
        }

        /// <summary>
        /// Keyed by entry name; AddEntry throws on a duplicate name.
        /// </summary>
        private Dictionary<string, IndexEntry> entries;

        public Dictionary<string, IndexEntry> GetEntries() { return entries; }

        public ResourceIndex() { entries = new Dictionary<string, IndexEntry>(); }

        public void AddEntry(string name, string category, Boolean listed, Boolean selected, string extension)
        {
            if (entries.ContainsKey(name))
            {
                throw new Exception();
            }
            IndexEntry entry = new IndexEntry();
            entry.Name = name;
            entry.Category = category;
            entry.Listed = listed;
            entry.Selected = selected;
            entry.Settings = new Dictionary<string, ChannelSetting>();
            entry.SourcePath = null;
            entry.TargetPath = null;
            entry.Extension = extension;
            entries.Add(name, entry);
        }

        public Boolean TryAddSetting(string name, string key, UInt32 offset, UInt32 size, UInt32 fileOffset, Boolean isActive, Boolean flag)
        {
            // Returns false without changing anything when the name is unknown or the key is
            // already present.
            if (!entries.ContainsKey(name))
            {
                return false;
            }
            if (entries[name].Settings.ContainsKey(key))
            {
                return false;
            }
            ChannelSetting setting = new ChannelSetting();
            setting.Offset = offset;
            setting.Size = size;
            setting.FileOffset = fileOffset;
            setting.IsActive = isActive;
            setting.Flag = flag;
            // IndexEntry is a struct, so entries[name] is a copy, but Settings is a shared
            // dictionary reference, so the setting lands in the stored entry.
            entries[name].Settings.Add(key, setting);
            return true;
        }

        public void FindMatches(string path, out RangeList ranges, out List<IndexEntry> matches)
        {
            ranges = new RangeList();
            matches = new List<IndexEntry>();
            var allEntries = entries.Values.ToArray();
            for (int i = 0; i < allEntries.Length; i++)
            {
                // Unselected entries are skipped, and a selected entry that is not listed throws.
                if (!allEntries[i].Selected)
                {
                    continue;
                }
                if (!allEntries[i].Listed)
                {
                    throw new Exception();
                }
                // Only this copy gets the paths, so the stored entry keeps its null paths.
                IndexEntry entry = allEntries[i];
                entry.SourcePath = path;
                // For example, path dir\a.bin with extension hex gives dir\a.hex.
                entry.TargetPath = Path.ChangeExtension(path, entry.Extension);
                var keys = entry.Settings.Keys.ToArray();
                for (int k = 0; k < keys.Length; k++)
                {
                    string key = keys[k];
                    ChannelSetting setting = entry.Settings[key];
                    // Keys under this prefix insert with rejectOverlap, so they throw on any
                    // overlap with a stored range of the same flag.
                    Boolean isPatch = key.StartsWith("Program Files (PC - ENET_BIN)\\Flash\\Patch");
                    if (!setting.IsActive) { continue; }
                    // Value equals Offset, so start minus value is zero for every range here and
                    // the offset check never fails; ranges from all selected entries share this
                    // one list.
                    ranges.InsertRange(setting.Offset, setting.Size, setting.Offset, setting.Flag, isPatch);
                }
                matches.Add(entry);
            }
        }
    }
}
