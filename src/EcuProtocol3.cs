/*
 * Describes a fixed flash and data-flash memory layout for two ECU types and turns a user's folder
 * choice into exchange scripts that read or write those regions. OnECUConnected must run first,
 * because it builds the shared ArchiveManager once and both generate methods use that archive
 * without a null check. Each generate method sets folder flags, shows a check list of folder
 * names, marks the chosen folders and hands off to BuildReadScript or BuildWriteScript. Those look
 * up the selected ranges and resource entries, append one storage to the sequence list and fill it
 * with script text built from string-table templates. Writes erase first, by flash sector through
 * EraseSectors when a range matches a flash folder exactly.
 */
using ArchiveStore;
using BlockModel;
using CarExchangeStorageLib;
using ExchangeScripting;
using RallaRix;
using RallaRix.Properties;
using ScriptAPILib;
using ScriptModels;
using System;
using System.Collections.Generic;

namespace EcuProtocol3
{
  internal class AmtVazEcuProtocol : ECUHelper
  {
    /// <summary>
    /// Created in the constructor and used to append every script fragment to a storage.
    /// </summary>
    private ExchangeScriptLoader scriptLoader;
    /// <summary>
    /// Built once by OnECUConnected and reused on later connects; the generate methods dereference
    /// it directly.
    /// </summary>
    private ArchiveManager archive;
    /// <summary>
    /// Region bounds used both to register archive blocks and to pick the erase path in
    /// BuildWriteScript; the low sectors start at flashStart, so the rest of flash runs from
    /// flashStart + 262144 for 2097152 - 262144 = 1835008 bytes.
    /// </summary>
    private uint flashStart;
    private uint flashSize;
    private uint lowSectorsStart;
    private uint lowSectorsSize;
    private uint dataFlashStart;
    private uint dataFlashSize;
    /// <summary>
    /// The second data-flash region starts exactly dataFlashSize bytes after the first (2950692864
    /// + 65536 = 2950758400), so the two regions are contiguous.
    /// </summary>
    private uint dataFlash2Start;
    private uint dataFlash2Size;

    public AmtVazEcuProtocol(RallaRix.ECUHelper.ECUType e)
      : base(e)
    {
      this.scriptLoader = new ExchangeScriptLoader();
      this.flashStart = 2684354560U;
      this.flashSize = 2097152U;
      this.lowSectorsStart = 2684354560U;
      this.lowSectorsSize = 262144U;
      this.dataFlashStart = 2950692864U;
      this.dataFlashSize = 65536U;
      this.dataFlash2Start = 2950758400U;
      this.dataFlash2Size = 65536U;
      // Any other ECU type first reports a general error through the event and then throws.
      if (e == RallaRix.ECUHelper.ECUType.AMT_VAZ_Repair || e == RallaRix.ECUHelper.ECUType.AMT_VAZ)
        return;
      this.FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
      throw new Exception(StringTable.StringTable.Resolve(30));
    }

    /// <summary>
    /// Only Read and Write are offered, and a new array is returned on each get.
    /// </summary>
    public override RallaRix.ECUHelper.ECUFunctions[] ecuFunctions
    {
      get
      {
        return new RallaRix.ECUHelper.ECUFunctions[] { RallaRix.ECUHelper.ECUFunctions.Read, RallaRix.ECUHelper.ECUFunctions.Write };
      }
    }

    public override string GetProtocolData()
    {
      return Resources.AMT_VAZ_Script_Settings;
    }

