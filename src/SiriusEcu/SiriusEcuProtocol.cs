/*
 * Builds read and write command sequences for an ECU's flash memory from exchange scripts. On
 * connection it asks the script host for a device description, reads the flash size from a hex
 * attribute, and builds an archive layout of folders and address blocks that is kept for later
 * calls. Each read or write request adjusts flags and record offsets on that layout and lets the
 * user tick folders in a check list. The chosen ranges and index entries then become script
 * commands in one storage object. OnECUConnected must succeed before either Generate method runs,
 * since both use the archive it creates.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using ArchiveStore;
using BlockModel;
using CarExchangeStorageLib;
using ExchangeScripting;
using RallaRix;
using ScriptModels;

namespace SiriusEcu
{
    internal class SiriusEcuProtocol : ECUHelper
    {
        /// <summary>
        /// Turns script text into commands and appends them to a storage object; one loader serves
        /// every sequence this instance builds.
        /// </summary>
        private ExchangeScriptLoader scriptLoader;
        /// <summary>
        /// Layout built once by OnECUConnected and reused, so flags and offsets set by one request
        /// carry into the next unless that request resets them.
        /// </summary>
        private ArchiveManager archive;
        /// <summary>
        /// Flash size taken from the device description; it sizes the blocks and decides what
        /// counts as a full image on write.
        /// </summary>
        private uint flashSize;

        public SiriusEcuProtocol(ECUHelper.ECUType e)
            : base(e)
        {
            scriptLoader = new ExchangeScriptLoader();
            // Any ECU type other than these two is rejected by raising the error event and then
            // throwing, so no instance exists for other types.
            if (e != ECUHelper.ECUType.SiriusD3xorD4x_Repair && e != ECUHelper.ECUType.SiriusD3xorD4x)
            {
                FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, LookupString(0)));
                throw new Exception(LookupString(30));
            }
        }

        public override ECUHelper.ECUFunctions[] ecuFunctions
        {
            get
            {
                ECUHelper.ECUFunctions[] functions = new ECUHelper.ECUFunctions[2];
                functions[0] = ECUHelper.ECUFunctions.Write;
                return functions;
            }
        }

        public override string GetProtocolData()
        {
            return RallaRix.Properties.Resources.SiriusD3xorD4x_Script_Settings;
        }

        /// <summary>
        /// Returns true when the layout exists or has just been built, and false only when no api
        /// is attached; error is always left null.
        /// </summary>
        public override bool OnECUConnected(out string error)
        {
            error = null;
            if (api == null)
            {
                return false;
            }
            // The layout is built once per instance, so a reconnect keeps the existing archive and
            // its current flags instead of rebuilding it.
            if (archive != null)
            {
                return true;
            }

            XDocument document = XDocument.Parse(EvaluateEcuInfo());
            // The attribute is parsed as base 16, so a value of "100000" gives a flashSize of
            // 1048576.
            flashSize = Convert.ToUInt32(document.Root.Attribute(LookupString(8848)).Value, 16);

            archive = new ArchiveManager();
            archive.AddEntry(LookupString(64));
            archive.AddFolder(LookupString(64), LookupString(64), LookupString(78), true, true, LookupString(92));
            // These three blocks tile the main folder: 0x800000 for 0x4000 bytes at file offset 0,
            // 0x808000 for 0x8000 at 0x8000, then 0x810000 to the end at file offset 0x10000.
            archive.WriteBlock(LookupString(64), LookupString(64), LookupString(11978), 8388608u, 16384u, 0u);
            archive.WriteBlock(LookupString(64), LookupString(64), LookupString(12002), 8421376u, 32768u, 32768u);
            // flashSize minus 65536 is the length left after the first 0x10000 bytes; with the
            // 1048576 example this block is 983040 bytes long.
            archive.WriteBlock(LookupString(64), LookupString(64), LookupString(12014), 8454144u, flashSize - 65536u, 65536u);
            archive.AddFolder(LookupString(64), LookupString(12030), LookupString(12042), true, true, LookupString(12066));
            archive.WriteBlock(LookupString(64), LookupString(12030), LookupString(104), 8421376u, 32768u, 0u);
            archive.AddFolder(LookupString(64), LookupString(116), LookupString(144), true, true, LookupString(170));
            archive.WriteBlock(LookupString(64), LookupString(116), LookupString(104), 8404992u, 16384u, 0u);
            archive.AddFolder(LookupString(64), LookupString(10504), LookupString(10526), true, false, LookupString(10550));
            // This folder takes one block over the whole flash from 0x800000, unlike the split
            // blocks of the main folder.
            archive.WriteBlock(LookupString(64), LookupString(10504), LookupString(104), 8388608u, flashSize, 0u);
            return true;
        }

        /// <summary>
        /// Returns false only for a null list. A cancelled check list returns true without adding
        /// anything, so callers cannot tell a cancel from a finished read by the result.
        /// </summary>
        public override bool GenerateReadSequence(ref List<IExchangeStorage> sequence, object file)
        {
            if (sequence == null)
            {
                return false;
            }

            archive.ApplyFlagsAll(true, true, true);
            // Offsets go back to 0 here because a full-image write sets these two records to 32768
            // and 16384, and a read should start each at the beginning.
            archive.SetRecordOffset(LookupString(12030), LookupString(104), 0u);
            archive.SetRecordOffset(LookupString(116), LookupString(104), 0u);

            bool hasDetails = false;
            uint[] states = null;
            string[] items = archive.CollectNames(ref hasDetails, ref states);

            uint[] columnWidths = new uint[1];
            columnWidths[0] = 100u;
            // When the archive reports details, a second column is shown next to the names.
            if (hasDetails)
            {
                columnWidths = new uint[2];
                columnWidths[0] = 70u;
                columnWidths[1] = 15u;
            }

            ScriptAPILib.CoScriptUtilities utilities = new ScriptAPILib.CoScriptUtilitiesClass();
            string choice = utilities.ShowCheckList(LookupString(222), LookupString(268), columnWidths, items, states, true, LookupString(348));
            if (string.IsNullOrEmpty(choice))
            {
                return true;
            }

            // The check list returns the ticked names as one string separated by '|'.
            archive.MarkSelectedFolders(choice.Split(new char[] { '|' }));
            return BuildReadSequence(ref sequence, archive, (string)file, LookupString(64), 4096u);
        }

        /// <summary>
        /// Emits an opening script, one read command per chunk of every range, one command per
        /// index entry, and a closing script, all into one new storage. It stops at the first
        /// failed export.
        /// </summary>
        private bool BuildReadSequence(ref List<IExchangeStorage> sequence, ArchiveManager manager, string imagePath, string sectionName, uint chunkSize)
        {
            RangeList ranges = null;
            List<ResourceIndex.IndexEntry> entries = null;
            manager.LookupRecords(sectionName, imagePath, out ranges, out entries);

            // When the selection yields no ranges and no entries, no storage is added and the call
            // still counts as success.
            if (ranges.ranges.Count <= 0 && entries.Count <= 0)
            {
                return true;
            }

            IExchangeStorage storage = new CoExchangeStorageClass();
            // The storage is added to the list before any export, so after a failed export it
            // stays in the list partly filled.
            sequence.Add(storage);
            if (!scriptLoader.ExportScriptToStorage(storage, LookupString(354)))
            {
                return false;
            }

            if (ranges.ranges.Count > 0)
            {
                if (!scriptLoader.ExportScriptToStorage(storage, LookupString(414) + sectionName + LookupString(450)))
                {
                    return false;
                }

                foreach (RangeList.RangeEntry range in ranges.ranges)
                {
                    uint offset = 0u;
                    while (offset < range.Length)
                    {
                        uint address = range.Start + offset;
                        // The last chunk of a range is cut to what remains; a 10000-byte range
                        // with 4096-byte chunks gives commands of 4096, 4096 and 1808 bytes.
                        uint length = range.Length - offset < chunkSize ? range.Length - offset : chunkSize;
                        if (!scriptLoader.ExportScriptToStorage(storage, string.Format(LookupString(476) + sectionName + LookupString(508), address, length)))
                        {
                            return false;
                        }
                        offset += length;
                    }
                }
            }

            if (entries.Count > 0)
            {
                foreach (ResourceIndex.IndexEntry entry in entries)
                {
                    // Each channel setting adds one formatted line, numbered from 0 in the order
                    // the settings dictionary yields its values.
                    string script = LookupString(598);
                    int index = 0;
                    foreach (ResourceIndex.ChannelSetting setting in entry.Settings.Values)
                    {
                        script += string.Format(LookupString(9108), index, setting.Offset, setting.Size, setting.FileOffset);
                        index++;
                    }

                    // The entry's target path has one substring replaced before it is appended
                    // after the section command.
                    string command = script
                        + string.Format(LookupString(414) + sectionName + LookupString(28006), new object[0])
                        + entry.TargetPath.Replace(LookupString(1512), LookupString(1518))
                        + LookupString(1526);
                    if (!scriptLoader.ExportScriptToStorage(storage, command))
                    {
                        return false;
                    }
                }
            }

            // The closing script is emitted only when every earlier export succeeded, and its
            // result becomes the method's result.
            return scriptLoader.ExportScriptToStorage(storage, LookupString(1580));
        }

        /// <summary>
        /// The image length picks the mode. A full-flash image patches the main folder and both
        /// sub-folders from the data, and a 32768- or 16384-byte image enables only its matching
        /// sub-folder. Any other length shows the three expected sizes and fails.
        /// </summary>
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> sequence, byte[] data, object file)
        {
            if (sequence == null)
            {
                return false;
            }

            XDocument.Parse(EvaluateEcuInfo());
            // Flags are cleared first, so only the folders set below or ticked in the check list
            // take part.
            archive.ApplyFlags(false, false);

            if (data.Length == flashSize)
            {
                // For a full image these sub-folder records point into the data at 16384 and
                // 32768, the same offsets as the blocks they repeat.
                archive.SetRecordOffset(LookupString(116), LookupString(104), 16384u);
                archive.SetRecordOffset(LookupString(12030), LookupString(104), 32768u);
                archive.ApplyPatch(LookupString(64), LookupString(64), data, 255, false, false);
                archive.ApplyPatch(LookupString(64), LookupString(12030), data, 255, false, false);
                archive.ApplyPatch(LookupString(64), LookupString(116), data, 255, false, false);
            }
            else if (data.Length == 32768)
            {
                archive.SetFolderFlags(LookupString(12030), true, true);
                // A 32768-byte image holds just this sub-folder's contents, so its record reads
                // from offset 0 of the data.
                archive.SetRecordOffset(LookupString(12030), LookupString(104), 0u);
            }
            else if (data.Length == 16384)
            {
                archive.SetFolderFlags(LookupString(116), true, true);
                archive.SetRecordOffset(LookupString(116), LookupString(104), 0u);
            }
            else
            {
                System.Windows.Forms.MessageBox.Show(string.Format(LookupString(28336), flashSize, 32768u, 16384u));
                return false;
            }

            bool hasDetails = false;
            uint[] states = null;
            string[] items = archive.CollectNames(ref hasDetails, ref states);

            uint[] columnWidths = new uint[1];
            columnWidths[0] = 100u;
            if (hasDetails)
            {
                columnWidths = new uint[2];
                columnWidths[0] = 70u;
                columnWidths[1] = 30u;
            }

            ScriptAPILib.CoScriptUtilities utilities = new ScriptAPILib.CoScriptUtilitiesClass();
            string choice = utilities.ShowCheckList(LookupString(1832), LookupString(1878), columnWidths, items, states, true, LookupString(348));
            if (string.IsNullOrEmpty(choice))
            {
                return true;
            }

            archive.MarkSelectedFolders(choice.Split(new char[] { '|' }));
            // uint.MaxValue as erase chunk size makes each range erase in a single command,
            // because the remaining length is always the smaller value.
            return BuildWriteSequence(ref sequence, archive, (string)file, LookupString(64), uint.MaxValue, 4096u);
        }

        /// <summary>
        /// Emits an opening script, then file-backed entry commands, then per range all erase
        /// chunks followed by all write chunks, and a closing script. Every entry is written before
        /// any range is erased, and each range is erased before it is written.
        /// </summary>
        private bool BuildWriteSequence(ref List<IExchangeStorage> sequence, ArchiveManager manager, string imagePath, string sectionName, uint eraseChunkSize, uint writeChunkSize)
        {
            RangeList ranges = null;
            List<ResourceIndex.IndexEntry> entries = null;
            manager.LookupRecords(sectionName, imagePath, out ranges, out entries);

            if (ranges.ranges.Count <= 0 && entries.Count <= 0)
            {
                return true;
            }

            IExchangeStorage storage = new CoExchangeStorageClass();
            sequence.Add(storage);
            if (!scriptLoader.ExportScriptToStorage(storage, LookupString(354)))
            {
                return false;
            }

            if (entries.Count > 0)
            {
                if (!scriptLoader.ExportScriptToStorage(storage, LookupString(414) + sectionName + LookupString(450)))
                {
                    return false;
                }

                foreach (ResourceIndex.IndexEntry entry in entries)
                {
                    foreach (ResourceIndex.ChannelSetting setting in entry.Settings.Values)
                    {
                        // One command for each channel setting passes the entry's source path,
                        // with the same substring replacement as on read, along with file offset,
                        // size and target offset.
                        string command = string.Format(LookupString(414) + sectionName + LookupString(1960),
                            entry.SourcePath.Replace(LookupString(1512), LookupString(1518)),
                            setting.FileOffset,
                            setting.Size,
                            setting.Offset);
                        if (!scriptLoader.ExportScriptToStorage(storage, command))
                        {
                            return false;
                        }
                    }
                }
            }

            if (ranges.ranges.Count > 0)
            {
                foreach (RangeList.RangeEntry range in ranges.ranges)
                {
                    // An erase chunk size of zero skips erasing and only writes the range.
                    if (eraseChunkSize > 0u)
                    {
                        uint eraseOffset = 0u;
                        while (eraseOffset < range.Length)
                        {
                            uint eraseAddress = range.Start + eraseOffset;
                            uint eraseLength = range.Length - eraseOffset < eraseChunkSize ? range.Length - eraseOffset : eraseChunkSize;
                            if (!scriptLoader.ExportScriptToStorage(storage, string.Format(LookupString(2300) + sectionName + LookupString(508), eraseAddress, eraseLength)))
                            {
                                return false;
                            }
                            eraseOffset += eraseLength;
                        }
                    }

                    uint writeOffset = 0u;
                    while (writeOffset < range.Length)
                    {
                        uint writeAddress = range.Start + writeOffset;
                        // Writes are chunked like reads; a 9000-byte range with 4096-byte chunks
                        // writes 4096, 4096 and 808 bytes.
                        uint writeLength = range.Length - writeOffset < writeChunkSize ? range.Length - writeOffset : writeChunkSize;
                        if (!scriptLoader.ExportScriptToStorage(storage, string.Format(LookupString(2334) + sectionName + LookupString(508), writeAddress, writeLength)))
                        {
                            return false;
                        }
                        writeOffset += writeLength;
                    }
                }
            }

            return scriptLoader.ExportScriptToStorage(storage, LookupString(1580));
        }

        /// <summary>
        /// Evaluates a script expression in the host behind the current protocol and returns the
        /// result as a string, which OnECUConnected parses as XML.
        /// </summary>
        private string EvaluateEcuInfo()
        {
            ECUConfiguratorLib.IProtocol protocol = (ECUConfiguratorLib.IProtocol)api.protocolManager.Protocol;
            ScriptAPILib.IScriptHost scriptHost = (ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IScript)protocol.Script).ScriptHost;
            return (string)scriptHost.Evaluate(LookupString(8780), 1000d);
        }

        /// <summary>
        /// Every literal this class uses, including attribute names, folder names and script text,
        /// is resolved by numeric id from the shared string table.
        /// </summary>
        private static string LookupString(int id)
        {
            return global::StringTable.StringTable.Resolve(id);
        }
    }
}
