using System;
using System.Collections.Generic;
using System.IO;
using ExchangeScripting;
using CarExchange.Kwp2000Packets;
using CarExchangeStorageLib;
using RallaRix;
using ArchiveStore;
using Strings = StringTable.StringTable;

namespace Mr140Diagnostics
{
	internal partial class Mr140EcuProtocol : ECUHelper
	{
		public Mr140EcuProtocol(ECUHelper.ECUType e) : base(e)
		{
			this.scriptLoader = new ExchangeScriptLoader();
			this.exchangeRecorder = new Kwp2000ExchangeRecorder(KWP2000Packet_PacketType.Physical);
			// Flash image from 0x40000 to the end of the 2 MB flash; the main image (from MCU_STMIN) is its upper part.
			this.primaryAddress = 262144u;
			this.primarySize = 1835008u;
			this.mainSize = 1572864u;
			// Boot loader area, read and written through the RAM routine.
			this.bootAddress = 0u;
			this.bootSize = 16384u;
			// RAM routine image, downloaded as data to patchAddress and started there.
			this.patchAddress = 16773120u;
			this.patchData = new byte[]
			{
				0x94, 0x21, 0xFF, 0xE0, 0x7C, 0x08, 0x02, 0xA6, 0x90, 0x01, 0x00, 0x24, 0x3C, 0x60, 0x00, 0xFF,
				0x60, 0x63, 0xF1, 0x00, 0x48, 0x00, 0x00, 0x11, 0x80, 0x01, 0x00, 0x24, 0x7C, 0x08, 0x03, 0xA6,
				0x38, 0x21, 0x00, 0x20, 0x4E, 0x80, 0x00, 0x20
			};
			switch (e)
			{
			case ECUHelper.ECUType.Delphi_MR140:
			case ECUHelper.ECUType.Delphi_HV240:
			case ECUHelper.ECUType.Delphi_MR140_Repair:
			case ECUHelper.ECUType.Delphi_HV240_Repair:
				return;
			}
			this.FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
			throw new Exception(Strings.Resolve(30));
		}

		// Runs the RAM routine at routineAddress: its command, range and the range's expected checksum are
		// written right behind the routine, then the routine is started by address.
		private bool RunRamRoutine(IExchangeStorage storage, uint routineAddress, byte command, uint start, uint length, byte check3, byte check2, byte check1, byte check0)
		{
			byte[] parameters = new byte[]
			{
				command,
				(byte)(start >> 16 & 255u),
				(byte)(start >> 8 & 255u),
				(byte)(start & 255u),
				(byte)(length >> 16 & 255u),
				(byte)(length >> 8 & 255u),
				(byte)(length & 255u),
				check3,
				check2,
				check1,
				check0
			};
			if (!this.SendPatchBlocks(storage, routineAddress + (uint)this.patchData.Length, parameters, 240))
			{
				return false;
			}
			return this.SendAddress(storage, routineAddress);
		}

		// Writes the selected blocks of the file: the RAM routine, then per block write requests of at most
		// maxChunk bytes and the routine's check of the block against its checksum.
		private bool AppendWriteRequests(ref List<IExchangeStorage> exchanges, ArchiveManager manager, string fileName, string section, uint maxChunk, uint maxPatchChunk)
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
			if (0 < entries.Count)
			{
				if (!this.scriptLoader.ExportScriptToStorage(exchangeStorage, Strings.Resolve(414) + section + Strings.Resolve(450)))
				{
					return false;
				}
				if (!this.SendPatchBlocks(exchangeStorage, this.patchAddress, this.patchData, (byte)maxPatchChunk))
				{
					return false;
				}
				byte[] file = File.ReadAllBytes(fileName);
				foreach (ScriptModels.ResourceIndex.IndexEntry indexEntry in entries)
				{
					foreach (ScriptModels.ResourceIndex.ChannelSetting channelSetting in indexEntry.Settings.Values)
					{
						if (!channelSetting.IsActive)
						{
							continue;
						}
						byte[] block = new byte[channelSetting.Size];
						Array.Copy(file, (int)channelSetting.FileOffset, block, 0, (int)channelSetting.Size);
						uint address = channelSetting.Offset;
						if (isStruct)
						{
							address += 16756736u;
						}
						if (!this.SendPatchBlocks(exchangeStorage, address, block, (byte)maxChunk))
						{
							return false;
						}
						uint checksum = this.ComputeChecksum(block);
						if (!this.RunRamRoutine(exchangeStorage, this.patchAddress, 226, channelSetting.Offset, channelSetting.Size, (byte)(checksum >> 24), (byte)(checksum >> 16), (byte)(checksum >> 8), (byte)checksum))
						{
							return false;
						}
					}
				}
			}
			return this.scriptLoader.ExportScriptToStorage(exchangeStorage, "Action");
		}
	}
}
