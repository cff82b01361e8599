using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using ArchiveStore;
using CarAPILib;
using CarExchangeStorageLib;
using ScriptModels;
using Xunit;
using static RallaRix.Tests.Support;
using T = RallaRix.ECUHelper.ECUType;
using Iso = Iso15765Protocol.Iso15765EcuHelper;
using M74 = EcuScripting.ScriptEcuHelper;
using Prot = EcuProtocolScripts.EcuProtocolHandler;
using M86 = EcuProtocol5.M86ScriptProtocol;
using M798 = EcuScripts.EcuScriptHandler;
using IsoTp = EcuIsoTransfer.IsoTpEcuSession;
using Rep = EcuRepairScripts.ScriptedEcuProtocol;
using Me17 = EcuMemoryAccess.EcuMemoryProgrammer;
using Sirius = SiriusEcu.SiriusEcuProtocol;
using Amt = EcuProtocol3.AmtVazEcuProtocol;

namespace RallaRix.Tests
{
    // The script-based helpers: their layouts and the script lines of their read and write sequences.
    // Script lines are compared in a short form (see Norm): numbers in hex, the file path as F, and runs of
    // equal-sized read/erase/write pieces as "Kind:Section start+length/piece".
    public class ScriptHelperTests
    {
        const string ReadPath = @"C:\r\x.rd";

        sealed class Run
        {
            public bool Ok;
            public List<string> Seen;
            public string Lines;
            public XElement Xml;
        }

        static string Info(string attrs) => "Ecu_GetInfoXml() = <Ecu " + attrs + " />";

        static H Con<H>(T type, string attrs = null) where H : ECUHelper => attrs == null ? Connect<H>(type) : Connect<H>(type, Info(attrs));

        static ScriptAPILib.IScriptHost Host(ECUHelper h) => (ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IProtocol)Field<ICarAPI>(h, "api").protocolManager.Protocol).Script.ScriptHost;

        static byte[] Bytes(int size)
        {
            File(size, out byte[] data);
            return data;
        }

        // Read (data null) or write of the data as a file, the dialogs answered (default: OK, then OK).
        static Run Go(ECUHelper h, byte[] data, Action<Form> answer = null, params int[] ids)
        {
            string path = ReadPath;
            if (data != null)
            {
                System.IO.File.WriteAllBytes(path = Path.Combine(Path.GetTempPath(), "RallaRixScript.bin"), data);
            }
            var list = new List<IExchangeStorage>();
            var run = new Run();
            run.Seen = Answer(() => run.Ok = data == null ? h.GenerateReadSequence(ref list, path) : h.GenerateWriteSequence(ref list, data, path), answer ?? Press(DialogResult.OK), Press(DialogResult.OK));
            run.Xml = Xml(list);
            run.Lines = Norm(Scripts(run.Xml), path, ids);
            return run;
        }

        static void Builds(Run run, string lines, bool read = false)
        {
            Assert.True(run.Ok);
            Assert.Equal(new[] { Text(read ? 222 : 1832) }, run.Seen);
            Assert.Equal(lines, run.Lines);
        }

        static void Read(ECUHelper h, string lines) => Builds(Go(h, null), lines, true);

        static void Write(ECUHelper h, int size, string lines, params int[] ids) => Builds(Go(h, Bytes(size), null, ids), lines);

        static void Refuses(ECUHelper h, int size, string message)
        {
            Run run = Go(h, Bytes(size));
            Assert.False(run.Ok);
            Assert.Equal(new[] { message }, run.Seen);
            Assert.Empty(run.Xml.Elements());
        }

        // OnECUConnected of a helper whose ECU reports attrs: refused with the message.
        static void RefusesEcu(Type type, T ecu, string attrs, string message)
        {
            var h = (ECUHelper)Activator.CreateInstance(type, ecu);
            var api = new CoCarAPIClass();
            Assert.True(api.OpenDevice(DeviceType.dtDisco, Text(21642), Text(21670)));
            Assert.True(h.ConnectDevice(api));
            Host(h).Evaluate(Info(attrs), 1000);
            Assert.False(h.OnECUConnected(out string got));
            Assert.Equal(message, got);
        }

