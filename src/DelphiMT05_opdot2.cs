/*
 * Builds KWP2000 read and write script sequences for the Delphi MT05 opdot2 ECU. The constructor
 * checks the ECU type and sets a default memory layout. OnECUConnected reads a hex Variation
 * attribute to pick the image size and its program, calibration and data regions, then builds an
 * ArchiveManager that describes them. GenerateReadSequence and GenerateWriteSequence set flags and
 * offsets on that archive and show a check list of folders. They then call AppendReadScript or
 * AppendWriteScript, which add one storage block of script text, with each memory range cut into
 * fixed-size chunks. Both Generate methods use m_archive, so OnECUConnected must have succeeded
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using ArchiveStore;
using BlockModel;
using CarExchange.Kwp2000Packets;
using CarExchangeStorageLib;
using ExchangeScripting;
using RallaRix;
using RallaRix.Properties;
using ScriptModels;

// *** KWP2000 MT05_opdot2 Delphi ***

namespace EcuProtocol2
{
    class KwpEcuProtocol : ECUHelper
    {
        private ExchangeScriptLoader m_scriptLoader;
        private Kwp2000ExchangeRecorder m_exchangeRecorder;
        /// <summary>
        /// Stays null until OnECUConnected succeeds; once it is set, later connects return true
        /// without reading the layout again.
        /// </summary>
        private ArchiveManager m_archive;

        /// <summary>
        /// Expected size in bytes of a full image file; GenerateWriteSequence compares the chosen
        /// file's length against it.
        /// </summary>
        private uint ImageLength;
        /// <summary>
        /// The three regions sit back to back in ECU memory, and their lengths add up to
        /// ImageLength: with the defaults, 0x5000 + 0x3000 + 0x18000 = 0x20000.
        /// </summary>
        private uint ProgramAddress;
        private uint ProgramLength;
        private uint CalibrationAddress;
        private uint CalibrationLength;
        private uint DataAddress;
        private uint DataLength;

        /// <summary>
        /// Fills in the 0x20000 layout first, so a valid instance has usable values even before
        /// OnECUConnected replaces them.
        /// </summary>
        public KwpEcuProtocol(ECUHelper.ECUType e)
            : base(e)
        {
            m_scriptLoader = new ExchangeScriptLoader();
            m_exchangeRecorder = new Kwp2000ExchangeRecorder(KWP2000Packet_PacketType.Physical, true);
            ImageLength = 0x00020000;
            ProgramAddress = 0x00C00000;
            ProgramLength = 0x00005000;
            CalibrationAddress = 0x00C05000;
            CalibrationLength = 0x00003000;
            DataAddress = 0x00C08000;
            DataLength = 0x00018000;
            // On a wrong type an error event is raised and the exception stops construction, so no
            // instance is returned.
            if (e != ECUType.Delphi_MT05_opdot2)
            {
                FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
                throw new Exception("Trying to load Delphi MT05 Dot 2.0 \"KWP2000\" on incorrect ECU type");
            }
        }

        public override ECUFunctions[] ecuFunctions
        {
            get
            {
                ECUFunctions[] functions = new ECUFunctions[2];
                functions[0] = ECUFunctions.Write;
                return functions;
            }
        }

        public override string GetProtocolData()
        {
            return Resources.MT05_KWP2000_Settings;
        }

        /// <summary>
        /// Returns false with a null status when no api is attached, and true at once if the
        /// archive already exists.
        /// </summary>
        public override bool OnECUConnected(out string status)
        {
            string helpfile;
            XDocument doc;

            status = null;
            if (api == null)
            {
                return false;
            }
            if (m_archive != null)
            {
                return true;
            }

            // Asks the script host for the package's help text, waiting up to 1000, and parses
            // that text as XML.
            helpfile = (string)((ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IScript)((ECUConfiguratorLib.IProtocol)api.protocolManager.Protocol).Script).ScriptHost).Evaluate("x = Package_GetPropertyString(\"PackageID\", \"Help\")", 1000);
            doc = XDocument.Parse(helpfile);
            // The Variation attribute is read as hex, so "20000" gives 131072; a missing attribute
            // or non-hex text throws instead of returning false.
            ImageLength = Convert.ToUInt32(doc.Root.Attribute(XName.Get("Variation")).Value, 16);

            // 0x20000 repeats the constructor layout. For 0x40000, calibration doubles to 0x6000
            // and data starts at 0xC0B000 with 0x35000 bytes: 0x5000 + 0x6000 + 0x35000 = 0x40000.
            switch (ImageLength)
            {
                case 131072:
                    ProgramAddress = 0x00C00000;
                    ProgramLength = 0x00005000;
                    CalibrationAddress = 0x00C05000;
                    CalibrationLength = 0x00003000;
                    DataAddress = 0x00C08000;
                    DataLength = 0x00018000;
                    break;
                case 262144:
                    ProgramAddress = 0x00C00000;
                    ProgramLength = 0x00005000;
                    CalibrationAddress = 0x00C05000;
                    CalibrationLength = 0x00006000;
                    DataAddress = 0x00C0B000;
                    DataLength = 0x00035000;
                    break;
                default:
                    // m_archive stays null, so a later connect tries again, but ImageLength keeps
                    // the unrecognised value.
                    status = "Unknown KWP 2000 version selected: 0x" + string.Format(GetString(5026), ImageLength);
                    return false;
            }

            m_archive = new ArchiveManager();
            m_archive.AddEntry(GetString(64));
            m_archive.AddFolder(GetString(64), GetString(10504), GetString(10526), true, false, GetString(10550));
            // The last WriteBlock argument runs 0, ProgramLength, ProgramLength +
            // CalibrationLength (0, 0x5000, 0x8000 for the small layout), which is each region's
            // distance from ProgramAddress.
            m_archive.WriteBlock(GetString(64), GetString(10504), GetString(11978), ProgramAddress, ProgramLength, 0);
            m_archive.WriteBlock(GetString(64), GetString(10504), GetString(12002), CalibrationAddress, CalibrationLength, ProgramLength);
            m_archive.WriteBlock(GetString(64), GetString(10504), GetString(12014), DataAddress, DataLength, ProgramLength + CalibrationLength);
            // The second folder holds only the calibration region, with last argument 0;
            // GenerateWriteSequence later moves this record's offset depending on the file type.
            m_archive.AddFolder(GetString(64), GetString(12030), GetString(12042), true, true, GetString(12066));
            m_archive.WriteBlock(GetString(64), GetString(12030), GetString(104), CalibrationAddress, CalibrationLength, 0);

            return true;
        }

        public override bool GenerateReadSequence(ref List<IExchangeStorage> scriptSequence, object filename)
        {
            bool twoColumns;
            uint[] defaultSelection;
            string[] partDescriptions;
            uint[] columnWidths;
            string selection;

            if (scriptSequence == null)
            {
                return false;
            }

            // Puts the second folder's calibration record back at offset 0, since a previous write
            // may have moved it to CalibrationAddress - ProgramAddress.
            m_archive.SetRecordOffset(GetString(12030), GetString(104), 0);
            m_archive.SetRecordFlag(GetString(10504), GetString(11978), true);
            m_archive.ApplyFlags(true, true);

            twoColumns = false;
            defaultSelection = null;
            // CollectNames reports whether the list needs two columns and which items start
            // checked; the widths are 100, or 70 and 30.
            partDescriptions = m_archive.CollectNames(ref twoColumns, ref defaultSelection);
            columnWidths = new uint[] { 100 };
            if (twoColumns)
            {
                columnWidths = new uint[] { 70, 30 };
            }

            selection = new ScriptAPILib.CoScriptUtilitiesClass().ShowCheckList(GetString(222), GetString(268), columnWidths, partDescriptions, defaultSelection, true, GetString(348));
            // A null or empty selection means the dialog was dismissed: the method returns true
            // and adds nothing to scriptSequence.
            if (string.IsNullOrEmpty(selection))
            {
                return true;
            }

            m_archive.MarkSelectedFolders(selection.Split('|'));
            // Reads use 512-byte chunks; writes use 128.
            if (!AppendReadScript(ref scriptSequence, m_archive, (string)filename, GetString(64), 512))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Appends one script block that reads every archive range, and then the resource entries,
        /// that LookupRecords finds for name and filename. Returns true without adding anything
        /// when both lists are empty. The block is added to scriptSequence before any text goes
        /// into it. Any failed export ends the method with false.
        /// </summary>
        private bool AppendReadScript(ref List<IExchangeStorage> scriptSequence, ArchiveManager archive, string filename, string name, uint blockSize)
        {
            RangeList ranges = null;
            List<ResourceIndex.IndexEntry> entries = null;
            IExchangeStorage scriptBlock;
            string script;
            uint offset, chunk;

            archive.LookupRecords(name, filename, out ranges, out entries);
            if (ranges.ranges.Count <= 0 && entries.Count <= 0)
            {
                return true;
            }

            scriptBlock = new CoExchangeStorageClass();
            scriptSequence.Add(scriptBlock);
            scriptBlock.SetScriptEventByName(GetString(12088), GetString(12124));
            if (!m_scriptLoader.ExportScriptToStorage(scriptBlock, GetString(12282)))
            {
                return false;
            }

            if (ranges.ranges.Count > 0)
            {
                if (!m_scriptLoader.ExportScriptToStorage(scriptBlock, GetString(414) + name + GetString(450)))
                {
                    return false;
                }

                foreach (RangeList.RangeEntry range in ranges.ranges)
                {
                    // The second format gets Length - 1, the inclusive last offset; for example,
                    // start 0xC05000 with length 0x3000 gives 0xC05000 and 0x2FFF.
                    script = GetString(10898) + name + GetString(10944) +
                        string.Format(GetString(10992), range.Start, range.Length) +
                        GetString(12340) + name + GetString(11218) +
                        string.Format(GetString(11250), range.Start, range.Length - 1) +
                        GetString(11380);
                    if (!m_scriptLoader.ExportScriptToStorage(scriptBlock, script))
                    {
                        return false;
                    }

                    // Splits the range into blockSize pieces; length 1300 with 512 gives 512, 512,
                    // 276, and a zero length emits no chunk.
                    for (offset = 0; offset < range.Length; offset += chunk)
                    {
                        // Because offset < Length holds inside the loop, the unsigned subtraction
                        // cannot wrap.
                        chunk = range.Length - offset >= blockSize ? blockSize : range.Length - offset;
                        if (!m_scriptLoader.ExportScriptToStorage(scriptBlock, string.Format(GetString(476) + name + GetString(508), range.Start + offset, chunk)))
                        {
                            return false;
                        }
                    }
                }
            }

            if (entries.Count > 0)
            {
                foreach (ResourceIndex.IndexEntry entry in entries)
                {
                    // Each entry's channel settings are numbered from 0 and added in order after
                    // the shared prefix; the entry's target path, with one substring replaced,
                    // closes the text.
                    string settings = GetString(598);
                    int index = 0;
                    foreach (ResourceIndex.ChannelSetting setting in entry.Settings.Values)
                    {
                        settings += string.Format(GetString(9108), index, setting.Offset, setting.Size, setting.FileOffset);
                        index++;
                    }

                    if (!m_scriptLoader.ExportScriptToStorage(scriptBlock, settings +
                        string.Format(GetString(414) + name + GetString(1182)) +
                        entry.TargetPath.Replace(GetString(1512), GetString(1518)) +
                        GetString(1526)))
                    {
                        return false;
                    }
                }
            }

            // The closing export decides the final result.
            return m_scriptLoader.ExportScriptToStorage(scriptBlock, GetString(1580));
        }

        /// <summary>
        /// Chooses what to write from the chosen file's size on disk: a full ImageLength image or a
        /// calibration-only CalibrationLength file. Any other size shows a message and returns
        /// false. The host's write-all setting is read first; it is refused for calibration-only
        /// files.
        /// </summary>
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> scriptSequence, byte[] rawfile, object filename)
        {
            bool writeAllBlocks;
            long filesize;
            bool twoColumns;
            uint[] defaultSelection;
            string[] partDescriptions;
            uint[] columnWidths;
            string selection;

            if (scriptSequence == null)
            {
                return false;
            }

            writeAllBlocks = (bool)((ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IScript)((ECUConfiguratorLib.IProtocol)api.protocolManager.Protocol).Script).ScriptHost).Evaluate(GetString(12530), 1000);
            filesize = new FileInfo((string)filename).Length;
            // Runs before the mode-specific flag calls below, so only those calls decide which
            // folders and records take part.
            m_archive.ApplyFlags(false, false);

            if (filesize == ImageLength)
            {
                if (!writeAllBlocks)
                {
                    // Partial write from a full image: the program record is turned off, and the
                    // calibration record is placed at CalibrationAddress - ProgramAddress
                    // (0x5000), where calibration lies inside the image file.
                    m_archive.SetFolderFlags(GetString(10504), true, true);
                    m_archive.SetRecordFlag(GetString(10504), GetString(11978), false);
                    m_archive.SetFolderFlags(GetString(12030), true, false);
                    m_archive.SetRecordOffset(GetString(12030), GetString(104), CalibrationAddress - ProgramAddress);
                }
                else
                {
                    // Write-all keeps the first folder with its program record turned on.
                    m_archive.SetFolderFlags(GetString(10504), true, true);
                    m_archive.SetRecordFlag(GetString(10504), GetString(11978), true);
                }
            }
            else if (filesize == CalibrationLength)
            {
                if (writeAllBlocks)
                {
                    MessageBox.Show(string.Format(GetString(12562), ImageLength));
                    return false;
                }
                // A calibration-only file begins with calibration data, so the record offset is 0.
                m_archive.SetFolderFlags(GetString(12030), true, true);
                m_archive.SetRecordOffset(GetString(12030), GetString(104), 0);
            }
            else
            {
                // For the small layout the accepted sizes are 131072 and 12288 bytes.
                MessageBox.Show(string.Format(GetString(12710), ImageLength, CalibrationLength));
                return false;
            }

            twoColumns = false;
            defaultSelection = null;
            partDescriptions = m_archive.CollectNames(ref twoColumns, ref defaultSelection);
            columnWidths = new uint[] { 100 };
            if (twoColumns)
            {
                columnWidths = new uint[] { 70, 30 };
            }

            selection = new ScriptAPILib.CoScriptUtilitiesClass().ShowCheckList(GetString(1832), GetString(1878), columnWidths, partDescriptions, defaultSelection, true, GetString(348));
            if (string.IsNullOrEmpty(selection))
            {
                return true;
            }

            m_archive.MarkSelectedFolders(selection.Split('|'));
            // Each write chunk is 128 bytes, so a 0x3000 calibration range gives 96 chunk
            // commands.
            if (!AppendWriteScript(ref scriptSequence, m_archive, (string)filename, GetString(64), 128))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Mirrors AppendReadScript but reverses the order: resource entries come first, then
        /// memory ranges. Each channel setting of an entry becomes its own export, built from the
        /// source path and the setting's file offset, size and offset. Each range gets a header
        /// with its full start and length, then one command per chunk. The method returns true
        /// without a block when nothing matches.
        /// </summary>
        private bool AppendWriteScript(ref List<IExchangeStorage> scriptSequence, ArchiveManager archive, string filename, string name, uint blockSize)
        {
            RangeList ranges = null;
            List<ResourceIndex.IndexEntry> entries = null;
            IExchangeStorage scriptBlock;
            uint offset, chunk;

            archive.LookupRecords(name, filename, out ranges, out entries);
            if (ranges.ranges.Count <= 0 && entries.Count <= 0)
            {
                return true;
            }

            scriptBlock = new CoExchangeStorageClass();
            scriptSequence.Add(scriptBlock);
            scriptBlock.SetScriptEventByName(GetString(12088), GetString(12124));
            if (!m_scriptLoader.ExportScriptToStorage(scriptBlock, GetString(12874)))
            {
                return false;
            }

            if (entries.Count > 0)
            {
                // Unlike the read path, this header goes out only when entries exist, not when
                // ranges do.
                if (!m_scriptLoader.ExportScriptToStorage(scriptBlock, GetString(414) + name + GetString(450)))
                {
                    return false;
                }

                foreach (ResourceIndex.IndexEntry entry in entries)
                {
                    foreach (ResourceIndex.ChannelSetting setting in entry.Settings.Values)
                    {
                        if (!m_scriptLoader.ExportScriptToStorage(scriptBlock, string.Format(GetString(414) + name + GetString(13038),
                            entry.SourcePath.Replace(GetString(1512), GetString(1518)), setting.FileOffset, setting.Size, setting.Offset)))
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
                    if (!m_scriptLoader.ExportScriptToStorage(scriptBlock, string.Format(GetString(2300) + name + GetString(508), range.Start, range.Length)))
                    {
                        return false;
                    }

                    for (offset = 0; offset < range.Length; offset += chunk)
                    {
                        // The same chunking as for reads: length 300 with 128 gives 128, 128, 44.
                        chunk = range.Length - offset >= blockSize ? blockSize : range.Length - offset;
                        if (!m_scriptLoader.ExportScriptToStorage(scriptBlock, string.Format(GetString(2334) + name + GetString(508), range.Start + offset, chunk)))
                        {
                            return false;
                        }
                    }
                }
            }

            return m_scriptLoader.ExportScriptToStorage(scriptBlock, GetString(13212));
        }

        /// <summary>
        /// All user-visible text and script fragments in this class come from the shared string
        /// table, looked up by numeric id.
        /// </summary>
        private static string GetString(int id)
        {
            return global::StringTable.StringTable.Resolve(id);
        }
    }
}
