/*
 * Status codes for a unit: negatives mark unknown status or bad input.
 */
namespace RALNOZA.QTMToolKit.Tools.Databasetools
{
    public enum UnitStatusOutputType
    {
        Unknown = -3,
        BadInput = -2,
        SerialNumberNotFound = 0,
        Failed = 1,
        Passed = 2,
    }
}
