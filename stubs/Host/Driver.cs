// Stand-in for the host framework's driver interface (DataIO.Viper.DriverInterface, DataIO.Viper.DriverBase,
// DataIO.Viper.Fpga): the contracts a driver plug-in implements and the types the host hands it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public class DriverValidationError
    {
        public DriverValidationError(int code, string message) { Code = code; Message = message; }

        public int Code { get; }
        public string Message { get; }

        public override string ToString() => $"{Code}: {Message}";
    }

    public interface IOperation
    {
        string Name { get; }
        bool Enabled { get; set; }
        bool ModifiesDevice { get; }
        bool Validate(Collection<DriverValidationError> errors);
        string Put(string cmd);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    /// <summary>
    /// One part of an image: NumberOfSlices slices from SliceOffset on, Length bytes in Data.
    /// </summary>
    public interface IMultiSlice
    {
        long SliceOffset { get; }
        long NumberOfSlices { get; }
        long Length { get; }
        byte[] Data { get; }
    }

    public interface IMemoryRegion
    {
    }

    /// <summary>Takes the image slice by slice; the host calls EndRange() at the end.</summary>
    public interface IConsumeData : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange();
    }

    /// <summary>Takes the image slice by slice; the host ends with EndRange(rangeCrc).</summary>
    public interface IConsumeDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
        void EndRange(int[] rangeCrc);
    }

    /// <summary>Fills each slice from the device; the host calls EndRange() at the end.</summary>
    public interface IProduceData : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice slice);
        void EndRange();
    }

    /// <summary>Fills each slice from the device; the host ends with EndRange(rangeCrc).</summary>
    public interface IProduceDataV3 : IOperation
    {
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void Read(IMultiSlice slice);
        void EndRange(int[] rangeCrc);
    }

    /// <summary>Compares every slice with RepeatData (a blank check); the host ends with EndRange(rangeCrc).</summary>
    public interface IRepeatDataV3 : IConsumeDataV3
    {
        byte[] RepeatData { get; }
    }

    public class MemoryRange
    {
        public int MemoryRegionIndex { get; set; }
    }

    public static class MemoryRegionV4Features
    {
        public const string MaxDmaTransferSize = "MaxDmaTransferSize";
    }

    public enum ConfigurationAccess
    {
        ReadOnly, ReadWrite, Hidden, XmlOnly, XmlReadWrite, ProcessReadWrite, ReadWriteContinuous, UserAlgorithmSetting, Engineering
    }

    public enum ConfigurationPresentation
    {
        Default, HexBE, DeviceManufacturerName, Combo, BadBlockManagement, RadioButton
    }

    public enum Condition
    {
        Equal
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(ConfigurationAccess access) { }

        public ConfigurableAttribute(string displayName, ConfigurationAccess access, string help = null,
            ConfigurationPresentation presentation = ConfigurationPresentation.Default) { }

        public string FileTag { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DependentConfigurableAttribute : Attribute
    {
        public DependentConfigurableAttribute(string dependsOn, Condition condition, object value) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ProcessAttributesAttribute : Attribute
    {
        public ProcessAttributesAttribute(string displayName, string help, Type valueType) { }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class DynamicMemoryRegionAttribute : Attribute
    {
        public DynamicMemoryRegionAttribute(string groupName) { }
    }

    public enum DriverReleaseStatus
    {
        Released
    }

    public enum DriverFamilyFlag
    {
        SpiMode
    }

    public class DeviceManufacturer
    {
        public DeviceManufacturer(string name, string identifier, int code) { ManufacturerIdentifier = identifier; }

        public string ManufacturerIdentifier { get; }
    }

    public interface IDriverVersioning
    {
    }

    public interface IDriverPerformance
    {
    }

    public interface IDriver
    {
    }

    public interface IDriverV2
    {
    }

    public interface IDriverV3
    {
    }

    public interface IDutFpga
    {
    }

    public interface IDutDeviceInSocketTests
    {
        bool DoContinuityTest();
        bool DoEmptySocketTest();
    }

    public enum ExecutionFlowType
    {
        PrimaryFlow, AuxiliaryFlow
    }

    public enum DriverOperationType
    {
        Sequence, EraseCurrentRegion, ProgramCurrentImage, VerifyCurrentImage, ChangeCurrentRegion, BackupBbm, ReadBbm
    }

    /// <summary>
    /// One entry of a driver's own job queue: run Operation (Sequence), or let the host do the
    /// named step on the given regions.
    /// </summary>
    public class DriverOperation
    {
        public DriverOperation(DriverOperationType type, IRun operation) : this(type, operation, Array.Empty<int>()) { }

        public DriverOperation(DriverOperationType type, IRun operation, int[] regions)
        {
            Type = type;
            Operation = operation;
            Regions = regions;
        }

        public DriverOperationType Type { get; }
        public IRun Operation { get; }
        public int[] Regions { get; }
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public interface IHardware
    {
        Fpga.IRegister GetRegister(int index);
    }

    public interface IHardwareControl
    {
        List<Fpga.IPinResource> PinResources { get; }
        List<Fpga.IPinResource> DutContinuityCheck(IDut dut, List<Fpga.IPinResource> pins);
        void SetDutDisplay(IDut dut, DutState state);
        bool IsDutEmpty(IDut dut);
        void VccPowerUp(IDut dut, float voltage);
        void VioPowerUp(IDut dut, float voltage);
        void VccPowerDown(IDut dut);
        void VioPowerDown(IDut dut);
        void SetOCLimits(int vccLimit, int vioLimit);
    }

    public interface IDut
    {
        int Id { get; }
    }

    public interface IDutData
    {
        void ReadFromDut(int dutId, byte[] data);
        void WriteToDuts(int[] dutIds, byte[] data, int length);
    }

    public interface IFeatureDiscovery
    {
    }

    public enum DutState
    {
        Failed
    }
}

namespace DataIO.Viper.DriverInterface.Driver.Interfaces
{
    /// <summary>The bad-block step; the host hands it the job's plug-in choice and settings.</summary>
    public interface IBadBlock : IRun
    {
        string SerializedBadBlockSettings { get; set; }
    }
}

namespace DataIO.Viper.DriverBase.Driver
{
    using DataIO.Viper.DriverInterface.Driver;

    /// <summary>
    /// A memory region: SliceCount slices of SliceSize bytes, erased value BlankValue, with the
    /// operations the host runs over it and its blank-check operations.
    /// </summary>
    public class MemoryRegionV4 : IMemoryRegion
    {
        public MemoryRegionV4(string name, long sliceCount, long sliceSize, long startAddress, byte blankValue,
            long maxSubRangeSize, bool readOnly, long alignment, IDictionary<string, string> features)
        {
            Name = name;
            SliceCount = sliceCount;
            SliceSize = sliceSize;
            BlankValue = blankValue;
        }

        public string Name { get; }
        public long SliceCount { get; }
        public long SliceSize { get; }
        public byte BlankValue { get; }
        public IList<IOperation> Operations { get; } = new List<IOperation>();
        public IList<IOperation> BlankCheckOperation { get; } = new List<IOperation>();
    }
}

namespace DataIO.Viper.Fpga
{
    using DataIO.Viper.DriverInterface.Driver;

    public interface IRegister
    {
        uint Read();
        void Write(uint value);
        void WriteBitMask(uint value, int startBit, int bitCount);
    }

    public interface IPinResource
    {
        string PinName { get; }
        void SetPin(IDut dut, IHardwareControl control, bool value);
        bool ReadPin(IDut dut, IHardwareControl control);
    }
}
