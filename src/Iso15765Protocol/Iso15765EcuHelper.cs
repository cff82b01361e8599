/*
 * Builds exchange-script sequences that read and write fixed memory ranges of one ECU type, as a
 * subclass of ECUHelper. The constructor fixes three address ranges and rejects every ECU type but
 * ME17_9_71. OnECUConnected then builds an archive with two folders that hold those ranges as
 * blocks, so it has to run before either Generate method. GenerateReadSequence and
 * GenerateWriteSequence mark folders, by a user check list and, when writing, by file size.
 * BuildReadSequence and BuildWriteSequence then look up the selected ranges and entries and append
 * one storage object filled with script text, split into fixed-size chunks. Every script passes
 * through ExportScriptToStorage, and the first failed export stops building and returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using RallaRix;
using RallaRix.Properties;
using ScriptAPILib;
using CarExchangeStorageLib;
using ScriptModels;
using BlockModel;
using ExchangeScripting;
using ArchiveStore;
using System.Runtime.CompilerServices;

namespace Iso15765Protocol
{
    /// <summary>
    /// Overrides the capability list, protocol data and sequence generators of ECUHelper; an
    /// instance exists only for ME17_9_71, because the constructor throws for any other type.
    /// </summary>
    class Iso15765EcuHelper: ECUHelper
    {
        /// <summary>
        /// Returns a new two-element array on every get, offering Read and Write only.
        /// </summary>
        public override ECUFunctions[] ecuFunctions { [MethodImpl(MethodImplOptions.NoInlining)] get { return new ECUFunctions[] { ECUFunctions.Read, ECUFunctions.Write }; } }

        /// <summary>
        /// Turns script text into content of an IExchangeStorage; both Build methods and
        /// PrepareProgramFlash go through it.
        /// </summary>
        private ExchangeScriptLoader scriptLoader;
        /// <summary>
        /// Null until OnECUConnected builds it; the Generate methods use it without a null check,
        /// so a connect must come first.
        /// </summary>
        private ArchiveManager archive;

        // Program flash
        private uint programFlashStart;
        /// <summary>
        /// Set to 0x180000 (1,572,864) bytes. GenerateWriteSequence compares the file size to it,
        /// and BuildWriteSequence compares range lengths to it to choose the whole-flash path.
        /// </summary>
        private uint programFlashLength;

        // Data flash
        private uint dataAreaStart;
        /// <summary>
        /// 0x8000 (32,768) bytes; together with variablesLength it gives the 65,536-byte file size
        /// that selects the second folder for writing.
        /// </summary>
        private uint dataAreaLength;

        // Variables
        private uint variablesStart;
        private uint variablesLength;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Iso15765EcuHelper(ECUType e)
            : base(e)
        {
            scriptLoader = new ExchangeScriptLoader();
            // Program flash
            programFlashStart = 0xA0000000U;
            programFlashLength = 0x180000U;
            // Data flash
            dataAreaStart = 0xAFE00000U;
            dataAreaLength = 0x8000U;
            // Starts 0x10000 above dataAreaStart, so the two 0x8000 ranges do not touch.
            variablesStart = 0xAFE10000U;
            variablesLength = 0x8000U;
            // Fields are set first. For any other type the helper fires its error event with an
            // empty message through RaiseError and then throws, so no instance is returned.
            if (e != ECUType.ME17_9_71)
            {
                RaiseError(this, new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
                throw new Exception(StringTable.StringTable.Resolve(30));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetProtocolData()
        {
            // Returns the settings text from the resources unchanged.
            return RallaRix.Properties.Resources.ME17971_ISO15765_Settings;
        }
        /// <summary>
        /// Builds the archive layout on the first call that has an api; the Generate methods read
        /// that layout.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnECUConnected(out string error)
        {
            // error is set to null on every path, including the false one.
            error = null;
            // api comes from the base class; without it the call returns false and builds no
            // archive.
            if (api == null)
            {
                return false;
            }
            // The layout is built once; later connects keep the existing archive and its flags and
            // just return true.
            if (archive == null)
            {
                archive = new ArchiveManager();
                // Both folders below are created under this entry; every AddFolder and WriteBlock
                // call passes the same string as its first argument.
                archive.AddEntry(StringTable.StringTable.Resolve(64));
                // The first folder holds the single program-flash block.
                archive.AddFolder
                (
                    StringTable.StringTable.Resolve(64),
                    StringTable.StringTable.Resolve(64),
                    StringTable.StringTable.Resolve(78),
                    true,
                    true,
                    StringTable.StringTable.Resolve(92)
                );
                archive.WriteBlock
                (
                    StringTable.StringTable.Resolve(64),
                    StringTable.StringTable.Resolve(64),
                    StringTable.StringTable.Resolve(104),
                    programFlashStart,
                    programFlashLength,
                    0
                );
                // The second folder holds the data and variables blocks; GenerateWriteSequence
                // selects it by this same StringTable entry.
                archive.AddFolder
                (
                    StringTable.StringTable.Resolve(64),
                    StringTable.StringTable.Resolve(116),
                    StringTable.StringTable.Resolve(144),
                    true,
                    true,
                    StringTable.StringTable.Resolve(170)
                );
                archive.WriteBlock
                (
                    StringTable.StringTable.Resolve(64),
                    StringTable.StringTable.Resolve(116),
                    StringTable.StringTable.Resolve(194),
                    dataAreaStart,
                    dataAreaLength,
                    0
                );
                // This block passes 32768 as its last argument, where the other two blocks pass 0;
                // the value equals dataAreaLength.
                archive.WriteBlock
                (
                    StringTable.StringTable.Resolve(64),
                    StringTable.StringTable.Resolve(116),
                    StringTable.StringTable.Resolve(208),
                    variablesStart,
                    variablesLength,
                    32768
                );
                return true;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GenerateReadSequence(ref List<IExchangeStorage> sequence, object file)
        {
            // A null list returns false without touching the archive or showing a dialog.
            if (sequence != null)
            {
                // Both flags are set to true here, while the write path passes false for both and
                // then sets one folder.
                archive.ApplyFlags(true, true);
                bool showSizes = false;
                uint[] selectedIndexes = null;
                // CollectNames fills showSizes and selectedIndexes, which set the column layout
                // and the preselected rows of the check list.
                string[] items = archive.CollectNames(ref showSizes, ref selectedIndexes);
                // Uses one column of width 100, or two columns of 70 and 30 when sizes are shown;
                // both layouts total 100.
                uint[] widths = new uint[] { 100U };
                if (showSizes)
                {
                    widths = new uint[] { 70U, 30U };
                }
                string text = new CoScriptUtilitiesClass().ShowCheckList(StringTable.StringTable.Resolve(222), StringTable.StringTable.Resolve(268), widths, items, selectedIndexes, true, StringTable.StringTable.Resolve(348));
                // A null or empty dialog result returns true and leaves the sequence unchanged, so
                // nothing is read and no error is reported.
                if (string.IsNullOrEmpty(text))
                {
                    return true;
                }
                // The result holds '|'-separated names; for example "A|B" marks two folders.
                archive.MarkSelectedFolders(text.Split('|'));
                // The read path passes the first folder's StringTable entry as sectionName and
                // uses 4,096-byte read chunks.
                if (BuildReadSequence(ref sequence, archive, (string)file, StringTable.StringTable.Resolve(64), 4096U))
                {
                    return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Returns true at once, and adds no storage, when the lookup finds neither ranges nor
        /// entries; otherwise it exports an opening script, chunked reads for each range, one
        /// script per index entry and a closing script.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool BuildReadSequence(ref List<IExchangeStorage> sequence, ArchiveManager archiveManager, string filePath, string sectionName, uint readBlockSize)
        {
            RangeList rangeList = null;
            List<ResourceIndex.IndexEntry> entries = null;
            // Both out values are used right after this call, so LookupRecords has to set them to
            // non-null objects.
            archiveManager.LookupRecords(sectionName, filePath, out rangeList, out entries);
            if (0 >= rangeList.ranges.Count && 0 >= entries.Count)
            {
                return true;
            }
            IExchangeStorage storage = new CoExchangeStorageClass();
            // The storage is added before any export, so on a false return the partly filled
            // storage stays in the list.
            sequence.Add(storage);
            if (!scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(354)))
            {
                return false;
            }
            // The section header goes out only when there are ranges; each entry script below
            // carries its own section text.
            if (0 < rangeList.ranges.Count)
            {
                if (!scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(414) + sectionName + StringTable.StringTable.Resolve(450)))
                {
                    return false;
                }
                foreach (RangeList.RangeEntry range in rangeList.ranges)
                {
                    uint offset = 0U;
                    while (offset < range.Length)
                    {
                        uint address = range.Start + offset;
                        // Each chunk is readBlockSize except the last, which takes the remainder.
                        // A 10,000-byte range at 4096 gives reads of 4096, 4096 and 1808 bytes at
                        // offsets 0, 4096 and 8192.
                        uint chunk = readBlockSize;
                        if (range.Length - offset < readBlockSize)
                        {
                            chunk = range.Length - offset;
                        }
                        // The format string joins two StringTable entries around sectionName, then
                        // takes address as argument 0 and chunk as argument 1.
                        if (!scriptLoader.ExportScriptToStorage(storage, string.Format(StringTable.StringTable.Resolve(476) + sectionName + StringTable.StringTable.Resolve(508), address, chunk)))
                        {
                            return false;
                        }
                        offset += chunk;
                    }
                }
            }
            foreach (ResourceIndex.IndexEntry entry in entries)
            {
                string script = StringTable.StringTable.Resolve(598);
                int channel = 0;
                // Each channel setting adds one formatted line with its index, offset, size and
                // file offset, numbered from 0 in the order of entry.Settings.Values.
                foreach (ResourceIndex.ChannelSetting setting in entry.Settings.Values)
                {
                    script = script + string.Format(StringTable.StringTable.Resolve(976), channel, setting.Offset, setting.Size, setting.FileOffset);
                    channel++;
                }
                // Completes the entry script with the section text and the entry's TargetPath
                // after a string substitution, then exports it as one unit.
                if (!scriptLoader.ExportScriptToStorage(storage, script + string.Format(StringTable.StringTable.Resolve(414) + sectionName + StringTable.StringTable.Resolve(1182)) + entry.TargetPath.Replace(StringTable.StringTable.Resolve(1512), StringTable.StringTable.Resolve(1518)) + StringTable.StringTable.Resolve(1526)))
                {
                    return false;
                }
            }
            // The export result of the closing script is the method's result.
            return scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(1580));
        }
        
        /// <summary>
        /// Picks the folder to write from the file's byte length alone, then shows the same check
        /// list as reading.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> sequence, byte[] data, object file)
        {
            if (sequence != null)
            {
                // file must be a path string; only the file's length is used here.
                long length = new FileInfo((string)file).Length;
                // All folders are cleared first, so only the folder picked by size is set before
                // the dialog.
                archive.ApplyFlags(false, false);
                // A size of 1,572,864 bytes selects the first folder and 65,536 bytes selects the
                // second. Any other size shows a message with both expected sizes and returns
                // false.
                if (length == programFlashLength)
                {
                    archive.SetFolderFlags(StringTable.StringTable.Resolve(64), true, true);
                }
                else if (length == (dataAreaLength + variablesLength))
                {
                    archive.SetFolderFlags(StringTable.StringTable.Resolve(116), true, true);
                }
                else
                {
                    MessageBox.Show(string.Format(StringTable.StringTable.Resolve(1664), programFlashLength, dataAreaLength + variablesLength));
                    return false;
                }
                bool showSizes = false;
                uint[] selectedIndexes = null;
                string[] items = archive.CollectNames(ref showSizes, ref selectedIndexes);
                uint[] widths = new uint[] { 100U };
                if (showSizes)
                {
                    widths = new uint[] { 70U, 30U };
                }
                string text = new CoScriptUtilitiesClass().ShowCheckList(StringTable.StringTable.Resolve(1832), StringTable.StringTable.Resolve(1878), widths, items, selectedIndexes, true, StringTable.StringTable.Resolve(348));
                if (string.IsNullOrEmpty(text))
                {
                    return true;
                }
                archive.MarkSelectedFolders(text.Split('|'));
                // Writing uses 32,768-byte erase blocks and 4,096-byte write blocks.
                if (BuildWriteSequence(ref sequence, archive, (string)file, StringTable.StringTable.Resolve(64), 32768, 4096))
                {
                    return true;
                }
                return false;
            }
            return false;
        }
        
        /// <summary>
        /// Exports an opening script, then one copy command per entry channel, then a fixed script,
        /// then an erase step and chunked writes per range, then a closing script. Entries come
        /// before ranges here, the reverse of BuildReadSequence.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool BuildWriteSequence(ref List<IExchangeStorage> sequence, ArchiveManager archiveManager, string filePath, string sectionName, uint eraseBlockSize, uint writeBlockSize)
        {
            RangeList rangeList = null;
            List<ResourceIndex.IndexEntry> entries = null;
            archiveManager.LookupRecords(sectionName, filePath, out rangeList, out entries);
            if (0 >= rangeList.ranges.Count && 0 >= entries.Count)
            {
                return true;
            }
            IExchangeStorage storage = new CoExchangeStorageClass();
            sequence.Add(storage);
            if (!scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(354)))
            {
                return false;
            }
            // The section header here depends on entries, not on ranges as in reading.
            if (0 < entries.Count)
            {
                if (!scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(414) + sectionName + StringTable.StringTable.Resolve(450)))
                {
                    return false;
                }
                foreach (ResourceIndex.IndexEntry entry in entries)
                {
                    foreach (ResourceIndex.ChannelSetting setting in entry.Settings.Values)
                    {
                        // Each command takes the entry's SourcePath after substitution, then
                        // FileOffset, Size and Offset as arguments 0 to 3.
                        if (!scriptLoader.ExportScriptToStorage(storage, string.Format(StringTable.StringTable.Resolve(414) + sectionName + StringTable.StringTable.Resolve(1960), entry.SourcePath.Replace(StringTable.StringTable.Resolve(1512), StringTable.StringTable.Resolve(1518)), setting.FileOffset, setting.Size, setting.Offset)))
                        {
                            return false;
                        }
                    }
                }
            }
            if (!scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(2136)))
            {
                return false;
            }
            foreach (RangeList.RangeEntry range in rangeList.ranges)
            {
                // Only a range that exactly matches the program flash (start 0xA0000000, length
                // 0x180000) uses PrepareProgramFlash. Other ranges are erased in eraseBlockSize
                // chunks, and an eraseBlockSize of 0 skips erasing.
                if (range.Start == programFlashStart && range.Length == programFlashLength)
                {
                    if (!PrepareProgramFlash(storage))
                    {
                        return false;
                    }
                }
                else if (0U < eraseBlockSize)
                {
                    uint offset = 0U;
                    while (offset < range.Length)
                    {
                        uint address = range.Start + offset;
                        // For the 0x8000 data range and a 32,768-byte erase block this gives one
                        // erase; a 40,000-byte range would give 32,768 and then 7,232.
                        uint chunk = eraseBlockSize;
                        if (range.Length - offset < eraseBlockSize)
                        {
                            chunk = range.Length - offset;
                        }
                        if (!scriptLoader.ExportScriptToStorage(storage, string.Format(StringTable.StringTable.Resolve(2300) + sectionName + StringTable.StringTable.Resolve(508), address, chunk)))
                        {
                            return false;
                        }
                        offset += chunk;
                    }
                }
                // Every range, the whole program flash included, is then written in writeBlockSize
                // chunks: 0x180000 / 4096 gives 384 writes, and 0x8000 / 4096 gives 8.
                uint position = 0U;
                while (position < range.Length)
                {
                    uint address = range.Start + position;
                    uint chunk = writeBlockSize;
                    if (range.Length - position < writeBlockSize)
                    {
                        chunk = range.Length - position;
                    }
                    if (!scriptLoader.ExportScriptToStorage(storage, string.Format(StringTable.StringTable.Resolve(2334) + sectionName + StringTable.StringTable.Resolve(508), address, chunk)))
                    {
                        return false;
                    }
                    position += chunk;
                }
            }
            return scriptLoader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(1580));
        }

        /// <summary>
        /// Exports eight fixed scripts in order and stops at the first failed export; none of them
        /// uses addresses or sizes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool PrepareProgramFlash(IExchangeStorage be)
        {
            if (!scriptLoader.ExportScriptToStorage(be, StringTable.StringTable.Resolve(2368)))
            {
                return false;
            }
            if (!scriptLoader.ExportScriptToStorage(be, StringTable.StringTable.Resolve(2506)))
            {
                return false;
            }
            if (!scriptLoader.ExportScriptToStorage(be, StringTable.StringTable.Resolve(2644)))
            {
                return false;
            }
            if (!scriptLoader.ExportScriptToStorage(be, StringTable.StringTable.Resolve(2782)))
            {
                return false;
            }
            if (!scriptLoader.ExportScriptToStorage(be, StringTable.StringTable.Resolve(2920)))
            {
                return false;
            }
            if (!scriptLoader.ExportScriptToStorage(be, StringTable.StringTable.Resolve(3058)))
            {
                return false;
            }
            if (!scriptLoader.ExportScriptToStorage(be, StringTable.StringTable.Resolve(3196)))
            {
                return false;
            }
            return scriptLoader.ExportScriptToStorage(be, StringTable.StringTable.Resolve(3334));
        }

        /// <summary>
        /// Shows a one-item check list and returns true for any non-null list, adding no storage to
        /// the sequence.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GenerateUtilitiesSequence(ref List<IExchangeStorage> sequence, object file)
        {
            if (sequence != null)
            {
                uint[] widths = new uint[] { 100U };
                string[] items = new string[]
                {
                    StringTable.StringTable.Resolve(3472)
                };
                new CoScriptUtilitiesClass().ShowCheckList(StringTable.StringTable.Resolve(3546), StringTable.StringTable.Resolve(3576), widths, items, null, true, StringTable.StringTable.Resolve(348));
                return true;
            }
            return false;
        }

        /// <summary>
        /// Casts both arguments and calls FireOnError; an argument of the wrong type causes an
        /// InvalidCastException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RaiseError(object helper, object errorArgs)
        {
            ((RallaRix.ECUHelper)helper).FireOnError((RallaRix.ErrorEventArgs)errorArgs);
        }
    }
}
