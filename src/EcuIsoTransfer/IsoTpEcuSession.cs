/*
 * Prepares write-only flashing for one ECU type. The constructor accepts only M86_OBD_NoProtect
 * and throws for any other. OnECUConnected builds an archive layout of three memory blocks the
 * first time it sees a connected api. GenerateWriteSequence checks the image file's size against
 * that layout, lets the user tick folders in a check list, and passes the marked ones to
 * AppendWriteBlocks. GenerateWriteSequence relies on archiveManager and expectedFileLength set by
 * OnECUConnected, so a connect must come first.
 */
using RallaRix.Properties;

namespace EcuIsoTransfer
{
    internal partial class IsoTpEcuSession : RallaRix.ECUHelper
    {
        private CarExchange.IsoTpPackets.IsoTpExchangeRecorder exchangeRecorder;

        private ExchangeScripting.ExchangeScriptLoader scriptLoader;

        private ArchiveStore.ArchiveManager archiveManager;

        private uint expectedFileLength;

        private uint baseAddress;

        private uint firstBlockAddress;

        private uint firstBlockLength;

        private uint secondBlockAddress;

        private uint secondBlockLength;

        private uint thirdBlockAddress;

        private uint thirdBlockLength;

        public IsoTpEcuSession(RallaRix.ECUHelper.ECUType e)
            : base(e)
        {
            // Runs first in the constructor, ahead of creating the recorder and script loader.
            InitializeRuntime();
            this.exchangeRecorder = new CarExchange.IsoTpPackets.IsoTpExchangeRecorder(default(CarExchangeStorageLib.ISOTPPacket_PacketType), default(CarExchangeStorageLib.ISOTPPacket_TargetAddressType));
            this.scriptLoader = new ExchangeScripting.ExchangeScriptLoader();
            switch (e)
            {
                // Any other ECU type fires a general error and then falls out of the switch to the
                // throw below, so only the supported type returns normally.
                default:
                    base.FireOnError(new RallaRix.ErrorEventArgs(RallaRix.ErrorEventArgs.ErrorType.GeneralError, ""));
                    break;
                case RallaRix.ECUHelper.ECUType.M86_OBD_NoProtect:
                    return;
            }
            throw new System.Exception(StringTable.StringTable.Resolve(30));
        }

        public override RallaRix.ECUHelper.ECUFunctions[] ecuFunctions
        {
            get
            {
                // Only writing is offered, and each read of the property returns a new array.
                return new RallaRix.ECUHelper.ECUFunctions[] { RallaRix.ECUHelper.ECUFunctions.Write };
            }
        }

        public override string GetProtocolData()
        {
            return global::RallaRix.Properties.Resources.M86_NoProtect_ISO15765_Settings;
        }

        public override bool OnECUConnected(out string sErrorMessage)
        {
            sErrorMessage = null;
            // Without an api no layout is built and the method reports failure.
            if (this.api == null)
            {
                return false;
            }
            // The layout is built only once, and later connects reuse it unchanged.
            if (archiveManager != null)
            {
                return true;
            }
            // Each block's file offset is its address minus baseAddress: 4608 for the first, 65536
            // for the second and 327680 for the third. The third block ends at 327680 + 786432 =
            // 1114112, which equals expectedFileLength, so the last block reaches exactly to the
            // end of the image.
            expectedFileLength = 1114112u;
            baseAddress = 12582912u;
            firstBlockAddress = 12587520u;
            firstBlockLength = 128u;
            secondBlockAddress = 12648448u;
            secondBlockLength = 196608u;
            thirdBlockAddress = 12910592u;
            thirdBlockLength = 786432u;
            archiveManager = new ArchiveStore.ArchiveManager();
            archiveManager.AddEntry(StringTable.StringTable.Resolve(64));
            archiveManager.AddFolder(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(78), true, true, StringTable.StringTable.Resolve(92));
            archiveManager.WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(7758), firstBlockAddress, firstBlockLength, firstBlockAddress - baseAddress);
            archiveManager.WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(7774), secondBlockAddress, secondBlockLength, secondBlockAddress - baseAddress);
            archiveManager.WriteBlock(StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(64), StringTable.StringTable.Resolve(7790), thirdBlockAddress, thirdBlockLength, thirdBlockAddress - baseAddress);
            return true;
        }

        public override bool GenerateWriteSequence(ref System.Collections.Generic.List<CarExchangeStorageLib.IExchangeStorage> esData, byte[] fileData, object imagePath)
        {
            if (esData == null)
            {
                return false;
            }
            // The cast requires imagePath to be a string path, and the size is read from disk
            // rather than from fileData.
            long fileLength = new System.IO.FileInfo((string)imagePath).Length;
            archiveManager.ApplyFlags(false, false);
            // A file of any other size is refused with a message showing the expected length, and
            // nothing is added to esData.
            if (fileLength != expectedFileLength)
            {
                System.Windows.Forms.MessageBox.Show(string.Format(StringTable.StringTable.Resolve(7806), expectedFileLength));
                return false;
            }
            archiveManager.SetFolderFlags(StringTable.StringTable.Resolve(64), true, true);
            bool hasDetails = false;
            uint[] selectedIndexes = null;
            // CollectNames fills hasDetails and selectedIndexes through ref. When details exist,
            // the list shows two columns split 70/30 instead of one at 100.
            string[] names = archiveManager.CollectNames(ref hasDetails, ref selectedIndexes);
            uint[] columnWidths = new uint[1] { 100u };
            if (hasDetails)
            {
                columnWidths = new uint[2] { 70u, 30u };
            }
            ScriptAPILib.CoScriptUtilities coScriptUtilities = new ScriptAPILib.CoScriptUtilitiesClass();
            string selection = coScriptUtilities.ShowCheckList(StringTable.StringTable.Resolve(1832), StringTable.StringTable.Resolve(1878), columnWidths, names, selectedIndexes, true, StringTable.StringTable.Resolve(348));
            // An empty or null selection returns true without adding any write blocks.
            if (string.IsNullOrEmpty(selection))
            {
                return true;
            }
            // The check list returns the chosen names joined by '|', and they are split back out
            // before the matching folders are marked.
            archiveManager.MarkSelectedFolders(selection.Split('|'));
            return AppendWriteBlocks(ref esData, archiveManager, (string)imagePath, StringTable.StringTable.Resolve(64), 128u, 256u);
        }

        internal static void InitializeRuntime()
        {
            Bootstrap.Bootstrapper.Start();
        }
    }
}
