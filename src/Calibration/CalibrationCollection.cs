/*
 * Instance is the only collection, since the constructor is private. AddPortCalData writes through
 * ConcurrentDictionary's indexer, which adds or replaces a key without throwing, unlike Add.
 */
using System.Collections.Concurrent;

namespace Keysight.IINA.mmWave.Calibration
{
    // The latest PortOffset of each (clientId, logicalPath), shared by all drivers.
    public sealed class CalibrationCollection : ConcurrentDictionary<(string ClientId, string LogicalPath), PortOffset>
    {
        public static CalibrationCollection Instance { get; } = new CalibrationCollection();

        private CalibrationCollection()
        {
        }

        public void AddPortCalData(string clientId, string logicalPath, PortOffset portOffset)
        {
            this[(clientId, logicalPath)] = portOffset;
        }
    }
}