        // The archive's folders in order: "name: key=start+size@fileOffset, ..." joined by " | ".
        static string Layout(ECUHelper h) =>
            string.Join(" | ", Field<Dictionary<string, ResourceIndex>>(Field<ArchiveManager>(h, "archive"), "indexes").Values.SelectMany(i => i.GetEntries().Values)
                .Select(e => e.Name + ": " + string.Join(", ", e.Settings.Select(s => $"{s.Key}={s.Value.Offset:X}+{s.Value.Size:X}@{s.Value.FileOffset:X}"))));

        static string Norm(List<string> scripts, string path, int[] ids)
        {
            string stem = path.Substring(0, path.LastIndexOf('.')).Replace(@"\", @"\\");
            var lines = new List<string>();
            string kind = null;
            long start = 0, total = 0, piece = 0, last = 0;
            foreach (string script in scripts)
            {
                // The XML keeps "\n" for the scripts' "\r\n".
                Func<int, bool> @is = i => Text(i).Replace("\r", "") == script;
                int id = ids.FirstOrDefault(@is);
                string t = @is(354) ? "Begin" : @is(1580) ? "End" : id > 0 ? "#" + id : script.Replace(stem, "F").Replace("\n", ";");
                t = Regex.Replace(t, @"(?<=(Address|Size|Offset|Start)[=:])\d+", m => long.Parse(m.Value).ToString("X"));
                t = Regex.Replace(t, @"Block(\d+)=Address:(\w+),Size:(\w+),FileOffset:(\w+);", "$1:$2+$3@$4 ");
                t = Regex.Replace(t, @"LoadFromFile=""(.*)"";FileOffset=(\w+);Size=(\w+);Address=(\w+)", "Load $1 $2+$3@$4");
                t = Regex.Replace(t, @"\[Section:(\w+)\];", "$1 ").Replace("[Map];", "Map ").Replace("InitBuffer=TRUE", "Init").Replace("SaveToFile=\"", "Save ").TrimEnd('"');
                Match c = Regex.Match(t, @"^\[(\w+):(\w+)\];Address=(\w+);Size=(\w+)(;Retries=\d+)?$");
                if (!c.Success)
                {
                    kind = null;
                    lines.Add(t);
                    continue;
                }
                string k = Regex.Replace(c.Groups[1].Value, "Memory(ByAddress)?", "") + ":" + c.Groups[2].Value + c.Groups[5].Value;
                long a = Convert.ToInt64(c.Groups[3].Value, 16), n = Convert.ToInt64(c.Groups[4].Value, 16);
                if (k == kind && start + total == a && last == piece && n <= piece)
                {
                    lines.RemoveAt(lines.Count - 1);
                    total += n;
                }
                else
                {
                    kind = k;
                    start = a;
                    total = piece = n;
                }
                last = n;
                lines.Add($"{kind} {start:X}+{total:X}/{piece:X}");
            }
            return string.Join("|", lines);
        }

        static int[] Ids(int first, int count) => Enumerable.Range(0, count).Select(k => first + 138 * k).ToArray();

        // Iso15765EcuHelper (ME17.9.71)

        [Fact]
        public void Me17971ReadsProgramAndDataFlash() => Read(Con<Iso>(T.ME17_9_71),
            "Begin|Flash Init|Read:Flash A0000000+180000/1000|Read:Flash AFE00000+8000/1000|Read:Flash AFE10000+8000/1000"
            + "|Map 0:A0000000+180000@0 Flash Save F.bin|Map 0:AFE00000+8000@0 1:AFE10000+8000@8000 Flash Save F.dat|End");

        [Theory]
        [InlineData(0x180000, "Flash Load F.bin 0+180000@A0000000|#2136|#2368|#2506|#2644|#2782|#2920|#3058|#3196|#3334|Write:Flash A0000000+180000/1000")]
        [InlineData(0x10000, "Flash Load F.bin 0+8000@AFE00000|Flash Load F.bin 8000+8000@AFE10000|#2136|Erase:Flash AFE00000+8000/8000"
            + "|Write:Flash AFE00000+8000/1000|Erase:Flash AFE10000+8000/8000|Write:Flash AFE10000+8000/1000")]
        public void Me17971WritesProgramOrDataFlash(int size, string lines) =>
            Write(Con<Iso>(T.ME17_9_71), size, "Begin|Flash Init|" + lines + "|End", Ids(2136, 1).Concat(Ids(2368, 8)).ToArray());

        [Fact]
        public void Me17971RefusesAWrongFile() => Refuses(Con<Iso>(T.ME17_9_71), 0x1000, string.Format(Text(1664), 0x180000, 0x10000));

        // ScriptEcuHelper (M74 or CAN)

        const string M74Info = "FlashSize=\"40000\" DataSize=\"800\"";

        [Fact]
        public void M74ReadsFlashAndEeprom() => Read(Con<M74>(T.M74_orCAN, M74Info),
            "Begin|Flash Init|Read:Flash C00000+40000/1000|Map 0:C00000+30000@0 Flash Save F.bin|Map 0:C30000+10000@0 Flash Save F.dat|End"
            + "|Begin|EEPROM Init|Read:EEPROM 0+800/100|Map 0:0+800@0 EEPROM Save F.eep|End");

        [Theory]
        [InlineData(0x40000, "Flash Init|Flash Load F.bin 0+30000@C00000|Flash Load F.bin 30000+10000@C30000|Erase:Flash C00000+30000/8000"
            + "|Write:Flash C00000+30000/1000|Erase:Flash C30000+10000/8000|Write:Flash C30000+10000/1000")]
        [InlineData(0x800, "EEPROM Init|EEPROM Load F.bin 0+800@0|Write:EEPROM 0+800/100")]
        public void M74WritesProgramAndCalibrationOrEeprom(int size, string lines) => Write(Con<M74>(T.M74_orCAN, M74Info), size, "Begin|" + lines + "|End");

        [Fact]
        public void M74RefusesAWrongFile() => Refuses(Con<M74>(T.M74_orCAN, M74Info), 0x1000, string.Format(Text(10572), 0x30000, 0x10000, 0x800, 0x40000));

        // EcuProtocolHandler (M74.5, M75, Mikas 12, M86 protected)

        [Theory]
        [InlineData(T.M74_5, "D0000", "Unprotected", "Block=C01000+BF000@1000, Bootloader=CCF000+1000@CF000 | Data: Block=CC0000+F000@0", "CF000")]
        [InlineData(T.M75, "D0000", "Unprotected", "Block=C01000+BF000@1000 | Data: Block=CC0000+10000@0", "CF000")]
        [InlineData(T.Mikas12, "110000", "Unprotected", "Block=C01000+BF000@1000, Bootloader=CCF000+41000@CF000 | Data: Block=CC0000+F000@0", "10F000")]
        [InlineData(T.M86_Protect, "110000", "Protected", "Block=C01000+3F000@1000, Bootloader=C50000+C0000@50000 | Data: Block=C40000+10000@0", "10F000")]
        public void M74M75Mikas12M86LayoutsFollowTheType(T type, string flash, string protection, string blocks, string code)
        {
            var h = Con<Prot>(type, $"FlashSize=\"{flash}\" Protection=\"{protection}\"");
            Assert.Equal(type.ToString(), Host(h).Evaluate("ScriptName", 1000));
            Assert.Equal("Flash: Program=C00000+1000@0, " + blocks + " | Full image: Program=C00000+1000@0, Calibration and code=C01000+" + code + "@1000", Layout(h));
        }

        [Fact]
        public void M745ReadsFlashAndIdBlock() => Read(Con<Prot>(T.M74_5, "FlashSize=\"D0000\" Protection=\"Unprotected\""),
            "Begin|Flash Init|Read:Flash C00000+C0000/1000|Read:Flash CCF000+1000/1000|Read:Flash CC0000+F000/1000"
            + "|Map 0:C00000+1000@0 1:C01000+BF000@1000 2:CCF000+1000@CF000 Flash Save F.bin|Map 0:CC0000+F000@0 Flash Save F.dat|End");

        [Theory]
        [InlineData(T.M74_5, "")]
        [InlineData(T.M74_5_Repair, "|Erase:Flash C00000+1000/1000|Write:Flash C00000+1000/1000")]
        public void M745WritesTheHeaderOnlyWhenRepairing(T type, string header) => Write(Con<Prot>(type, "FlashSize=\"D0000\" Protection=\"Unprotected\""), 0xD0000,
            "Begin|Flash Init|Flash Load F.bin 0+1000@C00000|Flash Load F.bin 1000+BF000@C01000|Flash Load F.bin CF000+1000@CCF000|Erase:Flash C00F00+80/80" + header
            + "|Erase:Flash C01000+BF000/8000|Write:Flash C01000+BF000/1000|Erase:Flash CCF000+1000/1000|Write:Flash CCF000+1000/1000|End");

        [Fact]
        public void M745WritesTheIdBlockOfAnIdAndBootloaderFile()
        {
            Run run = Go(Con<Prot>(T.M74_5, "FlashSize=\"D0000\" Protection=\"Unprotected\""), Bytes(0x10000));
            Assert.Equal(string.Format(Text(16442), 0x10000, 0xF000), run.Seen[0]);
            run.Seen.RemoveAt(0);
            Builds(run, "Begin|Flash Init|Flash Load F.bin 0+F000@CC0000|Erase:Flash C00F00+80/80|Erase:Flash CC0000+F000/8000|Write:Flash CC0000+F000/1000|End");
        }

        [Fact]
        public void M75RefusesAWrongFile() =>
            Refuses(Con<Prot>(T.M75, "FlashSize=\"D0000\" Protection=\"Unprotected\""), 0x1000, string.Format(Text(16536), 0xD0000, 0xC0000, 0x10000));

        [Fact]
        public void M86ProtectedRefusesAnUnprotectedEcu() =>
            RefusesEcu(typeof(Prot), T.M86_Protect, "FlashSize=\"110000\" Protection=\"Unprotected\"", Text(16264));

        // M86ScriptProtocol (M86 without protection)

        const string M86Info = "FlashSize=\"110000\" Protection=\"Unprotected\"";

        [Fact]
        public void M86ReadsFlashCalibrationAndIdBlock() => Read(Con<M86>(T.M86_NoProtect, M86Info),
            "Begin|Flash Init|Read:Flash C00000+40000/1000|Read:Flash C50000+C0000/1000|Read:Flash C40000+10000/1000"
            + "|Map 0:C00000+1000@0 1:C01000+3F000@1000 2:C50000+C0000@50000 Flash Save F.bin|Map 0:C01000+3F000@0 Flash Save F.cal|Map 0:C40000+10000@0 Flash Save F.dat|End");

        [Fact]
        public void M86WritesTheFlashWithoutHeader() => Write(Con<M86>(T.M86_NoProtect, M86Info), 0x110000,
            "Begin|Flash Init|Flash Load F.bin 0+1000@C00000|Flash Load F.bin 1000+3F000@C01000|Flash Load F.bin 50000+C0000@C50000"
            + "|Erase:Flash C01000+3F000/8000|Write:Flash C01000+3F000/1000|Erase:Flash C50000+C0000/8000|Write:Flash C50000+C0000/1000|End");

        [Fact]
        public void M86RefusesAWrongFile() => Refuses(Con<M86>(T.M86_NoProtect, M86Info), 0x1000, string.Format(Text(16536), 0x110000, 0x3F000, 0x10000));

        [Fact]
        public void M86RefusesAProtectedEcu() =>
            RefusesEcu(typeof(M86), T.M86_NoProtect, "FlashSize=\"110000\" Protection=\"Protected\"", "The ECU is protected. Select the M86 variant with protection.");

        // EcuScriptHandler (M7.9.8 repair)

        [Fact]
        public void M798RepairReadsBootAndData() => Read(Con<M798>(T.M7_9_8_Repair),
            "Begin|Flash Init|Read:Flash 0+8000/1000|Read:Flash 18000+B8000/1000|Map 0:0+8000@0 1:18000+B8000@18000 Flash Save F.bin|End");

        [Fact]
        public void M798RepairWritesBootAndData() => Write(Con<M798>(T.M7_9_8_Repair), 0xD0000,
            "Begin|Flash Init|Flash Load F.bin 0+8000@0|Flash Load F.bin 18000+B8000@18000|" + string.Join("|", Ids(33194, 16).Select(i => "#" + i))
            + "|Write:Flash 0+8000/1000|Write:Flash 18000+B8000/1000|End", Ids(33194, 16));

        [Fact]
        public void M798RepairRefusesAWrongFile() => Refuses(Con<M798>(T.M7_9_8_Repair), 0x1000, string.Format(Text(7806), 0xD0000));

        // IsoTpEcuSession (M86 OBD without protection)

        [Fact]
        public void M86ObdWritesThreeBlocksAndResets()
        {
            Run run = Go(Con<IsoTp>(T.M86_OBD_NoProtect), Bytes(0x110000));
            Builds(run, "Begin|Flash Init|Flash Load F.bin 1200+80@C01200|Flash Load F.bin 10000+30000@C10000|Flash Load F.bin 50000+C0000@C50000"
                + "|Erase:Flash C01200+80/80|Write:Flash C01200+80/80|Erase:Flash C10000+30000/80|Write:Flash C10000+30000/100"
                + "|Erase:Flash C50000+C0000/80|Write:Flash C50000+C0000/100|End");
            Assert.Equal(new[] { "11:01" }, Requests(run.Xml));
        }

        [Fact]
        public void M86ObdRefusesAWrongFile() => Refuses(Con<IsoTp>(T.M86_OBD_NoProtect), 0x1000, string.Format(Text(7806), 0x110000));

        // ScriptedEcuProtocol (repair by script) and EcuMemoryProgrammer (ME17.9.7 repair)

        const string St10 = "Variant=\"ST10\" FlashSize=\"40000\" DataSize=\"800\"";

        [Theory]
        [InlineData(T.MopE7_9_7_Repair, "ST10", "ME7.9.7", "Boot=0+8000@0, Program=18000+28000@18000")]
        [InlineData(T.ME744_Repair, "C167", "ME7.4.4", "Boot=800000+40000@0")]
        public void RepairLayoutFollowsTheVariant(T type, string variant, string family, string flash)
        {
            var h = Con<Rep>(type, $"Variant=\"{variant}\" FlashSize=\"40000\" DataSize=\"800\"");
            Assert.Equal(family, Host(h).Evaluate("EcuFamily", 1000));
            Assert.Equal("Flash: " + flash + " | EEPROM: Block=0+800@0", Layout(h));
        }

        [Fact]
        public void RepairReadsFlashAndEeprom() => Read(Con<Rep>(T.MopE7_9_7_Repair, St10),
            "Begin|Flash Init|Read:Flash 0+8000/1000|Read:Flash 18000+28000/1000|Map 0:0+8000@0 1:18000+28000@18000 Flash Save F.bin|End"
            + "|Begin|EEPROM Init|Read:EEPROM 0+800/100|Map 0:0+800@0 EEPROM Save F.eep|End");

        [Theory]
        [InlineData(0x40000, "Flash Init|Flash Load F.bin 0+8000@0|Flash Load F.bin 18000+28000@18000|Erase:Flash 0+8000/8000|Write:Flash 0+8000/1000"
            + "|Erase:Flash 18000+28000/28000|Write:Flash 18000+28000/1000")]
        [InlineData(0x800, "EEPROM Init|EEPROM Load F.bin 0+800@0|Write:EEPROM 0+800/100")]
        public void RepairWritesFlashOrEeprom(int size, string lines) => Write(Con<Rep>(T.MopE7_9_7_Repair, St10), size, "Begin|" + lines + "|End");

        [Fact]
        public void RepairRefusesAWrongFile() => Refuses(Con<Rep>(T.MopE7_9_7_Repair, St10), 0x1000, string.Format(Text(9396), 0x40000, 0x800));

        [Fact]
        public void RepairRefusesAnUnknownVariant() =>
            RefusesEcu(typeof(Rep), T.Simos7_1_Repair, "Variant=\"XC2000\" FlashSize=\"40000\" DataSize=\"800\"", "The ECU variant \"XC2000\" is not supported.");

        [Fact]
        public void Me1797RepairWritesItsOwnLayout() => Write(Con<Me17>(T.ME17_9_7_Repair, "FlashSize=\"100000\" DataSize=\"0\""), 0x100000,
            "Begin|Flash Init|Flash Load F.bin 0+8000@A0000000|Flash Load F.bin 20000+20000@A0020000|Flash Load F.bin 40000+C0000@A0040000"
            + "|Erase:Flash A0000000+8000/8000|Write:Flash A0000000+8000/1000|Erase:Flash A0020000+20000/20000|Write:Flash A0020000+20000/1000"
            + "|Erase:Flash A0040000+C0000/C0000|Write:Flash A0040000+C0000/1000|End");

        // SiriusEcuProtocol (Sirius D3x/D4x repair)

        const string SiriusInfo = "FlashSize=\"40000\"";

        [Fact]
        public void SiriusReadsTheWholeFlashIntoFourFiles() => Read(Con<Sirius>(T.SiriusD3xorD4x_Repair, SiriusInfo),
            "Begin|Flash Init|Read:Flash 800000+40000/1000|Map 0:800000+4000@0 1:808000+8000@8000 2:810000+30000@10000 Flash Fill=0xFF;Save F.bin"
            + "|Map 0:808000+8000@0 Flash Fill=0xFF;Save F.cal|Map 0:804000+4000@0 Flash Fill=0xFF;Save F.dat|Map 0:800000+40000@0 Flash Fill=0xFF;Save F.img|End");

        [Fact]
        public void SiriusOffersTheFoldersOfAFullFileThatHoldData()
        {
            byte[] data = Bytes(0x40000);
            for (int i = 0x4000; i < 0x8000; i++)
            {
                data[i] = 0xFF;
            }
            var offered = new List<string>();
            Run run = Go(Con<Sirius>(T.SiriusD3xorD4x_Repair, SiriusInfo), data, form =>
            {
                foreach (ListViewItem item in form.Controls.OfType<ListView>().Single().Items)
                {
                    offered.Add(item.Text);
                    item.Checked = true;
                }
                form.DialogResult = DialogResult.OK;
            });
            Assert.Equal(new[] { "Flash", "Calibration" }, offered);
            Builds(run, "Begin|Flash Init|Flash Load F.bin 0+4000@800000|Flash Load F.bin 8000+8000@808000|Flash Load F.bin 10000+30000@810000"
                + "|Flash Load F.bin 8000+8000@808000|Erase:Flash 800000+4000/4000|Write:Flash 800000+4000/1000|Erase:Flash 808000+8000/8000"
                + "|Write:Flash 808000+8000/1000|Erase:Flash 810000+30000/30000|Write:Flash 810000+30000/1000|End");
        }

        [Fact]
        public void SiriusRefusesAWrongFile() => Refuses(Con<Sirius>(T.SiriusD3xorD4x_Repair, SiriusInfo), 0x1000, string.Format(Text(28336), 0x40000, 0x8000, 0x4000));

        // AmtVazEcuProtocol (AMT VAZ repair)

        [Fact]
        public void AmtReadsFlashAroundTheGapAndDataFlash() => Read(Con<Amt>(T.AMT_VAZ_Repair),
            "Begin|Flash Init|Read:Flash A0000000+100000/1000|[AllocateBuffer:Flash];Address=A0100000;Size=600;[FillBuffer:Flash];Start=A0100000;LastOffset=5FF;Value=0xFF"
            + "|Read:Flash A0100600+A00/A00|Read:Flash A0101000+FF000/1000|Read:Flash AFE00000+20000/1000|Map 0:A0000000+200000@0 Flash Save F.bin"
            + "|Map 0:AFE00000+10000@0 1:AFE10000+10000@10000 Flash Save F.dat|End");

        [Theory]
        [InlineData(0x200000, "Flash Load F.bin 0+40000@A0000000|Flash Load F.bin 40000+1C0000@A0040000|EraseSector:Flash;Retries=3 A0000000+20000/4000"
            + "|EraseSector:Flash;Retries=3 A0020000+20000/20000|Write:Flash A0000000+40000/1000|EraseSector:Flash;Retries=3 A0040000+1C0000/40000|Write:Flash A0040000+1C0000/1000")]
        [InlineData(0x20000, "Flash Load F.bin 0+10000@AFE00000|Flash Load F.bin 10000+10000@AFE10000|Erase:Flash AFE00000+10000/10000"
            + "|Write:Flash AFE00000+10000/1000|Erase:Flash AFE10000+10000/10000|Write:Flash AFE10000+10000/1000")]
        public void AmtWritesFlashBySectorsOrDataFlash(int size, string lines) => Write(Con<Amt>(T.AMT_VAZ_Repair), size, "Begin|Flash Init|" + lines + "|End");

        [Fact]
        public void AmtRefusesAWrongFile() => Refuses(Con<Amt>(T.AMT_VAZ_Repair), 0x1000, string.Format(Text(1664), 0x200000, 0x20000));
    }
}
