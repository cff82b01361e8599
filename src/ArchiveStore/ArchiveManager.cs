/*
 * Keeps a set of named sections, each holding a ResourceIndex of folders and the block settings
 * inside them, and routes every query and change through them. Sections must be created with
 * AddEntry before folders or blocks can be added to them. Most folder and block updates search
 * every section for the folder name and change each match. Entries and settings are read, changed
 * and stored back under their keys. Most failures throw a bare Exception, though LookupRecords
 * returns empty results for an unknown section.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;

namespace ArchiveStore
{
	/// <summary>
	/// Section names are unique keys, but the same folder name may appear in several sections,
	/// which is why the folder-level methods scan them all.
	/// </summary>
	internal class ArchiveManager
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ArchiveManager()
		{
			this.indexes = new Dictionary<string, ScriptModels.ResourceIndex>();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddEntry(string sectionName)
		{
			// The loop body runs at most once, so this works as an if: a duplicate section name
			// falls through to the throw and leaves the existing index untouched.
			while (!this.indexes.ContainsKey(sectionName))
			{
				this.indexes[sectionName] = new ScriptModels.ResourceIndex();
				return;
			}
			throw new Exception();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Contains(string sectionName)
		{
			return this.indexes.ContainsKey(sectionName);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddFolder(string sectionName, string folderName, string folderCategory, bool isListed, bool isSelected, string fileExtension)
		{
			// An unknown section throws; a duplicate folder name inside an existing section is
			// left for ResourceIndex.AddEntry to handle.
			while (this.indexes.Keys.Contains(sectionName))
			{
				this.indexes[sectionName].AddEntry(folderName, folderCategory, isListed, isSelected, fileExtension);
				return;
			}
			throw new Exception();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteSegment(string sectionName, string folderName, string blockName, uint blockStart, uint length, uint blockFileOffset, bool isActive)
		{
			// The four Write methods differ only in the active flag and the last argument they
			// pass to TryAddSetting; each throws if the section is missing or the setting is
			// rejected.
			while (this.indexes.Keys.Contains(sectionName))
			{
				if (this.indexes[sectionName].TryAddSetting(folderName, blockName, blockStart, length, blockFileOffset, isActive, false))
				{
					return;
				}
				throw new Exception();
			}
			throw new Exception();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteBlock(string sectionName, string folderName, string blockName, uint blockStart, uint length, uint blockFileOffset)
		{
			// Always marks the block active and passes false as the last argument.
			while (this.indexes.Keys.Contains(sectionName))
			{
				if (this.indexes[sectionName].TryAddSetting(folderName, blockName, blockStart, length, blockFileOffset, true, false))
				{
					return;
				}
				throw new Exception();
			}
			throw new Exception();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteBlockVerified(string sectionName, string folderName, string blockName, uint blockStart, uint length, uint blockFileOffset, bool isActive)
		{
			// Same as WriteSegment except that true is passed as the last argument.
			while (this.indexes.Keys.Contains(sectionName))
			{
				if (this.indexes[sectionName].TryAddSetting(folderName, blockName, blockStart, length, blockFileOffset, isActive, true))
				{
					return;
				}
				throw new Exception();
			}
			throw new Exception();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteBlockForced(string sectionName, string folderName, string blockName, uint blockStart, uint length, uint blockFileOffset)
		{
			// Always active, with true as the last argument.
			while (this.indexes.Keys.Contains(sectionName))
			{
				if (this.indexes[sectionName].TryAddSetting(folderName, blockName, blockStart, length, blockFileOffset, true, true))
				{
					return;
				}
				throw new Exception();
			}
			throw new Exception();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void GetRange(string folderName, out uint rangeStart, out uint rangeLength)
		{
			rangeStart = 0U;
			rangeLength = 0U;
			// Starting at the extremes means any real block replaces them, and an untouched pair
			// (highest 0 below lowest MaxValue) signals that nothing was found.
			uint lowest = uint.MaxValue;
			uint highest = 0U;
			foreach (ScriptModels.ResourceIndex sectionIndex in this.indexes.Values)
			{
				if (!sectionIndex.GetEntries().ContainsKey(folderName))
				{
					continue;
				}
				foreach (ScriptModels.ResourceIndex.ChannelSetting blockSetting in sectionIndex.GetEntries()[folderName].Settings.Values)
				{
					// Zero-size blocks are skipped because their inclusive end, Offset minus one,
					// would not be a real byte.
					if (blockSetting.Size == 0U)
					{
						continue;
					}
					if (blockSetting.Offset < lowest)
					{
						lowest = blockSetting.Offset;
					}
					// Inclusive last byte: a block at 0x100 of size 0x10 ends at 0x10F. With a
					// second block at 0x200 of size 4 (end 0x203), the result is start 0x100 and
					// length 0x104.
					uint end = blockSetting.Offset + blockSetting.Size - 1U;
					if (end > highest)
					{
						highest = end;
					}
				}
			}
			// Thrown when the folder is in no section or all its blocks have size zero; a single
			// one-byte block at offset 0 still gives lowest equal to highest and passes.
			if (highest < lowest)
			{
				throw new Exception();
			}
			rangeStart = lowest;
			rangeLength = highest - lowest + 1U;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public uint GetRangeLength(string folderName)
		{
			// Only the length is returned; GetRange still throws if the folder has no sized
			// blocks.
			uint rangeLength = 0U;
			uint rangeStart;
			this.GetRange(folderName, out rangeStart, out rangeLength);
			return rangeLength;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string[] CollectNames(ref bool hasCategories, ref uint[] selectedIndexes)
		{
			// The first pass checks every entry, listed or not, so hasCategories can be true even
			// when no listed entry has a category.
			bool anyCategory = false;
			foreach (ScriptModels.ResourceIndex sectionIndex in this.indexes.Values)
			{
				foreach (ScriptModels.ResourceIndex.IndexEntry entry in sectionIndex.GetEntries().Values.ToArray<ScriptModels.ResourceIndex.IndexEntry>())
				{
					if (!string.IsNullOrEmpty(entry.Category))
					{
						anyCategory = true;
						break;
					}
				}
				if (anyCategory)
				{
					break;
				}
			}
			List<string> folderNames = new List<string>();
			List<uint> selectedIndexList = new List<uint>();
			uint listPosition = 0U;
			foreach (ScriptModels.ResourceIndex sectionIndex in this.indexes.Values)
			{
				foreach (ScriptModels.ResourceIndex.IndexEntry entry in sectionIndex.GetEntries().Values.ToArray<ScriptModels.ResourceIndex.IndexEntry>())
				{
					if (!entry.Listed)
					{
						continue;
					}
					// Names and categories are added as pairs, so the returned array has two
					// strings per listed entry, with an empty string for a missing category.
					folderNames.Add(entry.Name);
					if (string.IsNullOrEmpty(entry.Category))
					{
						folderNames.Add("");
					}
					else
					{
						folderNames.Add(entry.Category);
					}
					if (entry.Selected)
					{
						// The index counts listed entries, not array slots. With A listed and
						// selected, B not listed, and C listed and selected, the names are A, its
						// category, C, its category, and the indexes are 0 and 1.
						selectedIndexList.Add(listPosition);
					}
					listPosition += 1U;
				}
			}
			hasCategories = anyCategory;
			selectedIndexes = selectedIndexList.ToArray();
			return folderNames.ToArray();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ApplyFlags(bool isListed, bool isSelected)
		{
			while (true)
			{
				this.ApplyFlagsAll(isListed, isSelected, false);
				return;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ApplyFlagsAll(bool isListed, bool isSelected, bool applyToSettings)
		{
			// A folder may not be selected unless it is also listed; this is checked once before
			// any folder is changed.
			if (isSelected && !isListed)
			{
				throw new Exception();
			}
			foreach (ScriptModels.ResourceIndex sectionIndex in this.indexes.Values)
			{
				for (int i = 0;
				i < sectionIndex.GetEntries().Count;
				i++)
				{
					// The entry is read, changed and stored back under its key so that the
					// dictionary holds the new flags.
					string folderName = sectionIndex.GetEntries().Keys.ToArray<string>()[i];
					ScriptModels.ResourceIndex.IndexEntry folder = sectionIndex.GetEntries()[folderName];
					folder.Listed = isListed;
					folder.Selected = isSelected;
					sectionIndex.GetEntries()[folderName] = folder;
					if (applyToSettings)
					{
						// A snapshot of the keys is iterated so that assigning into Settings does
						// not disturb the enumeration; each block's active flag follows the
						// selection.
						foreach (string key in folder.Settings.Keys.ToArray<string>())
						{
							ScriptModels.ResourceIndex.ChannelSetting blockSetting = folder.Settings[key];
							blockSetting.IsActive = isSelected;
							folder.Settings[key] = blockSetting;
						}
					}
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetFolderFlags(string folderName, bool isListed, bool isSelected)
		{
			while (true)
			{
				this.ApplyFolderFlags(folderName, isListed, isSelected, false);
				break;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ApplyFolderFlags(string folderName, bool isListed, bool isSelected, bool applyToSettings)
		{
			if (isSelected && !isListed)
			{
				throw new Exception();
			}
			// Every section that has the folder is updated; the method throws only if none of them
			// has it.
			bool found = false;
			foreach (ScriptModels.ResourceIndex sectionIndex in this.indexes.Values)
			{
				if (!sectionIndex.GetEntries().ContainsKey(folderName))
				{
					continue;
				}
				ScriptModels.ResourceIndex.IndexEntry folder = sectionIndex.GetEntries()[folderName];
				folder.Listed = isListed;
				folder.Selected = isSelected;
				sectionIndex.GetEntries()[folderName] = folder;
				found = true;
				if (applyToSettings)
				{
					foreach (string key in folder.Settings.Keys.ToArray<string>())
					{
						ScriptModels.ResourceIndex.ChannelSetting blockSetting = folder.Settings[key];
						blockSetting.IsActive = isSelected;
						folder.Settings[key] = blockSetting;
					}
				}
			}
			if (!found)
			{
				throw new Exception();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ApplyPatch(string sectionName, string folderName, byte[] ecuData, byte fillValue, bool restrictAddresses, bool isSelected)
		{
			if (!this.indexes.Keys.Contains(sectionName))
			{
				throw new Exception();
			}
			ScriptModels.ResourceIndex.IndexEntry[] entries = this.indexes[sectionName].GetEntries().Values.ToArray<ScriptModels.ResourceIndex.IndexEntry>();
			for (int i = 0; i < entries.Length; i++)
			{
				ScriptModels.ResourceIndex.IndexEntry entry = entries[i];
				// A null or empty folderName processes every entry in the section.
				if (!string.IsNullOrEmpty(folderName) && folderName != entry.Name)
				{
					continue;
				}
				List<string> usedRecords = new List<string>();
				bool allUsed = true;
				foreach (string key in entry.Settings.Keys.ToArray<string>())
				{
					ScriptModels.ResourceIndex.ChannelSetting setting = entry.Settings[key];
					// Flagged settings and settings that run past the end of ecuData are skipped
					// and affect neither allUsed nor usedRecords.
					if (setting.Flag)
					{
						continue;
					}
					if (ecuData.Length < setting.FileOffset + setting.Size)
					{
						continue;
					}
					bool differs = false;
					// A setting counts as used when any of its bytes differs from fillValue. One
					// that holds only the fill value clears allUsed.
					for (uint byteIndex = 0U; byteIndex < setting.Size; byteIndex++)
					{
						if (fillValue != ecuData[setting.FileOffset + byteIndex])
						{
							differs = true;
							usedRecords.Add(key);
							break;
						}
					}
					if (!differs)
					{
						allUsed = false;
					}
				}
				// With restrictAddresses set, an entry is taken only if every checked setting
				// holds data. Otherwise one used setting is enough. Example: X holds data and Y is
				// all fill, so allUsed is false and usedRecords is [X]; restricted skips the
				// entry, unrestricted lists it and activates X. An entry with no checked settings
				// keeps allUsed true and is always taken.
				if (!allUsed && (restrictAddresses || usedRecords.Count == 0))
				{
					continue;
				}
				entry.Listed = true;
				entry.Selected = isSelected;
				this.indexes[sectionName].GetEntries()[entry.Name] = entry;
				// Only settings with data are switched on; settings already active are not turned
				// off here.
				foreach (string key in usedRecords)
				{
					ScriptModels.ResourceIndex.ChannelSetting setting = entry.Settings[key];
					setting.IsActive = true;
					entry.Settings[key] = setting;
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetRecordOffset(string folderName, string blockName, uint blockFileOffset)
		{
			// Every section holding both the folder and the block gets the new file offset; the
			// method throws only if none matched.
			bool found = false;
			using (Dictionary<string, ScriptModels.ResourceIndex>.ValueCollection.Enumerator enumerator = this.indexes.Values.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ScriptModels.ResourceIndex sectionIndex = enumerator.Current;
					if (sectionIndex.GetEntries().ContainsKey(folderName))
					{
						ScriptModels.ResourceIndex.IndexEntry folder = sectionIndex.GetEntries()[folderName];
						if (folder.Settings.ContainsKey(blockName))
						{
							ScriptModels.ResourceIndex.ChannelSetting blockSetting = folder.Settings[blockName];
							blockSetting.FileOffset = blockFileOffset;
							folder.Settings[blockName] = blockSetting;
							found = true;
						}
					}
				}
			}
			while (!found)
			{
				throw new Exception();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetRecordFlag(string folderName, string blockName, bool isActive)
		{
			// Same search as SetRecordOffset, but sets the active flag of each matching block.
			bool found = false;
			using (Dictionary<string, ScriptModels.ResourceIndex>.ValueCollection.Enumerator enumerator = this.indexes.Values.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ScriptModels.ResourceIndex sectionIndex = enumerator.Current;
					if (sectionIndex.GetEntries().ContainsKey(folderName))
					{
						ScriptModels.ResourceIndex.IndexEntry folder = sectionIndex.GetEntries()[folderName];
						if (folder.Settings.ContainsKey(blockName))
						{
							ScriptModels.ResourceIndex.ChannelSetting blockSetting = folder.Settings[blockName];
							blockSetting.IsActive = isActive;
							folder.Settings[blockName] = blockSetting;
							found = true;
						}
					}
				}
			}
			while (!found)
			{
				throw new Exception();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void MarkSelectedFolders(string[] selectedFolders)
		{
			foreach (ScriptModels.ResourceIndex sectionIndex in this.indexes.Values)
			{
				for (int i = 0;
				i < sectionIndex.GetEntries().Count;
				i++)
				{
					string folderName = sectionIndex.GetEntries().Keys.ToArray<string>()[i];
					ScriptModels.ResourceIndex.IndexEntry folder = sectionIndex.GetEntries()[folderName];
					// Membership is checked by exact, case-sensitive string match; folders not
					// named are deselected.
					bool selected = Enumerable.Contains<string>(selectedFolders, folderName);
					if (selected && !folder.Listed)
					{
						// Folders earlier in the scan keep their new selection when this throws.
						throw new Exception();
					}
					folder.Selected = selected;
					sectionIndex.GetEntries()[folderName] = folder;
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LookupRecords(string sectionName, string filePath, out BlockModel.RangeList ranges, out List<ScriptModels.ResourceIndex.IndexEntry> entries)
		{
			// An unknown section is not an error here: both outputs come back empty.
			if (!this.indexes.Keys.Contains(sectionName))
			{
				ranges = new BlockModel.RangeList();
				entries = new List<ScriptModels.ResourceIndex.IndexEntry>();
				return;
			}
			this.indexes[sectionName].FindMatches(filePath, out ranges, out entries);
		}

		private Dictionary<string, ScriptModels.ResourceIndex> indexes;
	}
}
