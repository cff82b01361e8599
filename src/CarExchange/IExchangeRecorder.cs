using CarExchangeStorageLib;

namespace CarExchange
{
	// What the KWP2000 and the ISO-TP recorders share: a helper writes its requests through either.
	internal interface IExchangeRecorder
	{
		bool SaveExchange(IExchangeStorage storage, byte sid, byte[] requestData, byte[] responseData, bool scriptable);

		bool SaveExchangeWithMask(IExchangeStorage storage, byte sid, byte[] requestData, byte[] responseData, byte[] verificationMask, bool scriptable);

		bool SaveEmptyExchange(IExchangeStorage storage);
	}
}
