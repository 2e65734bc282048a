/*
 * Re-reads the bad-block markers from flash and checks that they match the bad-block list held in
 * SpiParameters. Nothing happens when the bad-block mapping selection is None. Otherwise the
 * markers are read three times with the same command, and the three lists must agree in length and
 * in every entry. Entries at or above BlockCount are then dropped, and what remains must equal
 * BadBlockList in length and order. Any failed read or difference throws a ViperException with
 * OperationError.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoFoundation;
using static AlgoSpiNand.BaseAlgo;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoBase.StdOperations
{
    [Serializable]
    public class ReCheckBadBlockMarker : IRun
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api;
        private SpiParameters _parms;

        public bool Optional => false;
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name => "Check Bad Block Marker";

        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        private bool _enabled = true;


        public ReCheckBadBlockMarker(IAlgoApi api, SpiParameters parameters)
        {
            _api = api;
            _parms = parameters;
            Enabled = true;
        }

        public void Run()
        {
            // When the mapping selection is None the whole check is skipped, and Run returns
            // without touching the device.
            if (_parms.Ref.BbMappingSelection != BadBlockMethodTypes.None)
            {
                _api.ResetCommandInterface();
                Logger.Info($"Dut:{_parms.DutId} - Re-Checking Bad Block Marker... Offset:{_parms.Ref.BadBlockMarkerOffset}");


                // Only the marker offset comes from the parameters; every other value of this read
                // command is fixed.
                SQspiCommandParameters readBbMarker = new SQspiCommandParameters(
                    "Check BB Marker", 0x313, 8, Cmd0.OneByte1BitAddr3Bytes1Bit, Cmd1.OneByte1BitAddr2Bytes1Bit, DummyBytes.Dummy1ByteWidth1Bit, DataTransferWidth.OneBit, 0x9000100, 0xC00F, _parms.Ref.BadBlockMarkerOffset);

                spiApiResponse resp;


                // Read Bad Block Marker from flash
                resp = _api.ReadBbMarker(readBbMarker, (uint)_parms.BlockCount, (uint)_parms.PageCount, out var badBlockList1);
                if (resp.Fail)
                    throw new ViperException(ErrorCodes.OperationError, $"Failed to read BB Marker - {resp.ResponseString} !!! ");

                // Read Bad Block Marker from flash a second time to make sure it is consistent
                resp = _api.ReadBbMarker(readBbMarker, (uint)_parms.BlockCount, (uint)_parms.PageCount, out var badBlockList2);
                if (resp.Fail)
                    throw new ViperException(ErrorCodes.OperationError, "Failed to read BB Marker !!! ");

                // Read Bad Block Marker from flash a third time to make sure it is consistent
                resp = _api.ReadBbMarker(readBbMarker, (uint)_parms.BlockCount, (uint)_parms.PageCount, out var badBlockList3);
                if (resp.Fail)
                    throw new ViperException(ErrorCodes.OperationError, "Failed to read BB Marker !!! ");

                // Check that the three reads agree
                if ((badBlockList1.Length != badBlockList2.Length) || (badBlockList1.Length != badBlockList3.Length))
                    throw new ViperException(ErrorCodes.OperationError, "BB Marker reads are inconsistent in length !!! ");

                // Entries are compared by position, so all three reads must return the same order.
                // The lengths were already found equal, so indexing all three lists stays in
                // range.
                for (int i = 0; i < badBlockList1.Length; i++)
                {
                    if (badBlockList1[i] != badBlockList2[i] || badBlockList1[i] != badBlockList3[i])
                        throw new ViperException(ErrorCodes.OperationError, $"BB Marker reads are inconsistent at Block {i} !!! ");
                }

                // Get rid of bad blocks discovered in reserved space...
                var badBlocks = badBlockList1.Where(b => b < (uint)_parms.BlockCount).ToArray();
                // compare verified bad block list with original list of bad blocks
                if (badBlocks.Length != _parms.BadBlockList.Length)
                    throw new ViperException(ErrorCodes.OperationError,
                        "BB Marker reads before and after are inconsistent in length !!! ");

                // The comparison is by position, so the same bad blocks in another order are
                // reported as a mismatch at the first index that differs.
                for (int i = 0; i < badBlocks.Length; i++)
                {
                    if (badBlocks[i] != _parms.BadBlockList[i])
                        throw new ViperException(ErrorCodes.OperationError, 
                            $"BB Marker reads before and after are inconsistent at Block {i} !!! ");
                }
            }
        }

        /// <summary>
        /// Validate and Test return false, and the data and message members return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false; // Test operation not yet supported
        }

        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
