/*
 * Turns a memory image for one ECU type into a recorded sequence of diagnostic exchanges that
 * erase, rewrite and then reset the ECU's flash. GenerateWriteSequence sends the supported type on
 * to GenerateM798WriteSequence, which checks the image, asks the user whether to write every area
 * and then builds the steps in the storage list. Each area pass erases first, then writes, and
 * both go through the shared exchangeRecorder. GetAreaId accepts only four fixed address ranges,
 * so any other range makes the erase or write fail and stops the whole sequence.
 */
using CarExchangeStorageLib;
using RallaRix;
using RallaRix.Properties;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace EcuIso15765Writer
{
    class Iso15765WriteHelper : ECUHelper
    {
        /// <summary>
        /// Set in the constructor for physical diagnostic addressing and shared by every erase,
        /// write and reset step recorded on this instance.
        /// </summary>
        CarExchange.IsoTpPackets.IsoTpExchangeRecorder exchangeRecorder = null;

        public Iso15765WriteHelper(ECUType e)
            : base(e)
        {
            exchangeRecorder = new CarExchange.IsoTpPackets.IsoTpExchangeRecorder(
                CarExchangeStorageLib.ISOTPPacket_PacketType.Diagnostic_Physical,
                CarExchangeStorageLib.ISOTPPacket_TargetAddressType.Diagnstic_Physical
                );

            // The recorder is already built before the type check, so an unsupported type still
            // raises the error event before the exception is thrown.
            switch (e)
            {
                case ECUType.M7_9_8:
                    // Supported type. No further action needed.
                    break;
                default:
                    // Incorrect ECUType.
                    this.FireOnError(new ErrorEventArgs(ErrorEventArgs.ErrorType.GeneralError, ""));
                    throw new Exception(StringTable.StringTable.Resolve(30));
            }
        }

        // Supported functions on this memory image.
        public override ECUFunctions[] ecuFunctions
        {
            get
            {
                // Only writing is offered; no read or other function appears in this array.
                ECUFunctions[] supportedFunctions = new ECUFunctions[1];
                supportedFunctions[0] = ECUFunctions.Write;
                return supportedFunctions;
            }
        }

        public override string GetProtocolData()
        {
            return Resources.M798_ISO15765_Settings;
        }

        public override bool GenerateWriteSequence(ref List<IExchangeStorage> vCanStorage, byte[] flasherData, object file)
        {
            if (vCanStorage == null)
                return false;

            bool sequenceBuilt = false;

            // ecuType has been checked in the constructor, so the default branch is reached only
            // if that field changes later.
            switch (ecuType)
            {
                case ECUHelper.ECUType.M7_9_8:
                    {
                        sequenceBuilt = GenerateM798WriteSequence(ref vCanStorage, flasherData);
                        break;
                    }
                default:
                    {
                        return false;
                    }
            }

            return sequenceBuilt;
        }

        bool GenerateM798WriteSequence(ref List<IExchangeStorage> storage, byte[] flasherData)
        {
            if (storage == null)
                return false;

            // check the length of flasherData.
            // We expect it to be 0xD0000 long.
            if (0xD0000 != flasherData.Length)
            {
                MessageBox.Show(StringTable.StringTable.Resolve(8230), StringTable.StringTable.Resolve(7270));
                return false;
            }

            bool firstAreaHasData = false;

            // Scans image bytes 0 through 32766; any byte other than 0xFF counts as data in the
            // first area.
            for (int s = 0; s < 32767; s++)
            {
                if (0xFF == flasherData[s])
                    continue;

                firstAreaHasData = true;
                break;
            }

            // Only when the first area holds data the user decides whether all areas are written.
            bool fullWrite = false;
            if (firstAreaHasData)
            {
                // Any answer other than Yes sets fullWrite, and when the first area is all 0xFF
                // the dialog is skipped and only the 0xA0000 area is written.
                if (MessageBox.Show(StringTable.StringTable.Resolve(7286),
                    StringTable.StringTable.Resolve(7344),
                    MessageBoxButtons.YesNo) != DialogResult.Yes)
                {
                    fullWrite = true;
                }
            }

            storage.Add(new CarExchangeStorageLib.CoExchangeStorageClass());
            // Every later step is recorded into this single storage object, in the order the calls
            // appear below.
            IExchangeStorage flashStorage = storage[0];

            if (fullWrite)
            {
                // Each image offset passed equals the ECU start address, so image bytes map one to
                // one onto ECU addresses; the highest end, 0xCFFFF, is the last byte of the
                // 0xD0000-byte image.
                if (!EraseMemoryArea(flashStorage, 0x0000, 0x7FFF, 10000))
                    return false;
                if (!WriteMemoryArea(flashStorage, 0x0000, 0x7FFF, flasherData, 0x0000, 254))
                    return false;

                if (!EraseMemoryArea(flashStorage, 0x18000, 0x9FFFF, 10000))
                    return false;
                if (!WriteMemoryArea(flashStorage, 0x18000, 0x9FFFF, flasherData, 0x18000, 254))
                    return false;
            }

            // This area is erased and written on every run, full or partial.
            if (!EraseMemoryArea(flashStorage, 0xA0000, 0xBFFFF, 10000))
                return false;
            if (!WriteMemoryArea(flashStorage, 0xA0000, 0xBFFFF, flasherData, 0xA0000, 254))
                return false;

            if (fullWrite)
            {
                if (!EraseMemoryArea(flashStorage, 0xC0000, 0xCFFFF, 10000))
                    return false;
                if (!WriteMemoryArea(flashStorage, 0xC0000, 0xCFFFF, flasherData, 0xC0000, 254))
                    return false;
            }

            // The reset is recorded only after every selected area has been written, because any
            // earlier failure returns first.
            if (!ResetEcu(flashStorage))
                return false;
            // Writing done.

            return true;
        } // GenerateM798WriteSequence

        bool EraseMemoryArea(CarExchangeStorageLib.IExchangeStorage storage, uint startAddress, uint endAddress, double wait)
        {
            UInt16 areaId = 0;
            CarExchangeStorageLib.IScriptableExchangeData tx;

            if (!GetAreaId(startAddress, endAddress, out areaId))
                return false;

            // The payload is the area id's bytes taken by GetByte with index 1 and then index 0;
            // the expected reply holds the index 1 byte alone.
            byte[] msg = new byte[] { this.GetByte(areaId, 1), this.GetByte(areaId, 0) };

            if (!exchangeRecorder.SaveExchange(storage, 0x31,
                msg, new byte[] { this.GetByte(areaId, 1) }, true))
            {
                return false;
            }

            // The exchange just saved is the last item in storage, so the wait script is attached
            // to the erase step itself.
            tx = (CarExchangeStorageLib.IScriptableExchangeData)storage.get_Items(storage.count - 1u);

            tx.SetScriptEventByName(StringTable.StringTable.Resolve(5318),
                StringTable.StringTable.Resolve(7482)
                + wait.ToString()
                + StringTable.StringTable.Resolve(6024));

            return true;
        }

        bool WriteMemoryArea(CarExchangeStorageLib.IExchangeStorage storage, uint startAddress, uint endAddress, byte[] binary, uint binaryOffset, uint maxBlockLength)
        {
            // Inclusive range length, for example 0x0000 to 0x7FFF gives 32768 bytes.
            uint bytesExpected = endAddress - startAddress + 1;
            int currentByte = 0;
            ushort areaId = 0;

            if (!GetAreaId(startAddress, endAddress, out areaId))
                return false; // invalid addresses?

            // Block length must lie between 1 and 254, so each 0x36 payload holds at most 254
            // bytes.
            if ((0 == maxBlockLength) || (254 < maxBlockLength))
                return false;

            // The request carries three address bytes, a zero byte and three length bytes; 0xFE is
            // the reply recorded for it.
            if (!exchangeRecorder.SaveExchange(storage, 0x34,
                                new byte[] {
                GetByte(startAddress, 2), GetByte(startAddress, 1), GetByte(startAddress, 0),
                0,
                GetByte(bytesExpected, 2), GetByte(bytesExpected, 1), GetByte(bytesExpected, 0) }, new byte[] { 0xfe }, false))
            {
                return false;
            }

            while (currentByte < bytesExpected)
            {
                // The last block holds the remainder: 32768 bytes in 254-byte blocks gives 129
                // full blocks (32766 bytes) and one of 2 bytes, and 0x18000 to 0x9FFFF (557056
                // bytes) gives 2193 full blocks and one of 34.
                uint blockLength = bytesExpected - (uint)currentByte;
                if (blockLength > maxBlockLength)
                    blockLength = maxBlockLength;

                byte[] blockData = new byte[blockLength];

                Array.Copy(binary, currentByte + binaryOffset, blockData, 0, blockLength);

                if (!exchangeRecorder.SaveExchange(storage, 0x36, blockData, new byte[0], false))
                    return false;

                currentByte += (int)blockLength;
            }

            // An empty 0x37 exchange closes the transfer after the last data block.
            if (!exchangeRecorder.SaveExchange(storage, 0x37, new byte[0], new byte[0], false))
                return false;

            return true;
        }

        bool ResetEcu(CarExchangeStorageLib.IExchangeStorage storage)
        {
            // Service 0x11 with sub-value 1; nothing is recorded as its expected reply.
            if (!exchangeRecorder.SaveExchange(storage, 0x11, new byte[] { 1 }, new byte[] {}, false))
                return false;
            return true;
        }

        bool GetAreaId(uint startAddress, uint endAddress, out UInt16 areaId)
        {
            areaId = 0;

            // Only these exact start and end pairs are accepted; a range that overlaps one of them
            // or lies inside it is still rejected.
            if ((0x0 == startAddress) && (0x7FFF == endAddress))
                areaId = 0;
            else if ((0x18000 == startAddress) && (0x9FFFF == endAddress))
                areaId = 1;
            else if ((0xC0000 == startAddress) && (0xCFFFF == endAddress))
                areaId = 2;
            else if ((0xA0000 == startAddress) && (0xBFFFF == endAddress))
                areaId = 256;
            else
                return false;

            return true;
        }
    } // Iso15765WriteHelper
}
