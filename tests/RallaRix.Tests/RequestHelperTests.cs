using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml.Linq;
using ArchiveStore;
using CarAPILib;
using CarExchangeStorageLib;
using ECUConfiguratorLib;
using Xunit;
using T = RallaRix.ECUHelper.ECUType;

namespace RallaRix.Tests
{
    // The ECU helpers behind the licence check: their layouts after OnECUConnected and the sequences
    // their Read and Write buttons build (write gets the file's bytes and its path), and the CRC routines.
    public class RequestHelperTests
    {
        const string Mt05 = "Package_GetPropertyString(\"PackageID\", \"Help\") = <Ecu Variation=\"20000\" />";
        static readonly string ReadPath = Path.Combine(Path.GetTempPath(), "RallaRixRead.bin");

        sealed class Run
        {
            public bool Ok;
            public List<string> Seen;
            public XElement Xml;
            public byte[] Data;
            public string Path;
            public List<string> Requests => Support.Requests(Xml);
            public List<string> Scripts => Support.Scripts(Xml).Select(x => x.Replace("\n", "\r\n")).ToList(); // the XML keeps \n only
            public List<List<string>> Storages => Xml.Elements().Select(Support.Requests).ToList();
        }

        delegate bool Gen(ref List<IExchangeStorage> s);

        static Run Go(Run r, Gen g, Action<Form>[] answers)
        {
            var s = new List<IExchangeStorage>();
            r.Seen = Support.Answer(() => r.Ok = g(ref s), answers);
            r.Xml = Support.Xml(s);
            return r;
        }

        static Run Write(ECUHelper h, int size, params Action<Form>[] answers)
        {
            var r = new Run();
            r.Path = Support.File(size, out r.Data);
            return Go(r, (ref List<IExchangeStorage> s) => h.GenerateWriteSequence(ref s, r.Data, r.Path), answers);
        }

        // Read with the check list's default selection.
        static Run Read(ECUHelper h)
        {
            Run r = Go(new Run(), (ref List<IExchangeStorage> s) => h.GenerateReadSequence(ref s, ReadPath), new[] { Support.Press(DialogResult.OK) });
            Assert.True(r.Ok);
            return r;
        }

        static ECUHelper Connect(Type type, T e)
        {
            return (ECUHelper)typeof(Support).GetMethod("Connect").MakeGenericMethod(type).Invoke(null, new object[] { e, new[] { Mt05 } });
        }

        static string X6(uint v) => v.ToString("X6");
        static string Wait(int ms) => "[WaitResponse]\r\nTimeout=" + ms + "\r\nCheckResponse=TRUE";
        static IEnumerable<string> Rep(string s, int n) => Enumerable.Repeat(s, n);
        static string Saved(string ext) => "[Section:Flash]\r\nSaveToFile=\"" + Path.ChangeExtension(ReadPath, ext) + "\"";

        static uint Crc32(byte[] d, int o, int n)
        {
            uint c = ~0u;
            for (int i = o; i < o + n; i++)
            {
                c ^= d[i];
                for (int k = 0; k < 8; k++) c = (c >> 1) ^ (0xEDB88320 & (0u - (c & 1)));
            }
            return ~c;
        }

        static ushort Crc16(IEnumerable<byte> b)
        {
            int c = 0xFFFF;
            foreach (byte x in b)
                for (int k = 0, v = x; k < 8; k++, v >>= 1) c = ((c ^ v) & 1) != 0 ? (c >> 1) ^ 0x8408 : c >> 1;
            return (ushort)(c ^ 0xFFFF);
        }

        // RequestDownload, the file's bytes from offset o in TransferData chunks, TransferExit.
        static IEnumerable<string> Load(byte[] d, uint a, uint o, uint n, uint chunk)
        {
            yield return "34:" + X6(a) + "00" + X6(n);
            for (uint i = 0; i < n; i += chunk) yield return "36:" + Support.Hex(d, (int)(o + i), (int)Math.Min(chunk, n - i));
            yield return "37:";
        }

