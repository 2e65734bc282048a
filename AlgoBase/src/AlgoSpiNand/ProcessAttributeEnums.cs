/*
 * Enumerations for the choices offered for a SPI NAND job: program and verify or verify only,
 * erase and blank-check steps, secure verify, and how spare areas map between image and chip. Each
 * member carries a Description text and an explicit number.
 */
namespace AlgoSpiNand
{
    using System.ComponentModel;
    public enum JobProgVerifyProcess
    {
        [Description("Programming and Verify")]
        ProgrammingVerify = 0,        
        [Description("Verify Only")]
        VerifyOnly = 1



    }


    public enum JobBceProcess
    {
        [Description("No Erase")]
        None = 0,
        [Description("Erase")]
        Erase = 1,
        [Description("Blank Check")]
        BlankCheck = 2,
        [Description("Erase and Blank Check")]
        EraseAndBlankCheck = 3,
        [Description("Smart Erase")]
        SmartErase = 4

    }

    /// <summary>
    /// Same names and numbers as the first two members of JobBceProcess, so a value maps between
    /// the two by its number.
    /// </summary>
    public enum JobBceProcessEraseOnly
    {
        [Description("No Erase")]
        None = 0,
        [Description("Erase")]
        Erase = 1
    }

    public enum JobSecureProcess
    {
        [Description("No Secure Verify for this device")]
        None = 0
        
    }

    public enum JobImageLayout2K128B3Selections
    {
        [Description("Main Only")]
        MainOnly = 0,
        [Description("Main & half spare")]
        MainAndHalfSpare = 1,
        [Description("Main & Spare")]
        MainAndSpare = 2
    }
}
