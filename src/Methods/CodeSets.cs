/*
 * Enumerations of the Code 128 barcode symbols: function, shift, start and stop characters, and
 * the three code sets.
 */
using TuningLibrary.BL.Factories.Tuning;

namespace DeviceManager.WPF.Methods
{
    internal enum CodeFunction : int
    {
        FNC1,
        FNC2,
        FNC3,
        FNC4,
        CodeA,
        CodeB,
        CodeC,
        ShiftA,
        ShiftB,
        StartA,
        StartB,
        StartC,
        Stop
    }

    internal enum CodeSet : int
    {
        None,
        CodeA,
        CodeB,
        CodeC
    };
}
