/*
 * Raw record type codes of the spy stream, as matched by SpyData and ToCallbackFunction.
 */
namespace CallaFen.Business.Enums
{
    public enum ESpyDataType
    {
        Unknown = -1,
        EndOfFile = 1,
        Header = 2,
        Event = 3,
        Measure = 5,
        /// <summary>
        /// Implicit values continue from Measure = 5: VccMeasure is 6, RfMeasure 7, VccMeasure2 8.
        /// </summary>
        VccMeasure,
        RfMeasure,
        VccMeasure2,
    }
}
