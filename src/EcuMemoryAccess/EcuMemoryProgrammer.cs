using System;
using System.Runtime.CompilerServices;
using ArchiveStore;

namespace EcuMemoryAccess
{
    /// <summary>
    /// Repair by script of the Bosch ME17.9.7 and the Delphi MT80: the sequences of EcuRepairScripts.ScriptedEcuProtocol;
    /// the ME17.9.7 registers the flash layout that EcuProtocolDriver.Me17ProtocolHandler writes.
    /// </summary>
    internal class EcuMemoryProgrammer : EcuRepairScripts.ScriptedEcuProtocol
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public EcuMemoryProgrammer(ECUType e)
            : base(e)
        {
            switch (e)
            {
                case ECUType.ME17_9_7_Repair:
                case ECUType.MT80_Repair:
                    return;

                default:
                    FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
                    throw new Exception(LookupString(30));
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool OnECUConnected(out string unsupportedMessage)
        {
            if (ecuType != ECUType.ME17_9_7_Repair || null == api || this.archive != null)
            {
                return base.OnECUConnected(out unsupportedMessage);
            }

            unsupportedMessage = null;
            this.archive = new ArchiveManager();
            archive.AddEntry(LookupString(64));
            archive.AddFolder(LookupString(64), LookupString(64), LookupString(78), true, true, LookupString(92));
            archive.WriteBlock(LookupString(64), LookupString(64), LookupString(8956), 0xA0000000, 0x8000, 0);
            archive.WriteBlock(LookupString(64), LookupString(64), LookupString(12002), 0xA0020000, 0x20000, 0x20000);
            archive.WriteBlock(LookupString(64), LookupString(64), LookupString(7758), 0xA0040000, 0xC0000, 0x40000);

            return true;
        }

        private static string LookupString(int index)
        {
            return StringTable.StringTable.Resolve(index);
        }
    }
}
