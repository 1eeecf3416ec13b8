/*
 * Each test builds a UsbHeadDriver over simulated heads and checks it in one of three ways: by
 * reading the heads' latches back, by reading CalibrationCollection.Instance, or by comparing with
 * a second PlatformE7760X given the same inputs. Open writes the two settings that RHSession and
 * the serial-port search read, then constructs the driver; Sessions is checked straight after
 * construction. Platform() must come after Open, because InstrumentServices copies the registered
 * sessions when it is built. That way both platforms see the same latches, temperatures included.
 */
using Agilent.ObtPhysics.PimInterfaces;
using Keysight.IINA.mmWave.Calibration;
using Keysight.InstrumentServices.Common.Domain;
using Keysight.ObtPhysics;
using Keysight.ObtPhysics.NG.E7760x;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace Keysight.IINA.mmWave.Tests
{
    // One class: the tests share the stand-ins' registry, the settings and CalibrationCollection.Instance.
    public class UsbHeadDriverTests
    {
        private static UsbHeadDriver Open(int heads, string model = null)
        {
            // A null model removes RH_MODEL, so each RHSession falls back to M1740A and gets hwId
            // 233; any other model name gives 234.
            Environment.SetEnvironmentVariable("RH_MODEL", model);
            // For heads = 2 this gives COM1 plus COM4 and COM5 as USB entries. The tests expect
            // sessions from COM4 upward only. With heads = 0, COM1 is the only entry.
            Environment.SetEnvironmentVariable("WIN32_SERIALPORT", @"COM1=ACPI\PNP0501\1" + string.Concat(
                Enumerable.Range(0, heads).Select(i => string.Format(@";COM{0}=USB\VID_1CBE&PID_0007&MI_00\6&1A2B&0&000{1}", i + 4, i))));
            return new UsbHeadDriver();
        }

        private static ulong Latch(UsbHeadDriver driver, int head, string name)
        {
            // A latch is created on its first GetLatch, so a latch the driver never wrote reads 0.
            return driver.Sessions[head].GetLatch(name).Value;
        }

        // A second platform over the heads the driver registered, to tell what the driver should have got from it.
        private static PlatformE7760X Platform()
        {
            PlatformE7760X platform = new PlatformE7760X();
            platform.BuildHardwarePlatform(string.Empty, new List<string>(), SourceLevels.Off, new string[0], "");
            return platform;
        }

        [Fact]
        public void OpenOpensASessionOnEachHeadPortOnly()
        {
            UsbHeadDriver driver = Open(2);
            Assert.Equal(new uint[] { 4, 5 }, driver.Sessions.Select(s => s.ComPort));
            // With RH_MODEL unset, every session reports M1740A.
            Assert.True(driver.IsM1740A);
        }

        [Fact]
        public void OpenWithoutHeadEndsInNoHeadsConnected()
        {
            // Assert.Throws matches the exact type, so the driver must throw Exception itself, not
            // a subclass, with this message.
            Assert.Equal("No heads connected", Assert.Throws<Exception>(() => Open(0)).Message);
        }

        [Fact]
        public void InitializeConfiguresEveryHeadAndCountsPortsByModel()
        {
            UsbHeadDriver driver = Open(2);
            driver.Initialize();
            Assert.Equal(2, driver.PortsPerHead);
            // Head 1 is read so that configuring head 0 alone would fail. The enums are compared
            // as ulong because Latch.Write stores Convert.ToUInt64 of the value, here 1.
            Assert.Equal((ulong)RhIfPortConfig.High, Latch(driver, 1, "RH IF_PORT_B"));
            Assert.Equal((ulong)RhLoPortConfig.Internal, Latch(driver, 1, "RH LO_PORT_A"));
            Assert.Equal((ulong)RhTxPortConfig.Internal, Latch(driver, 1, "RH TX_PORT"));

            // M1741A gives hwId 234, so InstrumentServices builds a plain RhController instead of
            // RhController_M1740A_Base.
            driver = Open(1, "M1741A");
            driver.Initialize();
            Assert.Equal(4, driver.PortsPerHead);
            Assert.False(driver.IsM1740A);
        }

        [Fact]
        public void PowerOnPowersEveryHead()
        {
            UsbHeadDriver driver = Open(2);
            driver.PowerOn();
            // Booleans reach the latch through Convert.ToUInt64, so true reads 1 and false reads
            // 0.
            Assert.Equal(1ul, Latch(driver, 1, "RH RF_POWER"));
            Assert.Equal(1ul, Latch(driver, 1, "RH INITIAL_STATE"));
        }

        [Fact]
        public void PowerOffPowersDownAndClosesEveryHead()
        {
            UsbHeadDriver driver = Open(2);
            driver.PowerOn();
            driver.PowerOff();
            Assert.Equal(0ul, Latch(driver, 1, "RH RF_POWER"));
            // GetStatus answers 0 while the session is open and 1 once it is disposed, so a
            // nonzero result shows head 1 was closed.
            Assert.NotEqual(0, driver.Sessions[1].GetStatus(new uint[5], true));
        }

        [Fact]
        public void ConfigTxPathSetsTheHeadAndStoresTheFlatness()
        {
            UsbHeadDriver driver = Open(1);
            // At 45 degrees, Plan adds a correction of 0.01 · (45 − 25) = 0.2 dB, and only because
            // temperature compensation is on.
            driver.Sessions[0].GetLatch("RH TEMPERATURE").Write(45);
            RhUcCompensatorResult result = new RhUcCompensatorResult();
            // Traced: level −10 gives attenuation 10, so HwSettings is 10 and LOFreq is 28e9 − 4e9
            // = 24e9. IfPower is −10 + 10 − 30 + 20·log10(0.5) + 0.2 ≈ −35.82. With IfCableLoss
            // 1.5, the expected Level is ≈ −37.32.
            Platform().UpdateRhOutputPower(new RhUcCompensatorConfig(0, 0, 28e9, -10, 0, 0.5), result, true);
            IFrequencyConversionInfo info = driver.ConfigTxPath("client", "tx", 0, 0, 28e9, -10, 0.5);
            Assert.Equal(result.IfPower - result.IfCableLoss, info.Level);
            Assert.Equal(result.LOFreq, info.LoFrequency);
            Assert.Equal(result.HwSettings, Latch(driver, 0, "RH ATTEN"));
            PortOffset portOffset = CalibrationCollection.Instance[("client", "tx")];
            // The flatness shown is 1 at an IF offset of 0 and below 1 on either side. So
            // Offsets[256] is expected to be exactly 0, and Offsets[0], at the lowest IF
            // frequency, to be negative.
            Assert.Equal(0, portOffset.Offsets[256]);
            Assert.True(portOffset.Offsets[0] < 0);
        }

        [Theory]
        [InlineData(30.3e9, 800e6)]
        [InlineData(30.4e9, 1.4e9)]
        public void ConfigTxPathSpansTheIfBandwidthOfItsFrequency(double rfFrequency, double ifBandwidth)
        {
            // The two cases are 100 MHz apart but expect different spans, so the bandwidth must
            // switch between 30.3 and 30.4 GHz. Indices 0 and 255 are read as the band edges.
            IFrequencyConversionInfo info = Open(1).ConfigTxPath("client", "tx", 0, 0, rfFrequency, -10, 1);
            double[] frequencies = CalibrationCollection.Instance[("client", "tx")].Frequencies;
            // The 1.0 is a tolerance of 1 Hz. The band must also be centred on the reported IF
            // frequency, which is 4e9 under the plan shown.
            Assert.Equal(ifBandwidth, frequencies[255] - frequencies[0], 1.0);
            Assert.Equal(info.IfFrequency, (frequencies[255] + frequencies[0]) / 2, 1.0);
        }

        [Fact]
        public void ConfigTxPathTakesRmsInDbEitherWayOrAsARatio()
        {
            UsbHeadDriver driver = Open(1);
            // 10^−0.3 ≈ 0.501 is the ratio that −6 dB stands for, 10^(−6/20). The Level from that
            // ratio must equal the Level from −6 and from +6 to 9 decimal places. In the plan
            // shown, the ratio adds 20·log10 of it ≈ −6.02 dB.
            double level = driver.ConfigTxPath("client", "tx", 0, 0, 28e9, -10, Math.Pow(10, -0.3)).Level;
            Assert.Equal(level, driver.ConfigTxPath("client", "tx", 0, 0, 28e9, -10, -6).Level, 9);
            Assert.Equal(level, driver.ConfigTxPath("client", "tx", 0, 0, 28e9, -10, 6).Level, 9);
        }

        [Fact]
        public void ConfigRxPathSetsTheHeadAndStoresTheFlatness()
        {
            UsbHeadDriver driver = Open(1);
            IFrequencyConversionInfo info = driver.ConfigRxPath("client", "rx", 0, 0, 28e9, -30, 10, false);
            RhDcCompensatorResult result = new RhDcCompensatorResult();
            Platform().UpdateRhGain(new RhDcCompensatorConfig(0, 0, 28e9, -20, 0, false, 0, 0), -20, result, true);
            // Traced: level −20 gives attenuation −20 + 30 = 10, so HwSettings is 10. At the 25
            // degrees that Init writes, the correction is 0, so RhGain is 20 − 10 = 10 and the
            // expected Level is −30 + 10 = −20.
            Assert.Equal(-30 + result.RhGain, info.Level);
            Assert.Equal(result.HwSettings, Latch(driver, 0, "RH ATTEN"));
            Assert.Equal(0, CalibrationCollection.Instance[("client", "rx")].Offsets[256]);
            // Only the seventh argument differs, 1 against 0.5, and the Level must not change with
            // it.
            Assert.Equal(driver.ConfigRxPath("client", "rx", 0, 0, 28e9, -30.2, 1, false).Level,
                         driver.ConfigRxPath("client", "rx", 0, 0, 28e9, -30.2, 0.5, false).Level);
        }

        [Fact]
        public void ConfigRxPathTerminatesItsPortAndSetsTheTxModeOfItsHead()
        {
            UsbHeadDriver driver = Open(2);
            driver.ConfigRxPath("client", "rx", 1, 1, 28e9, -30, 10, true);
            // Port 1 is expected to set the B-side switch latch and leave the A side at 0; port 0,
            // further down, sets the A side.
            Assert.Equal(1ul, Latch(driver, 1, "RH X_B_SP4T_TX_OUT_V21_CTRL_0"));
            Assert.Equal(0ul, Latch(driver, 1, "RH X_A_SP4T_TX_OUT_V21_CTRL_0"));
            Assert.Equal((ulong)RhTxMode.Envelope, Latch(driver, 1, "RH TX_MODE"));
            // Head 0 was not addressed, so its TX_MODE must keep the 0 of a latch never written.
            Assert.Equal(0ul, Latch(driver, 0, "RH TX_MODE"));

            driver.ConfigRxPath("client", "rx", 0, 0, 28e9, -30, 10, true);
            Assert.Equal(1ul, Latch(driver, 0, "RH X_A_SP4T_TX_OUT_V21_CTRL_0"));
        }

        [Fact]
        public void GetTemperatureReadsEveryHead()
        {
            UsbHeadDriver driver = Open(2);
            driver.Sessions[1].GetLatch("RH TEMPERATURE").Write(40);
            driver.GetTemperature(out double[] temps);
            // Head 0 keeps the 25 that RHHardwareControl.Init writes. The pair {25, 40} only holds
            // if each head has its own latches.
            Assert.Equal(new double[] { 25, 40 }, temps);
        }

        [Fact]
        public void SetAddModOffsetWritesTheLatchOfItsHead()
        {
            UsbHeadDriver driver = Open(2);
            driver.SetAddModOffset(1, 7);
            // The head's latch must hold the offset 7 unchanged.
            Assert.Equal(7ul, Latch(driver, 1, "RH BD_ATT_MOD_OFFSET_1"));
        }

        [Fact]
        public void MeasureDetectorLevelReadsTheDetectorOfItsDirectionInVolts()
        {
            UsbHeadDriver driver = Open(2);
            driver.Sessions[1].GetLatch("RH UW_ABUS_9_1").Write(1500);
            driver.Sessions[1].GetLatch("RH UW_ABUS_12_1").Write(700);
            // The raw readings 1500 and 700 are expected back as 1.5 and 0.7 volts, a factor of
            // 1/1000. RX is compared to 9 decimal places.
            Assert.Equal(1.5, driver.MeasureDetectorLevel(1, Direction.TX));
            Assert.Equal(0.7, driver.MeasureDetectorLevel(1, Direction.RX), 9);
        }

        [Fact]
        public void GetTargetPowerDetectorCalIsThePlatformsReferenceRounded()
        {
            UsbHeadDriver driver = Open(1);
            PlatformE7760X platform = Platform();
            RhUcCompensatorConfig ucConfig = new RhUcCompensatorConfig(0, 0, 28e9, -20, 0, 1);
            RhUcCompensatorResult ucResult = new RhUcCompensatorResult();
            platform.UpdateRhOutputPower(ucConfig, ucResult, false);
            RhDcCompensatorConfig dcConfig = new RhDcCompensatorConfig(0, 0, 28e9, -20, 0, false, 0, 0);
            RhDcCompensatorResult dcResult = new RhDcCompensatorResult();
            platform.UpdateRhGain(dcConfig, -20, dcResult, false);

            // UpdateRhOutputPower gives attenuation 20, so PowerRef = −20 + 20 − 28e9/7e9 = −4,
            // the value expected for RX. UpdateRhGain gives attenuation 10, so PowerRef = −20 + 10
            // − 4 = −14, the value expected for TX. Temperature compensation is off for both.
            Assert.Equal(Math.Round(platform.GetDetectorPowerRef(ucConfig, ucResult), 3), driver.GetTargetPowerDetectorCal(0, 28e9, Direction.RX));
            Assert.Equal(Math.Round(platform.GetDetectorPowerRef(dcConfig, dcResult), 3), driver.GetTargetPowerDetectorCal(0, 28e9, Direction.TX));
        }

        [Fact]
        public void GetDetectorTargetVoltageLevelIsThePlatformsLevelOfItsDirection()
        {
            UsbHeadDriver driver = Open(1);
            // In the plan shown, the targets are 0.5 + 28e9/1e11 = 0.78 for TX and 0.4 + 0.28 =
            // 0.68 for RX.
            Assert.Equal(Platform().GetDetectorTargetLevel(0, 28e9, true), driver.GetDetectorTargetVoltageLevel(0, 28e9, Direction.TX));
            Assert.Equal(Platform().GetDetectorTargetLevel(0, 28e9, false), driver.GetDetectorTargetVoltageLevel(0, 28e9, Direction.RX));
        }

        [Fact]
        public void SetInternalLoopbackPathForcesLoopback()
        {
            UsbHeadDriver driver = Open(1);
            driver.SetInternalLoopbackPath(0, true);
            // Only RhController_M1740A_Base writes this latch, and the default model selects it
            // through hwId 233.
            Assert.Equal(1ul, Latch(driver, 0, "RH LOOPBACK_FORCED"));
        }

        [Fact]
        public void CalTablesAreWrittenAndReadBack()
        {
            UsbHeadDriver driver = Open(1);
            // Traced through ServerDebugSupport: table 3 becomes [1.5], then [1.5, 2.5, 3.5] after
            // the range write, so index 1 reads 2.5.
            Assert.True(driver.WriteCalTable(3, 0, 1.5));
            Assert.True(driver.WriteCalTable(3, 1, 2, new[] { 2.5, 3.5 }));
            Assert.True(driver.ReadCalTable(3, 1, out double value));
            Assert.Equal(2.5, value);
            Assert.True(driver.ReadCalTable(3, 0, 2, out double[] values));
            Assert.Equal(new[] { 1.5, 2.5, 3.5 }, values);
        }

        [Fact]
        public void CalTablesAnswerFalseWhereTheyCant()
        {
            UsbHeadDriver driver = Open(1);
            driver.WriteCalTable(3, 0, 1.5);
            // Table 3 holds one entry, so endIndex 1 is not below Count 1 and the range read
            // fails.
            Assert.False(driver.ReadCalTable(3, 0, 1, out double[] values));
            Assert.True(driver.ManageCalTable(3, CalTableOperation.Erase, out string errStr));
            // Once erased, table 3 no longer exists. A read then fails, and a second erase must
            // answer false with a nonempty error.
            Assert.False(driver.ReadCalTable(3, 0, out double value));
            Assert.False(driver.ManageCalTable(3, CalTableOperation.Erase, out errStr));
            Assert.NotEmpty(errStr);
        }
    }
}
