/*
 * Reads whole NAND blocks from the device into the slices the framework supplies. BeginRange
 * records the region and the byte offset of the first slice. Read is then called for each
 * multi-slice and passes its block offset, block count and data buffer to the API read, together
 * with the stored read command, bad-block mapping and NAND layout. A failed read is raised as a
 * ViperException naming the DUT and slice offset. Each step is traced in the log.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Debug = System.Diagnostics.Debug;
using ViperExceptions;

namespace AlgoBase.StdOperations
{
    [Serializable]
    public class FlashReadOperation : IProduceDataV3
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoApi _api;
        private SpiParameters _parms;
        private IMemoryRegion _currentRegion;
        private uint _startOffset;
        private long _blockSize;
        private readonly SQspiCommandParameters _readCommand;
        private readonly string _regionName;

        public FlashReadOperation(IAlgoApi api, SpiParameters parameters, long spareSize, SQspiCommandParameters readCommand, string regionName)
        {
            _api = api;
            _parms = parameters;
            _readCommand = readCommand;
            _regionName = regionName;

            // The block size includes the spare bytes of every page, so slices count whole blocks
            // with their spare area, the same as in the blank check.
            _blockSize = (parameters.PageSize + spareSize) * parameters.PageCount;
            Enabled = true;
            Logger.Info("  ****   {0} FlashReadOperation **** : Block Count: 0x{1:X}, Spare 0x{2:X}, Block Size: 0x{3:X} ", _parms.DutId, _parms.BlockCount, spareSize, _blockSize);
        }

        public void Read(IMultiSlice dataSlice)
        {
            Logger.Info("   DUT{0}  ****   {1} Read **** - Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X} ", _parms.DutId, _regionName, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

            spiApiResponse resp;
            uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // The API reads consecutive physical blocks from dataSlice.SliceOffset and does not
            // apply BadBlockMapping: a raw read, as the drivers' FootNotes say.
            resp = _api.ReadData(_readCommand, _parms.BadBlockMapping, (uint)dataSlice.SliceOffset, (uint)dataSlice.NumberOfSlices, (uint)_parms.PageCount, dataSlice.Data, nandLayout);
            // A failed read is raised with the NoMemDevice code, and the slice offset is given in
            // hex.
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.NoMemDevice,
                    $"Read: DUT{_parms.DutId} Read Error at SliceOffset: 0x{dataSlice.SliceOffset:X} - {resp.ResponseString}");
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            _currentRegion = region;

            // Converts the first slice index to a byte offset: slice 3 with 135168-byte blocks
            // starts at 405504. The value goes into the log line below.
            _startOffset = (uint)(startSliceIndex * _blockSize);

            Logger.Info("  ****   {0} Read - BeginRange**** : DUT{1} Read @ 0x{2:X} - Block Size: 0x{3:X} ", _regionName, _parms.DutId, _startOffset, _blockSize);
        }

        public void EndRange()
        {
        }
        public void EndRange(int[] rangeCrc)
        {
        }

        /// <summary>
        /// Setting SliceSize changes the block size that later BeginRange calls use for their
        /// offset.
        /// </summary>
        public long SliceSize
        {
            get => _blockSize;
            set => _blockSize = value;
        }

        /// <summary>
        /// As in the other operations, Validate and Test report false, and Get and Put return null.
        /// </summary>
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
            return false; // Test operation not yet supported
        }

        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
