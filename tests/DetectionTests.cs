/*
 * Checks how the bootstrap picks the instrument system type and TNG device info from registry keys
 * and from the file version of the Foundation executable. Detect clears the static system type,
 * builds a throwaway container, runs LoadInstrumentSystemType and returns the static value the run
 * left behind. InstallFoundation copies a library assembly into the executable's path, so that
 * library's file version is the one the minimum-version check reads. TestEnvironment supplies the
 * registry keys and is disposed after each test.
 */
using System;
using System.IO;
using Autofac;
using Brimerel.Agent.Service.Model.Util;
using Xunit;

namespace Agent.InstrumentConfigReporter.Tests
{
    /// <summary>Platform and TNG detection from the registry and the Foundation executable.</summary>
    public class DetectionTests
    {
        /// <summary>
        /// Relative path under which the tests create registry keys; the subkey chosen decides
        /// whether detection succeeds.
        /// </summary>
        private const string XcaliburKey = @"SOFTWARE\Wow6432Node\Finnigan\XCalibur";
        /// <summary>
        /// Relative path, resolved against the test's working folder.
        /// </summary>
        private const string FoundationExe = @"Brimerel\Foundation\BrimerelFisher.Foundation.AcquisitionService.exe";

        private static InstrumentSystemDiType? Detect()
        {
            // The result is read from static state, so it is cleared first; otherwise a value from
            // an earlier run would pass as detected.
            InstrumentConfigSystem.InstrumentSystemType = null;
            using (var container = Program.BuildContainer())
            {
                // The container exists only for this call; the detected type stays in the static
                // field after it is disposed.
                container.Resolve<IInstrumentConfigurationBootstrap>().LoadInstrumentSystemType();
            }
            return InstrumentConfigSystem.InstrumentSystemType;
        }

        /// <summary>Puts an assembly with a known file version where the Foundation executable is looked for.</summary>
        private static void InstallFoundation(Type typeFromAssemblyWithVersion)
        {
            // Overwrite is on, so a later install in the same folder replaces the earlier file
            // version.
            File.Copy(typeFromAssemblyWithVersion.Assembly.Location, FoundationExe, true);
        }

        [Fact]
        public void PlatformIsDetectedFromRegistryAndFoundationExecutable()
        {
            using (var env = new TestEnvironment())
            {
                // With no keys and no executable, nothing is detected.
                Assert.Null(Detect());

                // This key alone is enough for InstrumentSystemDiType.Chromeleon.
                env.CreateKey(@"SOFTWARE\Wow6432Node\Dionex\Chromeleon\7");
                Assert.Equal(InstrumentSystemDiType.Chromeleon, Detect());

                // Autofac's file version (4.9.x) is above the 3.1.63 minimum.
                InstallFoundation(typeof(ContainerBuilder));
                // A device under CurrentConfig, together with a recent enough executable, turns
                // detection to Foundation even though the first key is still present.
                env.CreateKey(XcaliburKey + @"\CurrentConfig\SomeDevice");
                Assert.Equal(InstrumentSystemDiType.Foundation, Detect());
            }
        }

        [Fact]
        public void XcaliburKeysOrAnOldFoundationDetectNothing()
        {
            using (var env = new TestEnvironment())
            {
                env.CreateKey(@"SOFTWARE\Wow6432Node\Dionex\Chromeleon\7");
                // A device under Devices instead of CurrentConfig, plus an old executable, yields
                // no type at all, not even the one the first key alone gave.
                env.CreateKey(XcaliburKey + @"\Devices\SiiXcalibur");
                // Dapper's file version (2.0.x) is below the 3.1.63 minimum.
                InstallFoundation(typeof(Dapper.SqlMapper));
                Assert.Null(Detect());
            }
        }

        [Fact]
        public void TngIsDetectedByPrecedenceAndVersion()
        {
            using (var env = new TestEnvironment())
            using (var container = Program.BuildContainer())
            {
                var bootstrap = container.Resolve<ITngConfigurationBootstrap>();
                // With no TNG keys, loading the device info throws.
                Assert.ThrowsAny<Exception>(() => bootstrap.LoadTngDeviceInfo());

                env.CreateKey(InstConfigConstants.BrimerelRegistryKeyPath + InstConfigConstants.TNGMerkur).SetValue("Version", "3.4.0");
                Assert.Contains("3.4.0", bootstrap.LoadTngDeviceInfo());
                // The first key found selects NetTcp communication.
                Assert.Equal(DeviceDiType.NetTcp, DeviceCommunicationType.DeviceType);

                env.CreateKey(InstConfigConstants.BrimerelRegistryKeyPath + InstConfigConstants.TNGHyperion).SetValue("Version", "3.5.1");
                Assert.Contains("3.5.1", bootstrap.LoadTngDeviceInfo());
                // Adding this key changes both the reported version and the communication type to
                // Http.
                Assert.Equal(DeviceDiType.Http, DeviceCommunicationType.DeviceType);

                env.CreateKey(InstConfigConstants.BrimerelRegistryKeyPath + InstConfigConstants.TNGCalcium).SetValue("Version", "3.2.0");
                // With all three keys present this version is reported even though 3.5.1 is
                // higher, so the choice of key comes before version order; IsTngInstalled is set
                // as well.
                Assert.Contains("3.2.0", bootstrap.LoadTngDeviceInfo());
                Assert.True(ICAgentSettingsInstance.IsTngInstalled);
            }
        }
    }
}
