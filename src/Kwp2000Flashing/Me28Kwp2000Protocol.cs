/*
 * Builds a flash-write sequence of KWP2000 exchanges for an ME28 control unit from a 524288-byte
 * image. When the unit connects, OnECUConnected sets up an archive and one protocol parameter, and
 * does this only once per instance. GenerateWriteSequence then records an erase routine for
 * 0x4000–0x7FFFF, followed by nine download blocks that together cover that same range. Each block
 * is a request download, a run of transfer-data packets of at most 62 bytes, and a transfer exit,
 * all recorded through the shared recorder field. A standalone CRC-32 helper is also provided.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CarAPILib;
using ECUConfiguratorLib;
using ScriptAPILib;
using CarExchangeStorageLib;
using RallaRix;
using RallaRix.Properties;
using ArchiveStore;
using CarExchange.Kwp2000Packets;

namespace Kwp2000Flashing
{
    class Me28Kwp2000Protocol : ECUHelper
    {
        /// <summary>
        /// Records each request and its expected reply into the storage entry passed to it; the
        /// erase and download helpers share it, so all exchanges end up in one ordered list.
        /// </summary>
        private Kwp2000ExchangeRecorder recorder;
        /// <summary>
        /// Stays null until the first successful connect; OnECUConnected treats a non-null value as
        /// "already set up" and returns early.
        /// </summary>
        private ArchiveManager archive;

        public Me28Kwp2000Protocol(ECUHelper.ECUType e) : base(e)
        {
            recorder = new Kwp2000ExchangeRecorder((KWP2000Packet_PacketType)2);

            // The recorder is created before this check, and an error event fires before the
            // throw, so listeners are told even though no instance is returned.
            if (e != ECUType.ME28)
            {
                FireOnError(new ErrorEventArgs(ErrorEventArgs.ErrorType.GeneralError, ""));
                throw new Exception(GetString(30));
            }
        }

        /// <summary>
        /// Lists Write only, so callers are offered no read or other function for this protocol.
        /// </summary>
        public override ECUHelper.ECUFunctions[] ecuFunctions
        {
            get
            {
                ECUHelper.ECUFunctions[] functions = new ECUHelper.ECUFunctions[1];

                functions[0] = ECUHelper.ECUFunctions.Write;
                return functions;
            }
        }

        /// <summary>
        /// Returns the embedded ME28 settings, or an empty string for any other type; the
        /// constructor already throws for other types.
        /// </summary>
        public override string GetProtocolData()
        {
            switch (ecuType)
            {
                case ECUType.ME28:
                    return Resources.ME28_KWP2000_Settings;
            }
            return "";
        }

        public override bool OnProtocolLoaded()
        {
            return true;
        }

        /// <summary>
        /// Returns false without error text when no API is attached.
        /// </summary>
        public override bool OnECUConnected(out string error)
        {
            error = null;

            if (api == null)
                return false;

            if (archive != null)
                return true;

            archive = new ArchiveManager();
            archive.AddEntry(GetString(64));
            archive.AddFolder(GetString(64), GetString(64), GetString(78), true, true, GetString(92));

            // get the current ecu type
            switch (ecuType)
            {
                case ECUType.ME28:
                    // The length 0x78000 equals 0x80000 − 0x4000, which is the span from 0x4000 to
                    // the image end 0x7FFFF that GenerateWriteSequence erases and writes.
                    archive.WriteBlock(GetString(64), GetString(64), GetString(9758), 0x4000, 0x78000, 0x4000);

                    // now upload some parameters
                    ((IResponseParameter)((IParameters)((IProtocol)api.protocolManager.Protocol).Parameters)
                        .ParametersList.ItemByName(GetString(9736))).value = 0x80000;
                    return true;
            }

            // Any type other than ME28 ends here with an error message and false.
            error = GetString(9812);
            return false;
        }

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> writeSequence, byte[] data,
            object tag)
        {
            // this code does not use tag

            if (writeSequence == null)
                return false;

            // A new storage is appended, and all exchanges are then recorded into the list's first
            // item.
            writeSequence.Add(new CoExchangeStorageClass());

            IExchangeStorage entry = writeSequence[0];

            // get the current ecu type
            switch (ecuType)
            {
                case ECUType.ME28:
                    break;
                default:
                    MessageBox.Show(GetString(9860));
                    return false;
            }

            // 524288 bytes is 0x80000, so every address up to 0x7FFFF used below maps directly to
            // the same file offset.
            if (524288 != data.Length) // manage 512L bins only
            {
                MessageBox.Show(string.Format(GetString(7806), 524288));
                return false;
            }

            // The erase range is exactly the union of the nine blocks below, and the 15000 timeout
            // is written into the recorded routine-start exchange. File bytes 0x0000–0x3FFF are
            // neither erased nor sent.
            if (!EraseFlashRange(entry, 0x4000, 0x7FFFF, 15000.0))
                return false;

            // Each call passes fileOffset equal to from, so file bytes and flash addresses line
            // up. The blocks are 0x4000 and 0x8000 bytes, then seven of 0x10000, each sent in 0x3E
            // = 62-byte packets.
            if (!ValidateAndAppendData(entry, 0x4000, 0x7FFF, data, 0x4000, 0x3E))
                return false;

            if (!ValidateAndAppendData(entry, 0x8000, 0xFFFF, data, 0x8000, 0x3E))
                return false;

            if (!ValidateAndAppendData(entry, 0x10000, 0x1FFFF, data, 0x10000, 0x3E))
                return false;

            if (!ValidateAndAppendData(entry, 0x20000, 0x2FFFF, data, 0x20000, 0x3E))
                return false;
            
            if (!ValidateAndAppendData(entry, 0x30000, 0x3FFFF, data, 0x30000, 0x3E))
                return false;
            
            if (!ValidateAndAppendData(entry, 0x40000, 0x4FFFF, data, 0x40000, 0x3E))
                return false;

            if (!ValidateAndAppendData(entry, 0x50000, 0x5FFFF, data, 0x50000, 0x3E))
                return false;

            if (!ValidateAndAppendData(entry, 0x60000, 0x6FFFF, data, 0x60000, 0x3E))
                return false;

            if (!ValidateAndAppendData(entry, 0x70000, 0x7FFFF, data, 0x70000, 0x3E))
                return false;

            return true;
        }

        // this function adds a chunk of data to be flashed
        // from: where to start (must be between sector addresses)
        // to: where to stop (inclusive, must be between sector addresses)
        // data: the complete data array
        // fileOffset: from where to start taking the data
        // blockSize: the number of bytes sent per transfer packet
        bool ValidateAndAppendData(IExchangeStorage entry, uint from, uint to, byte[] data, uint fileOffset,
            uint blockSize)
        {
            // calculate sizes, for mass data
            uint length = to - from + 1;

            // check if we have some data stored for this addresses
            if (!CheckDataBetweenAddresses(from, to))
                return false;

            // a block has to fit into a single packet
            if (blockSize == 0 || blockSize > 254)
                return false;

            // request download: start address and length, 3 bytes each
            if (!recorder.SaveExchange(entry, 0x34,
                new byte[] { GetByte(from, 2), GetByte(from, 1), GetByte(from, 0), 0,
                    GetByte(length, 2), GetByte(length, 1), GetByte(length, 0) },
                new byte[0], false))
                return false;

            // For 0x4000..0x7FFF the length is 16384, so the loop records 264 full packets (16368
            // bytes) and one final 16-byte packet. A 0x10000 block gives 1057 packets of 62 bytes
            // and one of 2.
            int current = 0;
            uint writeLength;

            // do while there is data left
            while (current < length)
            {
                writeLength = (uint)(length - current);

                if (writeLength > blockSize)
                    writeLength = blockSize;

                byte[] packetData = new byte[writeLength];

                // The source index is current + fileOffset, so fileOffset + length must not exceed
                // data.Length. With the 524288-byte image, the last block ends exactly at index
                // 0x7FFFF.
                Array.Copy(data, current + fileOffset, packetData, 0L, writeLength);

                if (!recorder.SaveExchange(entry, 0x36,
                    packetData, new byte[0], false))
                    return false;

                // goto the next data set
                current += (int)writeLength;
            } // while

            // request transfer exit
            if (!recorder.SaveExchange(entry, 0x37,
                new byte[0], new byte[0], false))
                return false;

            return true;
        }

        // erases the flash between the given addresses
        // return true on success
        bool EraseFlashRange(IExchangeStorage entry, uint from, uint to, double timeout)
        {
            // check if we have some data stored for this addresses
            if (!CheckDataBetweenAddresses(from, to))
                return false;

            // start the erase routine for the address range
            if (!recorder.SaveExchange(entry, 0x31,
                new byte[] { 2, GetByte(from, 2), GetByte(from, 1), GetByte(from, 0),
                    GetByte(to, 2), GetByte(to, 1), GetByte(to, 0) },
                new byte[] { 2 }, true))
                return false;

            // Fetches the exchange just recorded (the last item) so a script event can be attached
            // to it; the cast throws if the stored item does not implement
            // IScriptableExchangeData.
            IScriptableExchangeData lastExchange = (IScriptableExchangeData)entry.get_Items(entry.count - 1u);

            // The timeout value is concatenated into the script text between two table strings.
            lastExchange.SetScriptEventByName(GetString(5318), GetString(7482) + timeout + GetString(6024));

            // request the routine results
            if (!recorder.SaveExchange(entry, 0x33,
                new byte[] { 2 }, new byte[] { 2 }, true))
                return false;

            // Read again because the results request appended a new last item.
            lastExchange = (IScriptableExchangeData)entry.get_Items(entry.count - 1u);

            lastExchange.SetScriptEventByName(GetString(5052), GetString(9928));

            return true;
        }

        bool CheckDataBetweenAddresses(uint from, uint to)
        {
            return true;
        }

        /// <summary>
        /// Reflected CRC-32 (polynomial 0xEDB88320, start value 0xFFFFFFFF, final inversion) over
        /// len bytes starting at offset; for example, the ASCII bytes "123456789" give 0xCBF43926.
        /// buf_in must be a byte array, or the cast throws InvalidCastException.
        /// </summary>
        public static uint CalculateCrc32(object buf_in, uint offset, uint len)
        {
            byte[] buf;
            uint[] crc32_tab;
            uint byt, crc;
            int i, j;

            buf = (byte[])buf_in;

            if (offset + len > buf.Length)
                throw new Exception(GetString(10004));

            // The 256-entry table is rebuilt on every call.
            crc32_tab = new uint[256];

            for (i = 0; i < 256; i++)
            {
                crc = (uint)i;

                // Eight shift steps per entry, one for each bit of the index byte.
                for (j = 8; j > 0; j--)
                {
                    if ((crc & 1) == 1)
                        crc = (crc >> 1) ^ 0xEDB88320;
                    else
                        crc >>= 1;
                }

                crc32_tab[i] = crc;
            }

            crc = 0xFFFFFFFF;

            for (i = 0; i < len; i++)
            {
                byt = crc ^ buf[offset + i];

                // Only the low 8 bits of crc XOR the input byte select the table entry.
                crc = (crc >> 8) ^ crc32_tab[byt & 0xff];
            }

            // A len of zero skips the loop and returns ~0xFFFFFFFF, which is 0.
            return ~crc;
        }

        /// <summary>
        /// Resolves a numeric id through the shared string table; every message, archive name and
        /// script text in this class comes from it.
        /// </summary>
        private static string GetString(int id)
        {
            return StringTable.StringTable.Resolve(id);
        }
    }
}
