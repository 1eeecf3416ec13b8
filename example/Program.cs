/*
 * Runs the driver end to end. It initializes and powers on the heads, configures one TX and one RX
 * path at 28 GHz and prints what each conversion reports. It then lists the head temperatures and
 * powers off.
 */
using System;

namespace Keysight.IINA.mmWave.Example
{
    public static class Program
    {
        public static void Main()
        {
            UsbHeadDriver driver = new UsbHeadDriver();
            driver.Initialize();
            driver.PowerOn();

            Print("TX", driver.ConfigTxPath("example", "TX0", 0, 0, 28e9, -10, -12));
            Print("RX", driver.ConfigRxPath("example", "RX0", 0, 0, 28e9, -30, 10, false));

            driver.GetTemperature(out double[] temps);
            Console.WriteLine("Temperatures: {0}", string.Join(", ", temps));
            driver.PowerOff();
        }

        private static void Print(string path, IFrequencyConversionInfo info)
        {
            Console.WriteLine("{0}: IfFrequency {1}, LoFrequency {2}, Level {3}, SpectrumInverted {4}",
                              path, info.IfFrequency, info.LoFrequency, info.Level, info.SpectrumInverted);
        }
    }
}
