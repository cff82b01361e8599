using RallaRix;

using CarExchangeStorageLib;

namespace EcuProtocolDriver
{
    internal partial class Me17ProtocolHandler : ECUHelper
    {
        /// <summary>
        /// Let the ECU check a written block against the CRC-32 of its data
        /// </summary>
        /// <param name="storage">The IExchangeStorage to add the check requests to</param>
        /// <param name="startAddress">First address of the block</param>
        /// <param name="endAddress">Last address of the block</param>
        /// <param name="mem">Memory array holding the written data</param>
        /// <param name="memOffset">Offset of the block data in mem</param>
        /// <param name="reverseBytes">Whether the checksum is sent least significant byte first</param>
        /// <param name="maxMessageTimeout">Timeout for the check routine</param>
        /// <returns>True if the check requests were added, false otherwise</returns>
        private bool VerifyData(IExchangeStorage storage, uint startAddress, uint endAddress, byte[] mem, uint memOffset,
                                bool reverseBytes, double maxMessageTimeout)
        {
            IScriptableExchangeData exchange;
            uint checksum;

            if (!AddressCheck(startAddress, endAddress))
            {
                return false;
            }

            checksum = EcuFlashing2.Kwp2000FlashHelper.ComputeCrc32(mem, memOffset, endAddress - startAddress + 1);

            byte[] request = new byte[] { 0x01,
                                          GetByte(startAddress, 2), GetByte(startAddress, 1), GetByte(startAddress, 0),
                                          GetByte(endAddress, 2), GetByte(endAddress, 1), GetByte(endAddress, 0),
                                          GetByte(checksum, 3), GetByte(checksum, 2), GetByte(checksum, 1), GetByte(checksum, 0) };
            if (reverseBytes)
            {
                System.Array.Reverse(request, 7, 4);
            }

            if (!AddExchange(storage, 0x31, request, new byte[] { 0x01 }, true))
            {
                return false;
            }

            exchange = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            exchange.SetScriptEventByName(StringTable.StringTable.Resolve(5318),
                                          StringTable.StringTable.Resolve(7482) + maxMessageTimeout + StringTable.StringTable.Resolve(6024));

            return AddExchange(storage, 0x33, new byte[] { 0x01 }, new byte[] { 0x01 }, false);
        }
    }
}
