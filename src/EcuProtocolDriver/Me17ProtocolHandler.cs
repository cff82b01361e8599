using System;
using System.Collections.Generic;
using System.Diagnostics;

using RallaRix;

using CarExchangeStorageLib;

namespace EcuProtocolDriver
{
    internal partial class Me17ProtocolHandler : ECUHelper
    {
        /// <summary>
        /// Helper for Bosch ME17.9.7 UAZ -> Sprog code
        /// </summary>
        /// <param name="e">The ECU type handled by this helper</param>
        public Me17ProtocolHandler(ECUType e) :
            base(e)
        {
            switch (e)
            {
                case ECUHelper.ECUType.ME17_9_7_VAZ:
                case ECUHelper.ECUType.ME17_9_7_UAZ_M_E3:
                case ECUHelper.ECUType.ME17_9_7_UAZ_ME_E3:
                case ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4:
                    break;
                default:
                    FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
                    throw new Exception("Unsupported ECU type in Bosch ME17.9.7 UAZ Sprog Helper");
            }
        }

        /// <summary>
        /// Get the protocol data as a string
        /// </summary>
        public override string GetProtocolData()
        {
            return RallaRix.Properties.Resources.ME1797_KWP2000Settings;
        }

        /// <summary>
        /// KWP2000 functions we support
        /// </summary>
        public override ECUFunctions[] ecuFunctions
        {
            get
            {
                ECUFunctions[] ecuFuncs;

                ecuFuncs = new ECUFunctions[1];
                ecuFuncs[0] = ECUFunctions.Write;

                return ecuFuncs;
            }
        }

        /// <summary>
        /// Generate the flash write sequence for the ECU.
        /// </summary>
        /// <param name="result">The sequence IExchangeStorage list, which will be generated.</param>
        /// <param name="mem">Memory array holding the data to write.</param>
        /// <returns>True if the sequence generation is successful, false otherwise</returns>
        public override bool GenerateWriteSequence(ref System.Collections.Generic.List<IExchangeStorage> result, byte[] mem, object file)
        {
            bool success;
            ECUType myECUType;

            if (result == null)
            {
                return false;
            }
            else
            {
                myECUType = ecuType;
            }

            switch (myECUType)
            {
                case RallaRix.ECUHelper.ECUType.ME17_9_7_VAZ:
                    success = GenerateMEFlashSequenceVAZ(ref result, mem);
                    break;
                case RallaRix.ECUHelper.ECUType.ME17_9_7_UAZ_M_E3:
                    success = GenerateMEFlashSequenceUAZ_M_E3(ref result, mem);
                    break;
                case RallaRix.ECUHelper.ECUType.ME17_9_7_UAZ_ME_E3:
                    success = GenerateMEFlashSequenceUAZ_ME_E3(ref result, mem);
                    break;
                case RallaRix.ECUHelper.ECUType.ME17_9_7_UAZ_M_ME_E4:
                    success = GenerateMEFlashSequenceUAZ_M_ME_E4(ref result, mem);
                    break;
                default:
                    return false;
            }

            return success;
        }