        // KWP2000 flash steps: "e<start>-<end>" erase, "w.." download (file offset = address mod 0x800000)
        // and check against the CRC-32, "v.." check only.
        static List<string> Kwp(byte[] d, string spec, bool lsbFirst = false)
        {
            var l = new List<string>();
            foreach (string t in spec.Split(' '))
            {
                string se = t.Substring(1, 6) + t.Substring(8, 6);
                uint s = Convert.ToUInt32(t.Substring(1, 6), 16), n = Convert.ToUInt32(t.Substring(8, 6), 16) - s + 1, o = s % 0x800000;
                if (t[0] == 'e')
                {
                    l.Add("31:02" + se);
                    l.Add("33:02");
                    continue;
                }
                if (t[0] == 'w') l.AddRange(Load(d, s, o, n, 240));
                byte[] c = BitConverter.GetBytes(Crc32(d, (int)o, (int)n));
                if (!lsbFirst) Array.Reverse(c);
                l.Add("31:01" + se + Support.Hex(c, 0, 4));
                l.Add("33:01");
            }
            return l;
        }

        [Theory]
        [InlineData(typeof(EcuIso15765Writer.Iso15765WriteHelper), T.M7_9_8, "Wrong file size. The flash data must be 851968 (0xD0000) bytes long.")]
        [InlineData(typeof(EcuFlashing2.Kwp2000FlashHelper), T.M7_9_7, "Wrong file size. The file must be 524288 bytes long.")]
        [InlineData(typeof(EcuFlashing2.Kwp2000FlashHelper), T.M7_9_7_P, "Wrong file size. The file must be 851968 bytes long.")]
        [InlineData(typeof(Kwp2000Flashing.Me28Kwp2000Protocol), T.ME28, "Wrong file size. The file must be 524288 bytes long.")]
        [InlineData(typeof(Kwp2000Simos.Simos71or91Helper), T.Simos7_1or9_1, "Wrong file size. Expected 524288 bytes (whole image) or 65536 bytes (calibration).")]
        [InlineData(typeof(EcuProtocol2.KwpEcuProtocol), T.Delphi_MT05_opdot2, "Wrong file size. Expected 131072 bytes (whole image) or 12288 bytes (calibration).")]
        [InlineData(typeof(Mr140Diagnostics.Mr140EcuProtocol), T.Delphi_MR140, "FATAL_ERROR|GenerateWriteSequence|ResultBinaryData.Length is not egual to the blockSize|FlashDataSize=1835008|BlockSize=1572864|SwdlHeaderSize=16384")]
        [InlineData(typeof(EcuFlashing.EcuFlashProtocol), T.EMS3120, "Wrong file size. The file must be 2097152 (0x200000) bytes long.")]
        public void WriteRefusesAFileOfTheWrongSize(Type type, T e, string message)
        {
            Run r = Write(Connect(type, e), 1000);
            Assert.False(r.Ok);
            Assert.Equal(new[] { message }, r.Seen);
        }

        [Theory]
        [InlineData(T.ME17_9_7_VAZ, "e000000-007FFF w000000-007FFF e040000-0FFFFF w040000-0FFFFF e020000-03FFFF w020000-03FFFF", false)]
        [InlineData(T.ME17_9_7_UAZ_M_E3, "e000000-007FFF w000000-007FFF e040000-0FFFFF w040000-0FFFFF e020000-03FFFF w020000-03FFFF", false)]
        [InlineData(T.ME17_9_7_UAZ_ME_E3, "e008000-013FFF w008000-012FFF e040000-0FFFFF w040000-0FFFFF e000000-007FFF w000000-007FFF e020000-03FFFF w020000-03FFFF", true)]
        [InlineData(T.ME17_9_7_UAZ_M_ME_E4, "e008000-013FFF w008000-013FFF|e000000-007FFF w000000-007FFF|e040000-0FFFFF w040000-0FFFFF|e020000-03FFFF w020000-03FFFF", false)]
        public void Me17WritesTheBlocksAndChecksThem(T e, string storages, bool lsbFirst)
        {
            Run r = Write(Support.Connect<EcuProtocolDriver.Me17ProtocolHandler>(e), 0x100000);
            Assert.True(r.Ok);
            Assert.Equal(storages.Split('|').Select(s => Kwp(r.Data, s, lsbFirst)), r.Storages);
            Assert.Equal(Rep(Wait(15000), storages.Split(' ', '|').Length), r.Scripts);
        }

