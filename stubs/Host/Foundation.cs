// Stand-in for the host framework's AlgoFoundation and ViperExceptions assemblies.
using System;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    /// <summary>
    /// The error codes a driver reports to the host with a ViperException.
    /// </summary>
    public enum ErrorCodes
    {
        ALGO_FAIL_PRG = 1, ALGO_FAIL_SETUP, ALGO_FAIL_VERIFY, ALGO_FAIL_WRITE, BadBlockMapError, BlankCheckError,
        ConfigError, DriverBeginRangeException, DriverCurrentState, DriverEndPageException, DriverRegionProtocolError,
        DriverRegionReadFailure, DriverRegionVerifyFailure, DriverRegionWriteFailure, ERROR_INVALID_PARAMETER, Erase,
        FeatureNotSupported, FlashRead, FlashReadFailure, FlashVerify, FlashWrite, FlashWriteFailure, GET_FEATURE_FAILED,
        INVALID_PARAMS, InternalCheckFailed, NoMemDevice, OperationError, Program, Read, ReadError, RegionalProtected,
        SET_FEATURE_FAILED, SequenceError, SpiAlgorithmInternalCommandError, SpiAlgorithmIsNotBlank, SpiAlgorithmReadError,
        SpiAlgorithmVerifyError, SpiDeviceLocked, SpiDriverFailed, SpiWriteFailed, Timeout, VERIFY_FEATURE_FAILED,
        VerificationError, Verify, VerifyError, W25M_BlankCheck_Failed, W25M_OTP_Entry, W25M_ReadError, W25M_Verify_Failed,
        WriteError
    }

    public class AlgoVersioning : IDriverVersioning
    {
        public AlgoVersioning(string versionTag) { }
    }

    public class AlgoPerformance : IDriverPerformance
    {
    }

    public static class ManufacturerList
    {
        public static DeviceManufacturer Winbond => new DeviceManufacturer("Winbond", "WIN", 0x00EF);
    }
}

namespace ViperExceptions
{
    /// <summary>
    /// The exception a driver throws to fail a job; the host reports its code and message.
    /// </summary>
    public class ViperException : Exception
    {
        public ViperException(AlgoFoundation.ErrorCodes code, string message) : base(message) { Code = code; }

        public AlgoFoundation.ErrorCodes Code { get; }
    }
}
