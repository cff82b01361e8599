using System;
using System.Collections.Generic;
using System.Linq;
using ArchiveStore;
using BlockModel;
using ScriptModels;
using Xunit;

namespace RallaRix.Tests
{
    // The rules the helpers' sequences rest on: the range list, the resource index and the archive manager.
    public class RulesTests
    {
        private static string Ranges(RangeList list)
        {
            return string.Join(" ", list.ranges.OrderBy(r => r.Start).Select(r => r.Start.ToString("X") + "+" + r.Length.ToString("X") + (r.Enabled ? "e" : "")));
        }

        [Fact]
        public void RangeListMergesOverlappingRangesOfTheSameKind()
        {
            RangeList list = new RangeList(0x100, 0x100, 0x100);
            list.InsertRange(0x180, 0x100, 0x180, false, false);
            list.InsertRange(0x280, 0x80, 0x280, false, false);
            list.InsertRange(0x120, 0x10, 0x120, false, false);
            list.InsertRange(0x400, 0x10, 0x400, false, false);
            list.InsertRange(0x300, 0x10, 0x300, true, false);
            Assert.Equal("100+180 280+80 300+10e 400+10", Ranges(list));
        }

        [Fact]
        public void RangeListRefusesOverlapsItCannotJoin()
        {
            RangeList list = new RangeList(0x100, 0x100, 0);
            Assert.Throws<Exception>(() => list.InsertRange(0x180, 0x100, 0x100, false, false));
            Assert.Throws<Exception>(() => list.InsertRange(0x110, 0x10, 0x10, true, false));
            Assert.Throws<Exception>(() => list.InsertRange(0x1F0, 0x20, 0xF0, false, true));
            Assert.Equal("100+100", Ranges(list));
        }

        private static ResourceIndex Index()
        {
            ResourceIndex index = new ResourceIndex();
            index.AddEntry("Flash", "Flash area", true, true, "img");
            index.AddEntry("Data", "", true, false, "dat");
            Assert.True(index.TryAddSetting("Flash", "Boot", 0x1000, 0x100, 0, true, false));
            Assert.True(index.TryAddSetting("Flash", "Main", 0x2000, 0x200, 0x100, true, false));
            Assert.True(index.TryAddSetting("Flash", "Off", 0x3000, 0x100, 0x300, false, false));
            Assert.True(index.TryAddSetting("Data", "Block", 0x8000, 0x10, 0, true, false));
            return index;
        }

        [Fact]
        public void ResourceIndexFindsTheActiveRangesOfTheCachedEntries()
        {
            ResourceIndex index = Index();
            Assert.False(index.TryAddSetting("Flash", "Boot", 0, 1, 0, true, false));
            Assert.False(index.TryAddSetting("None", "Boot", 0, 1, 0, true, false));
            Assert.Throws<Exception>(() => index.AddEntry("Flash", "", true, true, "bin"));

            index.FindMatches("/tmp/read.bin", out RangeList ranges, out List<ResourceIndex.IndexEntry> matches);
            Assert.Equal("1000+100 2000+200", Ranges(ranges));
            ResourceIndex.IndexEntry match = Assert.Single(matches);
            Assert.Equal("Flash", match.Name);
            Assert.Equal("/tmp/read.bin", match.SourcePath);
            Assert.Equal("/tmp/read.img", match.TargetPath);
        }

        [Fact]
        public void ResourceIndexRefusesACachedEntryThatIsNotExported()
        {
            ResourceIndex index = new ResourceIndex();
            index.AddEntry("Flash", "", false, true, "img");
            Assert.Throws<Exception>(() => index.FindMatches("x.bin", out RangeList ranges, out List<ResourceIndex.IndexEntry> matches));
        }

