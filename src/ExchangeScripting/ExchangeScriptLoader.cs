/*
 * Wraps a script in a new exchange data object and adds that object to the storage.
 */
using CarExchangeStorageLib;

namespace ExchangeScripting
{
    class ExchangeScriptLoader
    {
        public bool ExportScriptToStorage(IExchangeStorage storage, string script)
        {
            CoScriptableExchangeData data = new CoScriptableExchangeDataClass();
            if (!string.IsNullOrEmpty(script))
                data.SetScriptEventByName(StringTable.StringTable.Resolve(5318), script);
            // The item is added, and true returned, even when no script was set.
            storage.AddItem(data);
            return true;
        }
    }
}
