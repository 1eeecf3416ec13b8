namespace Keysight.IINA.mmWave.Calibration
{
    // The IF flatness correction of one port: the IF frequencies and, at the even indices, their offsets in dB.
    public sealed class PortOffset
    {
        /// <summary>
        /// Keeps the arrays it is given without copying them, so later changes to them show here.
        /// </summary>
        public PortOffset(double[] frequencies, double[] offsets)
        {
            Frequencies = frequencies;
            Offsets = offsets;
        }

        public double[] Frequencies { get; }

        public double[] Offsets { get; }
    }
}
