/*
 * Builds the list of KWP2000 request/response exchanges that reflash one of four engine-controller
 * variants, on top of ECUHelper. The constructor rejects any other ECUType. OnProtocolLoaded runs
 * a variant-specific script, and OnECUConnected fills the ArchiveManager once and sets d_VIN_POST.
 * GenerateWriteSequence then checks the image size and, for each flash region, calls EraseMemory,
 * FlashMemory and VerifyChecksum in that order, stopping at the first failure. Each helper appends
 * its exchanges through the shared recorder into the same IExchangeStorage, so the order of calls
 * is the order of the exchanges.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using ArchiveStore;
using CarAPILib;
using CarExchange.Kwp2000Packets;
using CarExchangeStorageLib;
using ECUConfiguratorLib;
using RallaRix;
using RallaRix.Properties;

namespace EcuFlashing2
{
    using StringTable;

    internal partial class Kwp2000FlashHelper : ECUHelper
    {
        /// <summary>
        /// Shared by all helper methods; every SaveExchange call appends to the storage passed in,
        /// and the helpers read the result back as storage.count - 1.
        /// </summary>
        private Kwp2000ExchangeRecorder recorder;
        /// <summary>
        /// Stays null until the first successful OnECUConnected, which uses it as a marker so the
        /// archive layout is built only once per instance.
        /// </summary>
        private ArchiveManager archive;

        public Kwp2000FlashHelper(ECUType e) : base(e)
        {
            recorder = new Kwp2000ExchangeRecorder(default(KWP2000Packet_PacketType));

            // The error event fires before the exception, so listeners see the failure even when
            // the caller catches the throw.
            if (e != ECUHelper.ECUType.M7_9_7 && e != ECUHelper.ECUType.ME7_9_7 && e != ECUHelper.ECUType.M7_9_7_P && e != ECUHelper.ECUType.MSE3_0)
            {
                FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
                throw new Exception("Invalid ECU type!");
            }
        }

        public override string GetProtocolData()
        {
            // Two settings resources cover the four variants: ME7_9_7 and MSE3_0 share one, M7_9_7
            // and M7_9_7_P share the other.
            if (ecuType == ECUHelper.ECUType.M7_9_7 || ecuType == ECUHelper.ECUType.M7_9_7_P)
            {
                return Resources.M7_9_7_KWP2000_Settings;
            }
            if (ecuType == ECUHelper.ECUType.ME7_9_7 || ecuType == ECUHelper.ECUType.MSE3_0)
            {
                return Resources.ME797_KWP2000_Settings;
            }

            return String.Empty;
        }

        public override ECUFunctions[] ecuFunctions
        {
            get
            {
                // Only writing is offered, and each read of the property returns a new array.
                return new ECUFunctions[] {
                ECUFunctions.Write
            };
            }
        }

        public override bool OnProtocolLoaded()
        {
            // Only ME7_9_7 and MSE3_0 get an extra script evaluated, with 1000 as the second
            // argument; the other variants fall through, and the method returns true in every
            // case.
            switch (ecuType)
            {
                case ECUHelper.ECUType.ME7_9_7:
                    ((ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IProtocol)((IProtocolManager)api.protocolManager).Protocol).Script.ScriptHost).Evaluate(StringTable.Resolve(9580), 1000);
                    break;
                case ECUHelper.ECUType.MSE3_0:
                    ((ScriptAPILib.IScriptHost)((ECUConfiguratorLib.IProtocol)((IProtocolManager)api.protocolManager).Protocol).Script.ScriptHost).Evaluate(StringTable.Resolve(9658), 1000);
                    break;
                default:
                    break;
            }
            return true;
        }

        public override bool OnECUConnected(out string error)
        {
            error = null;

            // error stays null on this path, so a false result does not always come with a
            // message.
            if (api == null)
            {
                return false;
            }

            if (archive != null)
            {
                return true;
            }

            archive = new ArchiveManager();
            archive.AddEntry(StringTable.Resolve(64));
            // WriteBlock takes an address, a length and a file offset; these match the regions
            // that GenerateWriteSequence later flashes.
            archive.AddFolder(StringTable.Resolve(64), StringTable.Resolve(64), StringTable.Resolve(78), true, true, StringTable.Resolve(92));

            switch (ecuType)
            {
                case ECUType.M7_9_7:
                    // For M7_9_7 the three blocks are 0x800000 for 0x10000 bytes at file offset 0,
                    // 0x820000 for 0x60000 bytes at offset 0x20000, and 0x810000 for 0x10000 bytes
                    // at offset 0x10000.
                    archive.WriteBlock(StringTable.Resolve(64), StringTable.Resolve(64), StringTable.Resolve(9758), 0x800000, 0x10000, 0);
                    archive.WriteBlock(StringTable.Resolve(64), StringTable.Resolve(64), StringTable.Resolve(9776), 0x820000, 0x60000, 0x20000);
                    archive.WriteBlock(StringTable.Resolve(64), StringTable.Resolve(64), StringTable.Resolve(9794), 0x810000, 0x10000, 0x10000);
                    ((IResponseParameter)((ECUConfiguratorLib.IProtocol)((IProtocolManager)api.protocolManager).Protocol).Parameters.ParametersList.ItemByName("d_VIN_POST")).value = 0x80000;
                    break;
                case ECUType.M7_9_7_P:
                case ECUType.ME7_9_7:
                case ECUType.MSE3_0:
                    // The other three variants share a layout of 0x8000 bytes at address 0 and
                    // 0xB8000 bytes from 0x18000, which together end at 0xCFFFF.
                    archive.WriteBlock(StringTable.Resolve(64), StringTable.Resolve(64), StringTable.Resolve(8956), 0, 0x8000, 0);
                    archive.WriteBlock(StringTable.Resolve(64), StringTable.Resolve(64), StringTable.Resolve(7758), 0x18000, 0xB8000, 0);
                    ((IResponseParameter)((ECUConfiguratorLib.IProtocol)((IProtocolManager)api.protocolManager).Protocol).Parameters.ParametersList.ItemByName("d_VIN_POST")).value = 0xD0000;
                    break;
                default:
                    error = "Unsupported ECU type!";
                    return false;
            }

            return true;

        }

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> writeSequence, byte[] fileData, object filePath)
        {
            IExchangeStorage storage;
            long fileSize;

            if (writeSequence == null)
            {
                return false;
            }

            // A new storage is appended, but all later exchanges go to writeSequence[0], so they
            // land in it only when the list came in empty.
            writeSequence.Add(new CoExchangeStorageClass());
            storage = writeSequence[0];
            // The size comes from the file on disk, not from fileData.Length, and the copies below
            // read from fileData.
            fileSize = new FileInfo((string)filePath).Length;

            switch (ecuType)
            {
                case ECUType.M7_9_7:
                    // 0x80000 is 512 KiB. The erase, flash and verify steps are recorded
                    // separately for each 64 KiB or 384 KiB region, and the region at 0x810000
                    // comes last.
                    if (fileSize != 0x80000)
                    {
                        MessageBox.Show(string.Format(StringTable.Resolve(7806), 0x80000));
                        return false;
                    }

                    if (EraseMemory(storage, 0x800000, 0x80FFFF, 15000) == false)
                    {
                        return false;
                    }
                    if (FlashMemory(storage, 0x800000, 0x80FFFF, fileData, 0, 240) == false)
                    {
                        return false;
                    }
                    if (VerifyChecksum(storage, 0x800000, 0x80FFFF, fileData, 0) == false)
                    {
                        return false;
                    }

                    if (EraseMemory(storage, 0x820000, 0x87FFFF, 15000) == false)
                    {
                        return false;
                    }
                    // Addresses 0x820000 to 0x87FFFF are 0x60000 bytes, taken from file offset
                    // 0x20000, so the last byte read from the image is 0x7FFFF.
                    if (FlashMemory(storage, 0x820000, 0x87FFFF, fileData, 0x20000, 240) == false)
                    {
                        return false;
                    }
                    if (VerifyChecksum(storage, 0x820000, 0x87FFFF, fileData, 0x20000) == false)
                    {
                        return false;
                    }

                    if (EraseMemory(storage, 0x810000, 0x81FFFF, 15000) == false)
                    {
                        return false;
                    }
                    if (FlashMemory(storage, 0x810000, 0x81FFFF, fileData, 0x10000, 240) == false)
                    {
                        return false;
                    }
                    if (VerifyChecksum(storage, 0x810000, 0x81FFFF, fileData, 0x10000) == false)
                    {
                        return false;
                    }

                    return true;

                case ECUType.M7_9_7_P:
                case ECUType.ME7_9_7:
                case ECUType.MSE3_0:
                    if (fileSize != 0xD0000)
                    {
                        MessageBox.Show(string.Format(StringTable.Resolve(7806), 0xD0000));
                        return false;
                    }

                    // Only ME7_9_7 and MSE3_0 run VerifyImage before anything is erased; M7_9_7_P
                    // goes straight to the erase.
                    if (ecuType == ECUType.ME7_9_7 || ecuType == ECUType.MSE3_0)
                    {
                        if (VerifyImage(storage, fileData) == false)
                        {
                            return false;
                        }
                    }

                    // One erase covers 0 to 0xCFFFF, but only 0 to 0x7FFF and 0x18000 to 0xCFFFF
                    // are then written, so 0x8000 to 0x17FFF stays erased. File offsets equal the
                    // addresses here.
                    if (EraseMemory(storage, 0, 0xCFFFF, 15000) == false)
                    {
                        return false;
                    }
                    if (FlashMemory(storage, 0, 0x7FFF, fileData, 0, 240) == false)
                    {
                        return false;
                    }
                    if (VerifyChecksum(storage, 0, 0x7FFF, fileData, 0) == false)
                    {
                        return false;
                    }
                    if (FlashMemory(storage, 0x18000, 0xCFFFF, fileData, 0x18000, 240) == false)
                    {
                        return false;
                    }
                    if (VerifyChecksum(storage, 0x18000, 0xCFFFF, fileData, 0x18000) == false)
                    {
                        return false;
                    }

                    return true;

                default:
                    MessageBox.Show(StringTable.Resolve(9860));
                    return false;
            }
        }

        // helper functions

        #region Helper functions

        private bool EraseMemory(IExchangeStorage storage, uint start, uint end, double timeout)
        {
            IScriptableExchangeData lastExchange;

            if (IsAddressRangeValid(start, end) == false)
            {
                return false;
            }

            // KWP2000 start-routine request: the 0x02 byte comes first, then three bytes of the
            // start address and three of the end address, using GetByte indices 2, 1, 0. A single
            // 0x02 byte is the expected reply.
            if (recorder.SaveExchange(storage,
                        0x31,
                        new byte[] { 0x02, GetByte(start, 2), GetByte(start, 1), GetByte(start, 0), GetByte(end, 2), GetByte(end, 1), GetByte(end, 0) }, new byte[] { 0x02 }, true) == false)
            {
                return false;
            }

            lastExchange = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            // The timeout value, in the same units as the 15000 passed by the caller, is put into
            // this exchange's script event by string concatenation.
            lastExchange.SetScriptEventByName(StringTable.Resolve(5318), string.Concat(StringTable.Resolve(7482), timeout, StringTable.Resolve(6024)));

            // Asks for the routine's results (service 0x33) for the same 0x02 routine.
            if (recorder.SaveExchange(storage,
                        0x33,
                        new byte[] { 0x02 }, new byte[] { 0x02 }, true) == false)
            {
                return false;
            }

            lastExchange = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            lastExchange.SetScriptEventByName("_ValidationStatus", "Checksum OK!");

            return true;
        }

        private bool VerifyChecksum(IExchangeStorage storage, uint start, uint end, byte[] buffer, uint offset)
        {
            uint checksum;

            IScriptableExchangeData lastExchange;

            if (IsAddressRangeValid(start, end) == true)
            {
                // The length is inclusive of end: for 0 to 0x7FFF it is 0x8000 bytes, read from
                // buffer starting at offset.
                checksum = ComputeCrc32(buffer, offset, end - start + 1);

                if (
                        (recorder.SaveExchange(storage,
                                    0x31,
                                    new byte[] { 0x01, GetByte(start, 2), GetByte(start, 1), GetByte(start, 0), GetByte(end, 2), GetByte(end, 1), GetByte(end, 0), GetByte(checksum, 3), GetByte(checksum, 2), GetByte(checksum, 1), GetByte(checksum, 0) }, new byte[] { 0x01 }, false) == false)
                        )
                {
                    return false;
                }

                if (recorder.SaveExchange(storage,
                            0x33,
                            new byte[] { 0x01 }, new byte[] { 0x01 }, true) == false)
                {
                    return false;
                }

                lastExchange = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
                lastExchange.SetScriptEventByName("_ValidationStatus", "Checksum OK!");

                return true;
            }
            else
            {
                return false;
            }
        }

        private bool FlashMemory(IExchangeStorage storage, uint start, uint end, byte[] buffer, uint offset, uint blockSize)
        {
            int bytesSent = 0;
            uint length = end - start + 1, l;

            if (IsAddressRangeValid(start, end) == false)
            {
                return false;
            }

            // The limit of 254 keeps each transfer block within a single byte length; 240 is what
            // every caller passes.
            if (blockSize == 0 || blockSize > 254)
            {
                return false;
            }

            if (
                    (recorder.SaveExchange(storage,
                                0x34,
                                new byte[] { GetByte(start, 2), GetByte(start, 1), GetByte(start, 0), 0x00, GetByte(length, 2), GetByte(length, 1), GetByte(length, 0) }, new byte[] { 0xFE }, false) == false)
                    )
            {
                return false;
            }

            // Splits the region into blockSize chunks with a shorter last chunk: for 0x10000 bytes
            // at 240 that is 273 full blocks (65520 bytes) and one of 16.
            while (bytesSent < length)
            {
                l = length - (uint)bytesSent;

                if (blockSize < l)
                {
                    l = blockSize;
                }

                byte[] b = new byte[l];

                // The source index is the offset of the region in the image plus the bytes already
                // sent, so the image must hold at least offset + length bytes.
                System.Array.Copy(buffer, bytesSent + offset, b, 0, l);

                if (
                        (recorder.SaveExchange(storage,
                                    0x36,
                                    b, new byte[0], false) == false)
                        )
                {
                    return false;
                }

                bytesSent += (int)l;
            }

            // end download
            if (
                    (recorder.SaveExchange(storage,
                                0x37,
                                new byte[0], new byte[0], false) == false)
                    )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Standard reflected CRC-32, with polynomial 0xEDB88320, initial value 0xFFFFFFFF and the
        /// result inverted at the end; for the ASCII bytes "123456789" it gives 0xCBF43926. The
        /// 256-entry table is rebuilt on every call.
        /// </summary>
        public static uint ComputeCrc32(byte[] buffer, uint offset, uint len)
        {
            uint[] CRCTable = new uint[256];

            // The bounds are checked before anything is computed, so an offset and length past the
            // end of the buffer throw instead of reading out of range.
            if (buffer.Length < offset + len) 
            {
                throw new Exception("Buffer overflow");
            }

            for (uint i = 0; i < 256; ++i)
            {
                uint crc = i;
                for (int j = 8; j > 0; --j)
                {
                    if (1 == (crc & 1))
                    {
                        crc = (crc >> 1) ^ 0xEDB88320;
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
                CRCTable[i] = crc;
            }

            uint result = 0xFFFFFFFF;
            for (uint i = 0; i < len; ++i)
            {
                // Folds in one byte at a time: the low byte of the running value, XORed with the
                // input byte, selects the table entry, which is then XORed with the value shifted
                // right by 8.
                result = (result >> 8) ^ CRCTable[buffer[offset + i] ^ (byte)(result & 0xFF)];
            }
            return ~result;
        }


        private bool IsAddressRangeValid(uint start, uint end)
        {
            return true;
        }
        #endregion
    }
}