        /// <summary>
        /// Flashing sequence for Bosch ME17.9.7 VAZ
        /// </summary>
        private bool GenerateMEFlashSequenceVAZ(ref List<IExchangeStorage> result, byte[] mem)
        {
            IExchangeStorage seq;

            result.Add(new CoExchangeStorageClass());

            seq = result[0];

            if (!ME1797GenerateBlockSequence(seq, mem, 0xA0000000, 0xA0007FFF,
                                             0xA0007FFF, mem, 0x00000000,
                                             0xF0, true, false,
                                             15000, 15000))
            {
                return false;
            }
            else if (!ME1797GenerateBlockSequence(seq, mem, 0xA0040000, 0xA00FFFFF,
                                                  0xA00FFFFF, mem, 0x00040000, 0xF0, true, false,
                                                  15000, 15000))
            {
                return false;
            }
            else if (!ME1797GenerateBlockSequence(seq, mem, 0xA0020000, 0xA003FFFF,
                                                  0xA003FFFF, mem, 0x00020000, 0xF0, true, false,
                                                  15000, 15000))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Flashing sequence for Bosch ME17.9.7 UAZ-M-E3
        /// </summary>
        private bool GenerateMEFlashSequenceUAZ_M_E3(ref List<IExchangeStorage> result, byte[] mem)
        {
            IExchangeStorage seq;

            result.Add(new CoExchangeStorageClass());

            seq = result[0];

            if (!ME1797GenerateBlockSequence(seq, mem, 0xA0000000, 0xA0007FFF,
                                             0xA0007FFF, mem, 0x00000000,
                                             0xF0, true, false,
                                             15000, 15000))
            {
                return false;
            }
            else if (!ME1797GenerateBlockSequence(seq, mem, 0xA0040000, 0xA00FFFFF,
                                                  0xA00FFFFF, mem, 0x00040000, 0xF0, true, false,
                                                  15000, 15000))
            {
                return false;
            }
            else if (!ME1797GenerateBlockSequence(seq, mem, 0xA0020000, 0xA003FFFF,
                                                  0xA003FFFF, mem, 0x00020000, 0xF0, true, false,
                                                  15000, 15000))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Flashing sequence for Bosch ME17.9.7 UAZ-ME-E3
        /// </summary>
        private bool GenerateMEFlashSequenceUAZ_ME_E3(ref List<IExchangeStorage> result, byte[] mem)
        {
            IExchangeStorage seq;

            result.Add(new CoExchangeStorageClass());

            seq = result[0];

            if (!ME1797GenerateBlockSequence(seq, mem, 0xA0008000, 0xA0013FFF,
                                             0xA0012FFF, mem, 0x00008000,
                                             0xF0, true, true,
                                             15000, 15000))
            {
                return false;
            }
            else if (!ME1797GenerateBlockSequence(seq, mem, 0xA0040000, 0xA00FFFFF,
                                                  0xA00FFFFF, mem, 0x00040000, 0xF0, true, true,
                                                  15000, 15000))
            {
                return false;
            }
            else if (!ME1797GenerateBlockSequence(seq, mem, 0xA0000000, 0xA0007FFF,
                                                  0xA0007FFF, mem, 0x00000000, 0xF0, true, true,
                                                  15000, 15000))
            {
                return false;
            }
            else if (!ME1797GenerateBlockSequence(seq, mem, 0xA0020000, 0xA003FFFF,
                                                  0xA003FFFF, mem, 0x00020000, 0xF0, true, true,
                                                  15000, 15000))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Flashing sequence for Bosch ME17.9.7 UAZ-M(E)-E4
        /// </summary>
        private bool GenerateMEFlashSequenceUAZ_M_ME_E4(ref List<IExchangeStorage> result, byte[] mem)
        {
            result.Add(new CoExchangeStorageClass());

            if (!ME1797GenerateBlockSequence(result[0], mem, 0xA0008000, 0xA0013FFF,
                                             0xA0013FFF, mem, 0x00008000,
                                             0xF0, true, false,
                                             15000, 15000))
            {
                return false;
            }
            result.Add(new CoExchangeStorageClass());

            if (!ME1797GenerateBlockSequence(result[1], mem, 0xA0000000, 0xA0007FFF,
                                             0xA0007FFF, mem, 0x00000000,
                                             0xF0, true, false,
                                             15000, 15000))
            {
                return false;
            }
            result.Add(new CoExchangeStorageClass());

            if (!ME1797GenerateBlockSequence(result[2], mem, 0xA0040000, 0xA00FFFFF,
                                             0xA00FFFFF, mem, 0x00040000,
                                             0xF0, true, false,
                                             15000, 15000))
            {
                return false;
            }
            result.Add(new CoExchangeStorageClass());

            if (!ME1797GenerateBlockSequence(result[3], mem, 0xA0020000, 0xA003FFFF,
                                             0xA003FFFF, mem, 0x00020000,
                                             0xF0, true, false,
                                             15000, 15000))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Generate the ECU flashing sequence for one Bosch ME17.9.7 flash block: erase, download and optional verification
        /// </summary>
        /// <param name="storage">The IExchangeStorage to add this sequence to</param>
        /// <param name="mem">Memory array holding the data to write</param>
        /// <param name="startAddress">First address of the block</param>
        /// <param name="endAddress">Last address of the erased area</param>
        /// <param name="endAddressE3">Last address of the written area</param>
        /// <param name="idxReq">Offset of the block data in mem</param>
        /// <param name="lenReq">Maximum number of bytes per data transfer</param>
        /// <param name="requestTransfer">Whether the written block is verified</param>
        /// <param name="reverseBytes">Passed on to the verification</param>
        /// <param name="maxMessageTimeout">Timeout for the erase routine</param>
        /// <param name="maxMessageTimeoutE3">Timeout for the verification</param>
        /// <returns>True if sequence generated correctly, false otherwise</returns>
        private bool ME1797GenerateBlockSequence(IExchangeStorage storage, byte[] mem, uint startAddress, uint endAddress,
                                                 uint endAddressE3, byte[] memStartAddress, uint idxReq, uint lenReq, bool requestTransfer,
                                                 bool reverseBytes, double maxMessageTimeout, double maxMessageTimeoutE3)
        {
            if (!EraseBlock(storage, startAddress, endAddress, maxMessageTimeout))
            {
                return false;
            }

            if (!DownloadBlock(storage, startAddress, endAddressE3, mem, idxReq, lenReq))
            {
                return false;
            }

            if (!requestTransfer)
            {
                return true;
            }

            return VerifyData(storage, startAddress, endAddressE3, mem, idxReq, reverseBytes, maxMessageTimeoutE3);
        }

        /// <summary>
        /// Erase a block of memory (ME17.9.7 Bosch)
        /// </summary>
        /// <param name="storage">The IExchangeStorage to add the erase requests to</param>
        /// <param name="startAddress">First address of the block</param>
        /// <param name="endAddress">Last address of the block</param>
        /// <param name="maxMessageTimeout">Timeout for the erase routine</param>
        /// <returns>True if the erase requests were added, false otherwise</returns>
        private bool EraseBlock(IExchangeStorage storage, uint startAddress, uint endAddress, double maxMessageTimeout)
        {
            IScriptableExchangeData exchange;

            if (!AddressCheck(startAddress, endAddress))
            {
                return false;
            }

            if (!AddExchange(storage, 0x31, new byte[] { 0x02,
                                                         GetByte(startAddress, 2), GetByte(startAddress, 1), GetByte(startAddress, 0),
                                                         GetByte(endAddress, 2), GetByte(endAddress, 1), GetByte(endAddress, 0) },
                             new byte[] { 0x02 }, true))
            {
                return false;
            }

            exchange = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            exchange.SetScriptEventByName(StringTable.StringTable.Resolve(5318),
                                          StringTable.StringTable.Resolve(7482) + maxMessageTimeout + StringTable.StringTable.Resolve(6024));
            exchange.SetScriptEventByName(StringTable.StringTable.Resolve(4970), StringTable.StringTable.Resolve(15540));

            if (!AddExchange(storage, 0x33, new byte[] { 0x02 }, new byte[] { 0x02 }, true))
            {
                return false;
            }

            exchange = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            exchange.SetScriptEventByName(StringTable.StringTable.Resolve(5052), StringTable.StringTable.Resolve(15574));

            return true;
        }

        /// <summary>
        /// Request the download of a block and transfer its data in chunks
        /// </summary>
        /// <param name="storage">The IExchangeStorage to add the requests to</param>
        /// <param name="startAddress">First address of the block</param>
        /// <param name="endAddress">Last address of the block</param>
        /// <param name="mem">Memory array holding the data to write</param>
        /// <param name="memOffset">Offset of the block data in mem</param>
        /// <param name="maxBlockLength">Maximum number of bytes per data transfer</param>
        /// <returns>True if the requests were added, false otherwise</returns>
        private bool DownloadBlock(IExchangeStorage storage, uint startAddress, uint endAddress, byte[] mem, uint memOffset, uint maxBlockLength)
        {
            uint length;
            int offset;
            uint blockLength;
            byte[] block;

            length = endAddress - startAddress + 1;

            if (!AddressCheck(startAddress, startAddress + length))
            {
                return false;
            }

            if (maxBlockLength == 0 || 254 < maxBlockLength)
            {
                return false;
            }

            if (!AddExchange(storage, 0x34, new byte[] { GetByte(startAddress, 2), GetByte(startAddress, 1), GetByte(startAddress, 0),
                                                         0x00,
                                                         GetByte(length, 2), GetByte(length, 1), GetByte(length, 0) },
                             new byte[] { 0xFE }, false))
            {
                return false;
            }

            for (offset = 0; offset < length; offset += (int)blockLength)
            {
                blockLength = (uint)(length - offset);
                if (maxBlockLength < blockLength)
                {
                    blockLength = maxBlockLength;
                }

                block = new byte[blockLength];
                Array.Copy(mem, offset + memOffset, block, 0, blockLength);

                if (!AddExchange(storage, 0x36, block, new byte[0], false))
                {
                    return false;
                }
            }

            return AddExchange(storage, 0x37, new byte[0], new byte[0], false);
        }

        /// <summary>
        /// Reset the ECU and stop the diagnostic communication
        /// </summary>
        private bool ResetAndStopCommunication(IExchangeStorage storage)
        {
            if (!AddExchange(storage, 0x11, new byte[] { 0x01 }, new byte[] { 0x01 }, false))
            {
                return false;
            }

            if (!AddExchange(storage, 0x82, new byte[0], null, false))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Add a KWP2000 request with its expected positive response to the storage
        /// </summary>
        /// <param name="storage">The IExchangeStorage to add the exchange to</param>
        /// <param name="sid">Service identifier</param>
        /// <param name="request">Request data</param>
        /// <param name="response">Expected response data</param>
        /// <param name="scriptable">Whether the exchange can carry script events</param>
        private bool AddExchange(IExchangeStorage storage, byte sid, byte[] request, byte[] response, bool scriptable)
        {
            IScriptableExchangeData exchange;

            if (scriptable)
            {
                exchange = new CoScriptableExchangeDataClass();
                exchange.exchangeData = CreateExchangeData(sid, request, response);
                storage.AddItem(exchange);
            }
            else
            {
                storage.AddItem(CreateExchangeData(sid, request, response));
            }

            return true;
        }

        /// <summary>
        /// Create the exchange data for a KWP2000 request and its expected positive response
        /// </summary>
        private IExchangeData CreateExchangeData(byte sid, byte[] request, byte[] response)
        {
            IGeneralExchangeData exchange;
            IKWP2000Packet requestPacket;
            IKWP2000Packet responsePacket;

            exchange = new CoExchangeDataClass();
            requestPacket = new CoKWP2000PacketClass();
            requestPacket.KWP2000Type = default(KWP2000Packet_PacketType);
            requestPacket.SID = sid;

            if (request != null)
            {
                requestPacket.data = request;
                exchange.Request = requestPacket;
            }

            if (response != null)
            {
                responsePacket = (IKWP2000Packet)requestPacket.CreateEmptyPositiveResponse();
                responsePacket.data = response;
                exchange.Response = responsePacket;
            }

            return exchange;
        }

        /// <summary>
        /// Check that an address range lies within the flash memory
        /// </summary>
        private bool AddressCheck(uint startAddress, uint endAddress)
        {
            if (startAddress <= endAddress &&
                0xA0000000 <= startAddress && 0xA0000000 <= endAddress &&
                startAddress <= 0xA0FFFFFF && endAddress <= 0xA0FFFFFF)
            {
                return true;
            }

            Trace.WriteLine(StringTable.StringTable.Resolve(16020));
            return false;
        }
    }
}
