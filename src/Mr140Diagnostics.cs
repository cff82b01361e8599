using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ExchangeScripting;
using CarExchange.Kwp2000Packets;
using CarExchangeStorageLib;
using CarAPILib;
using ECUConfiguratorLib;
using ScriptAPILib;
using RallaRix;
using ArchiveStore;
using RallaRix.Properties;
using Strings = StringTable.StringTable;

namespace Mr140Diagnostics
{
	internal partial class Mr140EcuProtocol : ECUHelper
	{
		private ExchangeScriptLoader scriptLoader;

		private Kwp2000ExchangeRecorder exchangeRecorder;

		private ArchiveManager archiveManager;

		private uint primaryAddress;

		private uint primarySize;

		private uint mainAddress;

		private uint maxSegmentSize;

		private uint mainSize;

		private uint bootAddress;

		private uint bootSize;

		private uint transferSize;

		private object auxState;

		private uint addressPrefix;

		private object auxContext;

		private uint patchAddress;

		private byte[] patchData;

		public override ECUHelper.ECUFunctions[] ecuFunctions
		{
			get
			{
				return new ECUHelper.ECUFunctions[] { ECUHelper.ECUFunctions.Write, ECUHelper.ECUFunctions.Read };
			}
		}

		public override string GetProtocolData()
		{
			return Resources.MR140HV240_KWP2000_Settings;
		}

		public override bool OnECUConnected(out string sError)
		{
			sError = null;
			if (this.api == null)
			{
				return false;
			}
			if (this.archiveManager != null)
			{
				return true;
			}
			ScriptAPILib.IScriptHost scriptHost = (ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IScript)((ECUConfiguratorLib.IProtocol)this.api.protocolManager.Protocol).Script).ScriptHost;
			this.mainAddress = (uint)(int)scriptHost.Evaluate("MCU_STMIN", 1000.0);
			this.maxSegmentSize = (uint)(int)scriptHost.Evaluate("MCU_P2MAX", 1000.0);
			this.archiveManager = new ArchiveManager();
			this.archiveManager.AddEntry("SitCheck");
			this.archiveManager.AddFolder("SitCheck", "ReadNumberOfRowsAddress", "Number", true, true, "CalibrationId");
			this.archiveManager.WriteBlock("SitCheck", "ReadNumberOfRowsAddress", "ReadMode", this.mainAddress, this.mainSize, 0u);
			this.archiveManager.AddFolder("SitCheck", "DID", "String", true, false, "HardwareId");
			this.archiveManager.WriteBlock("SitCheck", "DID", "ReadMode", this.primaryAddress, this.primarySize, 0u);
			this.archiveManager.AddEntry("SitStruct");
			this.archiveManager.AddFolder("SitStruct", "BootloaderArea", Strings.Resolve(9022), true, true, Strings.Resolve(9036));
			this.archiveManager.WriteBlock("SitStruct", "BootloaderArea", "ReadMode", this.bootAddress, this.bootSize, 0u);
			return true;
		}

