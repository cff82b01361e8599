/*
 * Builds the read and write command sequences for one ECU type, as script text exported into
 * exchange storages. The constructor accepts only the M7_9_8_Repair type, and OnECUConnected
 * builds a block archive once. Each Generate*Sequence method then shows the user a checklist of
 * folders, marks the chosen ones in that archive, and passes it to a private builder. The builder
 * turns the archive's address ranges into fixed-size chunk scripts and its folder entries into
 * per-block scripts. The generators use the archive without a null check, so OnECUConnected must
 * have succeeded first.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RallaRix.Properties;
using CarExchangeStorageLib;
using ArchiveStore;
using ScriptModels;
using BlockModel;
using ExchangeScripting;

namespace EcuScripts
{
    class EcuScriptHandler : RallaRix.ECUHelper
    {
        /// <summary>
        /// Turns each resolved script string into entries of an exchange storage; every builder
        /// step goes through it and stops on its first false result.
        /// </summary>
        ExchangeScriptLoader scriptLoader;
        /// <summary>
        /// Created lazily by OnECUConnected and then reused by every later read and write request.
        /// </summary>
        ArchiveManager archive;

        /// <summary>
        /// Never assigned here, so it keeps C#'s default of zero and the boot block starts at
        /// address 0.
        /// </summary>
        uint bootStart;
        uint bootLength;
        uint dataStart;
        uint dataLength;
        /// <summary>
        /// The layout adds up: the boot block spans 0 to 0x8000, and dataStart 0x18000 plus
        /// dataLength 0xB8000 gives 0xD0000, which equals flashSize.
        /// </summary>
        uint flashSize;

        /// <summary>
        /// The base constructor runs first, then the layout fields are set, so they are filled even
        /// when the type is rejected.
        /// </summary>
        public EcuScriptHandler(RallaRix.ECUHelper.ECUType e) : base(e) 
        {
            scriptLoader = new ExchangeScriptLoader();
            bootLength = 0x8000;
            dataStart = 0x018000;
            dataLength = 0xB8000;
            flashSize = 0xD0000;

            // Only this ECU type is supported; any other type raises an error event and then
            // throws, so no handler object is returned.
            if (e == RallaRix.ECUHelper.ECUType.M7_9_8_Repair)
            {
                return;
            }

            FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
            throw new Exception(StringTable.StringTable.Resolve(30));
        } 

        public override RallaRix.ECUHelper.ECUFunctions[] ecuFunctions
        {
            get
            {
                // Only read and write are offered; the two Generate*Sequence overrides implement
                // them.
                return new RallaRix.ECUHelper.ECUFunctions[] { RallaRix.ECUHelper.ECUFunctions.Read, RallaRix.ECUHelper.ECUFunctions.Write };
            }
        }

        public override string GetProtocolData()
        {
            return RallaRix.Properties.Resources.M798_Script_Settings;
        }

        /// <summary>
        /// Returns false without building anything when the base class's api is null;
        /// unsupportedMessage is always left null.
        /// </summary>
        public override bool OnECUConnected(out string unsupportedMessage)
        {
            unsupportedMessage = null;
            if (api == null)
            {
                return false;
            }

            // Built only on the first successful connection, so later connections keep the flags
            // and selections made on the existing archive.
            if (archive == null)
            {
                archive = new ArchiveManager();
                archive.AddEntry(StringTable.StringTable.Resolve(64));
                archive.AddFolder(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(78), true, true, StringTable.StringTable.Resolve(92));
                archive.WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(33166), bootStart, bootLength, 0);
                // The data block passes 0x018000 as its last argument, equal to dataStart, while
                // the boot block passes 0.
                archive.WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(33180), dataStart, dataLength, 0x018000);
            }

            return true;
        }

        public override bool GenerateReadSequence(ref List<IExchangeStorage> exchangeSequences, object imagePath)
        {
            if (exchangeSequences == null)
            {
                return false;
            }

            // Sets the archive flags for reading before the names are collected for the checklist.
            archive.ApplyFlags(true, true);

            bool hasFolderCategories = false;
            uint[] selectedIndexes = null;
            string[] folderNames = archive.CollectNames(ref hasFolderCategories, ref selectedIndexes);

            // One full-width column, or a 70/30 split when CollectNames reports category
            // information for the folders.
            uint[] listColumnWidths = new uint[1] { 100u };
            if (hasFolderCategories)
            {
                listColumnWidths = new uint[2] { 70u, 30u };
            }

            ScriptAPILib.CoScriptUtilities util = new ScriptAPILib.CoScriptUtilitiesClass();
            string selectedFolderNames = util.ShowCheckList(StringTable.StringTable.Resolve(222), StringTable.StringTable.Resolve(268), listColumnWidths, folderNames, selectedIndexes, true, StringTable.StringTable.Resolve(348));

            // An empty or null selection is treated as success, and no sequence is added to the
            // list.
            if (string.IsNullOrEmpty(selectedFolderNames))
            {
                return true;
            }
            // The checklist returns the chosen names joined by '|', so splitting restores them for
            // marking.
            archive.MarkSelectedFolders(selectedFolderNames.Split('|'));

            // imagePath is cast to string, so a non-string argument throws; reads are cut into
            // 0x1000-byte chunks.
            if (!GenerateReadSeq(ref exchangeSequences, archive, (string)imagePath, StringTable.StringTable.Resolve(64), 0x1000))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds at most one storage for the section, and returns true without adding one when the
        /// lookup finds neither ranges nor folder entries.
        /// </summary>
        bool GenerateReadSeq(ref List<IExchangeStorage> exchangeSequences, ArchiveManager sectionArchive, string imagePath, string sectionName, uint readChunkSize)
        {
            RangeList sectionRanges = null;
            List<ResourceIndex.IndexEntry> folderEntries = null;

            sectionArchive.LookupRecords(sectionName, imagePath, out sectionRanges, out folderEntries);

            if (0 >= sectionRanges.ranges.Count && 0 >= folderEntries.Count)
            {
                return true;
            }

            IExchangeStorage sequenceStorage = new CoExchangeStorageClass();
            // The storage is added to the list before any script is exported, so a later failure
            // leaves a partly filled storage in the list.
            exchangeSequences.Add(sequenceStorage);

            #region Command Body

            #region Read Command
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(354)))
                return false;
            #endregion

            #region All Segments
            // The section header script is written only when there are address ranges to read.
            if (0 < sectionRanges.ranges.Count)
            {
                if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(414) + sectionName + StringTable.StringTable.Resolve(450)))
                    return false;

                foreach (RangeList.RangeEntry seg in sectionRanges.ranges)
                {
                    uint rangeOffset, chunkLength;
                    uint chunkAddress;
                    // Example with a 0x1000 chunk size: a segment of length 0x2800 gives chunks at
                    // offsets 0, 0x1000 and 0x2000 with lengths 0x1000, 0x1000 and 0x800.
                    for (rangeOffset = 0; rangeOffset < seg.Length; rangeOffset += chunkLength)
                    {
                        chunkAddress = seg.Start + rangeOffset;
                        // The last chunk is trimmed to the remaining length, so no read goes past
                        // the segment end.
                        chunkLength = (seg.Length - rangeOffset >= readChunkSize) ? readChunkSize : seg.Length - rangeOffset;
                        if (!scriptLoader.ExportScriptToStorage(sequenceStorage, string.Format(StringTable.StringTable.Resolve(476) + sectionName + StringTable.StringTable.Resolve(508), chunkAddress, chunkLength)))
                            return false;
                    }
                }
            }
            #endregion

            #region Read Plan
            if (0 < folderEntries.Count)
            {
                foreach (ResourceIndex.IndexEntry folderEntry in folderEntries)
                {
                    string blockScript = StringTable.StringTable.Resolve(598);
                    int blockIndex = 0;
                    // Each block of the folder entry adds one formatted line with its running
                    // index, Offset, Size and FileOffset, in that argument order.
                    foreach (ResourceIndex.ChannelSetting blockSetting in folderEntry.Settings.Values)
                    {
                        blockScript += String.Format(StringTable.StringTable.Resolve(976), blockIndex, blockSetting.Offset, blockSetting.Size, blockSetting.FileOffset);
                        blockIndex++;
                    }
                    // The script joins the block lines, the section text (formatted with no
                    // arguments), the target path after a string substitution, and a closing
                    // string.
                    if (!scriptLoader.ExportScriptToStorage(sequenceStorage, string.Concat(blockScript, string.Format(StringTable.StringTable.Resolve(414) + sectionName + StringTable.StringTable.Resolve(1182), new object[0]), folderEntry.TargetPath.Replace(StringTable.StringTable.Resolve(1512), StringTable.StringTable.Resolve(1518)), StringTable.StringTable.Resolve(1526))))
                    {
                        return false;
                    }
                }
            }
            #endregion

            #endregion

            // The closing script is exported last; the builder's result is the result of this
            // export.
            return scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(1580));
        }

        /// <summary>
        /// Exports sixteen fixed scripts in a fixed order, stopping at the first one that fails.
        /// </summary>
        bool AppendWriteScripts(IExchangeStorage sequenceStorage)
        {
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(33194))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(33332))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(33470))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(33608))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(33746))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(33884))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(34022))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(34160))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(34298))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(34436))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(34574))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(34712))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(34850))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(34988))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(35126))) return false;
            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(35264))) return false;

            return true;
        }

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> exchangeSequences, byte[] imageBytes, object imagePath)
        {
            if (exchangeSequences == null)
            {
                return false;
            }

            long imageFileLength;
            // The image is measured from the file at imagePath; this throws if the path is not a
            // string or the file cannot be accessed.
            imageFileLength = new System.IO.FileInfo((string)imagePath).Length;

            // The flags are cleared before the size check, so a rejected image still leaves the
            // archive in this state.
            archive.ApplyFlags(false, false);

            // The file must be exactly flashSize bytes (0xD0000, that is 851968); otherwise a
            // message box shows the expected size and no sequence is built.
            if (imageFileLength != flashSize)
            {
                System.Windows.Forms.MessageBox.Show(string.Format(StringTable.StringTable.Resolve(7806), flashSize));
                return false;
            }

            // Only the section's own folder is flagged back on, so it is the one preset for the
            // write checklist.
            archive.SetFolderFlags(StringTable.StringTable.Resolve(64), true, true);

            bool hasFolderCategories = false;
            uint[] selectedIndexes = null;
            string[] folderNames = archive.CollectNames(ref hasFolderCategories, ref selectedIndexes);

            uint[] listColumnWidths = new uint[1] { 100u };
            if (hasFolderCategories)
            {
                listColumnWidths = new uint[2] { 70u, 30u };
            }

            ScriptAPILib.CoScriptUtilities util = new ScriptAPILib.CoScriptUtilitiesClass();
            string selectedFolderNames = util.ShowCheckList(StringTable.StringTable.Resolve(1832), StringTable.StringTable.Resolve(1878), listColumnWidths, folderNames, selectedIndexes, true, StringTable.StringTable.Resolve(348));

            if (string.IsNullOrEmpty(selectedFolderNames))
            {
                return true;
            }
            archive.MarkSelectedFolders(selectedFolderNames.Split('|'));

            // Passes 0x8000 as eraseBlockSize and 0x1000 as the write chunk step.
            if (!GenerateWriteSeq(ref exchangeSequences, archive, (string)imagePath, StringTable.StringTable.Resolve(64), 0x8000, 0x1000))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Uses the same lookup, empty-result shortcut and early list insertion as GenerateReadSeq,
        /// but emits folder scripts before segment scripts.
        /// </summary>
        bool GenerateWriteSeq(ref List<IExchangeStorage> exchangeSequences, ArchiveManager sectionArchive, string imagePath, string sectionName, uint eraseBlockSize, uint step)
        {
            RangeList sectionRanges = null;
            List<ResourceIndex.IndexEntry> folderEntries = null;

            sectionArchive.LookupRecords(sectionName, imagePath, out sectionRanges, out folderEntries);

            if (0 >= sectionRanges.ranges.Count && 0 >= folderEntries.Count)
            {
                return true;
            }

            IExchangeStorage sequenceStorage = new CoExchangeStorageClass();
            exchangeSequences.Add(sequenceStorage);

            #region Command Body

            if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(354))) return false;

            #region Write Plan
            if (0 < folderEntries.Count)
            {
                // Here the section header is tied to folder entries, unlike the read builder,
                // where it precedes the ranges.
                if (!scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(414) + sectionName + StringTable.StringTable.Resolve(450)))
                    return false;

                foreach (ResourceIndex.IndexEntry folderEntry in folderEntries)
                {
                    foreach (ResourceIndex.ChannelSetting blockSetting in folderEntry.Settings.Values)
                    {
                        // Each block gets its own script with the substituted source path, then
                        // FileOffset, Size and Offset; this is a different argument order from the
                        // read plan.
                        if (!scriptLoader.ExportScriptToStorage(sequenceStorage, string.Format(StringTable.StringTable.Resolve(414) + sectionName + StringTable.StringTable.Resolve(1960), folderEntry.SourcePath.Replace(StringTable.StringTable.Resolve(1512), StringTable.StringTable.Resolve(1518)), blockSetting.FileOffset, blockSetting.Size, blockSetting.Offset)))
                        {
                            return false;
                        }
                    }
                }
            }
            #endregion

            #region Write Segments
            if (0 < sectionRanges.ranges.Count)
            {
                // The fixed write preamble is emitted once, before the first segment chunk.
                if (!AppendWriteScripts(sequenceStorage))
                    return false;

                foreach (RangeList.RangeEntry seg in sectionRanges.ranges)
                {
                    uint rangeOffset, chunkLength;
                    uint chunkAddress;
                    for (rangeOffset = 0; rangeOffset < seg.Length; rangeOffset += chunkLength)
                    {
                        chunkAddress = seg.Start + rangeOffset;
                        // This gives the same chunking as the read loop, with step as the chunk
                        // size; a 0x1800-byte segment becomes chunks of 0x1000 and 0x800.
                        chunkLength = (seg.Length - rangeOffset < step) ? seg.Length - rangeOffset : step;
                        if (!scriptLoader.ExportScriptToStorage(sequenceStorage, string.Format(StringTable.StringTable.Resolve(2334) + sectionName + StringTable.StringTable.Resolve(508), chunkAddress, chunkLength)))
                            return false;
                    }
                }
            }
            #endregion

            #endregion

            return scriptLoader.ExportScriptToStorage(sequenceStorage, StringTable.StringTable.Resolve(1580));
        }
    }
}
