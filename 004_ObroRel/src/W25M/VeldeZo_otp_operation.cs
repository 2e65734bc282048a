using System;
using System.Collections.ObjectModel;
using AlgoBase;
using AlgoFoundation;
using AlgoFoundation.XmlNodeUtils;
using AlgoSpiNand;
using AlgoSpiNand.BaseAlgo;
using AlgoSpiNandPhy;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.DriverBase;
using DataIO.Logger;
using ViperExceptions;

namespace ObroRel.W25M
{
	/// <summary>
	/// Blank-checks the OTP pages of die 2. BeginRange selects the die and enters OTP mode,
	/// BeginWrite starts the verify, EndWrite collects its result, and EndRange(int[]) leaves OTP
	/// mode. These calls must keep this order, or the verify runs outside OTP mode or on the wrong
	/// die.
	/// </summary>
	[Serializable]
	public class OtpBlankCheckOperationDie2 : IRepeatDataV3
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
		private bool _enabled = true;
		private SpiParameters _parms;
		private IAlgoApi _api;
		private byte[] buffer;
		private readonly SQspiCommandParameters _readCommand;        // DIE 2
		private readonly string _regionName;
		long _size;
		long _otpPages;

		public bool Optional => true;
		public bool Enabled { get => _enabled; set => _enabled = value; }
		public string Name => "Blank Check OTP";
		public bool ModifiesDevice => false;
		public long SliceSize { get => _size; set { _size = value; } }
		public long RepeatLength { get => _size; set { } }
		public byte[] RepeatData { get => buffer; set { } }

		public OtpBlankCheckOperationDie2(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters readCommand, string regionName)
		{
			_parms = parameters;
			_api = api;
			_readCommand = readCommand;
			_regionName = regionName;
			Enabled = true;
			// The region size counts page plus spare bytes for every OTP page. Example: page 2048,
			// spare 64 and 10 pages give 21120.
			_size = (parameters.PageSize + spareSize) * otpPages;
			_otpPages = otpPages;
			
			// One page of 0xFF is the expected blank pattern exposed through RepeatData. It holds
			// only the main page bytes, not the spare area.
			buffer = new byte[_parms.PageSize];
			for (int i = 0; i < _parms.PageSize; i++)
			{
				buffer[i] = 0xff;
			}
		}

		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{
			// Select Die - ALWAYS DIE 2
			var dieselect =
				new SQspiCommandParameters("Select Die 2", 0xc2, 1, Cmd0.Upper8, Cmd1.None, DummyBytes.None, DataTransferWidth.One, 0x060C0300, 0xC00F, 0);
			// The status of the die select is overwritten by GetFeature before anyone checks it,
			// so a failed select only shows up later as a feature or data error.
			var s = _api.WriteCmdFifoData(dieselect, 0, new byte[] { 0x01 });			

			// Enable OTP Mode 
			byte featureByte;
			s = _api.GetFeature(0xB0, out featureByte);
			if (s.Fail)
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Get Feature at address 0xB0 !!! ");

			// OR with 0x40 sets only the OTP-E bit and keeps the other bits of feature register
			// 0xB0. Example: 0x10 becomes 0x50.
			s = _api.SetFeature(0xB0, (byte)(featureByte | 0x40));
			if (s.Fail)
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

			// Verify OTP Mode
			byte checkFeatureByte;
			s = _api.GetFeature(0xB0, out checkFeatureByte);
			if (s.Fail)
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Get Feature at address 0xB0 !!! ");

			// Succeeds only if the readback equals the pre-set value with bit 0x40 added, so any
			// other bit in 0xB0 changing between the write and the read also fails the entry.
			if (checkFeatureByte != (featureByte | 0x40))
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
		}

		public void BeginWrite(IMultiSlice slice)
		{
			uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);

			// Verifies all _otpPages pages from page 0 in a single call, so BeginWrite ignores the
			// slice offset. The offset appears only in the error text.
			var s = _api.BeginVerifyData(_readCommand, _parms.OtpBlockMap, 0, (uint)_otpPages, 1, nandLayout);
			