        static IEnumerable<string> Iso(byte[] d, uint a, uint n, string id) => new[] { "31:" + id }.Concat(Load(d, a, a, n, 254));

        [Theory]
        [InlineData(DialogResult.Yes)]
        [InlineData(DialogResult.No)]
        public void Iso15765WriterWritesTheCalibrationOrAllAreas(DialogResult answer)
        {
            Run r = Write(Support.Connect<EcuIso15765Writer.Iso15765WriteHelper>(T.M7_9_8), 0xD0000, Support.Press(answer));
            Assert.True(r.Ok);
            Assert.Equal(new[] { "Write the calibration only?\r\nChoose No to write the program as well." }, r.Seen);
            byte[] d = r.Data;
            IEnumerable<string> expected = answer == DialogResult.Yes
                ? Iso(d, 0xA0000, 0x20000, "0100")
                : Iso(d, 0, 0x8000, "0000").Concat(Iso(d, 0x18000, 0x88000, "0001")).Concat(Iso(d, 0xA0000, 0x20000, "0100")).Concat(Iso(d, 0xC0000, 0x10000, "0002"));
            Assert.Equal(new[] { expected.Concat(new[] { "11:01" }) }, r.Storages);
            Assert.Equal(Rep(Wait(10000), answer == DialogResult.Yes ? 1 : 4), r.Scripts);
        }

        [Theory]
        [InlineData(typeof(EcuFlashing2.Kwp2000FlashHelper), T.M7_9_7, "archive", "d_VIN_POST", 0x80000, "Area 1=800000+10000@0 Area 2=820000+60000@20000 Area 3=810000+10000@10000")]
        [InlineData(typeof(EcuFlashing2.Kwp2000FlashHelper), T.ME7_9_7, "archive", "d_VIN_POST", 0xD0000, "Boot=0+8000@0 Program=18000+B8000@0")]
        [InlineData(typeof(Kwp2000Flashing.Me28Kwp2000Protocol), T.ME28, "archive", "d_FLASH_SIZE", 0x80000, "Area 1=4000+78000@4000")]
        public void KwpFlashLayoutAndFlashSize(Type type, T e, string field, string parameter, int size, string layout)
        {
            ECUHelper h = Connect(type, e);
            Support.Field<ArchiveManager>(h, field).LookupRecords("Flash", ReadPath, out _, out var entries);
            Assert.Equal(layout, string.Join(" ", entries.Single(x => x.Name == "Flash").Settings.Select(s => s.Key + "=" + s.Value.Offset.ToString("X") + "+" + s.Value.Size.ToString("X") + "@" + s.Value.FileOffset.ToString("X"))));
            IProtocol protocol = (IProtocol)Support.Field<ICarAPI>(h, "api").protocolManager.Protocol;
            Assert.Equal(size, ((IResponseParameter)protocol.Parameters.ParametersList.ItemByName(parameter)).value);
        }

        [Theory]
        [InlineData(T.M7_9_7, 0x80000, "e800000-80FFFF w800000-80FFFF e820000-87FFFF w820000-87FFFF e810000-81FFFF w810000-81FFFF")]
        [InlineData(T.M7_9_7_P, 0xD0000, "e000000-0CFFFF w000000-007FFF w018000-0CFFFF")]
        [InlineData(T.ME7_9_7, 0xD0000, "v000000-0CFFFF e000000-0CFFFF w000000-007FFF w018000-0CFFFF")]
        public void Kwp2000FlashHelperWritesAndChecksTheBlocks(T e, int size, string spec)
        {
            Run r = Write(Support.Connect<EcuFlashing2.Kwp2000FlashHelper>(e), size);
            Assert.True(r.Ok);
            Assert.Equal(new[] { Kwp(r.Data, spec) }, r.Storages);
            Assert.Equal(Rep(Wait(15000), spec.Split(' ').Count(t => t[0] == 'e')), r.Scripts);
        }

