// Stand-in for the platform's Direction type (Keysight.InstrumentServices.Common.Domain).
namespace Keysight.InstrumentServices.Common.Domain
{
    public enum Direction
    {
        TX,
        RX
    }
}
