using System;
using System.Collections.Generic;
using CarAPILib;
using CarExchangeStorageLib;

namespace RallaRix
{
    public abstract class ECUHelper
    {
        public enum ECUType
        {
            GROUP_M_opE_17_9_7_op1,
            ME17_9_7_VAZ,
            ME17_9_7_UAZ_M_E3,
            ME17_9_7_UAZ_ME_E3,
            ME17_9_7_UAZ_M_ME_E4,
            ME17_9_7_Repair,
            ME17_9_71,
            GROUP_M_opE_7_9_7_opP,
            M7_9_7,
            M7_9_7_P,
            MopE7_9_7_Repair,
            ME7_9_7,
            M7_9_7_P_Repair,
            GROUP_MSE,
            MSE3_0,
            MSE3_0_Repair,
            GROUP_ME28,
            ME28,
            ME28_Repair,
            GROUP_ME744,
            ME744_Repair,
            GROUP_EMS31xx,
            EMS3120,
            EMS3125,
            EMS3132,
            GROUP_M_opG_7_9_8,
            M7_9_8,
            M7_9_8_Repair,
            GROUP_M74_op5_opCAN,
            M74_orCAN,
            M74_5,
            M74_5_CAN,
            M74_5_Repair,
            GROUP_M75_opCAN,
            M75,
            M75_CAN,
            M75_Repair,
            GROUP_Mikas12,
            Mikas12,
            Mikas12_Repair,
            GROUP_M86,
            M86_OBD_NoProtect,
            M86_NoProtect,
            M86_Protect,
            M86_Protect_Repair,
            GROUP_Delphi,
            Delphi_MR140,
            Delphi_HV240,
            Delphi_MR140_Repair,
            Delphi_HV240_Repair,
            Delphi_MT05_opdot2,
            MT80_Repair,
            GROUP_Siemens,
            Simos7_1_Repair,
            Simos7_1or9_1,
            SiriusD3xorD4x,
            SiriusD3xorD4x_Repair,
            GROUP_AMT_VAZ,
            AMT_VAZ,
            AMT_VAZ_Repair,
        }

        public enum ECUFunctions
        {
            Read,
            Write,
            Utilities
        }

        protected ICarAPI api;

        protected readonly ECUType ecuType;

        protected ECUHelper(ECUType e)
        {
            ecuType = e;
        }

        public event EventHandler<ErrorEventArgs> Error;

        public abstract ECUFunctions[] ecuFunctions { get; }

        public abstract string GetProtocolData();

        public virtual bool OnProtocolLoaded()
        {
            return true;
        }

        public virtual bool OnECUConnected(out string message)
        {
            message = null;
            return true;
        }

        public virtual bool GenerateReadSequence(ref List<IExchangeStorage> sequences, object fileName)
        {
            return false;
        }

        public virtual bool GenerateWriteSequence(ref List<IExchangeStorage> sequences, byte[] data, object fileName)
        {
            return false;
        }

        public virtual bool GenerateUtilitiesSequence(ref List<IExchangeStorage> sequences, object fileName)
        {
            return false;
        }

        // Keeps the adapter, loads this ECU's protocol settings into it and lets the helper prepare the protocol.
        public bool ConnectDevice(ICarAPI carApi)
        {
            api = carApi;
            if (!api.protocolManager.LoadProtocol(GetProtocolData()))
            {
                return false;
            }
            return OnProtocolLoaded();
        }

        public byte GetByte(uint value, int index)
        {
            return (byte)(value >> (8 * index));
        }

        public void FireOnError(ErrorEventArgs e)
        {
            Error?.Invoke(this, e);
        }
    }
}