        [Fact]
        public void Me28ErasesAndWritesTheSectors()
        {
            Run r = Write(Support.Connect<Kwp2000Flashing.Me28Kwp2000Protocol>(T.ME28), 0x80000);
            Assert.True(r.Ok);
            var sectors = new uint[] { 0x4000, 0x8000 }.Concat(Enumerable.Range(1, 7).Select(i => (uint)i << 16));
            Assert.Equal(new[] { Kwp(r.Data, "e004000-07FFFF").Concat(sectors.SelectMany(a => Load(r.Data, a, a, Math.Min(a, 0x10000), 62))) }, r.Storages);
            Assert.Equal(new[] { Wait(15000) }, r.Scripts);
        }

        const string SimosStart = "[BeginSequence]\r\nShowProgress=TRUE\r\nSession=0x85";

        static string Transfer(uint a) => "[TransferData:Flash]\r\nAddress=0x" + a.ToString("X") + "\r\nCheckResponse=TRUE";

        static string Fill(string buffer, uint a, uint n) =>
            "[AllocateBuffer:Flash]\r\nAddress=" + a + "\r\nSize=" + n + "\r\n[" + buffer + ":Flash]\r\nStart=" + a + "\r\nLastOffset=" + (n - 1) + "\r\nValue=0xFF";

        [Fact]
        public void SimosReadsCalibrationAndIdentification()
        {
            Run r = Read(Support.Connect<Kwp2000Simos.Simos71or91Helper>(T.Simos7_1or9_1));
            Assert.Equal(new[] { "27:03", "35:8700000000F800" }.Concat(Rep("36:", 101)).Concat(new[] { "37:", "35:87F80000000800" }).Concat(Rep("36:", 103)).Concat(new[] { "37:" }), r.Requests);
            Assert.Equal(new[]
            {
                SimosStart, Fill("FillBuffer", 0x870000, 0xF800), Transfer(0x870000), Fill("FillBuffer", 0x87F800, 0x800), Transfer(0x87F800),
                "[Map]\r\nBlock0=Address:8847360,Size:63488,FileOffset:0\r\nBlock1=Address:8910848,Size:2048,FileOffset:63488\r\n" + Saved("cal"),
            }, r.Scripts);
        }

        static string Section(string name, string path, uint offset, uint size, uint address) =>
            "[Section:" + name + "]\r\nLoadFromFile=\"" + path + "\"\r\nFileOffset=" + offset + "\r\nSize=" + size + "\r\nAddress=" + address;

        [Theory]
        [InlineData(0x80000, 0x70000)]
        [InlineData(0x10000, 0)]
        public void SimosWritesTheCalibrationOfTheWholeImageOrOfACalibrationFile(int size, uint offset)
        {
            Run r = Write(Support.Connect<Kwp2000Simos.Simos71or91Helper>(T.Simos7_1or9_1), size, Support.Press(DialogResult.OK));
            Assert.True(r.Ok);
            Assert.Equal(new[] { "27:01", "35:8700000100F800" }.Concat(Rep("36:", 250)).Concat(new[] { "37:", "31:02" }), r.Requests);
            Assert.Equal(new[]
            {
                SimosStart, Section("Flash", r.Path, offset, 0xF800, 0x870000), Section("Flash", r.Path, 0xF800, 0x800, 0x87F800),
                Transfer(0x870000), Wait(30000),
            }, r.Scripts);
        }

        static IEnumerable<string> Lines(string command, uint a, uint n, uint chunk)
        {
            for (uint i = 0; i < n; i += chunk) yield return "[" + command + ":Flash]\r\nAddress=" + (a + i) + "\r\nSize=" + Math.Min(chunk, n - i);
        }

        static IEnumerable<string> Mt05Read(uint a, uint n) => new[] { Fill("ClearBuffer", a, n) }.Concat(Lines("ReadMemoryByAddress", a, n, 512));

