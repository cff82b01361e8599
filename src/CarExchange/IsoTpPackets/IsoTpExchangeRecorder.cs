/*
 * Records diagnostic request/response pairs as ISO-TP packet exchanges in an exchange storage.
 * SaveExchange and SaveExchangeWithMask call BuildExchangeData, which makes a request packet from
 * the packet type, address type and any addresses set through the properties, then derives the
 * response from that request. The result goes into storage either as is or wrapped in a scriptable
 * container. Set the addresses before saving, because each build reads them.
 */
using CarExchangeStorageLib;

namespace CarExchange.IsoTpPackets;

internal class IsoTpExchangeRecorder : IExchangeRecorder
{
	/// <summary>
	/// Packet type and target address type are fixed by the constructor and applied to every
	/// request this recorder builds.
	/// </summary>
	private ISOTPPacket_PacketType packetType;

	private ISOTPPacket_TargetAddressType targetAddressType;

	private ushort targetAddress;

	/// <summary>
	/// Records whether TargetAddress was ever assigned, so an address of 0 that was set on purpose
	/// is still written to packets, while an unassigned one leaves the packet's own value
	/// untouched.
	/// </summary>
	private bool targetAddressSet;

	public ushort sourceAddress;

	private bool sourceAddressSet;

	public IsoTpExchangeRecorder(ISOTPPacket_PacketType packetType, ISOTPPacket_TargetAddressType targetAddressType)
	{
		this.packetType = packetType;
		this.targetAddressType = targetAddressType;
	}

	public ushort TargetAddress
	{
		get
		{
			return targetAddress;
		}
		set
		{
			targetAddress = value;
			targetAddressSet = true;
		}
	}

	public ushort SourceAddress
	{
		get
		{
			return sourceAddress;
		}
		set
		{
			sourceAddress = value;
			sourceAddressSet = true;
		}
	}

	public bool SaveExchange(IExchangeStorage storage, byte sid, byte[] requestData, byte[] responseData, bool scriptable)
	{
		return SaveExchangeWithMask(storage, sid, requestData, responseData, null, scriptable);
	}

	/// <summary>
	/// With scriptable true the built exchange is wrapped in a scriptable container before storing;
	/// otherwise it is stored directly. Every path returns true.
	/// </summary>
	public bool SaveExchangeWithMask(IExchangeStorage storage, byte sid, byte[] requestData, byte[] responseData, byte[] verificationMask, bool scriptable)
	{
		if (scriptable)
		{
			CoScriptableExchangeData scriptableData = new CoScriptableExchangeDataClass();
			scriptableData.exchangeData = BuildExchangeData(sid, requestData, responseData, verificationMask);
			AddExchangeItem(storage, scriptableData);
		}
		else
		{
			AddExchangeItem(storage, BuildExchangeData(sid, requestData, responseData, verificationMask));
		}
		return true;
	}

	/// <summary>
	/// Stores a scriptable container with no exchange data attached, as a placeholder entry.
	/// </summary>
	public bool SaveEmptyExchange(IExchangeStorage storage)
	{
		CoScriptableExchangeData scriptableData = new CoScriptableExchangeDataClass();
		storage.AddItem(scriptableData);
		return true;
	}

	/// <summary>
	/// Request data and response data are handled separately, so either may be null. For example,
	/// requestData null with responseData { 0x01 } gives an exchange with only a response. That
	/// response is still made from the configured request.
	/// </summary>
	public IExchangeData BuildExchangeData(byte sid, byte[] requestData, byte[] responseData, byte[] verificationMask)
	{
		CoExchangeData exchangeData = new CoExchangeDataClass();
		CoISOTPPacket request = new CoISOTPPacketClass();
		SetIsoTpPacketType(request, packetType);
		request.TargetAddressType = targetAddressType;
		if (targetAddressSet)
		{
			request.TargetAddress = targetAddress;
		}
		if (sourceAddressSet)
		{
			request.SourceAddress = sourceAddress;
		}
		request.SID = sid;
		if (requestData != null)
		{
			SetData(request, requestData);
			SetRequest(exchangeData, request);
		}
		if (responseData != null)
		{
			// The response is created only after the request's type, addresses and SID are set,
			// and this happens even when the request itself was not attached.
			CoISOTPPacket response = (CoISOTPPacket)CreatePositiveResponse(request);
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
	/// These helpers take object and cast to the interface, so an argument that does not implement
	/// it throws InvalidCastException.
	/// </summary>
	internal static void AddExchangeItem(object storage, object exchangeData)
	{
		((IExchangeStorage)storage).AddItem((IExchangeData)exchangeData);
	}

	internal static void SetIsoTpPacketType(object packet, ISOTPPacket_PacketType type)
	{
		((IISOTPPacket)packet).ISOTPPacketType = type;
	}

	internal static void SetData(object packet, object data)
	{
		((IISOTPPacket)packet).data = data;
	}

	internal static void SetRequest(object exchangeData, object packet)
	{
		((IGeneralExchangeData)exchangeData).Request = (IPacket)packet;
	}

	internal static object CreatePositiveResponse(object packet)
	{
		return ((IISOTPPacket)packet).CreateEmptyPositiveResponse();
	}

	internal static void SetDataVerificationMask(object packet, object mask)
	{
		((IISOTPPacket)packet).IsEqualOption_DataVerificationMask = mask;
	}

	internal static void SetResponse(object exchangeData, object packet)
	{
		((IGeneralExchangeData)exchangeData).Response = (IPacket)packet;
	}
}
