/*
 * Checks that the one-time-programmable pages of a SPI NAND device are blank, and reads them out,
 * by switching the device into OTP mode for the length of the access. Both classes enter OTP mode
 * by setting bit 0x40 (OTP-E) of feature register 0xB0, read the register back to confirm the
 * change, and later clear the bit the same way. OtpBlankCheckOperation spreads this over calls:
 * BeginRange enters the mode, each BeginWrite/EndWrite pair verifies one group of pages, and
 * EndRange(int[]) leaves the mode. OtpReadOperation does the whole sequence inside a single Read
 * call and uses the initialized flag to reject a nested call.
 */
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlgoSpiNandPhy;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace ObroRel;
using AlgoBase;
using System;



[Serializable]
public class OtpBlankCheckOperation : IRepeatDataV3
{
   protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

#region private fields

   /// <summary>
   /// Supplies the page size, the OTP block map and the NAND layout that are handed to the verify
   /// call.
   /// </summary>
   private SpiParameters _parms;
   private IAlgoApi _api;
   private byte[] buffer;
   /// <summary>
   /// Read command passed to BeginVerifyData, so that the hardware can read each OTP page back
   /// during the check.
   /// </summary>
   private readonly SQspiCommandParameters _readCommand;

   /// <summary>
   /// Used only to label the error message raised by EndWrite.
   /// </summary>
   private readonly string _regionName;

   /// <summary>
   /// Bytes per page including spare. It sets the length of the buffer and is the value returned by
   /// SliceSize and RepeatLength.
   /// </summary>
   private long _size;
   private long _otpPages;

   #endregion
   
   #region IOperation interface implementation
   
    public bool Optional => true;
   private bool _enabled = true;
   public bool Enabled
   {
      get => _enabled;
      set => _enabled = value;
   }

   public string Name => "Blank Check OTP";

   public bool ModifiesDevice => false;

    public OtpBlankCheckOperation(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages,
      SQspiCommandParameters readCommand, string regionName)
   {
      _parms = parameters;
      _api = api;

      _readCommand = readCommand;
      _regionName = regionName;
      

      Enabled = true;
      // Example: with a page size of 2048 and a spareSize of 64, each slice and the repeat buffer
      // are 2112 bytes.
      _size = parameters.PageSize + spareSize;
      _otpPages = otpPages;

      // The buffer is filled with 0xFF, the content expected of a blank page, and RepeatData
      // exposes it as the repeated pattern.
      buffer = new byte[_size];
      for (int i = 0; i < _size; ++i)
         buffer[i] = 0xFF;

   }

   #endregion

   #region ISliceOperation interface implementation
   
   public long SliceSize
   {
      get { return _size; }
      set { _size = value; }
   }

   public long RepeatLength
   {
      get { return _size; }
      // Assignments are discarded, so the repeat length always follows _size.
      set { }
   }

   public byte[] RepeatData
   {
      get { return buffer; }
      // Assignments are discarded, so callers cannot replace the 0xFF pattern.
      set { }
   }