        [Fact]
        public void Mt05ReadsTheWholeImageAndTheCalibration()
        {
            Run r = Read(Support.Connect<EcuProtocol2.KwpEcuProtocol>(T.Delphi_MT05_opdot2, Mt05));
            Assert.Equal(new[] { "[BeginSequence]\r\nShowProgress=TRUE\r\nMode=Read", "[Section:Flash]\r\nInitBuffer=TRUE" }
                .Concat(Mt05Read(0xC00000, 0x5000)).Concat(Mt05Read(0xC05000, 0x3000)).Concat(Mt05Read(0xC08000, 0x18000))
                .Concat(new[]
                {
                    "[Map]\r\nBlock0=Address:12582912,Size:20480,FileOffset:0\r\nBlock1=Address:12603392,Size:12288,FileOffset:20480\r\nBlock2=Address:12615680,Size:98304,FileOffset:32768\r\n" + Saved("img"),
                    "[Map]\r\nBlock0=Address:12603392,Size:12288,FileOffset:0\r\n" + Saved("cal"),
                    "[EndSequence]\r\nResult=TRUE",
                }), r.Scripts);
            Assert.Empty(r.Requests);
        }

        [Fact]
        public void Mt05WritesCalibrationAndDataOfTheWholeImage()
        {
            Run r = Write(Support.Connect<EcuProtocol2.KwpEcuProtocol>(T.Delphi_MT05_opdot2, Mt05), 0x20000, Support.Press(DialogResult.OK));
            Assert.True(r.Ok);
            Func<uint, uint, uint, string> load = (o, n, a) => Section("Flash", r.Path, o, n, a) + "\r\nBlockSize=128";
            Assert.Equal(new[]
                {
                    "[BeginSequence]\r\nShowProgress=TRUE\r\nMode=Write", "[Section:Flash]\r\nInitBuffer=TRUE",
                    load(0, 0x5000, 0xC00000), load(0x5000, 0x3000, 0xC05000), load(0x8000, 0x18000, 0xC08000),
                    "[EraseMemory:Flash]\r\nAddress=12603392\r\nSize=12288",
                }
                .Concat(Lines("WriteMemoryByAddress", 0xC05000, 0x3000, 128)).Concat(new[] { "[EraseMemory:Flash]\r\nAddress=12615680\r\nSize=98304" })
                .Concat(Lines("WriteMemoryByAddress", 0xC08000, 0x18000, 128)).Concat(new[] { "[EndSequence]\r\nResult=TRUE\r\nResetEcu=TRUE" }), r.Scripts);
        }

        // MR140 write requests (0x3D): address, length and at most 240 bytes.
        static IEnumerable<string> Put(byte[] d, uint a, int n)
        {
            for (int i = 0; i < n; i += 240)
            {
                int k = Math.Min(240, n - i);
                yield return "3D:" + X6(a + (uint)i) + k.ToString("X2") + Support.Hex(d, i, k);
            }
        }

        // The RAM routine's command, range and checksum written behind it, then its start (0x38).
        static IEnumerable<string> Routine(byte command, uint a, uint n, uint check) =>
            new[] { "3D:FFF0280B" + command.ToString("X2") + X6(a) + X6(n) + check.ToString("X8"), "38:FFF000" };

        static IEnumerable<string> Get(uint a, uint n)
        {
            for (uint i = 0; i < n; i += 240) yield return "23:" + X6(a + i) + Math.Min(240, n - i).ToString("X2");
        }

