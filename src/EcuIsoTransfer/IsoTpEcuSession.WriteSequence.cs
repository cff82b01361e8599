namespace EcuIsoTransfer
{
    internal partial class IsoTpEcuSession : RallaRix.ECUHelper
    {
        // Write sequence of the selected blocks: the blocks' data from the file, each block erased and
        // written in pieces of at most eraseBlockSize and writeBlockSize bytes, then the ECU is reset.
        private bool AppendWriteBlocks(ref System.Collections.Generic.List<CarExchangeStorageLib.IExchangeStorage> esData, ArchiveStore.ArchiveManager archive, string fileName, string section, uint eraseBlockSize, uint writeBlockSize)
        {
            BlockModel.RangeList rangeList = null;
            System.Collections.Generic.List<ScriptModels.ResourceIndex.IndexEntry> entries = null;
            archive.LookupRecords(section, fileName, out rangeList, out entries);
            if (0 >= rangeList.ranges.Count && 0 >= entries.Count)
            {
                return true;
            }
            CarExchangeStorageLib.IExchangeStorage storage = new CarExchangeStorageLib.CoExchangeStorageClass();
            esData.Add(storage);
            if (!scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(354)))
            {
                return false;
            }
            if (0 < entries.Count)
            {
                if (!scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(414) + section + StringTable.StringTable.Resolve(450)))
                {
                    return false;
                }
                foreach (ScriptModels.ResourceIndex.IndexEntry entry in entries)
                {
                    foreach (ScriptModels.ResourceIndex.ChannelSetting setting in entry.Settings.Values)
                    {
                        if (!scriptLoader.ExportScriptToStorage(storage, string.Format(StringTable.StringTable.Resolve(414) + section + StringTable.StringTable.Resolve(1960), entry.SourcePath.Replace(StringTable.StringTable.Resolve(1512), StringTable.StringTable.Resolve(1518)), setting.FileOffset, setting.Size, setting.Offset)))
                        {
                            return false;
                        }
                    }
                }
            }
            foreach (BlockModel.RangeList.RangeEntry range in rangeList.ranges)
            {
                for (uint offset = 0u; offset < range.Length; offset += eraseBlockSize)
                {
                    uint length = range.Length - offset < eraseBlockSize ? range.Length - offset : eraseBlockSize;
                    if (!scriptLoader.ExportScriptToStorage(storage, string.Format(StringTable.StringTable.Resolve(2300) + section + StringTable.StringTable.Resolve(508), range.Start + offset, length)))
                    {
                        return false;
                    }
                }
                for (uint offset = 0u; offset < range.Length; offset += writeBlockSize)
                {
                    uint length = range.Length - offset < writeBlockSize ? range.Length - offset : writeBlockSize;
                    if (!scriptLoader.ExportScriptToStorage(storage, string.Format(StringTable.StringTable.Resolve(2334) + section + StringTable.StringTable.Resolve(508), range.Start + offset, length)))
                    {
                        return false;
                    }
                }
            }
            if (!scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(1580)))
            {
                return false;
            }
            return exchangeRecorder.SaveExchange(storage, 0x11, new byte[] { 1 }, new byte[0], false);
        }
    }
}
