/*
 * Records diagnostic request/response pairs as KWP2000 packet exchanges in an exchange storage.
 * BuildExchangeData makes a request packet from the fixed packet type, the SID and the optional
 * additional-length flag, then derives the response from that request. SaveExchange and
 * SaveExchangeWithMask store the result either directly or inside a scriptable container. Static
 * helpers do each property write by casting to the packet or storage interface.
 */
using CarExchangeStorageLib;

namespace CarExchange.Kwp2000Packets;

internal class Kwp2000ExchangeRecorder : IExchangeRecorder
{
	private KWP2000Packet_PacketType packetType;

	/// <summary>
	/// Stays false when the one-argument constructor is used.
	/// </summary>
	private bool useAdditionalLength;

	public Kwp2000ExchangeRecorder(KWP2000Packet_PacketType packetType)
	{
		this.packetType = packetType;
	}

	public Kwp2000ExchangeRecorder(KWP2000Packet_PacketType packetType, bool useAdditionalLength)
	{
		this.packetType = packetType;
		this.useAdditionalLength = useAdditionalLength;
	}

	public bool SaveExchange(IExchangeStorage storage, byte sid, byte[] requestData, byte[] responseData, bool scriptable)
	{
		return SaveExchangeWithMask(storage, sid, requestData, responseData, null, scriptable);
	}

	/// <summary>
	/// With scriptable true the built exchange is placed into a new scriptable container through
	/// SetExchangeData and the container is stored; otherwise the exchange is stored directly. Both
	/// paths return true.
	/// </summary>
	public bool SaveExchangeWithMask(IExchangeStorage storage, byte sid, byte[] requestData, byte[] responseData, byte[] verificationMask, bool scriptable)
	{
		if (scriptable)
		{
			CoScriptableExchangeData scriptableData = new CoScriptableExchangeDataClass();
			SetExchangeData(scriptableData, BuildExchangeData(sid, requestData, responseData, verificationMask));
			AddExchangeItem(storage, scriptableData);
		}
		else
		{
			AddExchangeItem(storage, BuildExchangeData(sid, requestData, responseData, verificationMask));
		}
		return true;
	}

	/// <summary>
	/// Adds a scriptable container with no exchange data, giving an empty placeholder entry.
	/// </summary>
	public bool SaveEmptyExchange(IExchangeStorage storage)
	{
		CoScriptableExchangeData scriptableData = new CoScriptableExchangeDataClass();
		AddExchangeItem(storage, scriptableData);
		return true;
	}

	public IExchangeData BuildExchangeData(byte sid, byte[] requestData, byte[] responseData, byte[] verificationMask)
	{
		CoExchangeData exchangeData = new CoExchangeDataClass();
		CoKWP2000Packet request = new CoKWP2000PacketClass();
		SetKwp2000Type(request, packetType);
		SetSid(request, sid);
		// Only a true flag is written, so when it is false the packet keeps its own default for
		// UseAdditionalLength.
		if (useAdditionalLength)
		{
			request.UseAdditionalLength = true;
		}
		// A null requestData leaves the exchange without a request, though the request packet is
		// still built and used below.
		if (requestData != null)
		{
			SetData(request, requestData);
			SetRequest(exchangeData, request);
		}
		if (responseData != null)
		{
			// The response is derived from the fully configured request, so the SID and type must
			// be set on the request first.
			CoKWP2000Packet response = (CoKWP2000Packet)CreatePositiveResponse(request);
			SetData(response, responseData);
			if (verificationMask != null)
			{
				SetDataVerificationMask(response, verificationMask);
			}
			SetResponse(exchangeData, response);
		}
		return exchangeData;
	}

	/// <summary>
	/// The casts from object throw InvalidCastException if an argument does not implement the
	/// expected interface.
	/// </summary>
	internal static void AddExchangeItem(object storage, object exchangeData)
	{
		((IExchangeStorage)storage).AddItem((IExchangeData)exchangeData);
	}

	internal static void SetExchangeData(object scriptableData, object exchangeData)
	{
		((IScriptableExchangeData)scriptableData).exchangeData = (IExchangeData)exchangeData;
	}

	internal static void SetKwp2000Type(object packet, KWP2000Packet_PacketType type)
	{
		((IKWP2000Packet)packet).KWP2000Type = type;
	}

	internal static void SetSid(object packet, byte sid)
	{
		((IKWP2000Packet)packet).SID = sid;
	}

	internal static void SetData(object packet, object data)
	{
		((IKWP2000Packet)packet).data = data;
	}

	internal static void SetRequest(object exchangeData, object packet)
	{
		((IGeneralExchangeData)exchangeData).Request = (IPacket)packet;
	}

	internal static object CreatePositiveResponse(object packet)
	{
		return ((IKWP2000Packet)packet).CreateEmptyPositiveResponse();
	}

	internal static void SetDataVerificationMask(object packet, object mask)
	{
		((IKWP2000Packet)packet).IsEqualOption_DataVerificationMask = mask;
	}

	internal static void SetResponse(object exchangeData, object packet)
	{
		((IGeneralExchangeData)exchangeData).Response = (IPacket)packet;
	}
}
