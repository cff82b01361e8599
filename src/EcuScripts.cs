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
        object scriptLoader;
        object archive;

        uint bootStart;
        uint bootLength;
        uint dataStart;
        uint dataLength;
        uint flashSize;

        public EcuScriptHandler(RallaRix.ECUHelper.ECUType e) : base(e) 
        {
            scriptLoader = new ExchangeScriptLoader();
            bootLength = 0x8000;
            dataStart = 0x018000;
            dataLength = 0xB8000;
            flashSize = 0xD0000;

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
                RallaRix.ECUHelper.ECUFunctions[] m = new RallaRix.ECUHelper.ECUFunctions[2];
                m[1] = RallaRix.ECUHelper.ECUFunctions.Write;
                return m;
            }
        }

        public override string GetProtocolData()
        {
            return RallaRix.Properties.Resources.M798_Script_Settings;
        }

        public override bool OnECUConnected(out string sMessage)
        {
            sMessage = null;
            if (api == null)
            {
                return false;
            }

            if (archive == null)
            {
                archive = new ArchiveManager();
                ((ArchiveManager)archive).AddEntry(StringTable.StringTable.Resolve(64));
                ((ArchiveManager)archive).AddFolder(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(78), true, true, StringTable.StringTable.Resolve(92));
                ((ArchiveManager)archive).WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(33166), bootStart, bootLength, 0);
                ((ArchiveManager)archive).WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(33180), dataStart, dataLength, 0x018000);
            }

            return true;
        }

        public override bool GenerateReadSequence(ref List<IExchangeStorage> lst_args, object objSaveFile)
        {
            if (lst_args == null)
            {
                return false;
            }

            ((ArchiveManager)archive).ApplyFlags(true, true);

            bool fUnlock = false;
            uint[] timeouts = null;
            string[] regions = ((ArchiveManager)archive).CollectNames(ref fUnlock, ref timeouts);

            uint[] offsets = new uint[1] { 100u };
            if (fUnlock)
            {
                offsets = new uint[2] { 70u, 30u };
            }

            ScriptAPILib.CoScriptUtilities util = new ScriptAPILib.CoScriptUtilitiesClass();
            string sRegions = (string)util.ShowCheckList(StringTable.StringTable.Resolve(222), StringTable.StringTable.Resolve(268), offsets, regions, timeouts, true, StringTable.StringTable.Resolve(348));

            if (string.IsNullOrEmpty(sRegions))
            {
                return true;
            }
            ((ArchiveManager)archive).MarkSelectedFolders(sRegions.Split('|'));

            if (!GenerateReadSeq(ref lst_args, (ArchiveManager)archive, (string)objSaveFile, StringTable.StringTable.Resolve(64), 0x1000))
            {
                return false;
            }

            return true;
        }

        bool GenerateReadSeq(ref List<IExchangeStorage> lst_args, ArchiveManager curr_cmd, string save_file, string ecu_type, uint len_one_step)
        {
            RangeList cmd_res = null;
            List<ResourceIndex.IndexEntry> mapping_info = null;

            curr_cmd.LookupRecords(ecu_type, save_file, out cmd_res, out mapping_info);

            if (0 >= cmd_res.ranges.Count && 0 >= mapping_info.Count)
            {
                return true;
            }

            IExchangeStorage c = new CoExchangeStorageClass();
            lst_args.Add(c);

            #region Command Body

            #region Read Command
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(c, StringTable.StringTable.Resolve(354)))
                return false;
            #endregion

            #region All Segments
            if (0 < cmd_res.ranges.Count)
            {
                if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(c, StringTable.StringTable.Resolve(414) + ecu_type + StringTable.StringTable.Resolve(450)))
                    return false;

                foreach (RangeList.RangeEntry seg in cmd_res.ranges)
                {
                    uint mstart, flen;
                    uint wstart;
                    for (mstart = 0; mstart < seg.Length; mstart += flen)
                    {
                        wstart = seg.Start + mstart;
                        flen = (seg.Length - mstart >= len_one_step) ? len_one_step : seg.Length - mstart;
                        if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(c, string.Format(StringTable.StringTable.Resolve(476) + ecu_type + StringTable.StringTable.Resolve(508), wstart, flen)))
                            return false;
                    }
                }
            }
            #endregion

            #region Read Plan
            if (0 < mapping_info.Count)
            {
                foreach (ResourceIndex.IndexEntry map in mapping_info)
                {
                    string cmd_body = StringTable.StringTable.Resolve(598);
                    int cnt = 0;
                    foreach (ResourceIndex.ChannelSetting addr in map.Settings.Values)
                    {
                        cmd_body += String.Format(StringTable.StringTable.Resolve(976), cnt, addr.Offset, addr.Size, addr.FileOffset);
                        cnt++;
                    }
                    if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(c, string.Concat(cmd_body, string.Format(StringTable.StringTable.Resolve(414) + ecu_type + StringTable.StringTable.Resolve(1182), new object[0]), map.TargetPath.Replace(StringTable.StringTable.Resolve(1512), StringTable.StringTable.Resolve(1518)), StringTable.StringTable.Resolve(1526))))
                    {
                        return false;
                    }
                }
            }
            #endregion

            #endregion

            return ((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(c, StringTable.StringTable.Resolve(1580));
        }

        bool AppendWriteScripts(IExchangeStorage cmd_args)
        {
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(33194))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(33332))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(33470))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(33608))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(33746))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(33884))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(34022))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(34160))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(34298))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(34436))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(34574))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(34712))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(34850))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(34988))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(35126))) return false;
            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(cmd_args, StringTable.StringTable.Resolve(35264))) return false;

            return true;
        }

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> lst_args, byte[] ba, object objSaveFile)
        {
            if (lst_args == null)
            {
                return false;
            }

            long fileLen;
            fileLen = new System.IO.FileInfo((string)objSaveFile).Length;

            ((ArchiveManager)archive).ApplyFlags(false, false);

            if (fileLen != flashSize)
            {
                System.Windows.Forms.MessageBox.Show(string.Format(StringTable.StringTable.Resolve(7806), flashSize));
                return false;
            }

            ((ArchiveManager)archive).SetFolderFlags(StringTable.StringTable.Resolve(64), true, true);

            bool fUnlock = false;
            uint[] timeouts = null;
            string[] regions = ((ArchiveManager)archive).CollectNames(ref fUnlock, ref timeouts);

            uint[] offsets = new uint[1] { 100u };
            if (fUnlock)
            {
                offsets = new uint[2] { 70u, 30u };
            }

            ScriptAPILib.CoScriptUtilities util = new ScriptAPILib.CoScriptUtilitiesClass();
            string sRegions = (string)util.ShowCheckList(StringTable.StringTable.Resolve(1832), StringTable.StringTable.Resolve(1878), offsets, regions, timeouts, true, StringTable.StringTable.Resolve(348));

            if (string.IsNullOrEmpty(sRegions))
            {
                return true;
            }
            ((ArchiveManager)archive).MarkSelectedFolders(sRegions.Split('|'));

            if (!GenerateWriteSeq(ref lst_args, (ArchiveManager)archive, (string)objSaveFile, StringTable.StringTable.Resolve(64), 0x8000, 0x1000))
            {
                return false;
            }

            return true;
        }

        bool GenerateWriteSeq(ref List<IExchangeStorage> lst_args, ArchiveManager curr_cmd, string save_file, string ecu_type, uint region_len, uint step)
        {
            RangeList cmd_res = null;
            List<ResourceIndex.IndexEntry> mapping_info = null;

            curr_cmd.LookupRecords(ecu_type, save_file, out cmd_res, out mapping_info);

            if (0 >= cmd_res.ranges.Count && 0 >= mapping_info.Count)
            {
                return true;
            }

            IExchangeStorage c = new CoExchangeStorageClass();
            lst_args.Add(c);

            #region Command Body

            if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(c, StringTable.StringTable.Resolve(354))) return false;

            #region Write Plan
            if (0 < mapping_info.Count)
            {
                if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(c, StringTable.StringTable.Resolve(414) + ecu_type + StringTable.StringTable.Resolve(450)))
                    return false;

                foreach (ResourceIndex.IndexEntry map in mapping_info)
                {
                    foreach (ResourceIndex.ChannelSetting Item in map.Settings.Values)
                    {
                        if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(c, string.Format(StringTable.StringTable.Resolve(414) + ecu_type + StringTable.StringTable.Resolve(1960), map.SourcePath.Replace(StringTable.StringTable.Resolve(1512), StringTable.StringTable.Resolve(1518)), Item.FileOffset, Item.Size, Item.Offset)))
                        {
                            return false;
                        }
                    }
                }
            }
            #endregion

            #region Write Segments
            if (0 < cmd_res.ranges.Count)
            {
                if (!AppendWriteScripts(c))
                    return false;

                foreach (RangeList.RangeEntry seg in cmd_res.ranges)
                {
                    uint mstart, flen;
                    uint wstart;
                    for (mstart = 0; mstart < seg.Length; mstart += flen)
                    {
                        wstart = seg.Start + mstart;
                        flen = (seg.Length - mstart < step) ? seg.Length - mstart : step;
                        if (!((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(c, string.Format(StringTable.StringTable.Resolve(2334) + ecu_type + StringTable.StringTable.Resolve(508), wstart, flen)))
                            return false;
                    }
                }
            }
            #endregion

            #endregion

            return ((ExchangeScriptLoader)scriptLoader).ExportScriptToStorage(c, StringTable.StringTable.Resolve(1580));
        }
    }
}