			if (s.Fail)
			{
				throw new ViperException(ErrorCodes.SpiAlgorithmVerifyError, string.Format("OTP Blank Check - Page: {0} - {1}", slice.SliceOffset, s.ResponseString));
			}
		}
				
		public void EndWrite(IMultiSlice slice)
		{
			// 9000 is passed as the wait value for the verify started in BeginWrite. A failure
			// here means the area is not blank, not a command error.
			var s = _api.EndVerifyData(9000);
			if (s.Fail)
			{
				throw new ViperException(ErrorCodes.SpiAlgorithmIsNotBlank, string.Format("{0} Blank Check {1}", _regionName, s.ResponseString));
			}
		}

		/// <summary>
		/// Only the overload that takes range CRCs leaves OTP mode. This one throws so that no
		/// caller can skip that step.
		/// </summary>
		public void EndRange()
		{
			throw new NotSupportedException();
		}

		public void EndRange(int[] rangeCrcs)
		{
			// Disable OTP Mode 
			byte featureByte;
			var s = _api.GetFeature(0xB0, out featureByte);
			if (s.Fail)
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Get Feature at address 0xB0 !!! ");

			// AND with 0xBF clears only bit 0x40 and leaves the rest. Example: 0x50 becomes 0x10.
			s = _api.SetFeature(0xB0, (byte)(featureByte & 0xBF));
			if (s.Fail)
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

			// Verify OTP Mode
			byte checkFeatureByte;
			s = _api.GetFeature(0xB0, out checkFeatureByte);
			if (s.Fail)
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Get Feature at address 0xB0 !!! ");

			if (checkFeatureByte != (featureByte & 0xBF))
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
		}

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

	/// <summary>
	/// Reads the OTP area of die 2 in one self-contained call. It selects the die, enters OTP mode,
	/// reads, leaves the mode and resets the command interface.
	/// </summary>
	[Serializable]
	internal class OtpReadOperationDie2 : IProduceData
	{
		protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

		IAlgoApi _api;
		SpiParameters _parms;
		IMemoryRegion _currentRegion;
		uint _startOffset;
		long _size;
		long _otpPages;

		private readonly SQspiCommandParameters _readCommand;
		private readonly string _regionName;

		public OtpReadOperationDie2(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, SQspiCommandParameters readCommand, string regionName)
		{
			_api = api;
			_parms = parameters;
			_readCommand = readCommand;
			_regionName = regionName;
			_size = (parameters.PageSize + spareSize) * otpPages;
			_otpPages = otpPages;
			Enabled = true;
			Logger.Info("  ****   {0} OtpReadOperation **** : Spare 0x{1:X}, Size: 0x{2:X} ", _parms.DutId, spareSize, _size);
		}


		public void Read(IMultiSlice dataSlice)
		{
			Logger.Info("   DUT{0}  **** OTP Read Operation **** - Read @ 0x{1:X} - OTP Area Size: 0x{2:X} ", _parms.DutId, _startOffset, _size);
			Logger.Info("   DUT{0}  **** OTP Read Operation **** - Length:0x{1:X}, NumOfSlice:0x{2:X}, SliceOffset:{3:X} ", _parms.DutId, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);

			// Select Die - ALWAYS DIE 2
			var dieselect =
				new SQspiCommandParameters("Select Die 2", 0xc2, 1, Cmd0.Upper8, Cmd1.None, DummyBytes.None, DataTransferWidth.One, 0x060C0300, 0xC00F, 0);
			var s = _api.WriteCmdFifoData(dieselect, 0, new byte[] { 0x01 });

			// Enable OTP Mode 
			byte featureByte;
			s = _api.GetFeature(0xB0, out featureByte);
			if (s.Fail)
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Get Feature at address 0xB0 !!! ");

			s = _api.SetFeature(0xB0, (byte)(featureByte | 0x40));
			if (s.Fail)
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

			// Verify OTP Mode
			byte checkFeatureByte;
			s = _api.GetFeature(0xB0, out checkFeatureByte);
			if (s.Fail)
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Get Feature at address 0xB0 !!! ");

			if (checkFeatureByte != (featureByte | 0x40))
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");

			Logger.Info("   DUT{0}  ****   {1} Read **** - Length:0x{2:X}, NumOfSlice:0x{3:X}, SliceOffset:{4:X} ", _parms.DutId, _regionName, dataSlice.Length, dataSlice.NumberOfSlices, dataSlice.SliceOffset);
			uint nandLayout = Convert.ToUInt32(_parms.Ref.NandLayout);
			// The whole OTP area is read in one call whatever the slice length, so dataSlice.Data
			// must hold at least _size bytes. The read here starts at page 2, while the blank
			// check starts at page 0.
			s = _api.ReadData(_readCommand, _parms.OtpBlockMap, 2, (uint)_otpPages, 1, dataSlice.Data, nandLayout);
			if (s.Fail)
			{
				// Throwing here skips the OTP-exit steps below, so the device stays in OTP mode on
				// die 2.
				throw new ViperException(ErrorCodes.SpiAlgorithmReadError, string.Format("Read: DUT{0} Read Error at SliceOffset: 0x{1:X} - {2}", _parms.DutId, dataSlice.SliceOffset, s.ResponseString));
			}

			// Disable OTP Mode 
			s = _api.GetFeature(0xB0, out featureByte);
			if (s.Fail)
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Get Feature at address 0xB0 !!! ");

			s = _api.SetFeature(0xB0, (byte)(featureByte & 0xBF));
			if (s.Fail)
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");

			// Verify OTP Mode
			s = _api.GetFeature(0xB0, out checkFeatureByte);
			if (s.Fail)
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Get Feature at address 0xB0 !!! ");

			if (checkFeatureByte != (featureByte & 0xBF))
				throw new ViperException(ErrorCodes.SpiAlgorithmInternalCommandError, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");

			// The reset runs only after OTP mode has been left successfully. It is skipped if any
			// earlier step throws.
			_api.ResetCommandInterface();
		}

		public void BeginRange(IMemoryRegion region, long startSliceIndex)
		{
			_currentRegion = region;
			// Used only for logging. The cast to uint truncates offsets of 4 GiB or more.
			_startOffset = (uint)(startSliceIndex * _size);
		}

		public void EndRange()
		{
		}


		public long SliceSize { get => _size; set { _size = value; } }

		public bool Validate(Collection<DriverValidationError> errors)
		{
			return false;
		}

		public bool Optional
		{
			get { return true; }
		}
		public bool Enabled { get; set; }


		public string Name => "Read OTP";
		public bool ModifiesDevice => false;
		public virtual bool Test(Collection<DriverValidationError> errors) { return false; }
		public string Get(string msg) { return null; }
		public string Put(string cmd) { return null; }
	}
}
