/*
 * Adds read and write support for one ECU type on a KWP2000 TP20 link by turning a user's folder
 * selection into stored exchange sequences. OnECUConnected builds the ArchiveManager layout once,
 * with two back-to-back blocks, and reads the expected image size from the protocol script. Each
 * Generate method adjusts record offsets and flags on that shared layout, asks the user which
 * folders to include, and hands the marked layout to its Build method. The Build method fills one
 * exchange storage with packets and script fragments. OnECUConnected must run before either
 * Generate method, because both use ecuArchive without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using RallaRix;
using RallaRix.Properties;
using ECUConfiguratorLib;
using ScriptAPILib;
using CarExchangeStorageLib;
using CarAPILib;
using ArchiveStore;
using ExchangeScripting;
using CarExchange.Kwp2000Packets;
using BlockModel;
using ScriptModels;

namespace Kwp2000Simos
{
    internal class Simos71or91Helper : ECUHelper
    {
        /// <summary>
        /// Created once per helper by OnECUConnected; the Generate methods change its offsets and
        /// flags in place, so each sequence inherits whatever the previous call left unless it sets
        /// it again.
        /// </summary>
        ArchiveManager ecuArchive;
        ExchangeScriptLoader loader = new ExchangeScriptLoader();
        Kwp2000ExchangeRecorder exchangeRecorder;
        /// <summary>
        /// Full image length, taken from the protocol script on connect; GenerateWriteSequence
        /// compares incoming data against it.
        /// </summary>
        uint imageSize;

        /// <summary>
        /// The recorder is created before the type check, so a wrong type still fires an error
        /// event with an empty message and then throws.
        /// </summary>
        public Simos71or91Helper(ECUHelper.ECUType e) : base(e)
        {
            exchangeRecorder = new Kwp2000ExchangeRecorder(KWP2000Packet_PacketType.KWP2000Packet_TP20);
            if (e != ECUHelper.ECUType.Simos7_1or9_1)
            {
                FireOnError(new ErrorEventArgs(ErrorEventArgs.ErrorType.GeneralError, ""));
                throw new Exception(StringTable.StringTable.Resolve(30));
            }
        }

        /// <summary>
        /// A new two-element array is built on every get, so callers may change it without
        /// affecting later calls.
        /// </summary>
        public override ECUHelper.ECUFunctions[] ecuFunctions
        {
            get
            {
                ECUHelper.ECUFunctions[] functions;

                functions = new ECUHelper.ECUFunctions[2];

                {
                    functions[0] = ECUHelper.ECUFunctions.Read;
                    functions[1] = ECUHelper.ECUFunctions.Write;
                }

                return functions;
            }
        }

        public override string GetProtocolData()
        {
            return Resources.Simos71or91_KWP2000_Settings;
        }

        /// <summary>
        /// Returns false without an API and true at once when the layout already exists, so
        /// repeated connects keep the first layout and image size.
        /// </summary>
        public override bool OnECUConnected(out string errMessage)
        {
            errMessage = null;
            if (api == null) return false;
            if (ecuArchive != null) return true;
            ecuArchive = new ArchiveManager();
            ecuArchive.AddEntry(StringTable.StringTable.Resolve(64));
            // The script host evaluates a resolved expression, with 1000 as its second argument,
            // and Convert.ToUInt32 turns the result into the image size.
            imageSize = Convert.ToUInt32(((ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IScript)((ECUConfiguratorLib.IProtocol)((CarAPILib.IProtocolManager)api.protocolManager).Protocol).Script).ScriptHost).Evaluate(StringTable.StringTable.Resolve(9736), 1000d));
            ecuArchive.AddFolder(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(12030), StringTable.StringTable.Resolve(12042), true, true, StringTable.StringTable.Resolve(12066));
            // The first block is 63488 bytes at file offset 0. The second block has 2048 bytes at
            // file offset 63488, so together they fill 65536 bytes with no gap.
            ecuArchive.WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(12030), StringTable.StringTable.Resolve(32028), 8847360u, 63488u, 0u);
            ecuArchive.WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(12030), StringTable.StringTable.Resolve(32044), 8910848u, 2048u, 63488u);
            return true;
        }

        #region Reading
        /// <summary>
        /// Returns false only when exchanges is null or building fails. An empty or cancelled
        /// selection returns true with nothing added.
        /// </summary>
        public override Boolean GenerateReadSequence(ref List<IExchangeStorage> exchanges, object file)
        {
            string[] folderNames;
            uint[] selectedIndexes, listColumnWidths;
            CoScriptUtilities scriptUtilities;
            string selectedFolderNames;

            if (exchanges == null) return false;
            // Reads set the first block's record offset to 0 and its record flag to true before
            // applying flags, undoing any offset a previous write set.
            ecuArchive.SetRecordOffset(StringTable.StringTable.Resolve(12030), StringTable.StringTable.Resolve(32028), 0u);
            ecuArchive.SetRecordFlag(StringTable.StringTable.Resolve(12030), StringTable.StringTable.Resolve(32044), true);
            ecuArchive.ApplyFlags(true, true);

            bool hasFolderCategories = false;
            selectedIndexes = null;
            folderNames = ecuArchive.CollectNames(ref hasFolderCategories, ref selectedIndexes);
            listColumnWidths = new uint[] { 100 };
            // Two columns at 70/30 are used only when the layout reports folder categories;
            // otherwise a single column is 100 wide.
            if (hasFolderCategories) listColumnWidths = new uint[] { 70, 30 };
            scriptUtilities = new CoScriptUtilitiesClass();
            selectedFolderNames = scriptUtilities.ShowCheckList(StringTable.StringTable.Resolve(222), StringTable.StringTable.Resolve(268), listColumnWidths, folderNames, selectedIndexes, true, StringTable.StringTable.Resolve(348));
            if (string.IsNullOrEmpty(selectedFolderNames)) return true;
            // ShowCheckList returns the chosen names joined by '|', which are split back into
            // separate names here.
            ecuArchive.MarkSelectedFolders(selectedFolderNames.Split(new char[] { '|' }));
            if (!BuildReadExchanges(ref exchanges, ecuArchive, (string)file, StringTable.StringTable.Resolve(64), 254)) return false;
            return true;
        }

        /// <summary>
        /// Produces at most one storage. When the lookup returns neither ranges nor entries,
        /// nothing is added and the result is still true. A later failure returns false but leaves
        /// the partly filled storage in the list.
        /// </summary>
        private bool BuildReadExchanges(ref List<IExchangeStorage> exchanges,
            ArchiveManager layout, string imageFile, string sectionName, uint segmentSizeLimit)
        {
            RangeList ranges = null;
            List<ResourceIndex.IndexEntry> entries = null;
            IScriptableExchangeData lastExchange;

            layout.LookupRecords(sectionName, imageFile, out ranges, out entries);

            if (ranges.ranges.Count <= 0 && entries.Count <= 0) return true;

            IExchangeStorage storage = new CoExchangeStorageClass();
            exchanges.Add(storage);
            storage.SetScriptEventByName(StringTable.StringTable.Resolve(12088), StringTable.StringTable.Resolve(30730));

            if (ranges.ranges.Count > 0)
            {
                // A single service 39 exchange, with request byte 3 and expected reply bytes 3, 0,
                // 0, comes before all range transfers.
                if (!exchangeRecorder.SaveExchangeWithMask(storage, 39, new byte[] { 3 }, new byte[] { 3, 0, 0 }, null, false))
                    return false;
                if (!loader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(30832)))
                    return false;

                foreach (var segment in ranges.ranges)
                {
                    if (!loader.ExportScriptToStorage(storage, string.Concat(new string[]
                    {
                        StringTable.StringTable.Resolve(30866),
                        string.Format(StringTable.StringTable.Resolve(10992), segment.Start, segment.Length),
                        StringTable.StringTable.Resolve(30932),
                        string.Format(StringTable.StringTable.Resolve(11250), segment.Start, segment.Length - 1u),
                        StringTable.StringTable.Resolve(11380)
                    })))
                        return false;

                    // Seven request bytes follow: three from Start via GetByte at indexes 2, 1 and
                    // 0, then a 0 byte, then three from Length the same way.
                    if (!exchangeRecorder.SaveExchangeWithMask(storage, 53, new byte[]
                    {
                        GetByte(segment.Start, 2),
                        GetByte(segment.Start, 1),
                        GetByte(segment.Start, 0),
                        0,
                        GetByte(segment.Length, 2),
                        GetByte(segment.Length, 1),
                        GetByte(segment.Length, 0)
                    }, new byte[0], null, false))
                        return false;

                    if (!loader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(32058) + string.Format(StringTable.StringTable.Resolve(5026), segment.Start) + StringTable.StringTable.Resolve(6024)))
                        return false;

                    // Progress step is Length/100. For 63488 bytes the step is 634, and offsets
                    // run 0, 634, … 63400, giving 101 service 54 exchanges. For 2048 bytes the
                    // step is 20, giving 103 exchanges.
                    uint step = segment.Length / 100u;
                    uint offset = 0;
                    while (offset < segment.Length)
                    {
                        if (!exchangeRecorder.SaveExchangeWithMask(storage, 54, new byte[0], new byte[0], null, true))
                            return false;
                        lastExchange = (IScriptableExchangeData)storage.get_Items(storage.count - 1u);
                        // Each transfer exchange gets a script event whose text includes Start +
                        // offset + step, the position after that step.
                        lastExchange.SetScriptEventByName(StringTable.StringTable.Resolve(4970), StringTable.StringTable.Resolve(32096) + string.Format(StringTable.StringTable.Resolve(5026), segment.Start + offset + step) + StringTable.StringTable.Resolve(32472));
                        offset += step;
                    }

                    // Service 55 closes each range before the next range's script and request
                    // begin.
                    if (!exchangeRecorder.SaveExchangeWithMask(storage, 55, new byte[0], new byte[0], null, false))
                        return false;
                }
            }

            if (entries.Count > 0)
            {
                // Builds one script per entry: a fixed prefix, then one formatted line per setting
                // with its running index, Offset, Size and FileOffset. The text ends with the
                // target path, where one resolved substring is replaced by another.
                foreach (var entry in entries)
                {
                    string script = StringTable.StringTable.Resolve(598);
                    int index = 0;
                    foreach (var setting in entry.Settings.Values)
                    {
                        script = script + string.Format(StringTable.StringTable.Resolve(9108), new object[] { index, setting.Offset, setting.Size, setting.FileOffset });
                        index++;
                    }
                    if (!loader.ExportScriptToStorage(storage, string.Concat(script, string.Format(StringTable.StringTable.Resolve(31126), new object[0]), entry.TargetPath.Replace(StringTable.StringTable.Resolve(1512), StringTable.StringTable.Resolve(1518)), StringTable.StringTable.Resolve(7110))))
                        return false;
                }
            }
            return true;
        }
        #endregion

        #region Writing
        /// <summary>
        /// Accepts only two data lengths. A length equal to imageSize sets the first block's record
        /// offset to 458752, and exactly 65536 sets it to 0. If imageSize is itself 65536, the
        /// first branch wins. Any other length shows both sizes and returns false.
        /// </summary>
        public override Boolean GenerateWriteSequence(ref List<IExchangeStorage> exchanges, byte[] data, object file)
        {
            string[] folderNames;
            uint[] selectedIndexes, listColumnWidths;
            CoScriptUtilities scriptUtilities;
            string selectedFolderNames;

            if (exchanges == null) return false;
            // Writes clear the second block's record flag and apply flags with both arguments
            // false, the reverse of what reads apply.
            ecuArchive.SetRecordFlag(StringTable.StringTable.Resolve(12030), StringTable.StringTable.Resolve(32044), false);
            ecuArchive.ApplyFlags(false, false);
            if (data.Length == imageSize)
            {
                ecuArchive.SetRecordOffset(StringTable.StringTable.Resolve(12030), StringTable.StringTable.Resolve(32028), 458752u);
                ecuArchive.SetFolderFlags(StringTable.StringTable.Resolve(12030), true, true);
            }
            else if (data.Length == 65536)
            {
                ecuArchive.SetRecordOffset(StringTable.StringTable.Resolve(12030), StringTable.StringTable.Resolve(32028), 0u);
                ecuArchive.SetFolderFlags(StringTable.StringTable.Resolve(12030), true, true);
            }
            else
            {
                MessageBox.Show(string.Format(StringTable.StringTable.Resolve(12710), imageSize, 65536));
                return false;
            }

            bool hasFolderCategories = false;
            selectedIndexes = null;
            folderNames = ecuArchive.CollectNames(ref hasFolderCategories, ref selectedIndexes);
            listColumnWidths = new uint[] { 100 };
            if (hasFolderCategories) listColumnWidths = new uint[] { 70, 30 };
            scriptUtilities = new CoScriptUtilitiesClass();
            selectedFolderNames = scriptUtilities.ShowCheckList(StringTable.StringTable.Resolve(1832), StringTable.StringTable.Resolve(1878), listColumnWidths, folderNames, selectedIndexes, true, StringTable.StringTable.Resolve(348));
            if (string.IsNullOrEmpty(selectedFolderNames)) return true;
            ecuArchive.MarkSelectedFolders(selectedFolderNames.Split(new char[] { '|' }));
            if (!BuildWriteExchanges(ref exchanges, ecuArchive, (string)file, StringTable.StringTable.Resolve(64), 254)) return false;
            return true;
        }

        /// <summary>
        /// Entry scripts are exported before any packet. If only entries exist, the method returns
        /// after those scripts, and no security, transfer or closing exchange is recorded.
        /// </summary>
        private bool BuildWriteExchanges(ref List<IExchangeStorage> exchanges,
            ArchiveManager layout, string imageFile, string sectionName, uint segmentSizeLimit)
        {
            RangeList ranges = null;
            List<ResourceIndex.IndexEntry> entries = null;
            IScriptableExchangeData lastExchange;

            layout.LookupRecords(sectionName, imageFile, out ranges, out entries);

            if (ranges.ranges.Count <= 0 && entries.Count <= 0) return true;

            IExchangeStorage storage = new CoExchangeStorageClass();
            exchanges.Add(storage);

            if (entries.Count > 0)
            {
                if (!loader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(30832)))
                    return false;
                foreach (var entry in entries)
                {
                    foreach (var setting in entry.Settings.Values)
                    {
                        // Each setting gives one script built from the source path (with the same
                        // substring replacement as reads), FileOffset, Size and Offset, in that
                        // order.
                        if (!loader.ExportScriptToStorage(storage, string.Format(StringTable.StringTable.Resolve(31464), new object[]
                        {
                            entry.SourcePath.Replace(StringTable.StringTable.Resolve(1512), StringTable.StringTable.Resolve(1518)),
                            setting.FileOffset,
                            setting.Size,
                            setting.Offset
                        })))
                            return false;
                    }
                }
            }

            if (ranges.ranges.Count <= 0) return true;

            // Writes use service 39 with byte 1 and expected reply 1, 0, 0, where reads use 3.
            if (!exchangeRecorder.SaveExchangeWithMask(storage, 39, new byte[] { 1 }, new byte[] { 1, 0, 0 }, null, false))
                return false;

            foreach (var seg in ranges.ranges)
            {
                // The fourth request byte is 0x01 here, against 0 for reads. The last argument is
                // true, and a script event is attached to this exchange right after.
                if (!exchangeRecorder.SaveExchangeWithMask(storage, 53, new byte[]
                {
                    GetByte(seg.Start, 2),
                    GetByte(seg.Start, 1),
                    GetByte(seg.Start, 0),
                    0x01,
                    GetByte(seg.Length, 2),
                    GetByte(seg.Length, 1),
                    GetByte(seg.Length, 0)
                }, new byte[0], null, true))
                    return false;

                lastExchange = (IScriptableExchangeData)storage.get_Items(storage.count - 1u);
                lastExchange.SetScriptEventByName(StringTable.StringTable.Resolve(4970), StringTable.StringTable.Resolve(32622));
                if (!loader.ExportScriptToStorage(storage, StringTable.StringTable.Resolve(32058) + string.Format(StringTable.StringTable.Resolve(5026), seg.Start) + StringTable.StringTable.Resolve(6024)))
                    return false;

                // Each chunk is at most segmentSizeLimit (254) bytes; size only sets how far
                // offset moves, since the exchanges carry empty payloads. For 63488 bytes, 250
                // exchanges are made, the last covering 242 bytes. For 2048 bytes, 9 are made, the
                // last covering 16.
                uint offset = 0, size;
                while (offset < seg.Length)
                {
                    if (seg.Length - offset < segmentSizeLimit)
                        size = seg.Length - offset;
                    else
                        size = segmentSizeLimit;

                    if (!exchangeRecorder.SaveExchange(storage, 54, new byte[0], new byte[0], true))
                        return false;
                    offset += size;
                }

                if (!exchangeRecorder.SaveExchange(storage, 55, new byte[0], new byte[0], false))
                    return false;
            }

            // After every range is closed, a single service 49 exchange with byte 2 ends the
            // sequence. Three script events are then attached to it, two of them using the same
            // script text.
            if (!exchangeRecorder.SaveExchange(storage, 49, new byte[] { 2 }, new byte[] { 2 }, true))
                return false;

            lastExchange = (IScriptableExchangeData)storage.get_Items(storage.count - 1u);
            lastExchange.SetScriptEventByName(StringTable.StringTable.Resolve(5318), StringTable.StringTable.Resolve(31760));
            lastExchange.SetScriptEventByName(StringTable.StringTable.Resolve(5052), StringTable.StringTable.Resolve(30730));
            lastExchange.SetScriptEventByName(StringTable.StringTable.Resolve(4970), StringTable.StringTable.Resolve(30730));
            return true;
        }

        #endregion
    }
}
