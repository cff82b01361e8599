/*
 * Reads and writes the flash memory of the engine control units listed in the constructor, by
 * generating exchange scripts for an ECU scripting host. The constructor keeps the unit's name for
 * OnProtocolLoaded, and GetProtocolData supplies the matching protocol settings. OnECUConnected
 * asks the protocol script for the flash size and variant, works out the address layout, and
 * builds an ArchiveManager tree of folders and blocks once. GenerateReadSequence and
 * GenerateWriteSequence set flags on that shared archive and let the user pick folders.
 * BuildReadSteps and BuildWriteSteps then turn the chosen ranges into chunked script commands in
 * one IExchangeStorage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml.Linq;
using ArchiveStore;
using BlockModel;
using CarExchangeStorageLib;
using ExchangeScripting;
using RallaRix;
using ScriptAPILib;

namespace EcuProtocolScripts
{
	internal class EcuProtocolHandler : ECUHelper
	{
		/// <summary>
		/// Shared by BuildReadSteps and BuildWriteSteps to append each generated command to the
		/// storage they fill.
		/// </summary>
		private ExchangeScriptLoader scriptLoader;

		/// <summary>
		/// Built only by OnECUConnected and kept for the life of the handler, so the read and write
		/// generators need that call to have succeeded first.
		/// </summary>
		protected ArchiveManager archive;

		private string scriptName;

		/// <summary>
		/// Total flash size parsed from the ECU info XML; only 851968 or 1114112 get past the size
		/// checks in OnECUConnected.
		/// </summary>
		private uint flashSize;

		/// <summary>
		/// Block addresses below are absolute and start here; the matching file offsets are
		/// measured from this base.
		/// </summary>
		private uint flashBase;

		private uint headerSize;

		private uint calibrationStart;

		private uint calibrationLength;

		/// <summary>
		/// Stays zero for layouts without a bootloader block, which makes OnECUConnected skip that
		/// block.
		/// </summary>
		private uint bootloaderStart;

		private uint bootloaderLength;

		private uint idBlockStart;

		private uint idBlockLength;

		[MethodImpl(MethodImplOptions.NoInlining)]
		public EcuProtocolHandler(ECUType e)
			: base(e)
		{
			// Accepted types store their enum name for OnProtocolLoaded; any other type raises the
			// error event and then throws, so no handler exists for it.
			scriptLoader = new ExchangeScriptLoader();
			switch (e)
			{
			case ECUType.M74_5:
			case ECUType.M74_5_CAN:
			case ECUType.M74_5_Repair:
			case ECUType.M75:
			case ECUType.M75_CAN:
			case ECUType.M75_Repair:
			case ECUType.Mikas12:
			case ECUType.Mikas12_Repair:
			case ECUType.M86_Protect:
			case ECUType.M86_Protect_Repair:
			case ECUType.M86_NoProtect:
				scriptName = e.ToString();
				return;
			}
			RaiseError(this, new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
			throw new Exception((string)LookupString(30));
		}

		public override ECUFunctions[] ecuFunctions
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// A new two-element array is returned on each call, so changing it affects no
				// other caller.
				return new ECUFunctions[] { ECUFunctions.Read, ECUFunctions.Write };
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string GetProtocolData()
		{
			// Plain types use KWP2000 or ISO 15765 settings and repair types use the script
			// settings; M75_CAN reads the same ISO 15765 resource without the helper, and
			// M86_NoProtect falls into the default and gets null.
			switch (ecuType)
			{
			default:
				return null;
			case ECUType.M74_5:
			case ECUType.M75:
			case ECUType.Mikas12:
				return (string)GetKwp2000Settings();
			case ECUType.M74_5_CAN:
				return (string)GetIso15765Settings();
			case ECUType.M74_5_Repair:
			case ECUType.M75_Repair:
			case ECUType.Mikas12_Repair:
				return (string)GetScriptSettings();
			case ECUType.M86_Protect:
				return (string)GetIso15765Settings();
			case ECUType.M75_CAN:
				return RallaRix.Properties.Resources.M74_5_ISO15765_Settings;
			case ECUType.M86_Protect_Repair:
				return (string)GetScriptSettings();
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool OnProtocolLoaded()
		{
			((IScriptHost)GetScriptHost(GetProtocolScript((ECUConfiguratorLib.IProtocol)((CarAPILib.IProtocolManager)api.protocolManager).Protocol))).Evaluate((string)ConcatStrings(LookupString(16106), scriptName, LookupString(16142)), 1000.0);
			// Evaluates a script expression built around scriptName with a 1000.0 timeout, and
			// returns true whatever it yields.
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool OnECUConnected(out string error)
		{
			// Returns false without an error text when api is missing or the variant string is not
			// recognised, and with an error text when the flash size or protection state does not
			// fit the type.
			error = null;
			if (api == null)
			{
				return false;
			}
			// The layout is computed only once; later connections reuse the existing archive
			// without asking the ECU again.
			if (archive != null)
			{
				return true;
			}
			string ecuInfoXml = (string)EvaluateScript((IScriptHost)GetScriptHost(((ECUConfiguratorLib.IProtocol)GetProtocol(api.protocolManager)).Script), LookupString(8780), 1000.0);
			XDocument xDocument = (XDocument)ParseXml(ecuInfoXml);
			// The size attribute is parsed as base 16; text that is not hex makes Convert.ToUInt32
			// throw rather than return false.
			flashSize = ParseHexUInt(xDocument.Root.Attribute((XName)ToXName(LookupString(8848))).Value, 16);
			object variant = GetAttributeValue(GetAttribute(GetRootElement(xDocument), ToXName(LookupString(16156))));
			bool isProtected;
			// The variant must match one of two exact strings; isProtected is only checked later
			// for the M86 types.
			if (StringEquals(LookupString(16150), variant))
			{
				isProtected = true;
			}
			else if (StringEquals(LookupString(16198), variant))
			{
				isProtected = false;
			}
			else
			{
				return false;
			}
			flashBase = 12582912u;
			headerSize = 4096u;
			switch (ecuType)
			{
			case ECUType.M74_5:
			case ECUType.M74_5_CAN:
			case ECUType.M74_5_Repair:
				// Worked layout for 851968 bytes: calibration 851968 - 4096 - 65536 = 782336 bytes
				// from base + 4096, ID block 61440 bytes at base + 786432, bootloader 4096 bytes
				// at base + 847872, ending exactly at base + 851968.
				if (851968u != flashSize)
				{
					error = (string)LookupString(16204);
					return false;
				}
				calibrationStart = flashBase + headerSize;
				calibrationLength = flashSize - headerSize - 65536u;
				idBlockStart = calibrationStart + calibrationLength;
				idBlockLength = 61440u;
				bootloaderStart = idBlockStart + idBlockLength;
				bootloaderLength = 4096u;
				break;
			case ECUType.M75:
			case ECUType.M75_CAN:
			case ECUType.M75_Repair:
				if (851968u != flashSize)
				{
					error = (string)LookupString(16204);
					return false;
				}
				calibrationStart = flashBase + headerSize;
				// Header 4096 + calibration 782336 + ID block 65536 = 851968, so the layout fills
				// the flash with no bootloader.
				calibrationLength = 782336u;
				idBlockStart = calibrationStart + calibrationLength;
				idBlockLength = 65536u;
				bootloaderStart = 0u;
				bootloaderLength = 0u;
				break;
			case ECUType.Mikas12:
			case ECUType.Mikas12_Repair:
				// Mikas12 accepts two sizes; for 1114112 the sum is 4096 + 782336 + 61440 + 266240
				// = 1114112.
				if (851968u == flashSize)
				{
					calibrationStart = flashBase + headerSize;
					calibrationLength = 782336u;
					idBlockStart = calibrationStart + calibrationLength;
					idBlockLength = 65536u;
					bootloaderStart = 0u;
					bootloaderLength = 0u;
				}
				else if (1114112u == flashSize)
				{
					calibrationStart = flashBase + headerSize;
					calibrationLength = 782336u;
					idBlockStart = calibrationStart + calibrationLength;
					idBlockLength = 61440u;
					bootloaderStart = idBlockStart + idBlockLength;
					bootloaderLength = 266240u;
				}
				else
				{
					error = (string)LookupString(16204);
					return false;
				}
				break;
			case ECUType.M86_Protect:
			case ECUType.M86_Protect_Repair:
				// Both size and protection must match; the layout is 4096 + 258048 + 65536 +
				// 786432 = 1114112.
				if (1114112u != flashSize)
				{
					error = (string)LookupString(16204);
					return false;
				}
				if (!isProtected)
				{
					error = (string)LookupString(16264);
					return false;
				}
				calibrationStart = flashBase + headerSize;
				calibrationLength = 258048u;
				idBlockStart = calibrationStart + calibrationLength;
				idBlockLength = 65536u;
				bootloaderStart = idBlockStart + idBlockLength;
				bootloaderLength = 786432u;
				break;
			default:
				return false;
			}
			archive = new ArchiveManager();
			// The first folder lists the header at file offset 0, the calibration at offset
			// calibrationStart - flashBase (4096), and the bootloader only when its length is
			// non-zero.
			AddArchiveSection(archive, LookupString(64));
			AddArchiveFolder(archive, LookupString(64), LookupString(64), LookupString(78), true, true, LookupString(92));
			archive.WriteBlock((string)LookupString(64), (string)LookupString(64), (string)LookupString(11978), flashBase, headerSize, 0u);
			WriteArchiveBlock(archive, LookupString(64), LookupString(64), LookupString(104), calibrationStart, calibrationLength, calibrationStart - flashBase);
			if (0u < bootloaderLength)
			{
				WriteArchiveBlock(archive, LookupString(64), LookupString(64), LookupString(16408), bootloaderStart, bootloaderLength, bootloaderStart - flashBase);
			}
			// The ID block gets its own folder with file offset 0, so it maps to a separate file
			// unless a write sets another offset.
			archive.AddFolder((string)LookupString(64), (string)LookupString(116), (string)LookupString(144), true, true, (string)LookupString(170));
			archive.WriteBlock((string)LookupString(64), (string)LookupString(116), (string)LookupString(104), idBlockStart, idBlockLength, 0u);
			// Listed but not selected by default; its second block runs from calibrationStart for
			// flashSize - headerSize bytes, to the end of flash (847872 bytes at offset 4096 for
			// an 851968-byte flash).
			AddArchiveFolder(archive, LookupString(64), LookupString(10504), LookupString(10526), true, false, LookupString(10550));
			WriteArchiveBlock(archive, LookupString(64), LookupString(10504), LookupString(11978), flashBase, headerSize, 0u);
			WriteArchiveBlock(archive, LookupString(64), LookupString(10504), LookupString(16432), calibrationStart, flashSize - headerSize, calibrationStart - flashBase);
			return true;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool GenerateReadSequence(ref List<IExchangeStorage> sequence, object file)
		{
			if (sequence == null)
			{
				return false;
			}
			// For reading, the header record is active in both folders and the ID block starts at
			// file offset 0; all folders are listed and selected, and then the whole-flash folder
			// is unselected again.
			SetArchiveRecordFlag(archive, LookupString(64), LookupString(11978), true);
			archive.SetRecordFlag((string)LookupString(10504), (string)LookupString(11978), true);
			SetArchiveRecordOffset(archive, LookupString(116), LookupString(104), 0u);
			ApplyArchiveFlags(archive, true, true);
			SetArchiveFolderFlags(archive, LookupString(10504), true, false);
			bool hasDetails = false;
			uint[] selectedIndexes = null;
			// CollectNames reports whether entries carry detail text; if so the check list gets
			// two columns (70/30) instead of one at 100.
			string[] names = archive.CollectNames(ref hasDetails, ref selectedIndexes);
			uint[] columnWidths = new uint[1] { 100u };
			if (hasDetails)
			{
				columnWidths = new uint[2] { 70u, 30u };
			}
			CoScriptUtilities utilities = new CoScriptUtilitiesClass();
			string selection = (string)ShowCheckListPrompt(utilities, LookupString(222), LookupString(268), columnWidths, names, selectedIndexes, true, LookupString(348));
			// The result is split on '|' with no empty-entry removal, so an empty selection yields
			// a single empty name.
			MarkSelectedArchiveFolders(archive, SplitString(selection, new char[1] { '|' }));
			// Reads are chunked at 4096 bytes per command.
			return BuildReadSteps(ref sequence, archive, (string)file, (string)LookupString(64), 4096u);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool BuildReadSteps(ref List<IExchangeStorage> sequence, ArchiveManager manager, string file, string target, uint maxBlockLength)
		{
			RangeList ranges = null;
			List<ScriptModels.ResourceIndex.IndexEntry> entries = null;
			manager.LookupRecords(target, file, out ranges, out entries);
			// With no ranges and no entries, true is returned and no storage is added to the
			// sequence.
			if (0 >= CountRanges(ranges.ranges) && 0 >= entries.Count)
			{
				return true;
			}
			IExchangeStorage exchangeStorage = new CoExchangeStorageClass();
			// The storage is added to the list before any command is exported, so a later failure
			// still leaves it in sequence.
			sequence.Add(exchangeStorage);
			if (!scriptLoader.ExportScriptToStorage(exchangeStorage, (string)LookupString(354)))
			{
				return false;
			}
			if (0 < ranges.ranges.Count)
			{
				if (!scriptLoader.ExportScriptToStorage(exchangeStorage, (string)ConcatStrings(LookupString(414), target, LookupString(450))))
				{
					return false;
				}
				// Each range is split into chunks of at most maxBlockLength; a 10000-byte range at
				// 4096 gives 4096, 4096 and 1808 bytes at Start, Start + 4096 and Start + 8192.
				foreach (RangeList.RangeEntry range in ranges.ranges)
				{
					uint offset = 0u;
					while (offset < range.Length)
					{
						uint address = range.Start + offset;
						uint length = (range.Length - offset >= maxBlockLength) ? maxBlockLength : (range.Length - offset);
						if (!ExportScript(scriptLoader, exchangeStorage, FormatString(ConcatStrings(LookupString(476), target, LookupString(508)), address, length)))
						{
							return false;
						}
						offset += length;
					}
				}
			}
			if (0 < CountEntries(entries))
			{
				foreach (ScriptModels.ResourceIndex.IndexEntry entry in entries)
				{
					// The command gets one formatted piece per channel setting, numbered from 0
					// with its offset, size and file offset, and is then joined with the target
					// command, the edited target path and a closing suffix.
					string command = (string)LookupString(598);
					int index = 0;
					foreach (ScriptModels.ResourceIndex.ChannelSetting setting in entry.Settings.Values)
					{
						command = command + (string)FormatWithArgs(LookupString(9108), new object[] { index, setting.Offset, setting.Size, setting.FileOffset });
						index++;
					}
					if (!scriptLoader.ExportScriptToStorage(exchangeStorage, (string)ConcatParts(command, FormatWithArgs(string.Concat((string)LookupString(414), target, (string)LookupString(1182)), new object[0]), ReplaceString(entry.TargetPath, LookupString(1512), LookupString(1518)), LookupString(1526))))
					{
						return false;
					}
				}
			}
			// The closing command is exported last, after all range and entry commands.
			return ExportScript(scriptLoader, exchangeStorage, LookupString(1580));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool GenerateWriteSequence(ref List<IExchangeStorage> sequence, byte[] data, object file)
		{
			if (sequence == null)
			{
				return false;
			}
			// Plain types turn the header record off in both folders so it is not written; repair
			// types turn it on. Other types, M86_NoProtect included, return false.
			switch (ecuType)
			{
			case ECUType.M74_5:
			case ECUType.M74_5_CAN:
			case ECUType.M75:
			case ECUType.M75_CAN:
			case ECUType.Mikas12:
			case ECUType.M86_Protect:
				archive.SetRecordFlag((string)LookupString(64), (string)LookupString(11978), false);
				archive.SetRecordFlag((string)LookupString(10504), (string)LookupString(11978), false);
				break;
			case ECUType.M74_5_Repair:
			case ECUType.M75_Repair:
			case ECUType.Mikas12_Repair:
			case ECUType.M86_Protect_Repair:
				SetArchiveRecordFlag(archive, LookupString(64), LookupString(11978), true);
				SetArchiveRecordFlag(archive, LookupString(10504), LookupString(11978), true);
				break;
			default:
				return false;
			}
			// FileInfo.Length throws if the file does not exist.
			long fileLength = GetFileLength(new FileInfo((string)file));
			switch (ecuType)
			{
			case ECUType.M74_5:
			case ECUType.M74_5_CAN:
			case ECUType.M74_5_Repair:
				// Only the M74_5 types adjust the length: a file larger than flash is clamped to
				// flashSize after a message, and a file of idBlockLength + bootloaderLength (61440
				// + 4096 = 65536) is treated as an ID-block-only file.
				if (fileLength > flashSize)
				{
					ShowMessage(string.Format((string)LookupString(16442), fileLength, flashSize));
					fileLength = flashSize;
				}
				if (fileLength == idBlockLength + bootloaderLength)
				{
					ShowMessage(FormatString(LookupString(16442), fileLength, idBlockLength));
					fileLength = idBlockLength;
				}
				break;
			}
			ApplyArchiveFlags(archive, false, false);
			// Taken after all flags were cleared; the file length picks what to write by comparing
			// it to this length, to flashSize and to idBlockLength, in that order.
			uint calibrationSize = archive.GetRangeLength((string)LookupString(64));
			// For a full image the ID block is read from inside the file at idBlockStart -
			// flashBase (786432 for M74_5), and the ID folder is listed but not selected.
			if (fileLength == flashSize)
			{
				SetArchiveFolderFlags(archive, LookupString(64), true, true);
				SetArchiveFolderFlags(archive, LookupString(116), true, false);
				SetArchiveRecordOffset(archive, LookupString(116), LookupString(104), idBlockStart - flashBase);
			}
			else if (fileLength == calibrationSize)
			{
				SetArchiveFolderFlags(archive, LookupString(64), true, true);
			}
			else if (fileLength == idBlockLength)
			{
				// An ID-block-only file holds just that block, so its file offset goes back to 0.
				archive.SetFolderFlags((string)LookupString(116), true, true);
				SetArchiveRecordOffset(archive, LookupString(116), LookupString(104), 0u);
			}
			else
			{
				// Any other length shows the three accepted sizes and produces no sequence.
				ShowMessage(string.Format((string)LookupString(16536), flashSize, calibrationSize, idBlockLength));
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
			CoScriptUtilities utilities = new CoScriptUtilitiesClass();
			string selection = (string)ShowCheckListPrompt(utilities, LookupString(1832), LookupString(1878), columnWidths, names, selectedIndexes, true, LookupString(348));
			MarkSelectedArchiveFolders(archive, SplitString(selection, new char[1] { '|' }));
			// Flash is erased in chunks of up to 32768 bytes and written in chunks of up to 4096
			// bytes.
			return BuildWriteSteps(ref sequence, archive, (string)file, (string)LookupString(64), 32768u, 4096u);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private bool BuildWriteSteps(ref List<IExchangeStorage> sequence, ArchiveManager manager, string file, string target, uint maxEraseLength, uint maxDataLength)
		{
			RangeList ranges = null;
			List<ScriptModels.ResourceIndex.IndexEntry> entries = null;
			manager.LookupRecords(target, file, out ranges, out entries);
			if (0 >= CountRanges(ranges.ranges) && 0 >= CountEntries(entries))
			{
				return true;
			}
			IExchangeStorage exchangeStorage = new CoExchangeStorageClass();
			sequence.Add(exchangeStorage);
			if (!scriptLoader.ExportScriptToStorage(exchangeStorage, (string)LookupString(354)))
			{
				return false;
			}
			// Unlike reading, entry commands come before range commands; each channel setting gets
			// its own command with the edited source path, file offset, size and device offset.
			if (0 < CountEntries(entries))
			{
				if (!scriptLoader.ExportScriptToStorage(exchangeStorage, (string)ConcatStrings(LookupString(414), target, LookupString(450))))
				{
					return false;
				}
				foreach (ScriptModels.ResourceIndex.IndexEntry entry in entries)
				{
					foreach (ScriptModels.ResourceIndex.ChannelSetting setting in entry.Settings.Values)
					{
						string format = string.Concat((string)LookupString(414), target, (string)LookupString(1960));
						if (!ExportScript(scriptLoader, exchangeStorage, FormatWithArgs(format, new object[] { ReplaceString(entry.SourcePath, LookupString(1512), LookupString(1518)), setting.FileOffset, setting.Size, setting.Offset })))
						{
							return false;
						}
					}
				}
			}
			if (0 < CountRanges(ranges.ranges))
			{
				// A fixed 128-byte range at address 12586752 is passed through the same command
				// format as the erase chunks before any range, whichever ranges are selected.
				if (!ExportScript(scriptLoader, exchangeStorage, FormatString(ConcatStrings(LookupString(2300), target, LookupString(508)), 12586752, 128)))
				{
					return false;
				}
				foreach (RangeList.RangeEntry range in ranges.ranges)
				{
					// A maxEraseLength of 0 skips the erase loop; otherwise each range is fully
					// covered by erase commands before its write commands.
					if (0u < maxEraseLength)
					{
						uint eraseOffset = 0u;
						while (eraseOffset < range.Length)
						{
							uint address = range.Start + eraseOffset;
							// Chunking matches the write loop: a 40000-byte range with 32768 gives
							// 32768 and then 7232 bytes.
							uint length = (range.Length - eraseOffset < maxEraseLength) ? (range.Length - eraseOffset) : maxEraseLength;
							if (!ExportScript(scriptLoader, exchangeStorage, FormatString(ConcatStrings(LookupString(2300), target, LookupString(508)), address, length)))
							{
								return false;
							}
							eraseOffset += length;
						}
					}
					uint writeOffset = 0u;
					while (writeOffset < range.Length)
					{
						uint address = range.Start + writeOffset;
						uint length = (range.Length - writeOffset >= maxDataLength) ? maxDataLength : (range.Length - writeOffset);
						if (!ExportScript(scriptLoader, exchangeStorage, FormatString(ConcatStrings(LookupString(2334), target, LookupString(508)), address, length)))
						{
							return false;
						}
						writeOffset += length;
					}
				}
			}
			// The closing command is exported directly on the loader, the same call ExportScript
			// wraps.
			return scriptLoader.ExportScriptToStorage(exchangeStorage, (string)LookupString(1580));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object LookupString(int id)
		{
			// Every user-visible text, script fragment and archive name in this class comes from
			// this string table.
			return StringTable.StringTable.Resolve(id);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void RaiseError(object helper, object errorArgs)
		{
			((ECUHelper)helper).FireOnError((RallaRix.ErrorEventArgs)errorArgs);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetKwp2000Settings()
		{
			// The three settings getters return fixed resources, and none depend on the instance.
			return RallaRix.Properties.Resources.M74_5_KWP2000_Settings;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetIso15765Settings()
		{
			return RallaRix.Properties.Resources.M74_5_ISO15765_Settings;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetScriptSettings()
		{
			return RallaRix.Properties.Resources.M74_5_Script_Settings;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetProtocolScript(object ecuProtocol)
		{
			return ((ECUConfiguratorLib.IProtocol)ecuProtocol).Script;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetScriptHost(object ecuScript)
		{
			return ((ECUConfiguratorLib.IScript)ecuScript).ScriptHost;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ConcatStrings(object firstPart, object secondPart, object thirdPart)
		{
			return string.Concat((string)firstPart, (string)secondPart, (string)thirdPart);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetProtocol(object protocolManager)
		{
			return ((CarAPILib.IProtocolManager)protocolManager).Protocol;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object EvaluateScript(object scriptHost, object expression, double timeout)
		{
			return ((IScriptHost)scriptHost).Evaluate((string)expression, timeout);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ParseXml(object xmlText)
		{
			return XDocument.Parse((string)xmlText);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ToXName(object expandedName)
		{
			return (XName)(string)expandedName;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static uint ParseHexUInt(object hexText, int radix)
		{
			// Throws FormatException or OverflowException for text that is not a valid number in
			// the radix or does not fit 32 bits.
			return Convert.ToUInt32((string)hexText, radix);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetAttribute(object xmlElement, object attributeName)
		{
			return ((XElement)xmlElement).Attribute((XName)attributeName);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetAttributeValue(object attribute)
		{
			return ((XAttribute)attribute).Value;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool StringEquals(object expectedText, object actualText)
		{
			// Ordinal string equality; two nulls compare equal.
			return (string)expectedText == (string)actualText;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetRootElement(object xmlDocument)
		{
			return ((XDocument)xmlDocument).Root;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AddArchiveSection(object manager, object sectionName)
		{
			((ArchiveManager)manager).AddEntry((string)sectionName);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void AddArchiveFolder(object manager, object sectionName, object folderName, object folderCategory, bool isListed, bool isSelected, object fileExtension)
		{
			((ArchiveManager)manager).AddFolder((string)sectionName, (string)folderName, (string)folderCategory, isListed, isSelected, (string)fileExtension);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void WriteArchiveBlock(object manager, object sectionName, object folderName, object blockName, uint blockStart, uint length, uint blockFileOffset)
		{
			((ArchiveManager)manager).WriteBlock((string)sectionName, (string)folderName, (string)blockName, blockStart, length, blockFileOffset);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetArchiveRecordFlag(object manager, object folderName, object blockName, bool isActive)
		{
			((ArchiveManager)manager).SetRecordFlag((string)folderName, (string)blockName, isActive);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetArchiveRecordOffset(object manager, object folderName, object blockName, uint blockFileOffset)
		{
			((ArchiveManager)manager).SetRecordOffset((string)folderName, (string)blockName, blockFileOffset);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void ApplyArchiveFlags(object manager, bool isListed, bool isSelected)
		{
			((ArchiveManager)manager).ApplyFlags(isListed, isSelected);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetArchiveFolderFlags(object manager, object folderName, bool isListed, bool isSelected)
		{
			((ArchiveManager)manager).SetFolderFlags((string)folderName, isListed, isSelected);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ShowCheckListPrompt(object utilities, object title, object caption, object columnWidths, object items, object checkedItems, bool modal, object footer)
		{
			// Returns the checked names joined as one string, which callers split on '|'.
			return ((IScriptUtilities)utilities).ShowCheckList((string)title, (string)caption, columnWidths, items, checkedItems, modal, (string)footer);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object SplitString(object joined, object separators)
		{
			return ((string)joined).Split((char[])separators);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void MarkSelectedArchiveFolders(object manager, object selectedFolders)
		{
			((ArchiveManager)manager).MarkSelectedFolders((string[])selectedFolders);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CountRanges(object rangeEntries)
		{
			// Throws if the list is null; callers check counts before iterating.
			return ((List<RangeList.RangeEntry>)rangeEntries).Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object FormatString(object formatText, object firstArg, object secondArg)
		{
			return string.Format((string)formatText, firstArg, secondArg);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool ExportScript(object loader, object targetStorage, object scriptText)
		{
			return ((ExchangeScriptLoader)loader).ExportScriptToStorage((IExchangeStorage)targetStorage, (string)scriptText);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int CountEntries(object indexEntries)
		{
			return ((List<ScriptModels.ResourceIndex.IndexEntry>)indexEntries).Count;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object FormatWithArgs(object formatText, object formatArgs)
		{
			// The argument array may be empty, as for the target command in BuildReadSteps, which
			// is then formatted with no arguments.
			return string.Format((string)formatText, (object[])formatArgs);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ReplaceString(object original, object oldValue, object newValue)
		{
			return ((string)original).Replace((string)oldValue, (string)newValue);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ConcatParts(object firstPart, object secondPart, object thirdPart, object fourthPart)
		{
			return string.Concat((string)firstPart, (string)secondPart, (string)thirdPart, (string)fourthPart);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static long GetFileLength(object fileInfo)
		{
			return ((FileInfo)fileInfo).Length;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static DialogResult ShowMessage(object messageText)
		{
			// Shows a modal message box and waits until the user closes it.
			return MessageBox.Show((string)messageText);
		}
	}
}
