using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;
using ArchiveStore;
using BlockModel;
using CarExchangeStorageLib;
using ExchangeScripting;
using RallaRix;
using ScriptAPILib;

namespace EcuProtocol5
{
	// M86 without protection, by script: the protected M86's protocol load and read sequence
	// (EcuProtocolScripts.EcuProtocolHandler), with its own layout, protection rule and write sequence.
	internal class M86ScriptProtocol : EcuProtocolScripts.EcuProtocolHandler
	{
		private ExchangeScriptLoader scriptLoader;

		private uint flashSize;

		private uint flashBase;

		private uint headerSize;

		private uint calibrationStart;

		private uint calibrationLength;

		private uint bootloaderStart;

		private uint bootloaderLength;

		private uint idBlockStart;

		private uint idBlockLength;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public M86ScriptProtocol(ECUType e)
			: base(e)
		{
			scriptLoader = new ExchangeScriptLoader();
			if (e == ECUType.M86_NoProtect)
			{
				return;
			}
			FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
			throw new Exception(LookupString(30));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string GetProtocolData()
		{
			return RallaRix.Properties.Resources.M74_5_Script_Settings;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool OnECUConnected(out string error)
		{
			error = null;
			if (api == null)
			{
				return false;
			}
			if (archive != null)
			{
				return true;
			}
			XDocument xDocument = XDocument.Parse((string)GetScriptHost().Evaluate(LookupString(8780), 1000.0));
			flashSize = Convert.ToUInt32(xDocument.Root.Attribute(LookupString(8848)).Value, 16);
			string variant = xDocument.Root.Attribute(LookupString(16156)).Value;
			if (LookupString(16150) == variant)
			{
				error = "The ECU is protected. Select the M86 variant with protection.";
				return false;
			}
			if (LookupString(16198) != variant)
			{
				return false;
			}
			if (1114112u != flashSize)
			{
				error = LookupString(16204);
				return false;
			}
			flashBase = 12582912u;
			headerSize = 4096u;
			calibrationStart = flashBase + headerSize;
			calibrationLength = 258048u;
			idBlockStart = calibrationStart + calibrationLength;
			idBlockLength = 65536u;
			bootloaderStart = idBlockStart + idBlockLength;
			bootloaderLength = 786432u;
			archive = new ArchiveManager();
			archive.AddEntry(LookupString(64));
			archive.AddFolder(LookupString(64), LookupString(64), LookupString(78), true, true, LookupString(92));
			archive.WriteBlock(LookupString(64), LookupString(64), LookupString(11978), flashBase, headerSize, 0u);
			archive.WriteBlock(LookupString(64), LookupString(64), LookupString(104), calibrationStart, calibrationLength, calibrationStart - flashBase);
			archive.WriteBlock(LookupString(64), LookupString(64), LookupString(16408), bootloaderStart, bootloaderLength, bootloaderStart - flashBase);
			archive.AddFolder(LookupString(64), LookupString(12030), LookupString(12042), true, true, LookupString(12066));
			archive.WriteBlock(LookupString(64), LookupString(12030), LookupString(104), calibrationStart, calibrationLength, 0u);
			archive.AddFolder(LookupString(64), LookupString(116), LookupString(144), true, true, LookupString(170));
			archive.WriteBlock(LookupString(64), LookupString(116), LookupString(104), idBlockStart, idBlockLength, 0u);
			archive.AddFolder(LookupString(64), LookupString(10504), LookupString(10526), true, false, LookupString(10550));
			archive.WriteBlock(LookupString(64), LookupString(10504), LookupString(11978), flashBase, headerSize, 0u);
			archive.WriteBlock(LookupString(64), LookupString(10504), LookupString(16432), calibrationStart, flashSize - headerSize, calibrationStart - flashBase);
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool GenerateWriteSequence(ref List<IExchangeStorage> sequence, byte[] data, object file)
		{
			if (sequence == null)
			{
				return false;
			}
			archive.SetRecordFlag(LookupString(64), LookupString(11978), false);
			archive.SetRecordFlag(LookupString(10504), LookupString(11978), false);
			archive.ApplyFlags(false, false);
			if (data.Length == flashSize)
			{
				archive.SetFolderFlags(LookupString(64), true, true);
				archive.SetFolderFlags(LookupString(116), true, false);
				archive.SetRecordOffset(LookupString(116), LookupString(104), idBlockStart - flashBase);
			}
			else if (data.Length == calibrationLength)
			{
				archive.SetFolderFlags(LookupString(12030), true, true);
			}
			else if (data.Length == idBlockLength)
			{
				archive.SetFolderFlags(LookupString(116), true, true);
				archive.SetRecordOffset(LookupString(116), LookupString(104), 0u);
			}
			else
			{
				MessageBox.Show(string.Format(LookupString(16536), flashSize, calibrationLength, idBlockLength));
				return false;
			}
			bool hasDetails = false;
			uint[] selectedIndexes = null;
			string[] names = archive.CollectNames(ref hasDetails, ref selectedIndexes);
			uint[] columnWidths = new uint[1] { 100u };
			if (hasDetails)
			{
				columnWidths = new uint[2] { 70u, 30u };
			}
			string selection = new CoScriptUtilitiesClass().ShowCheckList(LookupString(1832), LookupString(1878), columnWidths, names, selectedIndexes, true, LookupString(348));
			if (string.IsNullOrEmpty(selection))
			{
				return true;
			}
			archive.MarkSelectedFolders(selection.Split('|'));
			return BuildWriteSteps(ref sequence, archive, (string)file, LookupString(64), 32768u, 4096u);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool BuildWriteSteps(ref List<IExchangeStorage> sequence, ArchiveManager manager, string file, string target, uint maxEraseLength, uint maxDataLength)
		{
			RangeList ranges = null;
			List<ScriptModels.ResourceIndex.IndexEntry> entries = null;
			manager.LookupRecords(target, file, out ranges, out entries);
			if (0 >= ranges.ranges.Count && 0 >= entries.Count)
			{
				return true;
			}
			IExchangeStorage exchangeStorage = new CoExchangeStorageClass();
			sequence.Add(exchangeStorage);
			if (!scriptLoader.ExportScriptToStorage(exchangeStorage, LookupString(354)))
			{
				return false;
			}
			if (0 < entries.Count)
			{
				if (!scriptLoader.ExportScriptToStorage(exchangeStorage, LookupString(414) + target + LookupString(450)))
				{
					return false;
				}
				foreach (ScriptModels.ResourceIndex.IndexEntry entry in entries)
				{
					foreach (ScriptModels.ResourceIndex.ChannelSetting setting in entry.Settings.Values)
					{
						if (!scriptLoader.ExportScriptToStorage(exchangeStorage, string.Format(LookupString(414) + target + LookupString(1960), entry.SourcePath.Replace(LookupString(1512), LookupString(1518)), setting.FileOffset, setting.Size, setting.Offset)))
						{
							return false;
						}
					}
				}
			}
			foreach (RangeList.RangeEntry range in ranges.ranges)
			{
				uint eraseOffset = 0u;
				while (eraseOffset < range.Length)
				{
					uint length = (range.Length - eraseOffset < maxEraseLength) ? (range.Length - eraseOffset) : maxEraseLength;
					if (!scriptLoader.ExportScriptToStorage(exchangeStorage, string.Format(LookupString(2300) + target + LookupString(508), range.Start + eraseOffset, length)))
					{
						return false;
					}
					eraseOffset += length;
				}
				uint writeOffset = 0u;
				while (writeOffset < range.Length)
				{
					uint length = (range.Length - writeOffset >= maxDataLength) ? maxDataLength : (range.Length - writeOffset);
					if (!scriptLoader.ExportScriptToStorage(exchangeStorage, string.Format(LookupString(2334) + target + LookupString(508), range.Start + writeOffset, length)))
					{
						return false;
					}
					writeOffset += length;
				}
			}
			return scriptLoader.ExportScriptToStorage(exchangeStorage, LookupString(1580));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private IScriptHost GetScriptHost()
		{
			return (IScriptHost)((ECUConfiguratorLib.IScript)((ECUConfiguratorLib.IProtocol)api.protocolManager.Protocol).Script).ScriptHost;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static new string LookupString(int id)
		{
			return StringTable.StringTable.Resolve(id);
		}
	}
}
