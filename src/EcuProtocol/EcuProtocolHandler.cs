using System;
using RallaRix;

namespace EcuProtocol
{
    // Sirius D3x/D4x: the layout and sequences of its repair variant, SiriusEcu.SiriusEcuProtocol.
    internal class EcuProtocolHandler : SiriusEcu.SiriusEcuProtocol
    {
        public EcuProtocolHandler(ECUHelper.ECUType e)
            : base(e)
        {
            if (e != ECUHelper.ECUType.SiriusD3xorD4x)
            {
                FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
                throw new Exception(global::StringTable.StringTable.Resolve(30));
            }
        }
    }
}
