/*
 * Builds recorded exchange sequences that read or write an ECU's flash image, for three ECU types
 * whose memory layout OnECUConnected sets. Each Generate or Append method adds one or more
 * exchange storages to the caller's list. Every exchange is saved through exchangeRecorder, and
 * the item just saved is fetched back by index to attach script events, with event names and
 * bodies taken from LookupString. The write path cuts the image into 128-byte blocks, drops
 * all-zero ones and ends each request with an LSB-first CRC-16 from ComputeCrc. OnECUConnected has
 * to run before the read and write generators, because they depend on the address fields it fills.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using RallaRix;
using RallaRix.Properties;
using CarExchange;
using CarExchange.IsoTpPackets;
using CarExchangeStorageLib;

namespace EcuFlashing
{

    internal partial class EcuFlashProtocol : ECUHelper
    {
        /// <summary>
        /// Supplies the first byte of every data-block request built by AppendDataBlocks, so the
        /// program, calibration and closing blocks are told apart by that byte alone.
        /// </summary>
        internal enum MessageId
        {
            CalibrationBlock = 0x81,
            ProgramBlock = 0x82,
            FinalBlock = 0x83
        }

        /// <summary>
        /// Every exchange in this class is saved through this recorder, and nothing shown here
        /// assigns it, so it has to be set before any sequence is generated.
        /// </summary>
        private IExchangeRecorder exchangeRecorder;
        /// <summary>
        /// These six fields are set only for EMS3120, EMS3132 and EMS3125 in OnECUConnected. The
        /// address fields are flash addresses, and the write path also uses them as indexes into
        /// the image, which works here because readStartAddress is 0.
        /// </summary>
        private uint readStartAddress;
        private uint binSize;
        private uint calibrationStart;
        private uint calibrationLength;
        private uint programStart;
        private uint programLength;

        public override ECUFunctions[] ecuFunctions
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // Slot 0 keeps the enum's default value and only slot 1 is set to Write.
                ECUFunctions[] functions = new ECUFunctions[2];
                functions[1] = ECUFunctions.Write;
                return functions;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string GetProtocolData()
        {
            return Resources.EMS31xx_ISO15765_Settings;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool OnECUConnected(out string errorMessage)
        {
            errorMessage = null;
            // With no api the connection is rejected and the layout fields keep their earlier
            // values.
            if (api == null)
                return false;
            // Any other ECU type falls through the switch unchanged but still returns true,
            // leaving the fields as they were.
            switch (ecuType)
            {
                case ECUType.EMS3120:
                case ECUType.EMS3132:
                    readStartAddress = 0;
                    // For example, for EMS3120 the program area ends at 0x40000 + 0x13FE00 - 1 =
                    // 0x17FDFF. That is 0x200 bytes below the 0x200000-byte image.
                    binSize = 0x200000;
                    calibrationStart = 0x1C000;
                    calibrationLength = 0x20800;
                    programStart = 0x40000;
                    programLength = 0x13FE00;
                    break;
                // EMS3125 uses a larger image whose program area ends at 0x80000 + 0x1FFE00 - 1 =
                // 0x27FDFF.
                case ECUType.EMS3125:
                    readStartAddress = 0;
                    binSize = 0x280000;
                    calibrationStart = 0x40000;
                    calibrationLength = 0x3F000;
                    programStart = 0x80000;
                    programLength = 0x1FFE00;
                    break;
            }
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool GenerateDataSequence(ref List<IExchangeStorage> sequence, object fileName)
        {
            if (sequence == null)
                return false;
            // All requests from this method go into a single new storage.
            IExchangeStorage storage = new CoExchangeStorageClass();
            sequence.Add(storage);
            uint address = 0;
            while (true)
            {
                // The limit is a fixed constant and ignores the per-ECU fields. Addresses run 0,
                // 0x1000, up to 0x17F000, which gives 0x180 (384) requests in total.
                if (address >= 0x17FFFF)
                    return true;
                // The request holds 0x80, then three address bytes taken by GetByte from index 2
                // down to 0, then 0x10.
                byte[] request = new byte[]
                {
                    0x80, GetByte(address, 2), GetByte(address, 1), GetByte(address, 0), 0x10
                };
                if (exchangeRecorder.SaveExchangeWithMask(storage, 0x35, request, new byte[0], null, true) == false)
                    return false;
                // The exchange just saved is always the last item, so this lookup has to follow
                // the save immediately.
                IScriptableExchangeData exchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
                exchangeData.SetScriptEventByName(LookupString(4970), string.Concat(LookupString(5004), string.Format(LookupString(5026), address), LookupString(5044)));
                exchangeData.SetScriptEventByName(LookupString(5052), LookupString(5080));
                address += 0x1000;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool GenerateReadSequence(ref List<IExchangeStorage> sequence, object fileName)
        {
            IExchangeStorage storage;
            string header;
            IScriptableExchangeData exchangeData;
            if (sequence == null)
                return false;
            storage = new CoExchangeStorageClass();
            sequence.Add(storage);
            string[] headerParts = new string[5];
            headerParts[0] = LookupString(5158);
            // Resource 5026 is the format used for every address or size value put into script
            // text in this class.
            headerParts[1] = string.Format(LookupString(5026), readStartAddress);
            headerParts[2] = LookupString(5228);
            headerParts[3] = string.Format(LookupString(5026), binSize);
            headerParts[4] = LookupString(5290);
            header = string.Concat(headerParts);
            // A first empty exchange carries only the header script, which is built from the start
            // address and image size.
            if (exchangeRecorder.SaveEmptyExchange(storage) == false)
                return false;
            exchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            exchangeData.SetScriptEventByName(LookupString(5318), string.Concat(LookupString(5346), header, LookupString(5372)));
            // Four single-byte requests (0xF0, 0xF1, 0xFE, 0xFF) go out before the memory blocks,
            // and each one gets its own script event.
            if (exchangeRecorder.SaveExchangeWithMask(storage, 0x21, new byte[] { 0xf0 }, new byte[0], null, true) == false)
                return false;
            exchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            exchangeData.SetScriptEventByName(LookupString(4970), LookupString(5380));
            if (exchangeRecorder.SaveExchangeWithMask(storage, 0x21, new byte[] { 0xf1 }, new byte[0], null, true) == false)
                return false;
            exchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            exchangeData.SetScriptEventByName(LookupString(4970), LookupString(5508));
            if (exchangeRecorder.SaveExchangeWithMask(storage, 0x21, new byte[] { 0xfe }, new byte[0], null, true) == false)
                return false;
            exchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            exchangeData.SetScriptEventByName(LookupString(4970), LookupString(5636));
            if (exchangeRecorder.SaveExchangeWithMask(storage, 0x21, new byte[] { 0xff }, new byte[0], null, true) == false)
                return false;
            exchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            exchangeData.SetScriptEventByName(LookupString(4970), LookupString(5764));
            // The read covers calibrationStart through the program area's last byte. For EMS3120
            // that runs from 0x1C000 to 0x17FDFF.
            uint lastAddress = programStart + programLength - 1,
                address = calibrationStart,
                blockLength;
            while (address <= lastAddress)
            {
                blockLength = 0x1000;
                // This shortens only the last block. For EMS3120 it leaves 0x163 full blocks and a
                // final block from 0x17F000 of length 0xE00.
                if (lastAddress + 1 - address < blockLength)
                    blockLength = lastAddress + 1 - address;
                // Each block takes two exchanges: an empty one whose script names the address
                // range, then a request under 0x35 that carries three scripts.
                if (exchangeRecorder.SaveEmptyExchange(storage) == false)
                    return false;
                exchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
                string[] blockParts = new string[5];
                blockParts[0] = LookupString(5892);
                blockParts[1] = string.Format(LookupString(5026), address);
                blockParts[2] = LookupString(5982);
                blockParts[3] = string.Format(LookupString(5026), address + blockLength - 1);
                blockParts[4] = LookupString(6024);
                exchangeData.SetScriptEventByName(LookupString(5318), string.Concat(blockParts));
                if (exchangeRecorder.SaveExchange(storage, 0x35, new byte[] { 0x80 }, new byte[0], true) == false)
                    return false;
                exchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
                exchangeData.SetScriptEventByName(LookupString(5318), LookupString(6030));
                exchangeData.SetScriptEventByName(LookupString(4970), LookupString(6076));
                exchangeData.SetScriptEventByName(LookupString(5052), LookupString(6458));
                address += blockLength;
            }
            // A closing empty exchange holds the footer script, which repeats the start address
            // and size and includes the file name.
            if (exchangeRecorder.SaveEmptyExchange(storage) == false)
                return false;
            exchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            string[] footerParts = new string[7];
            footerParts[0] = LookupString(7052);
            footerParts[1] = string.Format(LookupString(5026), readStartAddress);
            footerParts[2] = LookupString(7092);
            footerParts[3] = string.Format(LookupString(5026), binSize);
            footerParts[4] = LookupString(7100);
            // The cast requires fileName to be a non-null string. Any other type fails the cast,
            // and null throws when Replace is called.
            footerParts[5] = ((string)fileName).Replace(LookupString(1512), LookupString(1518));
            footerParts[6] = LookupString(7110);
            exchangeData.SetScriptEventByName(LookupString(5318), string.Concat(footerParts));
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool GenerateWriteSequence(ref List<IExchangeStorage> sequence, byte[] binData, object fileName)
        {
            if (sequence == null)
                return false;
            // The image has to match binSize exactly, or nothing is added to the sequence.
            if (binData.Length != binSize)
            {
                MessageBox.Show(string.Format(LookupString(7120), binSize, binSize), LookupString(7270));
                return false;
            }
            // Only EMS3120 gets an extra storage with one preliminary exchange, and its result is
            // not checked.
            if (ECUType.EMS3120 == ecuType)
            {
                IExchangeStorage storage = new CoExchangeStorageClass();
                sequence.Add(storage);
                if (exchangeRecorder.SaveExchange(storage, 0x35, new byte[] { 0x80, 0x04, 0x06, 0x00, 0x30 }, new byte[0], false) == false)
                    return false;
            }
            // If the user answers Yes, the program area is skipped. Any other answer appends the
            // program storage ahead of the calibration storage.
            if (DialogResult.Yes != MessageBox.Show(LookupString(7286), LookupString(7344), MessageBoxButtons.YesNo))
                if (AppendProgramSequence(ref sequence, binData, fileName) == false)
                    return false;
            // The calibration storage is always appended, and it is the only one that ends with
            // the completion routine and the closing block.
            if (AppendCalibrationSequence(ref sequence, binData, fileName) == false)
                return false;
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool AppendProgramSequence(ref List<IExchangeStorage> sequence, byte[] binData, object fileName)
        {
            IExchangeStorage storage = new CoExchangeStorageClass();
            sequence.Add(storage);
            // The erase request goes before the data blocks in the same storage, using the
            // ProgramBlock id and a 45000 value.
            if (AppendEraseRequest(storage, MessageId.ProgramBlock, 45000d) == false)
                return false;
            // dataOffset equals startAddress, so each block's image index matches its flash
            // address. For EMS3120 that is at most 0x13FE00 / 0x80 = 10236 blocks.
            if (AppendDataBlocks(storage, MessageId.ProgramBlock, programStart, programStart + programLength - 1, binData, programStart, 0x80, false, true) == false)
                return false;
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool AppendCalibrationSequence(ref List<IExchangeStorage> sequence, byte[] binData, object fileName)
        {
            IExchangeStorage storage = new CoExchangeStorageClass();
            sequence.Add(storage);
            // Calibration follows the same erase-then-blocks pattern with the CalibrationBlock id.
            // For EMS3120 that gives up to 0x20800 / 0x80 = 1040 blocks.
            if (AppendEraseRequest(storage, MessageId.CalibrationBlock, 45000d) == false)
                return false;
            if (AppendDataBlocks(storage, MessageId.CalibrationBlock, calibrationStart, calibrationStart + calibrationLength - 1, binData, calibrationStart, 0x80, false, true) == false)
                return false;
            // The completion routine and the closing block come after the calibration data, in
            // that order.
            if (AppendCompletionRoutine(storage) == false)
                return false;
            if (AppendFinalBlock(storage) == false)
                return false;
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool AppendDataBlocks(IExchangeStorage storage, MessageId messageId, uint startAddress, uint endAddress, byte[] data, uint dataOffset, uint blockSize, bool checkResult, bool skipEmptyBlocks)
        {
            // endAddress is inclusive. For example, 0 to 47 gives 48 bytes.
            uint totalLength = endAddress - startAddress + 1;
            uint offset = 0;
            uint blockLength;
            bool hasData;
            uint address;
            byte[] request;
            ushort crc;
            while (true)
            {
                if (offset >= totalLength)
                    return true;
                // Every block is blockSize long except the last, which takes whatever remains.
                blockLength = totalLength - offset;
                if (blockSize < blockLength)
                    blockLength = blockSize;
                hasData = false;
                // Blocks made only of zero bytes send nothing, but the offset still moves past
                // them, so a later block keeps its own address.
                if (skipEmptyBlocks)
                {
                    for (uint index = 0; index < blockLength; index++)
                    {
                        if (data[dataOffset + offset + index] != 0)
                        {
                            hasData = true;
                            break;
                        }
                    }
                }
                else
                {
                    hasData = true;
                }

                if (hasData)
                {
                    address = startAddress + offset;
                    // The request holds 5 header bytes, the data and a 2-byte CRC. For a 0x80
                    // block that comes to 135 bytes.
                    request = new byte[7 + blockLength];
                    request[0] = (byte)messageId;
                    request[1] = GetByte(address, 2);
                    request[2] = GetByte(address, 1);
                    request[3] = GetByte(address, 0);
                    // The length goes into a single byte, so blockSize must stay at 0xFF or below.
                    // Callers pass 0x80 and 0x30.
                    request[4] = (byte)blockLength;
                    System.Array.Copy(data, offset + dataOffset, request, 5, blockLength);
                    // The CRC starts at 0xFFFF and first takes in the service byte 0x34 with no
                    // final XOR, so that byte is covered as well.
                    crc = ComputeCrc(0xFFFF, new byte[] { 0x34 }, 1, 0);
                    // The rest of the request, except its two CRC slots, is then fed in, and the
                    // result is XORed with 0xFFFF.
                    crc = ComputeCrc(crc, request, request.Length - 2, 0xFFFF);
                    // The CRC bytes are written with GetByte index 0 first, then index 1.
                    request[request.Length - 2] = GetByte(crc, 0);
                    request[request.Length - 1] = GetByte(crc, 1);
                    // A response of {0x2} is expected. Whether it is checked depends on
                    // checkResult, which is false for the bulk blocks and true for the closing
                    // block.
                    if (exchangeRecorder.SaveExchange(storage, 0x34, request, new byte[] { 0x2 }, checkResult) == false)
                        return false;
                }

                offset += blockLength;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool AppendCompletionRoutine(IExchangeStorage storage)
        {
            // The first routine request's reply is recorded as {0x82, 0x1} but not checked. The
            // second request is checked.
            if (exchangeRecorder.SaveExchange(storage, 0x31, new byte[] { 0x82, 0x0 }, new byte[] { 0x82, 0x1 }, false) == false)
                return false;
            if (exchangeRecorder.SaveExchange(storage, 0x31, new byte[] { 0x82, 0x1 }, new byte[0], true) == false)
                return false;

            IScriptableExchangeData exchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            // The number 10000 is placed into the script text between two table strings.
            exchangeData.SetScriptEventByName(LookupString(5318), string.Concat(LookupString(7482), 10000, LookupString(6024)));
            exchangeData.SetScriptEventByName(LookupString(4970), LookupString(7576));
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool AppendFinalBlock(IExchangeStorage storage)
        {
            // The closing block is 48 zero bytes sent as one 0x30-sized request. Empty-block
            // skipping is off here, since the zeros would otherwise drop it.
            byte[] emptyBlock = new byte[48];
            if (AppendDataBlocks(storage, MessageId.FinalBlock, 0, 47, emptyBlock, 0, 0x30, true, false) == false)
                return false;
            // The scripts go on that single closing request, which is the last item in the
            // storage.
            IScriptableExchangeData exchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            exchangeData.SetScriptEventByName(LookupString(5318), LookupString(7626));
            exchangeData.SetScriptEventByName(LookupString(4970), LookupString(7682));
            exchangeData.SetScriptEventByName(LookupString(5052), LookupString(7682));
            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private ushort ComputeCrc(ushort crc, byte[] data, int length, ushort xorOut)
        {
            // A length longer than the buffer throws. A length of 0 returns the seed XORed with
            // xorOut.
            if (data.Length < length)
                throw new System.Exception(LookupString(7730));
            for (int index = 0; index < length; index++)
            {
                byte value = data[index];
                for (int bit = 0; bit < 8; bit++)
                {
                    // Bits are handled low bit first. When the low bits of crc and the data
                    // differ, crc shifts right and is XORed with 0x8408. Otherwise it just shifts.
                    if (((crc ^ value) & 0x01) != 0)
                        crc = (ushort)((crc >> 1) ^ 0x8408);
                    else
                        crc = (ushort)(crc >> 1);
                    value = (byte)(value >> 1);
                }
            }
            // The intermediate pass uses xorOut 0, so the running value can be passed on as the
            // seed for the next call.
            return (ushort)(crc ^ xorOut);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static string LookupString(int id)
        {
            // All user-facing text, script names and format strings in this class come through
            // this integer-id lookup.
            return StringTable.StringTable.Resolve(id);
        }
    }
}
