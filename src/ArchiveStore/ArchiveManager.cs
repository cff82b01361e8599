using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;

namespace ArchiveStore
{
	internal class ArchiveManager
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public ArchiveManager()
		{
			this.indexes = new Dictionary<string, ScriptModels.ResourceIndex>();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddEntry(string ECUName)
		{
			while (!this.indexes.ContainsKey(ECUName))
			{
				this.indexes[ECUName] = new ScriptModels.ResourceIndex();
				return;
			}
			throw new Exception();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public bool Contains(string ECUName)
		{
			return this.indexes.ContainsKey(ECUName);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void AddFolder(string ECUName, string paramName, string dataname, bool isLibParam, bool isReadOnly, string paramCaption)
		{
			while (this.indexes.Keys.Contains(ECUName))
			{
				this.indexes[ECUName].AddEntry(paramName, dataname, isLibParam, isReadOnly, paramCaption);
				return;
			}
			throw new Exception();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteSegment(string ECUName, string paramName, string calibrationName, uint adress, uint length, uint setPoint, bool reload)
		{
			while (this.indexes.Keys.Contains(ECUName))
			{
				if (this.indexes[ECUName].TryAddSetting(paramName, calibrationName, adress, length, setPoint, reload, false))
				{
					return;
				}
				throw new Exception();
			}
			throw new Exception();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteBlock(string ECUName, string paramName, string calibrationName, uint adress, uint length, uint setPoint)
		{
			while (this.indexes.Keys.Contains(ECUName))
			{
				if (this.indexes[ECUName].TryAddSetting(paramName, calibrationName, adress, length, setPoint, true, false))
				{
					return;
				}
				throw new Exception();
			}
			throw new Exception();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteBlockVerified(string ECUName, string paramName, string calibrationName, uint adress, uint length, uint setPoint, bool reload)
		{
			while (this.indexes.Keys.Contains(ECUName))
			{
				if (this.indexes[ECUName].TryAddSetting(paramName, calibrationName, adress, length, setPoint, reload, true))
				{
					return;
				}
				throw new Exception();
			}
			throw new Exception();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void WriteBlockForced(string ECUName, string paramName, string calibrationName, uint adress, uint length, uint setPoint)
		{
			while (this.indexes.Keys.Contains(ECUName))
			{
				if (this.indexes[ECUName].TryAddSetting(paramName, calibrationName, adress, length, setPoint, true, true))
				{
					return;
				}
				throw new Exception();
			}
			throw new Exception();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void GetRange(string ECUName, out uint ecuRangeBegin, out uint ecuRangeLength)
		{
			ecuRangeBegin = 0U;
			ecuRangeLength = 0U;
			uint num = uint.MaxValue;
			uint num2 = 0U;
			foreach (ScriptModels.ResourceIndex ecConfigurator in this.indexes.Values)
			{
				if (!ecConfigurator.GetEntries().ContainsKey(ECUName))
				{
					continue;
				}
				foreach (ScriptModels.ResourceIndex.ChannelSetting value in ecConfigurator.GetEntries()[ECUName].Settings.Values)
				{
					if (value.Size == 0U)
					{
						continue;
					}
					if (value.Offset < num)
					{
						num = value.Offset;
					}
					uint end = value.Offset + value.Size - 1U;
					if (end > num2)
					{
						num2 = end;
					}
				}
			}
			if (num2 < num)
			{
				throw new Exception();
			}
			ecuRangeBegin = num;
			ecuRangeLength = num2 - num + 1U;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public uint GetRangeLength(string ECUName)
		{
			uint num = 0U;
			uint result;
			this.GetRange(ECUName, out result, out num);
			return num;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public string[] CollectNames(ref bool hasCategories, ref uint[] cachedIndexes)
		{
			bool flag = false;
			foreach (ScriptModels.ResourceIndex ecConfigurator in this.indexes.Values)
			{
				foreach (ScriptModels.ResourceIndex.IndexEntry entry in ecConfigurator.GetEntries().Values.ToArray<ScriptModels.ResourceIndex.IndexEntry>())
				{
					if (!string.IsNullOrEmpty(entry.Category))
					{
						flag = true;
						break;
					}
				}
				if (flag)
				{
					break;
				}
			}
			List<string> list = new List<string>();
			List<uint> list2 = new List<uint>();
			uint num = 0U;
			foreach (ScriptModels.ResourceIndex ecConfigurator in this.indexes.Values)
			{
				foreach (ScriptModels.ResourceIndex.IndexEntry entry in ecConfigurator.GetEntries().Values.ToArray<ScriptModels.ResourceIndex.IndexEntry>())
				{
					if (!entry.Exported)
					{
						continue;
					}
					list.Add(entry.Name);
					if (string.IsNullOrEmpty(entry.Category))
					{
						list.Add("");
					}
					else
					{
						list.Add(entry.Category);
					}
					if (entry.Cached)
					{
						list2.Add(num);
					}
					num += 1U;
				}
			}
			hasCategories = flag;
			cachedIndexes = list2.ToArray();
			return list.ToArray();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ApplyFlags(bool Set, bool scaleModelMode)
		{
			while (true)
			{
				this.ApplyFlagsAll(Set, scaleModelMode, false);
				return;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ApplyFlagsAll(bool Set, bool scaleModelMode, bool applyToSettings)
		{
			if (scaleModelMode && !Set)
			{
				throw new Exception();
			}
			foreach (ScriptModels.ResourceIndex ecConfigurator in this.indexes.Values)
			{
				for (int i = 0;
				i < ecConfigurator.GetEntries().Count;
				i++)
				{
					string text = ecConfigurator.GetEntries().Keys.ToArray<string>()[i];
					ScriptModels.ResourceIndex.IndexEntry value = ecConfigurator.GetEntries()[text];
					value.Exported = Set;
					value.Cached = scaleModelMode;
					ecConfigurator.GetEntries()[text] = value;
					if (applyToSettings)
					{
						foreach (string key in value.Settings.Keys.ToArray<string>())
						{
							ScriptModels.ResourceIndex.ChannelSetting value2 = value.Settings[key];
							value2.IsActive = scaleModelMode;
							value.Settings[key] = value2;
						}
					}
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetFolderFlags(string ECUName, bool Set, bool scaleModelMode)
		{
			while (true)
			{
				this.ApplyFolderFlags(ECUName, Set, scaleModelMode, false);
				break;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ApplyFolderFlags(string ECUName, bool Set, bool scaleModelMode, bool applyToSettings)
		{
			if (scaleModelMode && !Set)
			{
				throw new Exception();
			}
			bool found = false;
			foreach (ScriptModels.ResourceIndex ecConfigurator in this.indexes.Values)
			{
				if (!ecConfigurator.GetEntries().ContainsKey(ECUName))
				{
					continue;
				}
				ScriptModels.ResourceIndex.IndexEntry value = ecConfigurator.GetEntries()[ECUName];
				value.Exported = Set;
				value.Cached = scaleModelMode;
				ecConfigurator.GetEntries()[ECUName] = value;
				found = true;
				if (applyToSettings)
				{
					foreach (string key in value.Settings.Keys.ToArray<string>())
					{
						ScriptModels.ResourceIndex.ChannelSetting value2 = value.Settings[key];
						value2.IsActive = scaleModelMode;
						value.Settings[key] = value2;
					}
				}
			}
			if (!found)
			{
				throw new Exception();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void ApplyPatch(string ECUName, string ECUGroup, byte[] ecuData, byte fillValue, bool restrictAddresses, bool scaleModelMode)
		{
			if (!this.indexes.Keys.Contains(ECUName))
			{
				throw new Exception();
			}
			ScriptModels.ResourceIndex.IndexEntry[] entries = this.indexes[ECUName].GetEntries().Values.ToArray<ScriptModels.ResourceIndex.IndexEntry>();
			for (int i = 0; i < entries.Length; i++)
			{
				ScriptModels.ResourceIndex.IndexEntry entry = entries[i];
				if (!string.IsNullOrEmpty(ECUGroup) && ECUGroup != entry.Name)
				{
					continue;
				}
				List<string> list = new List<string>();
				bool allUsed = true;
				foreach (string key in entry.Settings.Keys.ToArray<string>())
				{
					ScriptModels.ResourceIndex.ChannelSetting setting = entry.Settings[key];
					if (setting.Flag)
					{
						continue;
					}
					if (ecuData.Length < setting.Stride + setting.Size)
					{
						continue;
					}
					bool differs = false;
					for (uint num = 0U; num < setting.Size; num++)
					{
						if (fillValue != ecuData[setting.Stride + num])
						{
							differs = true;
							list.Add(key);
							break;
						}
					}
					if (!differs)
					{
						allUsed = false;
					}
				}
				if (!allUsed && (restrictAddresses || list.Count == 0))
				{
					continue;
				}
				ScriptModels.ResourceIndex.IndexEntry value = entry;
				value.Exported = true;
				value.Cached = scaleModelMode;
				this.indexes[ECUName].GetEntries()[entry.Name] = value;
				foreach (string key in list)
				{
					ScriptModels.ResourceIndex.ChannelSetting setting = entry.Settings[key];
					setting.IsActive = true;
					entry.Settings[key] = setting;
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetRecordOffset(string ECUName, string ECUGroup, uint RAMLength)
		{
			bool flag = false;
			using (Dictionary<string, ScriptModels.ResourceIndex>.ValueCollection.Enumerator enumerator = this.indexes.Values.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ScriptModels.ResourceIndex ecConfigurator = enumerator.Current;
					bool flag2 = ecConfigurator.GetEntries().ContainsKey(ECUName);
					if (flag2)
					{
						ScriptModels.ResourceIndex.IndexEntry value = ecConfigurator.GetEntries()[ECUName];
						bool flag3 = value.Settings.ContainsKey(ECUGroup);
						if (flag3)
						{
							ScriptModels.ResourceIndex.ChannelSetting value2 = value.Settings[ECUGroup];
							value2.Stride = RAMLength;
							value.Settings[ECUGroup] = value2;
							flag = true;
						}
					}
				}
			}
			while (!flag)
			{
				throw new Exception();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void SetRecordFlag(string ECUName, string ECUGroup, bool restrictAddresses)
		{
			bool flag = false;
			using (Dictionary<string, ScriptModels.ResourceIndex>.ValueCollection.Enumerator enumerator = this.indexes.Values.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ScriptModels.ResourceIndex ecConfigurator = enumerator.Current;
					bool flag2 = ecConfigurator.GetEntries().ContainsKey(ECUName);
					if (flag2)
					{
						ScriptModels.ResourceIndex.IndexEntry value = ecConfigurator.GetEntries()[ECUName];
						bool flag3 = value.Settings.ContainsKey(ECUGroup);
						if (flag3)
						{
							ScriptModels.ResourceIndex.ChannelSetting value2 = value.Settings[ECUGroup];
							value2.IsActive = restrictAddresses;
							value.Settings[ECUGroup] = value2;
							flag = true;
						}
					}
				}
			}
			while (!flag)
			{
				throw new Exception();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void MarkSelectedFolders(string[] useAddresses)
		{
			foreach (ScriptModels.ResourceIndex ecConfigurator in this.indexes.Values)
			{
				for (int i = 0;
				i < ecConfigurator.GetEntries().Count;
				i++)
				{
					string key = ecConfigurator.GetEntries().Keys.ToArray<string>()[i];
					ScriptModels.ResourceIndex.IndexEntry value = ecConfigurator.GetEntries()[key];
					bool selected = Enumerable.Contains<string>(useAddresses, key);
					if (selected && !value.Exported)
					{
						throw new Exception();
					}
					value.Cached = selected;
					ecConfigurator.GetEntries()[key] = value;
				}
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public void LookupRecords(string ECUName, string ECUGroup, out BlockModel.RangeList ranges, out List<ScriptModels.ResourceIndex.IndexEntry> calibrSet)
		{
			if (!this.indexes.Keys.Contains(ECUName))
			{
				ranges = new BlockModel.RangeList();
				calibrSet = new List<ScriptModels.ResourceIndex.IndexEntry>();
				return;
			}
			this.indexes[ECUName].FindMatches(ECUGroup, out ranges, out calibrSet);
		}

		private Dictionary<string, ScriptModels.ResourceIndex> indexes;
	}
}
