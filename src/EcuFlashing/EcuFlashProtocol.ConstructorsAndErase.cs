using CarExchange;
using CarExchange.IsoTpPackets;
using CarExchangeStorageLib;
using RallaRix;

namespace EcuFlashing
{
    internal partial class EcuFlashProtocol : ECUHelper
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public EcuFlashProtocol(ECUType e)
            : this(e, new IsoTpExchangeRecorder(ISOTPPacket_PacketType.Diagnostic_Physical, ISOTPPacket_TargetAddressType.Diagnstic_Physical))
        {
            if (e != ECUType.EMS3120 && e != ECUType.EMS3125)
            {
                FireOnError(new ErrorEventArgs(ErrorEventArgs.ErrorType.GeneralError, ""));
                throw new System.Exception(LookupString(30));
            }
        }

        // For the members of the EMS31xx family that speak another protocol: their requests go through the given recorder.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected EcuFlashProtocol(ECUType e, IExchangeRecorder recorder)
            : base(e)
        {
            exchangeRecorder = recorder;
        }

        // Starts the erase routine of a block (the routine's id is the block's message id) and waits for it.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private bool AppendEraseRequest(IExchangeStorage storage, MessageId messageId, double timeout)
        {
            if (exchangeRecorder.SaveExchange(storage, 0x31, new byte[] { (byte)messageId }, new byte[] { (byte)messageId }, true) == false)
                return false;
            IScriptableExchangeData exchangeData = (IScriptableExchangeData)storage.get_Items(storage.count - 1);
            exchangeData.SetScriptEventByName(LookupString(5318), string.Concat(LookupString(7482), timeout, LookupString(6024)));
            return true;
        }
    }
}
