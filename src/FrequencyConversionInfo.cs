/*
 * Callers read a path's conversion result through the getter-only interface. The sealed class adds
 * setters so that whoever produces the result can fill in each value.
 */
namespace Keysight.IINA.mmWave
{
    public interface IFrequencyConversionInfo
    {
        double IfFrequency { get; }
        double LoFrequency { get; }
        double Level { get; }
        bool SpectrumInverted { get; }
    }

    public sealed class FrequencyConversionInfo : IFrequencyConversionInfo
    {
        public double IfFrequency { get; set; }
        public double LoFrequency { get; set; }
        public double Level { get; set; }
        public bool SpectrumInverted { get; set; }
    }
}
