/*
 * Reads die 2 into the slice buffers supplied by the caller. BeginRange records the region and the
 * byte start of the range, logs them, and selects die 2 with a one-byte command. Each Read call
 * then asks the controller to fill dataSlice.Data from the blocks listed in BadBlockMapping2,
 * starting at the slice offset. Only the EndRange overload that takes CRCs is accepted, and it
 * does nothing.
 */
using System;
using System.Collections.ObjectModel;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace ObroRel.W25M
{
    /// <summary>
    /// Reads die 2 block by block through BadBlockMapping2 into the slice buffer.
    /// </summary>
    [Serializable]
    public class FlashReadOperationDie2 : IProduceDataV3
    {
        private IAlgoApi _api;
        private VeldeZo_AlgorithmSettings _parms;
        private IMemoryRegion? _currentRegion;
        private uint _startOffset;
        private readonly SQspiCommandParameters _readCommand;
        private readonly string _regionName;
        private long _blockSize;
        /// <summary>
        /// One logger shared by every instance of this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        public FlashReadOperationDie2(IAlgoApi api, VeldeZo_AlgorithmSettings parameters, long spareSize, SQspiCommandParameters readCommand, string regionName)
        {       
            _api = api;
            _parms = parameters;           
            _readCommand = readCommand;
            _regionName = regionName;           
            // Block length in bytes, with spareSize added to each page. For example, (2048 + 128)
            // * 64 = 139264.
            _blockSize = (parameters.PageSize + spareSize) * parameters.PageCount;
            Enabled = true;
            // Logged once per instance, with the block count, spare size and block length in hex.
            Logger.Info("  ****   {0} FlashReadOperation **** : Block Count: 0x{1:X}, Spare 0x{2:X}, Block Size: 0x{3:X} ", _parms.DutId, _parms.BlockCount, spareSize, _blockSize);

        }

        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  ****   {1} Read **** - Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X} ", _parms.DutId, _regionName, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

            // The layout setting is converted to a plain number and passed to the controller with
            // each read.
            uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);

            // The data is written straight into dataSlice.Data, which has to hold NumberOfSlices
            // full blocks including spare bytes.
            spiApiResponse apiResponse = _api.ReadData(_readCommand, _parms.BadBlockMapping2, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices, (uint)_parms.PageCount, dataSlice.Data, nandLayout);

            if (apiResponse.Fail)
            {
                throw new ViperException(ErrorCodes.W25M_ReadError, string.Format("Read: DUT{0} Read Error at SliceOffset: 0x{1:X} - {2}", _parms.DutId, dataSlice.SliceOffset, apiResponse.ResponseString));
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;
            // Byte start of the range, e.g. slice 3 of 135168-byte blocks gives 0x63000; the cast
            // to uint truncates above 4 GiB.
            _startOffset = (uint)(startSliceIndex * _blockSize);
            Logger.Info("  ****   {0} Read - BeginRange**** : DUT{1} Read @ 0x{2:X} - Block Size: 0x{3:X} ", _regionName, _parms.DutId, _startOffset, _blockSize);
            // Die 2 must be selected before Read runs; a failed select throws.
            SQspiCommandParameters selectDie2Command = new SQspiCommandParameters("Select Die 2", 0xC2, 0x01, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x06120000, 0xC00F, 0);
            spiApiResponse resp = _api.WriteCmdFifoData(selectDie2Command, 0, new byte[] {
                0x01,
            });
            if (resp.Fail) throw new ViperException(ErrorCodes.W25M_ReadError, "Failed to Select Die 2 !!! ");
        }
 

        public void EndRange()
        {
            // The parameterless overload is not supported and throws. The CRC overload below
            // returns without checking anything.
            throw new NotSupportedException();
        }

        public void EndRange(int[] rangeCrc)
        {
        }

        /// <summary>
        /// Setting SliceSize changes the block length that later BeginRange offset calculations
        /// use.
        /// </summary>
        public long SliceSize { get { return _blockSize; } set { _blockSize = value; } }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }


        public bool Optional => true;

        public bool Enabled { get; set; }

        public string Name => "Read";

        public bool ModifiesDevice => false;

        public virtual bool Test(Collection<DriverValidationError> errors)
        {

            return false;
        }
        public string Get(string msg)
        {
            return null;
        }
        public string Put(string cmd)
        {
            return null;
        }
    }
}