		public override bool GenerateReadSequence(ref List<IExchangeStorage> exchanges, object readFileName)
		{
			if (exchanges == null)
			{
				return false;
			}
			this.archiveManager.SetRecordOffset("ReadNumberOfRowsAddress", "ReadMode", 0u);
			this.archiveManager.SetRecordOffset("DID", "ReadMode", 0u);
			this.archiveManager.SetRecordOffset("BootloaderArea", "ReadMode", 0u);
			ScriptAPILib.IScriptHost scriptHost = (ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IScript)((ECUConfiguratorLib.IProtocol)this.api.protocolManager.Protocol).Script).ScriptHost;
			if ((bool)scriptHost.Evaluate(Strings.Resolve(12530), 1000.0))
			{
				MessageBox.Show(Strings.Resolve(13456));
				this.archiveManager.ApplyFlags(false, false);
				this.archiveManager.SetFolderFlags("BootloaderArea", true, true);
			}
			else
			{
				this.archiveManager.ApplyFlags(true, true);
				this.archiveManager.SetFolderFlags("ReadNumberOfRowsAddress", true, false);
			}
			bool multiColumn = false;
			uint[] selectedIndexes = null;
			string[] names = this.archiveManager.CollectNames(ref multiColumn, ref selectedIndexes);
			uint[] columnWidths = new uint[] { 100u };
			if (multiColumn)
			{
				columnWidths = new uint[] { 70u, 30u };
			}
			CoScriptUtilities coScriptUtilities = new CoScriptUtilitiesClass();
			string text = coScriptUtilities.ShowCheckList("Reading SIT", "(Sub-fct Prog-Modes)", columnWidths, names, selectedIndexes, true, "");
			bool result;
			if (string.IsNullOrEmpty(text))
			{
				result = true;
			}
			else
			{
				this.archiveManager.MarkSelectedFolders(text.Split(new char[]
				{
					'|'
				}));
				if (!this.AppendReadRequests(ref exchanges, this.archiveManager, (string)readFileName, "SitCheck", 240u))
				{
					result = false;
				}
				else
				{
					result = this.AppendReadRequests(ref exchanges, this.archiveManager, (string)readFileName, "SitStruct", 240u);
				}
			}
			return result;
		}

		private bool AppendReadRequests(ref List<IExchangeStorage> exchanges, ArchiveManager manager, string fileName, string section, uint maxChunk)
		{
			BlockModel.RangeList rangeList = null;
			List<ScriptModels.ResourceIndex.IndexEntry> entries = null;
			manager.LookupRecords(section, fileName, out rangeList, out entries);
			if (0 >= rangeList.ranges.Count && 0 >= entries.Count)
			{
				return true;
			}
			IExchangeStorage exchangeStorage = new CoExchangeStorageClass();
			exchanges.Add(exchangeStorage);
			if (!this.scriptLoader.ExportScriptToStorage(exchangeStorage, "ScriptName"))
			{
				return false;
			}
			bool isStruct = section == "SitStruct";
			if (0 < rangeList.ranges.Count)
			{
				if (!this.scriptLoader.ExportScriptToStorage(exchangeStorage, Strings.Resolve(414) + section + Strings.Resolve(450)))
				{
					return false;
				}
				if (isStruct)
				{
					if (!this.SendPatchBlocks(exchangeStorage, this.patchAddress, this.patchData, 240))
					{
						return false;
					}
				}
				foreach (BlockModel.RangeList.RangeEntry rangeEntry in rangeList.ranges)
				{
					if (!this.scriptLoader.ExportScriptToStorage(exchangeStorage, string.Concat("[ReadMemoryByAddress:", section, "]\r\nAddress=", string.Format("{0}", rangeEntry.Start), "\r\nSize=", string.Format("{0}", rangeEntry.Length),
						"\r\nCaptureObject=TRUE\r\nCaptureEvalScript=Name.Add(CreateDataObject(\"LS_DataListEntry\", \"LS_DataListEntries\", \"[RetVal]\"));Dsc.Add(CreateDataObject(\"LS_DataListEntry\", \"LS_DataListEntries\", \"[RetVal]\"));Scl.Add(CreateDataObject(\"LS_DataListEntry\", \"LS_DataListEntries\", \"[RetVal]\"));Unit.Add(CreateDataObject(\"LS_DataListEntry\", \"LS_DataListEntries\", \"[RetVal]\"));Nr_Val.Add(CreateDataObject(\"LS_DataListEntry\", \"LS_DataListEntries\", \"[RetVal]\"))")))
					{
						return false;
					}
					if (isStruct)
					{
						if (!this.RunRamRoutine(exchangeStorage, this.patchAddress, 225, rangeEntry.Start, rangeEntry.Length, 0, 0, 0, 0))
						{
							return false;
						}
					}
					uint length;
					if (rangeEntry.Start == this.mainAddress && this.mainSize > this.maxSegmentSize)
					{
						length = this.maxSegmentSize;
					}
					else
					{
						length = rangeEntry.Length;
					}
					uint offset = 0u;
					while (offset < length)
					{
						uint address = rangeEntry.Start + offset;
						uint chunk;
						if (length - offset < maxChunk)
						{
							chunk = length - offset;
						}
						else
						{
							chunk = maxChunk;
						}
						uint requestAddress = address;
						if (isStruct)
						{
							requestAddress += 16756736u;
						}
						byte[] request = new byte[4];
						request[0] = (byte)(requestAddress >> 16 & 255u);
						request[1] = (byte)(requestAddress >> 8 & 255u);
						request[2] = (byte)(requestAddress & 255u);
						request[3] = (byte)chunk;
						if (!this.exchangeRecorder.SaveExchange(exchangeStorage, 35, request, new byte[0], true))
						{
							return false;
						}
						IScriptableExchangeData scriptableExchangeData = (IScriptableExchangeData)exchangeStorage.get_Items(exchangeStorage.count - 1u);
						scriptableExchangeData.SetScriptEventByName("ReadSegment", string.Concat(Strings.Resolve(414), section, Strings.Resolve(13880), string.Format(Strings.Resolve(5026), address), Strings.Resolve(13910), string.Format(Strings.Resolve(5026), chunk), Strings.Resolve(11684)));
						offset += chunk;
					}
				}
			}
			if (0 < entries.Count)
			{
				foreach (ScriptModels.ResourceIndex.IndexEntry indexEntry in entries)
				{
					string command = string.Empty;
					int index = 0;
					foreach (ScriptModels.ResourceIndex.ChannelSetting channelSetting in indexEntry.Settings.Values)
					{
						command += string.Format("|AdditionalLines{0}={1}={2}={3}", new object[]
						{
							index,
							channelSetting.Offset,
							channelSetting.Size,
							channelSetting.FileOffset
						});
						index++;
					}
					string script = command + string.Format(Strings.Resolve(414) + section + Strings.Resolve(1182)) + indexEntry.TargetPath.Replace(Strings.Resolve(1512), Strings.Resolve(1518)) + Strings.Resolve(1526);
					if (!this.scriptLoader.ExportScriptToStorage(exchangeStorage, script))
					{
						return false;
					}
				}
			}
			return this.scriptLoader.ExportScriptToStorage(exchangeStorage, "Action");
		}

		public override bool GenerateWriteSequence(ref List<IExchangeStorage> exchanges, byte[] binaryData, object writeFileName)
		{
			if (exchanges == null)
			{
				return false;
			}
			ScriptAPILib.IScriptHost scriptHost = (ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IScript)((ECUConfiguratorLib.IProtocol)this.api.protocolManager.Protocol).Script).ScriptHost;
			scriptHost.Evaluate(Strings.Resolve(12530), 1000.0);
			long fileLength = new FileInfo((string)writeFileName).Length;
			this.archiveManager.ApplyFlags(false, false);
			if (fileLength == this.primarySize)
			{
				this.archiveManager.SetFolderFlags("DID", true, true);
				this.archiveManager.SetRecordOffset("DID", "ReadMode", 0u);
				this.archiveManager.SetFolderFlags("ReadNumberOfRowsAddress", true, false);
				this.archiveManager.SetRecordOffset("ReadNumberOfRowsAddress", "ReadMode", this.mainAddress - 262144u);
			}
			else
			{
				if (fileLength == this.mainSize)
				{
					this.archiveManager.SetFolderFlags("ReadNumberOfRowsAddress", true, true);
					this.archiveManager.SetRecordOffset("ReadNumberOfRowsAddress", "ReadMode", 0u);
				}
				else
				{
					if (fileLength != this.bootSize)
					{
						MessageBox.Show(string.Format("FATAL_ERROR|GenerateWriteSequence|ResultBinaryData.Length is not egual to the blockSize|FlashDataSize={0}|BlockSize={1}|SwdlHeaderSize={2}", this.primarySize, this.mainSize, this.bootSize));
						return false;
					}
					this.archiveManager.SetFolderFlags("BootloaderArea", true, true);
					this.archiveManager.SetRecordOffset("BootloaderArea", "ReadMode", 0u);
				}
			}
			bool multiColumn = false;
			uint[] selectedIndexes = null;
			string[] names = this.archiveManager.CollectNames(ref multiColumn, ref selectedIndexes);
			uint[] columnWidths = new uint[] { 100u };
			if (multiColumn)
			{
				columnWidths = new uint[] { 70u, 30u };
			}
			CoScriptUtilities coScriptUtilities = new CoScriptUtilitiesClass();
			string text = coScriptUtilities.ShowCheckList("Writing SIT", "(Memory Adresses)", columnWidths, names, selectedIndexes, true, "");
			bool result;
			if (string.IsNullOrEmpty(text))
			{
				result = true;
			}
			else
			{
				this.archiveManager.MarkSelectedFolders(text.Split(new char[]
				{
					'|'
				}));
				if (!this.AppendWriteRequests(ref exchanges, this.archiveManager, (string)writeFileName, "SitCheck", 240u, 240u))
				{
					result = false;
				}
				else
				{
					result = this.AppendWriteRequests(ref exchanges, this.archiveManager, (string)writeFileName, "SitStruct", 240u, 240u);
				}
			}
			return result;
		}

		private bool SendPatchBlocks(IExchangeStorage storage, uint startAddress, byte[] data, byte maxBlockLength)
		{
			uint chunkOffset = 0u;
			while (chunkOffset < data.Length)
			{
				byte chunkLength;
				if (data.Length - (int)chunkOffset > maxBlockLength)
				{
					chunkLength = maxBlockLength;
				}
				else
				{
					chunkLength = (byte)(data.Length - (int)chunkOffset);
				}
				uint chunkAddress = startAddress + chunkOffset;
				byte[] chunkRequest = new byte[4 + chunkLength];
				chunkRequest[0] = (byte)(chunkAddress >> 16 & 255u);
				chunkRequest[1] = (byte)(chunkAddress >> 8 & 255u);
				chunkRequest[2] = (byte)(chunkAddress & 255u);
				chunkRequest[3] = chunkLength;
				Array.Copy(data, (int)chunkOffset, chunkRequest, 4, chunkLength);
				if (!this.exchangeRecorder.SaveExchange(storage, 61, chunkRequest, new byte[0], false))
				{
					return false;
				}
				chunkOffset += chunkLength;
			}
			return true;
		}

		private bool SendAddress(IExchangeStorage storage, uint address)
		{
			byte[] data = new byte[]
			{
				(byte)(address >> 16 & 255u),
				(byte)(address >> 8 & 255u),
				(byte)(address & 255u)
			};
			return this.exchangeRecorder.SaveExchange(storage, 56, data, new byte[0], false);
		}

		private uint ComputeChecksum(byte[] data)
		{
			uint crc = uint.MaxValue;
			for (int i = 0; i < data.Length; i++)
			{
				crc ^= data[i];
				for (int j = 0; j < 8; j++)
				{
					if ((crc & 1u) > 0u)
					{
						crc >>= 1;
						crc ^= 3988292384u;
					}
					else
					{
						crc >>= 1;
					}
				}
			}
			return crc;
		}
	}
}
