using RallaRix;
using RallaRix.Properties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using ECUConfiguratorLib;
using CarAPILib;
using ScriptAPILib;
using CarExchangeStorageLib;
using ExchangeScripting;
using System.IO;
using System.Runtime.CompilerServices;
using ArchiveStore;
using Strings = StringTable.StringTable;
using IndexEntry = ScriptModels.ResourceIndex.IndexEntry;
using ChannelSetting = ScriptModels.ResourceIndex.ChannelSetting;
using RangeList = BlockModel.RangeList;
using RangeEntry = BlockModel.RangeList.RangeEntry;

namespace EcuScripting
{
    class ScriptEcuHelper : ECUHelper
    {
        #region fields

        private ExchangeScriptLoader scriptLoader;
        private ArchiveManager archiveManager;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public ScriptEcuHelper(ECUType e) : base(e)
        {
            scriptLoader = new ExchangeScriptLoader();

            if (e != ECUType.M74_orCAN)
            {
                FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
                throw new Exception(Strings.Resolve(30));
            }
        }

        public override ECUFunctions[] ecuFunctions
        {
            
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                ECUFunctions[] functions = new ECUFunctions[2];
                functions[0] = ECUFunctions.Write;

                return functions;
            }
            
        }

        
        #endregion

        #region method_public

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string GetProtocolData()
        {
            return Resources.M74_orCAN_Script_Settings;
        }

        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool OnECUConnected(out string unsupportedMessage)
        {
            unsupportedMessage = null;

            if (api == null)
            {
                return false;
            }

            if (archiveManager != null)
            {
                return true;
            }

            ScriptAPILib.IScriptHost host = (ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IScript)((ECUConfiguratorLib.IProtocol)api.protocolManager.Protocol).Script).ScriptHost;
            string lines = (string)host.Evaluate(Strings.Resolve(8780), 1000d);
            XDocument xml = XDocument.Parse(lines);

            uint baseAddress = 0xC00000u;
            uint textOffset = System.Convert.ToUInt32(xml.Root.Attribute(Strings.Resolve(8848)).Value, 16) - 0x10000u;
            uint blockAddress = baseAddress + textOffset;
            uint blockSize = 0x10000u;
            uint secondaryStart = 0;
            uint secondaryLength = System.Convert.ToUInt32(xml.Root.Attribute(Strings.Resolve(8872)).Value, 16);

            archiveManager = new ArchiveManager();

            archiveManager.AddEntry(Strings.Resolve(64));

            archiveManager.AddFolder(Strings.Resolve(64), Strings.Resolve(64), Strings.Resolve(78), true, true, Strings.Resolve(92));
            archiveManager.WriteBlock(Strings.Resolve(64), Strings.Resolve(64), Strings.Resolve(104), baseAddress, textOffset, 0);

            archiveManager.AddFolder(Strings.Resolve(64), Strings.Resolve(116), Strings.Resolve(144), true, true, Strings.Resolve(170));
            archiveManager.WriteBlock(Strings.Resolve(64), Strings.Resolve(116), Strings.Resolve(104), blockAddress, blockSize, 0);

            archiveManager.AddFolder(Strings.Resolve(64), Strings.Resolve(10504), Strings.Resolve(10526), true, false, Strings.Resolve(10550));
            archiveManager.WriteBlock(Strings.Resolve(64), Strings.Resolve(10504), Strings.Resolve(104), baseAddress, textOffset + blockSize, 0);

            if (0 >= secondaryLength)
            {
                return true;
            }

