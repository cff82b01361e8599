using RallaRix;
using System;

namespace EcuProtocol4
{
  // AMT VAZ: the layout and sequences of its repair variant, EcuProtocol3.AmtVazEcuProtocol.
  internal class AmtVazEcuHelper : EcuProtocol3.AmtVazEcuProtocol
  {
    public AmtVazEcuHelper(RallaRix.ECUHelper.ECUType e)
      : base(e)
    {
      if (e == RallaRix.ECUHelper.ECUType.AMT_VAZ)
        return;
      this.FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
      throw new Exception(StringTable.StringTable.Resolve(30));
    }
  }
}
