// Stand-in for the maker's COM library DiscoAPILib (the Disco adapter device) and for the
// Senselock dongle utility, neither of which is available here. A plain stand-in: the adapter is
// present and reports a serial number. The dongle licence check always refuses: there is no key,
// setting or switch that passes it.
namespace DiscoAPILib
{
    public enum DeviceOpenMode { dmOBD1 }

    public enum DeviceUpdateMode { dmNoUpdate }

    public interface IDevice
    {
        bool InitEx(ref string adapter, ref string appData, DeviceOpenMode openMode, DeviceUpdateMode updateMode);
        object GetSerialNumber();
        void Close();
    }

    public class CoDiscoAPIClass : IDevice
    {
        private string adapterName;

        public bool InitEx(ref string adapter, ref string appData, DeviceOpenMode openMode, DeviceUpdateMode updateMode)
        {
            adapterName = adapter;
            return !string.IsNullOrEmpty(adapter);
        }

        public object GetSerialNumber()
        {
            return System.Text.Encoding.ASCII.GetBytes(adapterName ?? "");
        }

        public void Close()
        {
            adapterName = null;
        }
    }

    public class CoSenselockUtilityClass
    {
        public bool CheckSerialNumber(byte[] serialNumber)
        {
            return false;
        }

        public void Close()
        {
        }
    }
}
