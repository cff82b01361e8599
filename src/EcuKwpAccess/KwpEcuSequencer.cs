using System;
using CarExchange.Kwp2000Packets;
using CarExchangeStorageLib;
using RallaRix.Properties;

namespace EcuKwpAccess
{
    // EMS3132, the KWP2000 member of the EMS31xx family: the layout and sequences of EcuFlashing.EcuFlashProtocol,
    // its requests sent as KWP2000 packets.
    internal class KwpEcuSequencer : EcuFlashing.EcuFlashProtocol
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public KwpEcuSequencer(ECUType e)
            : base(e, new Kwp2000ExchangeRecorder(KWP2000Packet_PacketType.Physical, true))
        {
            if (e != ECUType.EMS3132)
            {
                FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
                throw new Exception(LookupString(30));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override string GetProtocolData()
        {
            return Resources.EMS31xx_KWP2000_Settings;
        }
    }
}
