/*
 * Checks that die 2 of the flash is erased, one multi-slice at a time. BeginRange selects die 2
 * with a one-byte command. For each multi-slice, BeginWrite starts a hardware verify of the mapped
 * blocks, and EndWrite waits for it and throws on a failed response. The expected 0xFF block is
 * built once in the constructor and exposed through RepeatData, with the same length that
 * SliceSize and RepeatLength report.
 */
using System;
using System.Collections.ObjectModel;
using AlgoSpiNandPhy;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoFoundation;

namespace ObroRel.W25M
{
    /// <summary>
    /// Blank check for die 2: each block is verified against a buffer of 0xFF bytes one slice long.
    /// </summary>
    [Serializable]
    public class FlashBlankCheckOperationDie2 : IRepeatDataV3
    {
        private VeldeZo_AlgorithmSettings _parms;
        private IAlgoApi _api;
        private byte[] buffer;
        private readonly SQspiCommandParameters _verifyCommand;
        private readonly string _regionName;
        /// <summary>
        /// Length of one slice in bytes. SliceSize, RepeatLength and the buffer size all read it.
        /// </summary>
        private long _blockSize;

        public bool Optional => true;

        public bool Enabled { get; set; }

        public string Name => "Blank Check";

        public bool ModifiesDevice => false;

        public long SliceSize { get { return _blockSize; }  set { _blockSize = value; } }

        /// <summary>
        /// Setters are ignored; the repeat pattern is always the one-block 0xFF buffer.
        /// </summary>
        public long RepeatLength {  get { return _blockSize; } set { } }
        public byte[] RepeatData { get { return buffer; } set { } }

        public FlashBlankCheckOperationDie2(IAlgoApi api, VeldeZo_AlgorithmSettings parameters, long spareSize, SQspiCommandParameters verifyCommand, string regionName)
        {
            _parms = parameters;
            _api = api;
            _verifyCommand = verifyCommand;
            _regionName = regionName;
            Enabled = true;
            // For example, 4096-byte pages with 256 spare bytes and 64 pages give (4096 + 256) *
            // 64 = 278528 bytes per block.
            _blockSize = (parameters.PageSize + spareSize) * parameters.PageCount;
            // The buffer holds one full block including spare bytes, so it has to be rebuilt if
            // SliceSize is changed later.
            buffer = new byte[_blockSize];
            for (int i = 0; i < _blockSize; i++)
            {
                buffer[i] = 0xFF;
            }
        }

        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {

            // Selects die 2 before the range; a failed select throws.
            SQspiCommandParameters selectDie2Command = new SQspiCommandParameters("Select Die 2", 0xC2, 0x01, Cmd0.OneByte1BitNoAddr, Cmd1.NotInUse, DummyBytes.NoDummyByte, DataTransferWidth.OneBit, 0x06120000, 0xC00F, 0);
            // Only the Fail flag of the response is checked. The select is sent once per range,
            // not once per slice.
            spiApiResponse resp = _api.WriteCmdFifoData(selectDie2Command, 0, new byte[] {
                0x01,
            });
            if (resp.Fail) throw new ViperException(ErrorCodes.W25M_BlankCheck_Failed, "Failed to Select Die 2 !!! ");

        }

        public void BeginWrite(IMultiSlice slice)
        {
            spiApiResponse apiResponse;

            uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);  

            // Uses the die-2 table BadBlockMapping2, as verify and read do.
            apiResponse = _api.BeginVerifyData(_verifyCommand, _parms.BadBlockMapping2, (uint)slice.SliceOffset, (uint)slice.NumberOfSlices, (uint)_parms.PageCount, nandLayout);
            if (apiResponse.Fail)
            {
                throw new ViperException(ErrorCodes.W25M_BlankCheck_Failed, string.Format("{0} BlankCheck: {1} - {2}", _regionName, slice.SliceOffset, apiResponse.ResponseString));
            }
        }



        public void EndWrite(IMultiSlice slice)
        {
            // Waits for the verify that BeginWrite started, passing 9000 as the timeout argument.
            // On failure it throws with the region name and touches no other state.
            spiApiResponse apiResponse = _api.EndVerifyData(9000);

            if (apiResponse.Fail)
            {
                throw new ViperException(ErrorCodes.W25M_BlankCheck_Failed, string.Format("{0} Blank Check {1}", _regionName, apiResponse.ResponseString));
            }
        }
        /// <summary>
        /// Neither EndRange overload sends a command, so no other die is selected when the range
        /// ends.
        /// </summary>
        public void EndRange()
        {       
        }

        public void EndRange(int[] rangeCrcs)
        {
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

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
