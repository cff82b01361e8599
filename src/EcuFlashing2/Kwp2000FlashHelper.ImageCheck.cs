using CarExchangeStorageLib;
using RallaRix;

namespace EcuFlashing2
{
    internal partial class Kwp2000FlashHelper : ECUHelper
    {
        // ME7.9.7 and MSE3.0: before the erase, the ECU checks the whole image against its CRC-32
        // with the same check routine that verifies each written block.
        private bool VerifyImage(IExchangeStorage storage, byte[] data)
        {
            return VerifyChecksum(storage, 0, (uint)data.Length - 1, data, 0);
        }
    }
}