            archiveManager.AddEntry(Strings.Resolve(8972));
            archiveManager.AddFolder(Strings.Resolve(8972), Strings.Resolve(8990), Strings.Resolve(9022), true, true, Strings.Resolve(9036));
            archiveManager.WriteBlock(Strings.Resolve(8972), Strings.Resolve(8990), Strings.Resolve(104), secondaryStart, secondaryLength, 0);

            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool GenerateReadSequence(ref List<IExchangeStorage> storages, Object imagePath)
        {
            if (storages == null)
            {
                return false;
            }

            archiveManager.SetRecordOffset(Strings.Resolve(64), Strings.Resolve(104), 0);
            archiveManager.SetRecordOffset(Strings.Resolve(116), Strings.Resolve(104), 0);
            archiveManager.SetRecordOffset(Strings.Resolve(10504), Strings.Resolve(104), 0);

            if (archiveManager.Contains(Strings.Resolve(8972)))
            {
                archiveManager.SetRecordOffset(Strings.Resolve(8990), Strings.Resolve(104), 0);
            }

            archiveManager.ApplyFlags(true, true);
            archiveManager.SetFolderFlags(Strings.Resolve(10504), true, false);

            bool hasFolderCategories = false;
            uint[] selectedIndexes = null;
            string[] readNames = archiveManager.CollectNames(ref hasFolderCategories, ref selectedIndexes);

            uint[] columnWidths = new uint[1];
            columnWidths[0] = 100;

            if (hasFolderCategories)
            {
                columnWidths = new uint[2];
                columnWidths[0] = 70;
                columnWidths[1] = 30;
            }

            CoScriptUtilities scriptUtilities = new CoScriptUtilitiesClass();
            string selectedFolderNames = scriptUtilities.ShowCheckList(Strings.Resolve(222), Strings.Resolve(268), columnWidths, readNames, selectedIndexes, true, Strings.Resolve(348));
            if (String.IsNullOrEmpty(selectedFolderNames))
            {
                return true;
            }

            archiveManager.MarkSelectedFolders(selectedFolderNames.Split('|'));

            if (!AppendSectionReadSequence(ref storages, archiveManager, (string)imagePath, Strings.Resolve(64), 4096u))
            {
                return false;
            }

            return AppendSectionReadSequence(ref storages, archiveManager, (string)imagePath, Strings.Resolve(8972), 256u);
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool AppendSectionReadSequence(ref List<IExchangeStorage> storages, ArchiveManager archive, string imagePath, string key, uint stepSize)
        {
            RangeList rangeList = null;
            List<IndexEntry> entries = null;

            archive.LookupRecords(key, imagePath, out rangeList, out entries);

            if (0 >= rangeList.ranges.Count && 0 >= entries.Count)
            {
                return true;
            }

            IExchangeStorage storage = new CoExchangeStorageClass();
            storages.Add(storage);

            if (!scriptLoader.ExportScriptToStorage(storage, Strings.Resolve(354)))
            {
                return false;
            }

            if (0 < rangeList.ranges.Count)
            {
                if (!scriptLoader.ExportScriptToStorage(storage, Strings.Resolve(414) + key + Strings.Resolve(450)))
                {
                    return false;
                }

                foreach (RangeEntry range in rangeList.ranges)
                {
                    uint readSize = 0;

                    for (uint position = 0; position < range.Length; position += readSize)
                    {
                        uint address = range.Start + position;

                        if (range.Length - position < stepSize)
                        {
                            readSize = range.Length - position;
                        }
                        else
                        {
                            readSize = stepSize;
                        }

                        if (!scriptLoader.ExportScriptToStorage(storage, string.Format(Strings.Resolve(476) + key + Strings.Resolve(508), address, readSize)))
                        {
                            return false;
                        }
                    }
                }
            }

            if (0 < entries.Count)
            {
                foreach (IndexEntry entry in entries)
                {
                    string settings = Strings.Resolve(598);
                    int index = 0;

                    foreach (ChannelSetting setting in entry.Settings.Values)
                    {
                        settings = settings + string.Format(Strings.Resolve(9108), new object[] { index, setting.Offset, setting.Size, setting.FileOffset });
                        index++;
                    }

                    string header = string.Format(Strings.Resolve(414) + key + Strings.Resolve(1182), new object[0]);
                    string target = entry.TargetPath.Replace(Strings.Resolve(1512), Strings.Resolve(1518));

                    if (!scriptLoader.ExportScriptToStorage(storage, settings + header + target + Strings.Resolve(1526)))
                    {
                        return false;
                    }
                }
            }

            return scriptLoader.ExportScriptToStorage(storage, Strings.Resolve(1580));
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> storages, byte[] ecuData, object pathToFile)
        {
            if (storages == null)
                return false;

            ScriptAPILib.IScriptHost host = (ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IScript)((ECUConfiguratorLib.IProtocol)api.protocolManager.Protocol).Script).ScriptHost;
            string lines = (string)host.Evaluate(Strings.Resolve(8780), 1000d);
            XDocument xml = XDocument.Parse(lines);

            uint textOffset = System.Convert.ToUInt32(xml.Root.Attribute(Strings.Resolve(8848)).Value, 16) - 0x10000u;
            uint blockSize = 0x10000u;
            uint secondaryLength = System.Convert.ToUInt32(xml.Root.Attribute(Strings.Resolve(8872)).Value, 16);
            long fileLength = new FileInfo((string)pathToFile).Length;

            archiveManager.ApplyFlags(false, false);

            if (fileLength == textOffset)
            {
                archiveManager.SetFolderFlags(Strings.Resolve(64), true, true);
                archiveManager.SetRecordOffset(Strings.Resolve(64), Strings.Resolve(104), 0);
            }
            else if (fileLength == blockSize)
            {
                archiveManager.SetFolderFlags(Strings.Resolve(116), true, true);
                archiveManager.SetRecordOffset(Strings.Resolve(116), Strings.Resolve(104), 0);
            }
            else if (fileLength == secondaryLength)
            {
                if (secondaryLength == 0)
                {
                    MessageBox.Show(Strings.Resolve(9306));
                    return false;
                }

                archiveManager.SetFolderFlags(Strings.Resolve(8990), true, true);
                archiveManager.SetRecordOffset(Strings.Resolve(8990), Strings.Resolve(104), 0);
            }
            else if (fileLength == textOffset + blockSize)
            {
                archiveManager.SetFolderFlags(Strings.Resolve(64), true, true);
                archiveManager.SetRecordOffset(Strings.Resolve(64), Strings.Resolve(104), 0);
                archiveManager.SetFolderFlags(Strings.Resolve(116), true, true);
                archiveManager.SetRecordOffset(Strings.Resolve(116), Strings.Resolve(104), textOffset);
            }
            else
            {
                MessageBox.Show(string.Format(Strings.Resolve(10572), textOffset, blockSize, secondaryLength, textOffset + blockSize));
                return false;
            }

            bool hasFolderCategories = false;
            uint[] selectedIndexes = null;
            string[] writeNames = archiveManager.CollectNames(ref hasFolderCategories, ref selectedIndexes);

            uint[] columnWidths = new uint[1];
            columnWidths[0] = 100;

            if (hasFolderCategories)
            {
                columnWidths = new uint[2];
                columnWidths[0] = 70;
                columnWidths[1] = 30;
            }

            CoScriptUtilities scriptUtilities = new CoScriptUtilitiesClass();
            string selectedFolderNames = scriptUtilities.ShowCheckList(Strings.Resolve(1832), Strings.Resolve(1878), columnWidths, writeNames, selectedIndexes, true, Strings.Resolve(348));

            if (string.IsNullOrEmpty(selectedFolderNames))
            {
                return true;
            }

            archiveManager.MarkSelectedFolders(selectedFolderNames.Split('|'));

            if (!AppendSectionWriteSequence(ref storages, archiveManager, (string)pathToFile, Strings.Resolve(64), 32768u, 4096u))
            {
                return false;
            }

            return AppendSectionWriteSequence(ref storages, archiveManager, (string)pathToFile, Strings.Resolve(8972), 0u, 256u);
        }


        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool AppendSectionWriteSequence(ref List<IExchangeStorage> storages, ArchiveManager archive, string imagePath, string key, uint firstPassStep, uint secondPassStep)
        {
            RangeList rangeList = null;
            List<IndexEntry> entries = null;

            archive.LookupRecords(key, imagePath, out rangeList, out entries);

            if (0 >= rangeList.ranges.Count && 0 >= entries.Count)
            {
                return true;
            }

            IExchangeStorage storage = new CoExchangeStorageClass();
            storages.Add(storage);

            if (!scriptLoader.ExportScriptToStorage(storage, Strings.Resolve(354)))
            {
                return false;
            }

            if (0 < entries.Count)
            {
                if (!scriptLoader.ExportScriptToStorage(storage, Strings.Resolve(414) + key + Strings.Resolve(450)))
                {
                    return false;
                }

                foreach (IndexEntry entry in entries)
                {
                    foreach (ChannelSetting setting in entry.Settings.Values)
                    {
                        string source = entry.SourcePath.Replace(Strings.Resolve(1512), Strings.Resolve(1518));

                        if (!scriptLoader.ExportScriptToStorage(storage, string.Format(Strings.Resolve(414) + key + Strings.Resolve(1960), new object[] { source, setting.FileOffset, setting.Size, setting.Offset })))
                        {
                            return false;
                        }
                    }
                }
            }

            foreach (RangeEntry range in rangeList.ranges)
            {
                if (0 < firstPassStep)
                {
                    uint size = 0;

                    for (uint position = 0; position < range.Length; position += size)
                    {
                        uint address = range.Start + position;

                        if (range.Length - position >= firstPassStep)
                            size = firstPassStep;
                        else
                            size = range.Length - position;

                        if (!scriptLoader.ExportScriptToStorage(storage, string.Format(Strings.Resolve(2300) + key + Strings.Resolve(508), address, size)))
                        {
                            return false;
                        }
                    }
                }

                uint chunk = 0;

                for (uint position = 0; position < range.Length; position += chunk)
                {
                    uint address = range.Start + position;

                    if (range.Length - position < secondPassStep)
                        chunk = range.Length - position;
                    else
                        chunk = secondPassStep;

                    if (!scriptLoader.ExportScriptToStorage(storage, string.Format(Strings.Resolve(2334) + key + Strings.Resolve(508), address, chunk)))
                    {
                        return false;
                    }
                }
            }

            return scriptLoader.ExportScriptToStorage(storage, Strings.Resolve(1580));
        }

        #endregion
    }
}