        private static ArchiveManager Archive()
        {
            ArchiveManager archive = new ArchiveManager();
            archive.AddEntry("Flash");
            archive.AddFolder("Flash", "Program", "", true, true, "bin");
            archive.WriteBlock("Flash", "Program", "Boot", 0x1000, 0x100, 0);
            archive.WriteBlock("Flash", "Program", "Main", 0x2000, 0x200, 0x100);
            archive.AddFolder("Flash", "Calibration", "cal data", true, false, "cal");
            archive.WriteBlock("Flash", "Calibration", "Block", 0x1800, 0x80, 0);
            archive.AddEntry("EEPROM");
            archive.AddFolder("EEPROM", "Data", "", true, false, "eep");
            archive.WriteBlock("EEPROM", "Data", "Block", 0, 0x10, 0);
            return archive;
        }

        [Fact]
        public void ArchiveCollectsTheExportedFoldersAndMarksTheSelection()
        {
            ArchiveManager archive = Archive();
            archive.SetFolderFlags("Data", false, false);
            bool hasCategories = false;
            uint[] cached = null;
            Assert.Equal(new[] { "Program", "", "Calibration", "cal data" }, archive.CollectNames(ref hasCategories, ref cached));
            Assert.True(hasCategories);
            Assert.Equal(new uint[] { 0 }, cached);

            archive.MarkSelectedFolders(new[] { "Calibration" });
            archive.LookupRecords("Flash", "f.bin", out RangeList ranges, out List<ResourceIndex.IndexEntry> entries);
            Assert.Equal("1800+80", Ranges(ranges));
            Assert.Equal("Calibration", Assert.Single(entries).Name);
            Assert.Throws<Exception>(() => archive.MarkSelectedFolders(new[] { "Data" }));
        }

        [Fact]
        public void ArchiveFolderFlagsAndRecordsOfUnknownNamesThrow()
        {
            ArchiveManager archive = Archive();
            Assert.Throws<Exception>(() => archive.SetFolderFlags("None", true, true));
            Assert.Throws<Exception>(() => archive.SetFolderFlags("Program", false, true));
            Assert.Throws<Exception>(() => archive.SetRecordOffset("Program", "None", 0));
            Assert.Throws<Exception>(() => archive.SetRecordFlag("None", "Boot", true));
            Assert.Throws<Exception>(() => archive.AddEntry("Flash"));
            Assert.Throws<Exception>(() => archive.WriteBlock("Flash", "Program", "Boot", 0, 1, 0));
        }

        [Fact]
        public void ArchiveRangeSpansTheFolderAndFollowsRecordChanges()
        {
            ArchiveManager archive = Archive();
            archive.GetRange("Program", out uint begin, out uint length);
            Assert.Equal(0x1000u, begin);
            Assert.Equal(0x1200u, length);
            Assert.Equal(0x80u, archive.GetRangeLength("Calibration"));

            archive.ApplyFlags(false, false);
            archive.SetFolderFlags("Program", true, true);
            archive.SetRecordFlag("Program", "Boot", false);
            archive.SetRecordOffset("Program", "Main", 0x40);
            archive.LookupRecords("Flash", "f.bin", out RangeList ranges, out List<ResourceIndex.IndexEntry> entries);
            Assert.Equal("2000+200", Ranges(ranges));
            Assert.Equal(0x40u, Assert.Single(entries).Settings["Main"].FileOffset);
        }

        [Fact]
        public void ArchivePatchSelectsTheRecordsThatHoldData()
        {
            ArchiveManager archive = Archive();
            archive.ApplyFlagsAll(false, false, true);
            byte[] image = Enumerable.Repeat((byte)0xFF, 0x400).ToArray();
            image[0x100 + 5] = 0;
            archive.ApplyPatch("Flash", "Program", image, 0xFF, false, false);
            archive.SetFolderFlags("Program", true, true);
            archive.LookupRecords("Flash", "f.bin", out RangeList ranges, out List<ResourceIndex.IndexEntry> entries);
            Assert.Equal("2000+200", Ranges(ranges));
            Assert.Throws<Exception>(() => archive.ApplyPatch("None", "", image, 0xFF, false, false));
        }
    }
}