        [Fact]
        public void Mr140ReadsTheImageAndTheBootAreaWithTheRamRoutine()
        {
            var h = Support.Connect<Mr140Diagnostics.Mr140EcuProtocol>(T.Delphi_MR140);
            Run r = Read(h);
            byte[] routine = Support.Field<byte[]>(h, "patchData");
            Assert.Equal(new[] { Get(0x40000, 0x1C0000), Put(routine, 0xFFF000, 40).Concat(Routine(0xE1, 0, 0x4000, 0)).Concat(Get(0xFFB000, 0x4000)) }, r.Storages);
            Assert.Contains(r.Scripts, s => s.StartsWith("[ReadMemoryByAddress:SitCheck]\r\nAddress=262144\r\nSize=1835008\r\n"));
            Assert.Contains(r.Scripts, s => s.StartsWith("[ReadMemoryByAddress:SitStruct]\r\nAddress=0\r\nSize=16384\r\n"));
            Assert.Contains("|AdditionalLines0=262144=1835008=0[Section:SitCheck]\r\nSaveToFile=\"" + Path.ChangeExtension(ReadPath, "HardwareId") + "\"", r.Scripts);
            Assert.Contains("|AdditionalLines0=0=16384=0[Section:SitStruct]\r\nSaveToFile=\"" + Path.ChangeExtension(ReadPath, "eep") + "\"", r.Scripts);
        }

        [Theory]
        [InlineData(0x1C0000, 0x40000u, "SitCheck")]
        [InlineData(0x180000, 0x80000u, "SitCheck")]
        [InlineData(0x4000, 0u, "SitStruct")]
        public void Mr140WritesAFileThroughTheRamRoutine(int size, uint address, string section)
        {
            var h = Support.Connect<Mr140Diagnostics.Mr140EcuProtocol>(T.Delphi_MR140);
            Run r = Write(h, size, Support.Press(DialogResult.OK));
            Assert.True(r.Ok);
            byte[] routine = Support.Field<byte[]>(h, "patchData");
            uint target = section == "SitStruct" ? address + 0xFFB000 : address;
            Assert.Equal(new[] { Put(routine, 0xFFF000, 40).Concat(Put(r.Data, target, size)).Concat(Routine(0xE2, address, (uint)size, ~Crc32(r.Data, 0, size))) }, r.Storages);
            Assert.Equal(new[] { "ScriptName", "[Section:" + section + "]\r\nInitBuffer=TRUE", "Action" }, r.Scripts);
        }

        [Fact]
        public void EcuFlashProtocolReadsCalibrationAndProgram()
        {
            Run r = Read(Support.Connect<EcuFlashing.EcuFlashProtocol>(T.EMS3120));
            Assert.Equal(new[] { "21:F0", "21:F1", "21:FE", "21:FF" }.Concat(Rep("35:80", 356)), r.Requests);
            var ranges = Enumerable.Range(0, 356).Select(i => 0x1C000u + (uint)i * 0x1000);
            Assert.Equal(new[] { "[CreateBuffer:Flash]\r\nAddress=0x0\r\nSize=0x200000\r\nFill=0xFF\r\nClear=TRUE" }
                .Concat(ranges.SelectMany(a => new[] { "[SetReadRange:Flash]\r\nStart=0x" + a.ToString("X") + "\r\nEnd=0x" + Math.Min(a + 0xFFF, 0x17FDFF).ToString("X") + "\r\nCheckResponse=TRUE", "[RequestUpload:Flash]\r\nUseReadRange=TRUE" }))
                .Concat(new[] { "[SaveBuffer:Flash]\r\nAddress=0x0\r\nSize=0x200000\r\nSaveToFile=\"" + ReadPath + "\"" }), r.Scripts);
        }

        // Data blocks (0x34) of the blocks that hold data: message id, address, length, bytes, CRC-16 over 0x34 and the request.
        static IEnumerable<string> Blocks(byte id, byte[] d, uint a, uint end, uint n)
        {
            for (; a < end; a += n)
            {
                byte[] q = new byte[n + 5];
                q[0] = id;
                q[1] = (byte)(a >> 16);
                q[2] = (byte)(a >> 8);
                q[3] = (byte)a;
                q[4] = (byte)n;
                Array.Copy(d, a, q, 5, n);
                ushort c = Crc16(new byte[] { 0x34 }.Concat(q));
                yield return "34:" + Support.Hex(q, 0, q.Length) + Support.Hex(new[] { (byte)c, (byte)(c >> 8) }, 0, 2);
            }
        }

