/*
 * Adapts a script-driven ECU helper to a set of repair ECU types by running per-type scripts on
 * the connected protocol and describing the ECU's memory as an archive of flash and data blocks.
 * OnECUConnected must run first: it queries the ECU through the script host and builds the archive
 * that both sequence generators later read and re-flag. Each generator shows a checklist of
 * archive folders, marks the user's choices, and then emits one exchange storage per non-empty
 * section, flash first and data second. Each storage holds a chain of script fragments assembled
 * from string-table entries with addresses, sizes and paths formatted in.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using RallaRix.Properties;
using System.Windows.Forms;
using System.Xml.Linq;
using CarAPILib;
using ECUConfiguratorLib;
using CarExchangeStorageLib;
using ScriptAPILib;
using ArchiveStore;
using ExchangeScripting;
using ScriptModels;
using BlockModel;

namespace EcuRepairScripts
{
    /// <summary>
    /// Represents a script based ECU helper implementation
    /// </summary>
    internal class ScriptedEcuProtocol : RallaRix.ECUHelper
    {
        /// <summary>
        /// Created once in the constructor and shared by both append methods, which push every
        /// script fragment through it.
        /// </summary>
        private readonly ExchangeScriptLoader scriptLoader;
        /// <summary>
        /// Stays null until OnECUConnected builds it; GenerateReadSequence and
        /// GenerateWriteSequence both use it without a null check.
        /// </summary>
        protected ArchiveManager archive;

        /// <summary>
        /// Initializes a new instance of the <see cref="ScriptedEcuProtocol"/> class.
        /// </summary>
        /// <param name="e">The ECU that shall be used by the helper (this may SIGNIFICANTLY alter behaviour)</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ScriptedEcuProtocol(ECUType e)
            : base(e)
        {
            // The loader is created before the type check, so it exists even on the path that
            // throws.
            scriptLoader = new ExchangeScriptLoader();

            // Only the listed repair types are accepted; anything else raises the error event
            // first and then throws, so no instance is ever built for another type.
            switch (e)
            {
                case ECUType.MopE7_9_7_Repair:
                case ECUType.MSE3_0_Repair:
                case ECUType.Simos7_1_Repair:
                case ECUType.ME744_Repair:
                case ECUType.ME28_Repair:
                case ECUType.ME17_9_7_Repair:
                case ECUType.MT80_Repair:
                    return;

                default:
                    FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
                    throw new Exception(LookupString(30));
            }
        }

        /// <summary>
        /// Gets all functions that the helper provides
        /// </summary>
        public override ECUFunctions[] ecuFunctions
        {
            // Index 0 is set to Write; the other element keeps its default value.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                ECUFunctions[] functions = new ECUFunctions[2];
                functions[0] = ECUFunctions.Write;
                return functions;
            }
        }

        /// <summary>
        /// Gets the script protocol data
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override string GetProtocolData()
        {
            // The same settings resource is returned whatever ecuType the helper was built for.
            return Resources.M7_9_7_Script_Settings;
        }

        /// <summary>
        /// Called when the ECUHelper is assigned to a protocol
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnProtocolLoaded()
        {
            // Each supported type evaluates one or two start-up scripts through the current
            // protocol's script host; their results are discarded. Types without a case, such as
            // ME17_9_7_Repair and MT80_Repair, run nothing and still report success.
            switch (ecuType)
            {
                case ECUType.Simos7_1_Repair:
                    GetScriptHost().Evaluate(LookupString(8570), 1000);
                    break;

                case ECUType.MopE7_9_7_Repair:
                    GetScriptHost().Evaluate(LookupString(8358), 1000);
                    GetScriptHost().Evaluate(LookupString(8430), 1000);
                    break;

                case ECUType.MSE3_0_Repair:
                    GetScriptHost().Evaluate(LookupString(8500), 1000);
                    break;

                case ECUType.ME28_Repair:
                    GetScriptHost().Evaluate(LookupString(8646), 1000);
                    break;

                case ECUType.ME744_Repair:
                    GetScriptHost().Evaluate(LookupString(8712), 1000);
                    break;
            }

            return true;
        }

        /// <summary>
        /// Called when an ECU has been connected to
        /// </summary>
        /// <param name="unsupportedMessage">Receives a message when the connected ECU variant is not supported</param>
        /// <returns>Succesful or not</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnECUConnected(out string unsupportedMessage)
        {
            // The out value is set first so every return path leaves it defined; only the
            // unknown-variant path fills it.
            unsupportedMessage = null;

            if (null == api)
            {
                return false;
            }

            // Once built, the archive is reused, so later connections skip the ECU query entirely.
            if (this.archive != null)
            {
                return true;
            }

            // The script returns XML whose root attributes carry the variant name and the flash
            // and data sizes.
            string ecuInfo = (string)GetScriptHost().Evaluate(LookupString(8780), 1000);

            XDocument ecuInfoXml = XDocument.Parse(ecuInfo);
            string ecuVariant = Convert.ToString(ecuInfoXml.Root.Attribute(LookupString(8822)).Value);
            uint flashAddr = 0;
            // Sizes are parsed as hexadecimal; an attribute of "80000" yields 0x80000, that is
            // 524288 bytes.
            uint flashSize = Convert.ToUInt32(ecuInfoXml.Root.Attribute(LookupString(8848)).Value, 16);
            uint dataAddr = 0;
            uint dataSize = Convert.ToUInt32(ecuInfoXml.Root.Attribute(LookupString(8872)).Value, 16);

            this.archive = new ArchiveManager();
            archive.AddEntry(LookupString(64));

            // The first known variant maps flash as two blocks: the first 32 KiB at address 0,
            // then everything from 96 KiB to the end. With flashSize 0x80000 the second block
            // starts at 0x18000 and is 0x68000 long, and its sixth argument repeats the start
            // address 0x18000; the 32 KiB to 96 KiB span is not mapped.
            if (ecuVariant == LookupString(8900))
            {
                flashAddr = 0;
                archive.AddFolder(LookupString(64), LookupString(64), LookupString(78), true, true, LookupString(92));
                archive.WriteBlock(LookupString(64), LookupString(64), LookupString(8956), flashAddr, 32 * 1024, 0);
                archive.WriteBlock(LookupString(64), LookupString(64), LookupString(7758), 96 * 1024, flashSize - 96 * 1024, 96 * 1024);
            }
            else if (ecuVariant == LookupString(8928))
            {
                // The second known variant maps the whole flash as one block at base address
                // 0x800000, with 0 as its sixth argument.
                flashAddr = 0x800000;
                archive.AddFolder(LookupString(64), LookupString(64), LookupString(78), true, true, LookupString(92));
                archive.WriteBlock(LookupString(64), LookupString(64), LookupString(8956), flashAddr, flashSize, 0);
            }
            else
            {
                unsupportedMessage = string.Concat(LookupString(9048), ecuVariant, LookupString(9068));
                return false;
            }

            // The data section is added for both known variants; dataAddr is never changed from 0,
            // so it always starts at address 0.
            archive.AddEntry(LookupString(8972));
            archive.AddFolder(LookupString(8972), LookupString(8990), LookupString(9022), true, true, LookupString(9036));
            archive.WriteBlock(LookupString(8972), LookupString(8990), LookupString(104), dataAddr, dataSize, 0);

            return true;
        }

        /// <summary>
        /// Generate a read sequence and returns its result in an exchange storage
        /// </summary>
        /// <param name="exchangeStorage">The exchange storage list to add the sequence to</param>
        /// <param name="imagePath">The path of the file to read to</param>
        /// <returns>Successful or not</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GenerateReadSequence(ref List<IExchangeStorage> exchangeStorage, object imagePath)
        {
            if (exchangeStorage == null)
            {
                return false;
            }

            // All folders are flagged before names are gathered, so the read checklist starts from
            // a fully flagged archive.
            this.archive.ApplyFlags(true, true);

            bool hasFolderCategories = false;
            uint[] states = null;
            string[] names = this.archive.CollectNames(ref hasFolderCategories, ref states);

            uint[] widths;
            // Two column widths, 70 and 30, are used when folder categories exist; otherwise a
            // single full-width column.
            if (hasFolderCategories)
            {
                widths = new uint[] { 70, 30 };
            }
            else
            {
                widths = new uint[] { 100 };
            }

            string selectedFolderNames = new CoScriptUtilitiesClass().ShowCheckList(LookupString(222), LookupString(268),
                widths, names, states, true, LookupString(348));

            // Cancelling or selecting nothing counts as success and adds no storage to the list.
            if (string.IsNullOrEmpty(selectedFolderNames))
            {
                return true;
            }

            // The checklist returns the chosen folder names joined by '|'.
            this.archive.MarkSelectedFolders(selectedFolderNames.Split('|'));

            // The flash section is read in 4096-byte chunks and the data section in 256-byte
            // chunks; if the flash part fails, the data part is never generated.
            if (!AppendReadSequence(ref exchangeStorage, this.archive, (string)imagePath, LookupString(64), 4096))
            {
                return false;
            }

            return AppendReadSequence(ref exchangeStorage, this.archive, (string)imagePath, LookupString(8972), 256);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AppendReadSequence(ref List<IExchangeStorage> exchangeStorage, ArchiveManager archiveManager, string path, string section, uint chunkSize)
        {
            RangeList rangeList;
            List<ResourceIndex.IndexEntry> entries;
            // Records are split into address ranges and indexed resource entries; a section with
            // neither produces no storage and still returns true.
            archiveManager.LookupRecords(section, path, out rangeList, out entries);

            if (rangeList.ranges.Count <= 0 && entries.Count <= 0)
            {
                return true;
            }

            IExchangeStorage storage = new CoExchangeStorageClass();
            // The storage joins the caller's list before any fragment is exported, so a failure
            // later leaves a partly filled storage in the list.
            exchangeStorage.Add(storage);

            if (!scriptLoader.ExportScriptToStorage(storage, LookupString(354)))
            {
                return false;
            }

            if (rangeList.ranges.Count > 0)
            {
                if (!scriptLoader.ExportScriptToStorage(storage, string.Concat(LookupString(414), section, LookupString(450))))
                {
                    return false;
                }

                // Each range is cut into chunkSize pieces with a shorter last piece; a range of
                // 10000 bytes at chunk 4096 yields sizes 4096, 4096 and 1808 at offsets 0, 4096
                // and 8192.
                foreach (RangeList.RangeEntry range in rangeList.ranges)
                {
                    uint offset = 0;
                    while (offset < range.Length)
                    {
                        uint address = range.Start + offset;
                        uint size = range.Length - offset < chunkSize ? range.Length - offset : chunkSize;

                        // The chunk address and size become format arguments 0 and 1 of the
                        // section-specific template.
                        if (!scriptLoader.ExportScriptToStorage(storage,
                                string.Format(string.Concat(LookupString(476), section, LookupString(508)), address, size)))
                        {
                            return false;
                        }

                        offset += size;
                    }
                }
            }

            if (entries.Count > 0)
            {
                // For each entry, one fragment line per channel setting is appended to a header
                // string, numbered from 0 and carrying the setting's Offset, Size and FileOffset;
                // the whole text is then exported together with the section's closing template and
                // the entry's target path.
                foreach (ResourceIndex.IndexEntry entry in entries)
                {
                    string text = LookupString(598);
                    int index = 0;
                    foreach (ResourceIndex.ChannelSetting setting in entry.Settings.Values)
                    {
                        text += string.Format(LookupString(9108), index, setting.Offset, setting.Size, setting.FileOffset);
                        index++;
                    }

                    if (!scriptLoader.ExportScriptToStorage(storage, string.Concat(text,
                            string.Format(string.Concat(LookupString(414), section, LookupString(1182)), new object[0]),
                            entry.TargetPath.Replace(LookupString(1512), LookupString(1518)),
                            LookupString(1526))))
                    {
                        return false;
                    }
                }
            }

            // A closing fragment is exported last, and its result becomes the method's result.
            return scriptLoader.ExportScriptToStorage(storage, LookupString(1580));
        }

        /// <summary>
        /// Generate a write sequence for the sections of a binary file
        /// </summary>
        /// <param name="exchangeStorage">The exchange storage list to add the sequence to</param>
        /// <param name="contents">The contents of the binary file</param>
        /// <param name="imagePath">The path of the binary file</param>
        /// <returns>Successful or not</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> exchangeStorage, byte[] contents, object imagePath)
        {
            if (exchangeStorage == null)
            {
                return false;
            }

            // The ECU is queried again here rather than reading sizes from the archive; the
            // attributes are parsed the same hexadecimal way as at connect time.
            string scriptResult = (string)GetScriptHost().Evaluate(LookupString(8780), 1000);
            var ecuInfoXml = XDocument.Parse(scriptResult);
            uint flashSize = Convert.ToUInt32(ecuInfoXml.Root.Attribute(LookupString(8848)).Value, 16);
            uint dataSize = Convert.ToUInt32(ecuInfoXml.Root.Attribute(LookupString(8872)).Value, 16);
            long fileLength = new FileInfo((string)imagePath).Length;

            // Flags are cleared first so that only the section matching the file's length is
            // preselected.
            this.archive.ApplyFlags(false, false);

            // The file length picks the section: flash is tested first, so a file whose length
            // equals both sizes goes to flash. A zero-length file matches a data size of 0 and is
            // rejected with a message.
            if (fileLength == flashSize)
            {
                this.archive.SetFolderFlags(LookupString(64), true, true);
            }
            else if (fileLength == dataSize)
            {
                if (dataSize == 0)
                {
                    MessageBox.Show(LookupString(9306));
                    return false;
                }

                this.archive.SetFolderFlags(LookupString(8990), true, true);
            }
            else
            {
                // Any other length shows both expected sizes and aborts without adding storage.
                MessageBox.Show(String.Format(LookupString(9396), flashSize, dataSize));
                return false;
            }

            bool hasFolderCategories = false;
            uint[] states = null;
            string[] names = this.archive.CollectNames(ref hasFolderCategories, ref states);

            uint[] widths;
            if (hasFolderCategories)
            {
                widths = new uint[] { 70, 30 };
            }
            else
            {
                widths = new uint[] { 100 };
            }

            string selectedFolderNames = new CoScriptUtilitiesClass().ShowCheckList(LookupString(1832), LookupString(1878),
                widths, names, states, true, LookupString(348));

            if (string.IsNullOrEmpty(selectedFolderNames))
            {
                return true;
            }

            this.archive.MarkSelectedFolders(selectedFolderNames.Split('|'));

            // Flash gets a first pass with uint.MaxValue as its chunk size, which covers each
            // range in one command, followed by 4096-byte chunks; data passes 0, which skips the
            // first pass, and then uses 256-byte chunks.
            if (!AppendWriteSequence(ref exchangeStorage, this.archive, (string)imagePath, LookupString(64), uint.MaxValue, 4096))
            {
                return false;
            }

            return AppendWriteSequence(ref exchangeStorage, this.archive, (string)imagePath, LookupString(8972), 0, 256);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool AppendWriteSequence(ref List<IExchangeStorage> exchangeStorage, ArchiveManager archiveManager, string path, string section,
                                         uint firstPassChunkSize, uint chunkSize)
        {
            RangeList rangeList;
            List<ResourceIndex.IndexEntry> entries;
            archiveManager.LookupRecords(section, path, out rangeList, out entries);

            if (rangeList.ranges.Count <= 0 && entries.Count <= 0)
            {
                return true;
            }

            IExchangeStorage storage = new CoExchangeStorageClass();
            exchangeStorage.Add(storage);

            if (!scriptLoader.ExportScriptToStorage(storage, LookupString(354)))
            {
                return false;
            }

            // Unlike the read sequence, indexed entries are emitted before the ranges, one
            // fragment per channel setting, formatted with the entry's source path, FileOffset,
            // Size and Offset.
            if (entries.Count > 0)
            {
                if (!scriptLoader.ExportScriptToStorage(storage, string.Concat(LookupString(414), section, LookupString(450))))
                {
                    return false;
                }

                foreach (ResourceIndex.IndexEntry entry in entries)
                {
                    foreach (ResourceIndex.ChannelSetting setting in entry.Settings.Values)
                    {
                        if (!scriptLoader.ExportScriptToStorage(storage,
                                string.Format(string.Concat(LookupString(414), section, LookupString(1960)),
                                    entry.SourcePath.Replace(LookupString(1512), LookupString(1518)),
                                    setting.FileOffset, setting.Size, setting.Offset)))
                        {
                            return false;
                        }
                    }
                }
            }

            foreach (RangeList.RangeEntry range in rangeList.ranges)
            {
                // The first pass uses its own template and chunk size. For a range of length
                // 0x68000 with uint.MaxValue, it emits a single command of size 0x68000.
                if (firstPassChunkSize > 0)
                {
                    uint offset = 0;
                    while (offset < range.Length)
                    {
                        uint address = range.Start + offset;
                        uint size = range.Length - offset >= firstPassChunkSize ? firstPassChunkSize : range.Length - offset;

                        if (!scriptLoader.ExportScriptToStorage(storage,
                                string.Format(string.Concat(LookupString(2300), section, LookupString(508)), address, size)))
                        {
                            return false;
                        }

                        offset += size;
                    }
                }

                // The second pass always runs, using a different template. The same 0x68000 range
                // at chunk 4096 yields 104 commands.
                uint position = 0;
                while (position < range.Length)
                {
                    uint address = range.Start + position;
                    uint size = range.Length - position < chunkSize ? range.Length - position : chunkSize;

                    if (!scriptLoader.ExportScriptToStorage(storage,
                            string.Format(string.Concat(LookupString(2334), section, LookupString(508)), address, size)))
                    {
                        return false;
                    }

                    position += size;
                }
            }

            // A closing fragment ends the storage, as in the read sequence.
            return scriptLoader.ExportScriptToStorage(storage, LookupString(1580));
        }

        /// <summary>
        /// Resolved on every call from the api's current protocol; the casts throw if the protocol
        /// or script host is of another type.
        /// </summary>
        private IScriptHost GetScriptHost()
        {
            var protocol = (ECUConfiguratorLib.IProtocol)api.protocolManager.Protocol;
            var script = protocol.Script;
            return (IScriptHost)script.ScriptHost;
        }

        /// <summary>
        /// Every literal used here comes from the shared string table, including the user-facing
        /// texts, script fragments, section names and format templates.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string LookupString(int index)
        {
            return StringTable.StringTable.Resolve(index);
        }
    }
}