    /// <summary>
    /// Returns false when there is no api, and returns true straight away once the archive exists,
    /// so the layout is registered at most once per instance.
    /// </summary>
    public override bool OnECUConnected(out string error)
    {
      error = null;
      if (this.api == null)
        return false;
      if (this.archive != null)
        return true;
      this.archive = new ArchiveManager();
      this.archive.AddEntry(StringTable.StringTable.Resolve(64));
      this.archive.AddFolder(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(10504), StringTable.StringTable.Resolve(78), true, true, StringTable.StringTable.Resolve(92));
      // Full flash block; the last argument is 0 for blocks that begin their image.
      this.archive.WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(10504), StringTable.StringTable.Resolve(104), this.flashStart, this.flashSize, 0U);
      this.archive.AddFolder(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(10848), StringTable.StringTable.Resolve(78), true, true, StringTable.StringTable.Resolve(92));
      this.archive.WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(10848), StringTable.StringTable.Resolve(104), this.lowSectorsStart, this.lowSectorsSize, 0U);
      this.archive.AddFolder(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(10872), StringTable.StringTable.Resolve(78), true, true, StringTable.StringTable.Resolve(92));
      // The remainder block gets lowSectorsSize (262144) as its last argument, the same distance
      // it lies from flashStart, so it lines up with the full-flash layout.
      this.archive.WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(10872), StringTable.StringTable.Resolve(104), this.lowSectorsStart + this.lowSectorsSize, this.flashSize - this.lowSectorsSize, this.lowSectorsSize);
      this.archive.AddFolder(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(116), StringTable.StringTable.Resolve(144), true, true, StringTable.StringTable.Resolve(170));
      this.archive.WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(116), StringTable.StringTable.Resolve(194), this.dataFlashStart, this.dataFlashSize, 0U);
      // The second data-flash block takes 65536 as its last argument, after the first one, which
      // gives the 131072-byte layout that GenerateWriteSequence accepts for short images.
      this.archive.WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(116), StringTable.StringTable.Resolve(208), this.dataFlash2Start, this.dataFlash2Size, 65536U);
      return true;
    }

    public override bool GenerateReadSequence(ref List<IExchangeStorage> sequences, object file)
    {
      if (sequences == null)
        return false;
      // All folders get true flags first, then the low-sector and remainder folders are set back
      // to false before the names are collected.
      this.archive.ApplyFlags(true, true);
      this.archive.SetFolderFlags(StringTable.StringTable.Resolve(10848), false, false);
      this.archive.SetFolderFlags(StringTable.StringTable.Resolve(10872), false, false);
      bool hasFolderCategories = false;
      uint[] selectedIndexes = null;
      // CollectNames returns the display names, reports whether a second category column is needed
      // and fills the preset indexes; with two columns the widths split the list 70/30.
      string[] names = this.archive.CollectNames(ref hasFolderCategories, ref selectedIndexes);
      uint[] columnWidths = new uint[1]{ 100U };
      if (hasFolderCategories)
        columnWidths = new uint[2]{ 70U, 30U };
      CoScriptUtilities coScriptUtilities = new CoScriptUtilities();
      string selectedFolderNames = coScriptUtilities.ShowCheckList(StringTable.StringTable.Resolve(222), StringTable.StringTable.Resolve(268), columnWidths, names, selectedIndexes, true, StringTable.StringTable.Resolve(348));
      // An empty selection returns true and adds no storage.
      if (string.IsNullOrEmpty(selectedFolderNames))
        return true;
      // The check list returns the chosen names joined by '|'.
      this.archive.MarkSelectedFolders(selectedFolderNames.Split('|'));
      // file must be a string path, and reads are made in chunks of 4096 bytes.
      return this.BuildReadScript(ref sequences, this.archive, (string) file, StringTable.StringTable.Resolve(64), 4096U);
    }

    /// <summary>
    /// Appends a single storage holding a header, one read command per chunk of each selected
    /// range, one script per resource entry and a closing fragment. It stops at the first export
    /// that fails and returns false, and the partly filled storage stays in sequences.
    /// </summary>
    private bool BuildReadScript(
      ref List<IExchangeStorage> sequences,
      ArchiveManager archiveManager,
      string fileName,
      string rootName,
      uint maxChunkSize)
    {
      RangeList rangeList = null;
      List<ResourceIndex.IndexEntry> entries = null;
      archiveManager.LookupRecords(rootName, fileName, out rangeList, out entries);
      // When nothing is selected, the method returns true and sequences is left unchanged.
      if (rangeList.ranges.Count <= 0 && entries.Count <= 0)
        return true;
      IExchangeStorage storage = new CoExchangeStorageClass();
      sequences.Add(storage);
      if (!this.scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(354)))
        return false;
      if (0 < rangeList.ranges.Count)
      {
        if (!this.scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(414) + rootName + StringTable.StringTable.Resolve(450)))
          return false;
        foreach (RangeList.RangeEntry range in rangeList.ranges)
        {
          uint offset = 0U;
          // Each range is split into chunks of at most maxChunkSize; a 10000-byte range with a
          // 4096 limit gives reads of 4096, 4096 and 1808 bytes at offsets 0, 4096 and 8192.
          while (offset < range.Length)
          {
            uint address = range.Start + offset;
            uint size = range.Length - offset >= maxChunkSize ? maxChunkSize : range.Length - offset;
            // A chunk starting exactly at 2685403136, which is flashStart + 1048576, is handled in
            // two steps. Its first 1536 bytes go through a separate script built from that address
            // and the values 1536 and 1535. Address and offset then move 1536 forward, and the
            // normal read covers the next 2560 bytes, 4096 in all.
            if (address == 2685403136U)
            {
              if (!this.scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(10898) + rootName + StringTable.StringTable.Resolve(10944) + string.Format(StringTable.StringTable.Resolve(10992), 2685403136U, 1536) + StringTable.StringTable.Resolve(11028) + rootName + StringTable.StringTable.Resolve(11218) + string.Format(StringTable.StringTable.Resolve(11250), 2685403136U, 1535) + StringTable.StringTable.Resolve(11380)))
                return false;
              address += 1536U;
              offset += 1536U;
              size = 2560U;
            }
            if (!this.scriptLoader.ExportScriptToStorage(storage, string.Format(StringTable.StringTable.Resolve(476) + rootName + StringTable.StringTable.Resolve(508), address, size)))
              return false;
            // offset grows by the size actually read, so the special case advances 1536 + 2560
            // bytes in one pass.
            offset += size;
          }
        }
      }
      if (0 < entries.Count)
      {
        foreach (ResourceIndex.IndexEntry entry in entries)
        {
          // Each entry gets its own script: one indexed line per channel setting with its offset,
          // size and file offset, then a command naming the target path after a string
          // replacement.
          string script = StringTable.StringTable.Resolve(598);
          int index = 0;
          foreach (ResourceIndex.ChannelSetting setting in entry.Settings.Values)
          {
            script += string.Format(StringTable.StringTable.Resolve(976), index, setting.Offset, setting.Size, setting.FileOffset);
            ++index;
          }
          if (!this.scriptLoader.ExportScriptToStorage(storage, script + string.Format(StringTable.StringTable.Resolve(414) + rootName + StringTable.StringTable.Resolve(1182), new object[0]) + entry.TargetPath.Replace(StringTable.StringTable.Resolve(1512), StringTable.StringTable.Resolve(1518)) + StringTable.StringTable.Resolve(1526)))
            return false;
        }
      }
      // The closing fragment ends the storage, and its export result is the method result.
      return this.scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(1580));
    }

    public override bool GenerateWriteSequence(
      ref List<IExchangeStorage> sequences,
      byte[] data,
      object file)
    {
      if (sequences == null)
        return false;
      // Flags start at false, and the branches below set true only on the folders that the image
      // can supply.
      this.archive.ApplyFlags(false, false);
      // An image shorter than flashSize must be exactly the two data-flash regions, 65536 + 65536
      // = 131072 bytes; any other short length is rejected with a message showing both accepted
      // sizes.
      if (data.Length < this.flashSize)
      {
        if (data.Length != this.dataFlashSize + this.dataFlash2Size)
        {
          System.Windows.Forms.MessageBox.Show(string.Format(StringTable.StringTable.Resolve(1664), this.flashSize, this.dataFlashSize + this.dataFlash2Size));
          return false;
        }
        this.archive.SetFolderFlags(StringTable.StringTable.Resolve(116), true, true);
      }
      else
      {
        bool hasExtraData = false;
        // A longer image may carry bytes past flashSize only if all of them are zero; a single
        // nonzero byte rejects it.
        for (uint index = this.flashSize; index < data.Length; ++index)
        {
          if (data[index] != 0)
            hasExtraData = true;
        }
        if (hasExtraData)
        {
          System.Windows.Forms.MessageBox.Show(StringTable.StringTable.Resolve(11390) + this.flashSize);
          return false;
        }
        // The low-sector folder is enabled only when some byte in the first 262144 bytes is
        // nonzero, so an image with blank low sectors writes just the remainder folder, which is
        // always enabled.
        bool hasLowSectorData = false;
        for (int index = 0; index < this.lowSectorsSize; ++index)
        {
          if (data[index] != 0)
          {
            hasLowSectorData = true;
            break;
          }
        }
        if (hasLowSectorData)
          this.archive.SetFolderFlags(StringTable.StringTable.Resolve(10848), true, true);
        this.archive.SetFolderFlags(StringTable.StringTable.Resolve(10872), true, true);
      }
      bool hasFolderCategories = false;
      uint[] selectedIndexes = null;
      string[] names = this.archive.CollectNames(ref hasFolderCategories, ref selectedIndexes);
      uint[] columnWidths = new uint[1]{ 100U };
      if (hasFolderCategories)
        columnWidths = new uint[2]{ 70U, 30U };
      CoScriptUtilities coScriptUtilities = new CoScriptUtilities();
      string selectedFolderNames = coScriptUtilities.ShowCheckList(StringTable.StringTable.Resolve(1832), StringTable.StringTable.Resolve(1878), columnWidths, names, selectedIndexes, true, StringTable.StringTable.Resolve(348));
      if (string.IsNullOrEmpty(selectedFolderNames))
        return true;
      this.archive.MarkSelectedFolders(selectedFolderNames.Split('|'));
      // Writes erase in pieces of at most 65536 bytes and program blocks of 4096 bytes.
      return this.BuildWriteScript(ref sequences, this.archive, (string) file, StringTable.StringTable.Resolve(64), 65536U, 4096U);
    }

    /// <summary>
    /// Like BuildReadScript, it appends a single storage. Resource entries come first, each channel
    /// setting copying Size bytes from the source file at FileOffset to Offset. Ranges follow, each
    /// with an erase step and then block writes.
    /// </summary>
    private bool BuildWriteScript(
      ref List<IExchangeStorage> sequences,
      ArchiveManager archiveManager,
      string fileName,
      string rootName,
      uint maxEraseSize,
      uint blockSize)
    {
      RangeList rangeList = null;
      List<ResourceIndex.IndexEntry> entries = null;
      archiveManager.LookupRecords(rootName, fileName, out rangeList, out entries);
      if (rangeList.ranges.Count <= 0 && entries.Count <= 0)
        return true;
      IExchangeStorage storage = new CoExchangeStorageClass();
      sequences.Add(storage);
      if (!this.scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(354)))
        return false;
      if (0 < entries.Count)
      {
        if (!this.scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(414) + rootName + StringTable.StringTable.Resolve(450)))
          return false;
        foreach (ResourceIndex.IndexEntry entry in entries)
        {
          foreach (ResourceIndex.ChannelSetting setting in entry.Settings.Values)
          {
            if (!this.scriptLoader.ExportScriptToStorage(storage, string.Format(StringTable.StringTable.Resolve(414) + rootName + StringTable.StringTable.Resolve(1960), entry.SourcePath.Replace(StringTable.StringTable.Resolve(1512), StringTable.StringTable.Resolve(1518)), setting.FileOffset, setting.Size, setting.Offset)))
              return false;
          }
        }
      }
      if (0 < rangeList.ranges.Count)
      {
        foreach (RangeList.RangeEntry range in rangeList.ranges)
        {
          // A range equal to one of the three flash folders is erased by sector: the full flash
          // uses sectors 0-15, the low part 0-8 and the remainder 9-15, matching the sizes
          // EraseSectors assigns.
          if (range.Start == this.flashStart && range.Length == this.flashSize)
          {
            if (!this.EraseSectors(storage, 0U, 15U))
              return false;
          }
          else if (range.Start == this.lowSectorsStart && range.Length == this.lowSectorsSize)
          {
            if (!this.EraseSectors(storage, 0U, 8U))
              return false;
          }
          else if (range.Start == this.lowSectorsStart + this.lowSectorsSize && range.Length == this.flashSize - this.lowSectorsSize)
          {
            if (!this.EraseSectors(storage, 9U, 15U))
              return false;
          }
          else if (0U < maxEraseSize)
          {
            // Any other range, such as a data-flash block, is erased in maxEraseSize pieces; a
            // 65536-byte block takes one erase, and with a maxEraseSize of 0 no erase is emitted.
            uint erased = 0U;
            while (erased < range.Length)
            {
              uint eraseSize = range.Length - erased >= maxEraseSize ? maxEraseSize : range.Length - erased;
              if (!this.scriptLoader.ExportScriptToStorage(storage, string.Format(StringTable.StringTable.Resolve(2300) + rootName + StringTable.StringTable.Resolve(508), range.Start + erased, eraseSize)))
                return false;
              erased += eraseSize;
            }
          }
          // Every range is then written in blockSize pieces, whichever erase path ran; a
          // 65536-byte range gives 16 writes, and the full 2097152-byte flash gives 512.
          uint written = 0U;
          while (written < range.Length)
          {
            uint writeSize = range.Length - written < blockSize ? range.Length - written : blockSize;
            if (!this.scriptLoader.ExportScriptToStorage(storage, string.Format(StringTable.StringTable.Resolve(2334) + rootName + StringTable.StringTable.Resolve(508), range.Start + written, writeSize)))
              return false;
            written += writeSize;
          }
        }
      }
      return this.scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(1580));
    }

    /// <summary>
    /// Emits one erase script per sector from firstSector to lastSector and works out each address
    /// by summing sector sizes from flashStart. Sectors 0-7 are 16384 bytes each (131072 together),
    /// sector 8 is 131072 and sectors 9-15 are 262144 each. So sectors 0-8 cover the 262144-byte
    /// low part and 9-15 the 1835008-byte remainder, 2097152 in total.
    /// </summary>
    private bool EraseSectors(IExchangeStorage storage, uint firstSector, uint lastSector)
    {
      ulong address = this.flashStart;
      // The loop always starts at sector 0, so skipped sectors still advance the address; sector 9
      // starts at flashStart + 262144.
      for (uint sector = 0U; sector <= lastSector; ++sector)
      {
        ulong sectorSize = sector < 8U ? 16384UL : (sector == 8U ? 131072UL : 262144UL);
        if (sector >= firstSector && !this.scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(11634) + string.Format(StringTable.StringTable.Resolve(10992), address, sectorSize) + StringTable.StringTable.Resolve(11684)))
          return false;
        address += sectorSize;
      }
      return true;
    }
  }
}