        [Theory]
        [InlineData(T.EMS3120, 0x200000, DialogResult.No, 0x1C000u, 0x3C800u, 0x40000u, 0x17FE00u)]
        [InlineData(T.EMS3125, 0x280000, DialogResult.Yes, 0x40000u, 0x7F000u, 0u, 0u)]
        public void EcuFlashProtocolWritesTheCalibrationAndOnNoTheProgram(T e, int size, DialogResult answer, uint calibration, uint calibrationEnd, uint program, uint programEnd)
        {
            Run r = Write(Support.Connect<EcuFlashing.EcuFlashProtocol>(e), size, Support.Press(answer));
            Assert.True(r.Ok);
            Assert.Equal(new[] { "Write the calibration only?\r\nChoose No to write the program as well." }, r.Seen);
            var expected = new List<IEnumerable<string>>();
            if (e == T.EMS3120) expected.Add(new[] { "35:8004060030" });
            if (answer == DialogResult.No) expected.Add(new[] { "31:82" }.Concat(Blocks(0x82, r.Data, program, programEnd, 0x80)));
            expected.Add(new[] { "31:81" }.Concat(Blocks(0x81, r.Data, calibration, calibrationEnd, 0x80)).Concat(new[] { "31:8200", "31:8201" }).Concat(Blocks(0x83, new byte[48], 0, 48, 48)));
            Assert.Equal(expected, r.Storages);
            Assert.Equal(Rep(Wait(45000), answer == DialogResult.No ? 2 : 1).Concat(new[] { Wait(10000), Support.Text(7626) }), r.Scripts);
        }

        [Fact]
        public void KwpEcuSequencerSendsTheParentsRequestsAsKwp2000()
        {
            var h = Support.Connect<EcuKwpAccess.KwpEcuSequencer>(T.EMS3132);
            Assert.Equal(ProtocolType.KWP2000, ((IConnectionControl)Support.Field<ICarAPI>(h, "api").protocolManager.CurrentProtocol.ConnectionControl).Protocol);
            // The EMS3120 layout (checked before reading: without it the read would never end).
            Assert.Equal(new[] { 0x200000u, 0x1C000u, 0x13FE00u }, new[] { "binSize", "calibrationStart", "programLength" }
                .Select(n => (uint)typeof(EcuFlashing.EcuFlashProtocol).GetField(n, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h)));
            Run r = Read(h);
            Assert.Equal(new[] { "21:F0", "21:F1", "21:FE", "21:FF" }.Concat(Rep("35:80", 356)), r.Requests);
            Assert.All(r.Xml.Descendants("Request"), q => Assert.Equal("KWP2000 true", (string)q.Attribute("Type") + " " + (string)q.Attribute("UseAdditionalLength")));
        }

        [Fact]
        public void Crc32RoutinesGiveTheCheckValueAndRefuseAShortBuffer()
        {
            byte[] d = Encoding.ASCII.GetBytes("x123456789");
            Assert.Equal(0xCBF43926u, Kwp2000Flashing.Me28Kwp2000Protocol.CalculateCrc32(d, 1, 9));
            Assert.Equal(0xCBF43926u, EcuFlashing2.Kwp2000FlashHelper.ComputeCrc32(d, 1, 9));
            Assert.Equal(Support.Text(10004), Assert.Throws<Exception>(() => Kwp2000Flashing.Me28Kwp2000Protocol.CalculateCrc32(d, 2, 9)).Message);
            Assert.Throws<Exception>(() => EcuFlashing2.Kwp2000FlashHelper.ComputeCrc32(d, 2, 9));
        }

        [Fact]
        public void EcuFlashCrc16GivesTheCheckValueAndRefusesAShortBuffer()
        {
            var h = new EcuFlashing.EcuFlashProtocol(T.EMS3120);
            byte[] d = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal((ushort)0x906E, Support.Call(h, "ComputeCrc", (ushort)0xFFFF, d, 9, (ushort)0xFFFF));
            var ex = Assert.Throws<TargetInvocationException>(() => Support.Call(h, "ComputeCrc", (ushort)0xFFFF, d, 10, (ushort)0xFFFF));
            Assert.Equal(Support.Text(7730), ex.InnerException.Message);
        }
    }
}