   /// <summary>
   /// Must run before any BeginWrite. Without OTP-E set, the later verify calls would address the
   /// main array rather than the OTP area. The bit is ORed into the value that was just read, so
   /// the other bits of 0xB0 are kept. The readback is compared against the same OR, so a device
   /// that ignores the write is caught here.
   /// </summary>
   public void BeginRange(IMemoryRegion region, long startSliceIndex)
   {
      spiApiResponse spiApiResponse;

      spiApiResponse = _api.GetFeature(0xB0, out byte regVal);
      if (spiApiResponse.Fail)
         throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");
      
      spiApiResponse = _api.SetFeature(0xB0, (byte) (regVal | 0x40));
      if (spiApiResponse.Fail)
         throw new ViperExceptions.ViperException(ErrorCodes.WriteError, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");
      
      spiApiResponse = _api.GetFeature(0xB0, out byte regReadback);
      if (spiApiResponse.Fail)
         throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");

      if (regReadback != (regVal | 0x40))
         throw new ViperExceptions.ViperException(ErrorCodes.VerificationError, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
   
   }

   public void BeginWrite(IMultiSlice slice)
   {
      Console.WriteLine("    OtpBlankCheckOperation.BeginWrite()  slice.SliceOffset: 0x{0} ", slice.SliceOffset.ToString("X8"));

      // The layout enum is converted to its numeric value because the API takes the layout as a
      // uint.
      var layout = Convert.ToUInt32(_parms.Ref.NandLayout);

      // Starts a hardware verify of slice.NumberOfSlices pages through the OTP block map,
      // beginning at slice.SliceOffset. The SliceOffset is passed as it stands, with no base page
      // added. Its result is collected by EndWrite.
      spiApiResponse result = _api.BeginVerifyData(_readCommand, _parms.OtpBlockMap, (uint) slice.SliceOffset,
         (uint)slice.NumberOfSlices, 1,layout);
      if (result.Fail)
      {
         throw new ViperExceptions.ViperException(ErrorCodes.BlankCheckError,
            $"OTP Blank Check - Page: {slice.SliceOffset} - {result.ResponseString}");
      }

   }

   /// <summary>
   /// Waits for the verify started by BeginWrite, so the two calls must be made in pairs. The value
   /// 9000 is passed straight to EndVerifyData. A failure here means a page did not match the
   /// expected blank content.
   /// </summary>
   public void EndWrite(IMultiSlice slice)
   {
      spiApiResponse result = _api.EndVerifyData(9000);
      if (result.Fail)
      {
         throw new ViperExceptions.ViperException(ErrorCodes.BlankCheckError,
            $"{_regionName} Blank Check {result.ResponseString}");
      }
   }

   /// <summary>
   /// Used for non slice based repeat operations, to configure the operation for
   /// the remainder of the flash device data
   /// </summary>
   public void EndRange()
   {
   }

   /// <summary>
   /// Counterpart to BeginRange. It clears OTP-E with AND ~0x40 and checks the readback, so that
   /// later operations address the main array again. For example, a register value of 0x50 becomes
   /// 0x10.
   /// </summary>
   public void EndRange(int[] rangeCrcs)
   {
      spiApiResponse spiApiResponse;

      spiApiResponse = _api.GetFeature(0xB0, out byte regVal);
      if (spiApiResponse.Fail)
         throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");
      
      spiApiResponse = _api.SetFeature(0xB0, (byte) (regVal & ~0x40));
      if (spiApiResponse.Fail)
         throw new ViperExceptions.ViperException(ErrorCodes.WriteError, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");
      
      spiApiResponse = _api.GetFeature(0xB0, out byte regReadback);
      if (spiApiResponse.Fail)
         throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");

      if (regReadback != (regVal &~ 0x40))
         throw new ViperExceptions.ViperException(ErrorCodes.VerificationError, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
   }

   #endregion

   #region IValidate interface implementation
   public bool Validate(Collection<DriverValidationError> errors)
   {
      bool errorsFound = false;


      return errorsFound;
   }

   public virtual bool Test(Collection<DriverValidationError> errors)
   {
      return false;
   }

   #endregion

   #region IConfig interface implementation
   public string Get(string msg)
   {
      return null;
   }

   public string Put(string cmd)
   {
      return null;
   }

   #endregion
}


[Serializable]
internal class OtpReadOperation : IProduceData
{
   protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

   #region private fields

   /// <summary>
   /// Shared device API. CRC mode, feature registers, reads and the command-interface reset all go
   /// through it.
   /// </summary>
   private IAlgoApi _api;
   private SpiParameters _parms;

   private IMemoryRegion _currentRegion;
   /// <summary>
   /// Set only by BeginRange, as startSliceIndex times _size.
   /// </summary>
   private uint _startOffset;

   private long _size;
   private long _otpPages;

   private readonly SQspiCommandParameters _readCommand;

   private readonly string _regionName;

   /// <summary>
   /// True only while a Read call is in progress. It is cleared on both the success path and the
   /// failure path, so a later Read is accepted.
   /// </summary>
   private bool initialized;
   #endregion

   #region ISliceOperation interface implementation
   
   public long SliceSize
   {
      get { return _size; }
      set { _size = value; }
   }
   #endregion

   #region constructors
   public OtpReadOperation(IAlgoApi api, SpiParameters parameters, long spareSize, long otpPages, 
      SQspiCommandParameters readCommand, string regionName)
   {
      _api = api;
      _parms = parameters;

      _readCommand = readCommand;
      _regionName = regionName;

      _size = parameters.PageSize + spareSize;
      _otpPages = otpPages;
      Enabled = true;
      Logger.Info($"  ****   {_parms.DutId} OtpReadOperation **** : Spare 0x{spareSize:X}, Size: 0x{_size:X} ");

      initialized = false;
   }

   #endregion

   #region IOperation interface implementation
   /// <summary>
   /// Performs one complete OTP read. It enables CRC-on-read, sets OTP-E and confirms it, reads the
   /// pages into dataSlice.Data, clears OTP-E and confirms that, and finally disables the CRC
   /// engine and resets the command interface. A second call made while the first is still running
   /// throws SequenceError before the device is touched.
   /// </summary>
   public void Read(IMultiSlice dataSlice)
   {
      Logger.Info($"   DUT{_parms.DutId}  **** OTP Read Operation **** - Length:0x{dataSlice.Length:X}, NumOfSlice:0x{dataSlice.NumberOfSlices:X}, SliceOffset:{dataSlice.SliceOffset:X} ");
      
      if (initialized)
      {
         throw new ViperExceptions.ViperException(ErrorCodes.SequenceError, $" VERIFY: BeginRange has already been called ");
      }

      initialized = true;

      _api.SetCrcLoadValue(0, DutCrcMode.CrcOnRead);
      spiApiResponse spiApiResponse;
      spiApiResponse = _api.GetFeature(0xB0, out byte regVal);
      if (spiApiResponse.Fail)
         throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");
      
      spiApiResponse = _api.SetFeature(0xB0, (byte) (regVal | 0x40));
      if (spiApiResponse.Fail)
         throw new ViperExceptions.ViperException(ErrorCodes.WriteError, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");
      
      spiApiResponse = _api.GetFeature(0xB0, out byte regReadback);
      if (spiApiResponse.Fail)
         throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");

      if (regReadback != (regVal | 0x40))
         throw new ViperExceptions.ViperException(ErrorCodes.VerificationError, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
   
      // The 2 added to the offset maps slice index 0 onto the first OTP page. For example,
      // SliceOffset 5 with NumberOfSlices 3 reads pages 7 to 9.
      uint layout = Convert.ToUInt32(_parms.Ref.NandLayout);
      // OTP pages are from 2 to 63           
      spiApiResponse result = _api.ReadData(_readCommand, _parms.OtpBlockMap,
         (uint)(2 + dataSlice.SliceOffset), (uint) dataSlice.NumberOfSlices, 1, dataSlice.Data, layout);


      if (result.Fail)
      {
         // The flag and CRC mode are reset before throwing so a retry is not rejected as a
         // sequence error, and OTP-E is cleared so later operations address the main array.
         _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
         initialized = false;
         _api.SetFeature(0xB0, (byte) (regVal & ~0x40));
               
         throw new ViperExceptions.ViperException(ErrorCodes.ReadError,
            $"Read: DUT{_parms.DutId} Read Error at SliceOffset: 0x{dataSlice.SliceOffset:X} - {result.ResponseString}");
      }
      else
      {
         // regVal is read fresh here rather than reused from before the read, so clearing OTP-E
         // only changes the current register contents.
         spiApiResponse = _api.GetFeature(0xB0, out regVal);
         if (spiApiResponse.Fail)
            throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");
         
         spiApiResponse = _api.SetFeature(0xB0, (byte) (regVal & ~0x40));
         if (spiApiResponse.Fail)
            throw new ViperExceptions.ViperException(ErrorCodes.WriteError, "Failed to Set Feature: OTP-E at address 0xB0 !!! ");
         
         spiApiResponse = _api.GetFeature(0xB0, out regReadback);
         if (spiApiResponse.Fail)
            throw new ViperExceptions.ViperException(ErrorCodes.ReadError, "Failed to Get Feature at address 0xB0 !!! ");

         if (regReadback != (regVal &~ 0x40))
            throw new ViperExceptions.ViperException(ErrorCodes.VerificationError, "Failed to Enter OTP Mode - OTP-E bit not set !!! ");
         
         if (!initialized)
         {
            throw new ViperExceptions.ViperException(ErrorCodes.SequenceError, $" VERIFY: EndRange call without BeginRange called previously ");
         }
      
         initialized = false;

         // The CRC engine is switched off again and the command interface is reset, so the next
         // operation starts from the default state.
         _api.SetCrcLoadValue(0, DutCrcMode.DisableSocketCrcEngine);
         _api.ResetCommandInterface();
      }

   }

   /// <summary>
   /// Records the region and computes the byte offset of its first slice. For example,
   /// startSliceIndex 3 with a _size of 2112 gives 6336. It also resets the command interface
   /// before any Read runs.
   /// </summary>
   public void BeginRange(IMemoryRegion region, long startSliceIndex)
   {
      Logger.Info($"  ****   {_regionName} Read - BeginRange**** : DUT{_parms.DutId} Read @ 0x{_startOffset:X} - Block Size: 0x{_size:X} ");
      _currentRegion = region;
      _startOffset = (uint) (startSliceIndex * _size);

      _api.ResetCommandInterface();
   }

   public void EndRange()
   {
   }

   public void EndRange(int[] rangeCrc)
   {
   }

   public bool Validate(Collection<DriverValidationError> errors)
   {
      return false;
   }
   public bool Optional => true;
   public bool Enabled { get; set; }
   public string Name => "Read OTP";
   public bool ModifiesDevice => false;

   #endregion

   #region ITest interface implementation

   public virtual bool Test(Collection<DriverValidationError> errors)
   {
      return false;
   }
   #endregion

   #region IConfig interface implementation
   public string Get(string msg)
   {
      return null;
   }

   public string Put(string cmd)
   {
      return null;
   }
   #endregion
}
