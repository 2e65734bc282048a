/*
 * Erases every block not listed in BadBlockList. Run first clears write protection through
 * SetFeature and throws if that fails. It then walks the block indices in batches of 256 and turns
 * each good block into the row address of its first page (block × PageCount). Each batch with at
 * least one good block goes to EraseBlocks. The first failed batch throws, so later batches are
 * not erased.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using ViperExceptions;

namespace AlgoBase.StdOperations
{
    [Serializable]
    public class EraseOperation : IRun, IOperation
    {

        #region constants
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private AlgoSpiNandPhy.IAlgoApi _api;
        private SpiParameters _parms;

        #endregion


        #region constructors

        public EraseOperation(AlgoSpiNandPhy.IAlgoApi api, SpiParameters parameters)
        {
            _api = api;
            _parms = parameters;
            Enabled = true;
        }

        public bool Optional => true;
        private bool _enabled = true;
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }
        public string Name => "Erase all good Blocks";
        public bool ModifiesDevice => true;
        public bool RunSerial => false;

        #endregion

        #region Functions

        public void Run()
        {
            _api.ResetCommandInterface();

            // ReSharper disable once CommentTypo
            var resp = _api.SetFeature(0xA0, 0x00); //Remove Write Protect , DRV Strength 100%
            // A failure here throws before any erase command is sent.
            if (resp.Fail)
                throw new ViperException(ErrorCodes.ALGO_FAIL_PRG, $"Failed to remove write protection !!! ");

            // Batch size in block indices; rowAddr is allocated at this size for each batch.
            const int blockCnt = 256;

            Logger.Info($" ***** Erase the good blocks - DO {blockCnt} blocks at a time ");

            var eraseCmd = new AlgoSpiNandPhy.SQspiCommandParameters(
                "Erase Blocks",
                0xD8u,
                0x13u,
                AlgoSpiNandPhy.Cmd0.OneByte1BitAddr3Bytes1Bit,
                AlgoSpiNandPhy.Cmd1.NotInUse,
                AlgoSpiNandPhy.DummyBytes.NoDummyByte,
                AlgoSpiNandPhy.DataTransferWidth.OneBit,
                0x08000100u,
                0xC00Fu,
                0);



            // The outer loop has no increment because the inner loop advances i. With BlockCount
            // 600, the passes cover 0–255, 256–511 and 512–599.
            for (uint i = 0; i < _parms.BlockCount;)
            {
                var rowAddr = new uint[blockCnt];

                var curBlk = i;
                uint k = 0;
                for (; i < curBlk + blockCnt && i < _parms.BlockCount; i++)
                {
                    // Bad blocks take no slot, so k counts only the good blocks in the batch.
                    if (_parms.BadBlockList.Contains(i))
                    {
                        continue;
                    }

                    // The product is formed in ulong and then cast to uint. Example: block 3 with
                    // 64 pages per block gives row 192.
                    rowAddr[k++] = (uint)((ulong)i * (ulong)_parms.PageCount);
					
                }

                // A batch of bad blocks only is skipped; otherwise only its k good rows are sent.
                if (k == 0)
                    continue;

                // Erase the block
                resp = _api.EraseBlocks(eraseCmd, rowAddr.Take((int)k).ToArray(), 64);

                // A failed batch stops the erase, so no later step programs unerased blocks. The
                // message shows the batch's first block in hex.
                if (resp.Fail)
                {
                    Logger.Error($" Failed to erase Block {curBlk:X4}");
                    throw new ViperException(ErrorCodes.Erase, $"Failed to erase Block {curBlk:X4} - {resp.ResponseString}");
                }
                else
                {
                    // One log line per batch, named by the batch's first index.
                    Logger.Info($" Successfully erased Block {curBlk:X4}");
                }
            }
        }

        /// <summary>
        /// Validation and test hooks report false; the data and text hooks below return null.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
        #endregion

    }
    
}
