/*
 * Trace kinds stored in header byte 78; the implicit values run from 1 to 5.
 */
namespace CallaFen.Business.Enums
{
    public enum ESpyHeaderType
    {
        Unknown = -1,
        SpyEvents = 1,
        CurrentEvents,
        VoltEvents,
        ClockEvents,
        RfEvents,
    }
}
