/*
 * Keeps a set of address ranges, each with a base value and an enabled flag, where overlapping
 * ranges must agree on start minus value. Construction and MergeFrom both go through InsertRange.
 * InsertRange checks a new range against every stored one. It drops the new range when an existing
 * range already covers it, and otherwise fuses it with each overlapping range of the same flag.
 */
using System;
using System.Collections.Generic;

namespace BlockModel
{
    class RangeList
    {
        public struct RangeEntry
        {
            public UInt32 Start;
            public UInt32 Length;
            public UInt32 Value;
            public Boolean Enabled;
        }

        public List<RangeEntry> ranges;

        public RangeList(UInt32 start, UInt32 length, UInt32 value)
            : this()
        {
            InsertRange(start, length, value, false, false);
        }

        public RangeList() { ranges = new List<RangeEntry>(); }
        public void MergeFrom(RangeList other) { foreach (var entry in other.ranges) InsertRange(entry.Start, entry.Length, entry.Value, entry.Enabled, false); }

        public void InsertRange(UInt32 start, UInt32 length, UInt32 value, bool enabled, bool rejectOverlap)
        {
            UInt32 end = start + length - 1;
            Boolean covered = false;
            for (int i = 0; i < ranges.Count; i++)
            {
                RangeEntry existing = ranges[i];
                UInt32 existingStart = existing.Start;
                UInt32 existingEnd = existing.Start + existing.Length - 1;
                UInt32 existingValue = existing.Value;
                // An overlap of either flag must keep start minus value equal to the stored
                // range's, or the insert throws.
                if ((existingStart <= end) && (existingEnd >= start))
                {
                    if ((UInt64)start - value != (UInt64)existingStart - existingValue)
                    {
                        throw new Exception();
                    }
                }
                // A range lying wholly inside a stored one adds nothing, but its flag must match
                // that range's flag.
                if ((existingStart <= start) && (existingEnd >= end))
                {
                    if (existing.Enabled != enabled)
                    {
                        throw new Exception();
                    }
                    covered = true;
                    break;
                }
            }
            if (covered) { return; }

            UInt32 mergedStart = start;
            UInt32 mergedEnd = end;
            UInt32 mergedValue = value;
            // Example: with stored [10..19] at value 10, inserting start 15, length 10, value 15
            // passes the offset check (0 = 0) and fuses into start 10, value 10, length 15.
            for (int i = 0; i < ranges.Count; i++)
            {
                UInt32 existingStart = ranges[i].Start;
                UInt32 existingEnd = ranges[i].Start + ranges[i].Length - 1;
                UInt32 existingValue = ranges[i].Value;
                // Ranges with the other flag stay separate, and ranges that only touch end to end
                // do not fuse.
                if (ranges[i].Enabled != enabled) { continue; }
                if (existingStart > mergedEnd) { continue; }
                if (existingEnd < mergedStart) { continue; }
                if (rejectOverlap)
                {
                    throw new Exception();
                }
                // Taking an earlier start also takes that range's value, which keeps the
                // start-minus-value offset the same.
                if (existingStart < mergedStart)
                {
                    mergedStart = existingStart;
                    mergedValue = existingValue;
                }
                if (existingEnd > mergedEnd)
                {
                    mergedEnd = existingEnd;
                }
                ranges.RemoveAt(i);
                // The scan restarts after each removal because the grown range may now overlap
                // entries that were already passed.
                i = -1;
            }
            RangeEntry merged = new RangeEntry();
            merged.Start = mergedStart;
            merged.Length = mergedEnd - mergedStart + 1;
            merged.Value = mergedValue;
            merged.Enabled = enabled;
            ranges.Add(merged);
        }
    }
}
