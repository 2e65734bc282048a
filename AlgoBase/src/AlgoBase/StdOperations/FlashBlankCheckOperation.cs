/*
 * Checks that NAND blocks are erased by streaming a block-sized buffer of 0xFF bytes as repeat
 * data and having the API verify the device against it. The constructor sizes and fills that
 * buffer once. For each multi-slice, BeginWrite checks the bad-block mapping of every slice and
 * starts the verify, then EndWrite collects the result. A slice is a whole block including spare
 * bytes, so SliceSize, RepeatLength and the buffer length start out equal to the block size.
 * BeginRange and EndRange do nothing, and any failing response raises a ViperException.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoSpiNandPhy;
using DataIO.Viper.DriverInterface.Driver;
using Debug = System.Diagnostics.Debug;
using ViperExceptions;

namespace AlgoBase.StdOperations
{
    [Serializable]
    public class FlashBlankCheckOperation : IRepeatDataV3
    {
        private SpiParameters _parms;
        private IAlgoApi _api;
        private byte[] buffer;
        private readonly SQspiCommandParameters _verifyCommand;
        private readonly SQspiCommandParameters _progVerifyCommand;
        private readonly string _regionName;
        private long _blockSize;

        public bool Optional => true;
        public bool Enabled { get; set; }
        public string Name => "Blank Check";

        public bool ModifiesDevice => false;

        public long SliceSize
        {
            get => _blockSize;
            set => _blockSize = value;
        }

        public long RepeatLength
        {
            get => _blockSize;
            // The setter ignores its value, so the repeat length always follows _blockSize,
            // including changes made through SliceSize.
            set { }
        }

        /// <summary>
        /// Returns the buffer built in the constructor, and assignments are ignored.
        /// </summary>
        public byte[] RepeatData { get => buffer; set { } }

        public FlashBlankCheckOperation(IAlgoApi api, SpiParameters parameters, long spareSize, SQspiCommandParameters verifyCommand, SQspiCommandParameters progVerifyCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _verifyCommand = verifyCommand;
            _progVerifyCommand = progVerifyCommand;
            _regionName = regionName;

            Enabled = true;

            // One slice is one erase block with its spare area. For PageSize 2048, spare 64 and
            // PageCount 64 this gives (2048 + 64) × 64 = 135168 bytes.
            _blockSize = (parameters.PageSize + spareSize) * parameters.PageCount;

            buffer = new byte[_blockSize];
            for (int i = 0; i < _blockSize; i++)                         // setting the repeat buffer with blank characters
            {
                buffer[i] = 0xFF;
            }
        }
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {

        }


        public void BeginWrite(IMultiSlice slice)
        {
            // Slice offset and count are used as block indices into BadBlockMapping. For offset 10
            // and count 4 the loop checks entries 10 to 13.
            uint startBlk = (uint)slice.SliceOffset;
            uint numBlks = (uint)slice.NumberOfSlices;

            spiApiResponse resp;
            // Check that each mapped block is within the physical block range
            for (uint i = startBlk; i < startBlk + numBlks; i++)
            {
                uint currentBlockVal = _parms.BadBlockMapping[i];

                // A mapped value at or beyond BlockCount leaves the image block with no usable
                // physical block, so the verify stops here before any command is sent.
                if (currentBlockVal >= _parms.BlockCount)
                {
                    throw new ViperException(ErrorCodes.BadBlockMapError,
                        $"{_regionName} Verify: Image block {i} maps to physical block 0x{currentBlockVal:X} which is out of range with current bad block scheme. This block is marked bad in the bad-block map.");
                }
            }
            uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
            // The RegisterProgAndVerify job uses the program-verify command, and every other job
            // uses the plain verify command. Both get the same mapping, block range, page count
            // and layout.
            if (_parms.JobOperation == JobOperation.RegisterProgAndVerify) //On the fly programming
                resp = _api.BeginVerifyData(_progVerifyCommand, _parms.BadBlockMapping, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, (uint)_parms.PageCount, nandLayout);
            else
                resp = _api.BeginVerifyData(_verifyCommand, _parms.BadBlockMapping, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, (uint)_parms.PageCount, nandLayout);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.VerifyError,$"{_regionName} BlankCheck: {slice.SliceOffset} - {resp.ResponseString}");
            }
        }

        public void EndWrite(IMultiSlice slice)
        {
            // Completes the verify started in BeginWrite, so the two calls come in pairs for each
            // slice. A failed response is raised as a verify error.
            spiApiResponse resp = _api.EndVerifyData(9000);
            if (resp.Fail)
            {
                throw new ViperException(ErrorCodes.VerifyError,$"{_regionName} Blank Check {resp.ResponseString}");
            }
        }

        public void EndRange()
        {
        }
        public void EndRange(int[] rangeCrcs)
        {
        }
        /// <summary>
        /// Validate and Test always report false, and Get and Put return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
