/*
 * Covers raw files, the live chromatogram and the run-time estimate in two ways.
 * `RawFileAndEstimateTests` drives the whole program through the shared FoundationRun collection
 * fixture: `WriteState` writes a full run state as JSON, `WaitForUpdate` polls the cloud Update
 * calls the program makes, and `Dispose` resets the fixture after each test.
 * `RawFileAndEstimateRuleTests` calls the parts directly: `PointReduction`, `RealTimeChroMonitor`
 * reading through a `RawfileChroDataReader` driven by `SampleEvents`, `RawFileAccess`,
 * `InstMethodAccess`, and the estimator built by `WithEstimator`. Both classes write JSON raw and
 * method files through `RawFile` and `MethodFile`.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Threading;
using Agent.InstrumentConfigReporter.Acquisition;
using Agent.InstrumentConfigReporter.Logic;
using Agent.InstrumentConfigReporter.Util;
using Autofac;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Enums;
using Brimerel.ICSCommon.Model.Inst;
using BrimerelFisher.Foundation.Acquisition;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.InstrumentConfigReporter.Tests
{
    /// <summary>
    /// Raw files, the live chromatogram and the run-time estimate of the start program, on the
    /// Foundation stand-in with raw-file and method stand-in files.
    /// </summary>
    [Collection(FoundationCollection.Name)]
    public class RawFileAndEstimateTests : IDisposable
    {
        /// <summary>
        /// One FoundationRun is shared by every test in the collection. `Reset` runs after each
        /// test so the next one does not start from this test's run state.
        /// </summary>
        private readonly FoundationRun _run;

        public RawFileAndEstimateTests(FoundationRun run)
        {
            _run = run;
        }

        public void Dispose()
        {
            _run.Reset();
        }

        [Fact]
        public void LiveChromatogramSendsTheReducedPlotThenOnlyTheNewPointsWithTheRunningMaximum()
        {
            // Six scans reduce to three points, each the maximum of a pair at that pair's midpoint
            // time: 100 and 300 give (0.015, 300), 200 and 900 give (0.035, 900), and 400 and 500
            // give (0.055, 500).
            var scans = new[] { (0.01, 100.0), (0.02, 300.0), (0.03, 200.0), (0.04, 900.0), (0.05, 400.0), (0.06, 500.0) };
            JToken full = null, added = null;
            // A status push that comes between the full plot and the new scans finds nothing new,
            // and the push after it starts again with a full plot: such a try is repeated with a
            // new sample.
            for (var attempt = 0; attempt < 3 && added == null; attempt++)
            {
                // New sequence and sample ids on each try, so the program treats a repeated try as
                // a new sample and not as a continuation.
                Guid sequence = Guid.NewGuid(), sample = Guid.NewGuid();
                var raw = Path.Combine(_run.Env.Folder, sample + ".raw");
                File.WriteAllText(raw, RawFileAndEstimateRuleTests.RawFile(true, scans));
                // The Update calls counted before the state is written; `WaitForUpdate` only looks
                // at calls after this count.
                var before = _run.Env.CloudCalls("Update").Count;

                // GettingReady, then DataStart, then a run-state change put the program into
                // acquiring the sample whose raw file was just written.
                WriteState("Acquiring", sequence, sample, false, new[] { Sample(sample, "Acquiring", raw, null) },
                    "[{'Event': 'RunStateChanged', 'RunState': 'GettingReady'}, {'Event': 'RunEventNotify', 'RunEvent': 'DataStart'}, {'Event': 'RunStateChanged'}]");
                full = WaitForUpdate(before, u => u.SelectToken("RTUpdate.RealTimeChroData.ChroPlotData.Points") is JArray)["RTUpdate"];
                // A second count, so the next wait ignores the update that carried the full plot.
                var grown = _run.Env.CloudCalls("Update").Count;
                // Three more scans. 50 and 700 give (0.075, 700), and the lone last scan stays at
                // (0.09, 600). No new intensity passes 900, so the running maximum stays 900 and
                // the last read scan becomes 9.
                File.WriteAllText(raw, RawFileAndEstimateRuleTests.RawFile(true, scans.Concat(new[] { (0.07, 50.0), (0.08, 700.0), (0.09, 600.0) }).ToArray()));
                // Accepts either added points or a new full plot. A full plot means this try
                // missed, so `added` stays null and the loop tries again.
                var next = WaitForUpdate(grown, u => u.SelectToken("RTUpdate.RTAddPoints") is JObject || u.SelectToken("RTUpdate.RealTimeChroData.ChroPlotData.Points") is JArray)["RTUpdate"];
                added = next["RTAddPoints"] is JObject ? next : null;
                // Completing the sample and returning to WaitToStart ends monitoring before the
                // next try or the asserts.
                WriteState("WaitToStart", sequence, sample, false, new[] { Sample(sample, "Completed", raw, null) }, "[{'Event': 'RunStateChanged'}]");
            }
            Assert.NotNull(added);

            Assert.Equal((int)RealTimeChroState.Acquiring, (int)full["RealTimeChroData"]["State"]);
            Assert.Equal(new[] { (0.015, 300.0), (0.035, 900.0), (0.055, 500.0) }, Points(full["RealTimeChroData"]["ChroPlotData"]["Points"]));
            Assert.Equal(900, (double)full["RealTimeChroData"]["ChroPlotData"]["MaxIntensity"]);
            Assert.Equal(6, (int)full["RealTimeChroData"]["LastReadScan"]);
            Assert.Equal(new[] { (0.075, 700.0), (0.09, 600.0) }, Points(added["RTAddPoints"]["AdditionalPoints"]));
            Assert.Equal(900, (double)added["RTAddPoints"]["MaxIntensity"]);
            Assert.Equal(9, (int)added["RTAddPoints"]["LastReadScan"]);
            // An update that carries added points leaves the full plot's Points null, so the
            // receiver sees only the delta.
            Assert.Equal(JTokenType.Null, added["RealTimeChroData"]["ChroPlotData"]["Points"].Type);
        }

        [Fact]
        public void DataCompleteReportsARawFileLabelledDoNotUploadAsNotUploaded()
        {
            // `UserSettings` is static program-wide state. The old value is kept and put back in
            // finally so other tests see it unchanged even if the wait fails.
            var userSettings = ICAgentSettingsInstance.UserSettings;
            ICAgentSettingsInstance.UserSettings = new ICAgentUserSettings { AutoUploadRawfiles = true };
            try
            {
                Guid sequence = Guid.NewGuid(), sample = Guid.NewGuid();
                var raw = Path.Combine(_run.Env.Folder, sample + ".raw");
                // The single label DoNotUpload with user text 1 is the case that blocks upload;
                // with auto-upload on, the block is the only reason the file is skipped.
                File.WriteAllText(raw, JsonConvert.SerializeObject(new { UserLabel = new[] { "DoNotUpload" }, SampleInformation = new { UserText = new[] { "1" } } }));

                // DataComplete makes the program read the completed sample's raw file. The test
                // waits for the log line naming the file and the reason.
                WriteState("WaitToStart", sequence, sample, false, new[] { Sample(sample, "Completed", raw, null) }, "[{'Event': 'RunEventNotify', 'RunEvent': 'DataComplete'}]");

                FoundationRun.WaitFor(() => _run.Env.Log.Contains("Not uploading rawfile " + sample + ".raw because: UserLabel DoNotUpload=1"));
            }
            finally
            {
                ICAgentSettingsInstance.UserSettings = userSettings;
            }
        }

        [Fact]
        public void EstimateCountsTenMinutesAMethodWithoutHistoryAndSavesTheMeasuredRunTimeWhenTheQueueEmpties()
        {
            Guid sequence = Guid.NewGuid(), first = Guid.NewGuid(), second = Guid.NewGuid();
            // Both method files get fresh names and hashes. The first names a real instrument; the
            // second names SimulationMS, which makes it a simulator method.
            var method = RawFileAndEstimateRuleTests.MethodFile(_run.Env.Folder, first + ".meth", "Orbitrap Exploris 480");
            var simulator = RawFileAndEstimateRuleTests.MethodFile(_run.Env.Folder, second + ".meth", "SimulationMS");
            var before = _run.Env.CloudCalls("Update").Count;

            // The sequence is queued with the first sample acquiring and the second given status
            // 0, and the events start the sequence and then the first sample's data.
            WriteState("Acquiring", sequence, first, true, new[] { Sample(first, "Acquiring", first + ".raw", method), Sample(second, 0, second + ".raw", simulator) },
                "[{'Event': 'RunStateChanged', 'RunState': 'GettingReady'}, {'Event': 'RunEventNotify', 'RunEvent': 'SequenceStart'}, {'Event': 'RunEventNotify', 'RunEvent': 'DataStart'}, {'Event': 'RunStateChanged'}]");
            // Waits for the first Update whose queue lists samples of this sequence, which is the
            // one carrying the estimate.
            var running = WaitForUpdate(before, u => QueuedSamples(u, sequence).Any());
            var estimate = running["UpdateRuntimeEstimate"]["RuntimeEstimate"];
            var samples = QueuedSamples(running, sequence);

            // 10 minutes for the waiting sample, and 10 less the time it has run for the running one.
            Assert.InRange((double)estimate["RemainingExpectedDuration"], 19.5, 20);
            // Without any history the confidence is low, and neither sample has a history-based
            // run time.
            Assert.Equal((int)RunTimeEstimateConfidence.ConfidenceLow, (int)estimate["Confidence"]);
            Assert.All(samples, s => Assert.Equal(JTokenType.Null, s["SampleRunTimeEstimate"]["EstimatedRunTimeByHistory"].Type));
            var methodHash = (string)samples[0]["SampleRunTimeEstimate"]["InstMethodHash"];
            // A plain method's hash has no suffix, which the saved key below depends on.
            Assert.DoesNotContain("_", methodHash);
            // A simulator method's hash carries the raw file name.
            Assert.EndsWith("_" + (string)samples[1]["RawFileName"], (string)samples[1]["SampleRunTimeEstimate"]["InstMethodHash"]);

            // DataComplete and SequenceComplete finish the first sample and the sequence. The
            // program then saves the first sample's measured run time under its method key.
            WriteState("PostProcessing", sequence, first, false, new[] { Sample(first, "Completed", first + ".raw", method), Sample(second, 0, second + ".raw", simulator) },
                "[{'Event': 'RunEventNotify', 'RunEvent': 'DataComplete'}, {'Event': 'RunEventNotify', 'RunEvent': 'SequenceComplete'}, {'Event': 'SequenceListChanged'}]");
            List<LocalMethodRuntimeVm> saved = null;
            // Polls on a separate connection until a saved row appears for the first method's key,
            // keeping the list that was found.
            FoundationRun.WaitFor(() => (saved = SavedRunTimes(LocalMethodRunTime.FormatMethodKey(first + ".meth", methodHash))).Count > 0);
            // Emptying the state stops the run before the asserts, so the fixture's next test
            // starts idle.
            WriteState("WaitToStart", sequence, Guid.Empty, false, new object[0], "[{'Event': 'RunStateChanged'}]");

            // The first sample ran only for the few moments of the test, so its one measurement
            // lies between 0.0001 and 1 minute. The simulator sample never ran and has none.
            Assert.InRange(Assert.Single(saved).MeasuredRunTime, 0.0001, 1);
            Assert.Empty(SavedRunTimes(LocalMethodRunTime.FormatMethodKey(second + ".meth", (string)samples[1]["SampleRunTimeEstimate"]["InstMethodHash"])));
        }

        /// <summary>
        /// Writes the whole state the fixture reports: the instrument name, devices copied from the
        /// idle state, the run state naming sequence and sample, one sequence holding the given
        /// samples, a queue that holds that sequence only when `queued` is true, and the events to
        /// raise.
        /// </summary>
        private void WriteState(string runState, Guid sequence, Guid sample, bool queued, object[] samples, string events)
        {
            _run.WriteState(JsonConvert.SerializeObject(new
            {
                InstrumentName = "Orbitrap Exploris 480",
                Devices = JObject.Parse(FoundationRun.IdleState)["Devices"],
                RunState = new { RunState = runState, SequenceId = sequence, SampleId = sample },
                Sequences = new[] { new { Id = sequence, Name = "Seq " + sequence, AcquisitionSamples = samples } },
                Queue = queued ? new[] { sequence } : new Guid[0],
                Events = JArray.Parse(events)
            }));
        }

        /// <summary>
        /// `status` is object so tests can pass either a state name or a number. `RawFileName`
        /// keeps only the file name, while `RawFileNameFull` keeps the path as given.
        /// </summary>
        private static object Sample(Guid id, object status, string rawFile, string method)
        {
            return new { Id = id, SampleName = "S", Status = status, RawFileName = Path.GetFileName(rawFile), RawFileNameFull = rawFile, InstrumentMethodFileName = method };
        }

        private JObject WaitForUpdate(int after, Func<JObject, bool> match)
        {
            JObject found = null;
            // Skips the first `after` Update calls and returns the first later request that
            // matches. `WaitFor` repeats the search until one is found.
            FoundationRun.WaitFor(() => (found = _run.Env.CloudCalls("Update").Skip(after).Select(u => (JObject)u["Request"]).FirstOrDefault(match)) != null);
            return found;
        }

        private static List<JToken> QueuedSamples(JObject update, Guid sequence)
        {
            // Collects the samples of every sequence in the queue whose id matches, flattened into
            // one list.
            return update["AcqQueue"]["Sequences"].Where(s => (Guid)s["SequenceId"] == sequence).SelectMany(s => s["Samples"]).ToList();
        }

        private static (double, double)[] Points(JToken points)
        {
            // Times are rounded to six places so midpoints such as 0.015 compare equal despite
            // floating-point error in the sum and halving.
            return points.Select(p => (Math.Round((double)p["Time"], 6), (double)p["Intensity"])).ToArray();
        }

        /// <summary>Read on a connection of its own: the program's connection is busy on its threads.</summary>
        private List<LocalMethodRuntimeVm> SavedRunTimes(string methodKey)
        {
            // The connection opens the same file as the program's connection, found through its
            // `FileName`.
            using (var connection = new SQLiteConnection("Data Source=" + _run.Db.SQLiteConnection.FileName))
            {
                connection.Open();
                return new LocalMethodRuntimeDal(connection).GetByMethodKey(methodKey);
            }
        }
    }

    /// <summary>
    /// The rules the raw-file, chromatogram and estimate jobs rest on: point reduction, the
    /// chromatogram monitor's states and reads, the raw-file metadata check, the method-file
    /// helpers and the run-time estimate.
    /// </summary>
    public class RawFileAndEstimateRuleTests
    {
        /// <summary>
        /// Writes the JSON the readers take: the acquisition flag, an expected run time of 5
        /// minutes, and one MS device with the scans in the given order.
        /// </summary>
        internal static string RawFile(bool inAcquisition, params (double Time, double Intensity)[] scans)
        {
            return JsonConvert.SerializeObject(new
            {
                InAcquisition = inAcquisition,
                ExpectedRunTime = 5.0,
                Instruments = new[] { new { DeviceType = "MS", Scans = scans.Select(s => new { s.Time, s.Intensity }) } }
            });
        }

        /// <summary>
        /// The device names become the keys of `Devices`, so passing a name twice makes
        /// `ToDictionary` throw.
        /// </summary>
        internal static string MethodFile(string folder, string name, params string[] devices)
        {
            var path = Path.Combine(folder, name);
            // The text is unique, so the method's hash has no history from other tests.
            File.WriteAllText(path, JsonConvert.SerializeObject(new { Devices = devices.ToDictionary(d => d, d => d + " method " + Guid.NewGuid()) }));
            return path;
        }

        /// <summary>
        /// Null times give no `ChromatogramData` at all, so callers can cover the missing-data case
        /// separately from empty arrays.
        /// </summary>
        private static RawFileChroDataReadResult Chromatogram(double expectedRunTime, double[] times, double[] intensities)
        {
            return new RawFileChroDataReadResult
            {
                ExpectedRunTime = expectedRunTime,
                ChromatogramData = times == null ? null : new ChromatogramData { TimesArray = times, IntensitiesArray = intensities }
            };
        }

        [Fact]
        public void MaxPerBinKeepsTheMaximumOfEachBinAtItsMidpoint()
        {
            var reduced = new ReducedChroPlotData();

            // 37 minutes of run time give bins of 3/240 minutes.
            PointReduction.MaxPerBin(reduced, Chromatogram(37, new[] { 0, 0.005, 0.01, 0.015, 0.02, 0.03 }, new double[] { 999, 10, 30, 20, 5, 7 }));

            // The width, 0.0125 minutes, is checked to ten decimal places.
            Assert.Equal(3 / 240.0, reduced.SampleRateTimeBinMinutes, 10);
            // The first four times, 0 to 0.015, form one bin reported halfway between them at
            // 0.0075 with the maximum 999. The last two, 0.02 and 0.03, give 0.025 with maximum 7.
            Assert.Equal(new[] { 0.0075, 0.025 }, reduced.Times.Select(t => Math.Round(t, 6)));
            Assert.Equal(new double[] { 999, 7 }, reduced.Intensities);
        }

        [Theory]
        [InlineData(5, 0.03, 1)]
        [InlineData(0, 25, 2)]
        public void MaxPerBinWidensTheBinsInStepsOfTenMinutesOfTheExpectedOrLastTime(double expectedRunTime, double lastTime, int stepsOf240th)
        {
            var reduced = new ReducedChroPlotData();

            PointReduction.MaxPerBin(reduced, Chromatogram(expectedRunTime, new[] { 0.01, lastTime }, new double[] { 1, 2 }));

            // With expected run time 5 the width is one 240th of a minute. With no expected run
            // time, the last time of 25 sets it, giving two 240ths.
            Assert.Equal(stepsOf240th / 240.0, reduced.SampleRateTimeBinMinutes, 10);
        }

        [Fact]
        public void MaxPerBinLeavesTheOutputUnchangedWithoutDataOrWithUnevenArrays()
        {
            // Preset values, so any write by `MaxPerBin` would show.
            var reduced = new ReducedChroPlotData { Times = new[] { 1.0 }, Intensities = new[] { 2.0 }, SampleRateTimeBinMinutes = 3 };

            PointReduction.MaxPerBin(reduced, Chromatogram(5, null, null));
            PointReduction.MaxPerBin(reduced, Chromatogram(5, new double[0], new double[0]));
            // Null data, empty arrays and arrays of unequal length (two times, one intensity) must
            // each leave all three fields exactly as preset.
            PointReduction.MaxPerBin(reduced, Chromatogram(5, new[] { 0.01, 0.02 }, new double[] { 1 }));

            Assert.Equal(new[] { 1.0 }, reduced.Times);
            Assert.Equal(new[] { 2.0 }, reduced.Intensities);
            Assert.Equal(3, reduced.SampleRateTimeBinMinutes);
        }

        /// <summary>
        /// Lets a test raise the sample start and complete events the raw-file reader listens to,
        /// at the moments it chooses.
        /// </summary>
        private class SampleEvents : IAcquistionEventSource
        {
            public event EventHandler<AcquisitionSample> SampleStart;
            public event EventHandler SampleComplete;

            public void Start(AcquisitionSample sample) => SampleStart?.Invoke(this, sample);

            public void Complete() => SampleComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Runs the test with real-time chromatograms on (or off), putting the settings back after.</summary>
        private static void WithInstSettings(bool realTimeChro, Action test)
        {
            // `InstSettings` is static, so it is put back in finally even when an assertion in
            // `test` throws.
            var settings = ICAgentSettingsInstance.InstSettings;
            ICAgentSettingsInstance.InstSettings = new ICAgentInstSettings { RealTimeChroIsEnabled = realTimeChro };
            try
            {
                test();
            }
            finally
            {
                ICAgentSettingsInstance.InstSettings = settings;
            }
        }

        [Theory]
        [InlineData(RunState.Acquiring, RealTimeChroState.Acquiring)]
        [InlineData(RunState.PreparingToAcquire, RealTimeChroState.PostRun)]
        [InlineData(RunState.Injecting, RealTimeChroState.PostRun)]
        [InlineData(RunState.PostProcessing, RealTimeChroState.PostRun)]
        [InlineData(RunState.WaitToStart, RealTimeChroState.NoRun)]
        [InlineData(RunState.AcqDevicesWaitingPostRun, RealTimeChroState.NoRun)]
        [InlineData(RunState.ErrorPaused, RealTimeChroState.NoRun)]
        public void ReadChroGivesTheStateOfTheRunState(RunState runState, RealTimeChroState expected)
        {
            WithInstSettings(true, () =>
            {
                // A null sample gives the state alone, with no plot. Only Acquiring maps to
                // Acquiring; the preparing, injecting and post-processing states map to PostRun,
                // and the rest to NoRun.
                var update = new RealTimeChroMonitor().ReadChro(runState, null);

                Assert.Equal(expected, update.RealTimeChroData.State);
                Assert.Null(update.RealTimeChroData.ChroPlotData);
            });
        }

        [Fact]
        public void ReadChroIsOffOrUnsupportedBeforeTheRunStateCounts()
        {
            // With real-time chromatograms off the state is Off even while acquiring. With them
            // on, each install flag gives its own unsupported state, and the model flag wins when
            // both are set.
            WithInstSettings(false, () => Assert.Equal(RealTimeChroState.Off, new RealTimeChroMonitor().ReadChro(RunState.Acquiring, null).RealTimeChroData.State));
            WithInstSettings(true, () =>
            {
                var traceFinder = new RealTimeChroMonitor { IsTraceFinder4_1Installed = true, IsXCalibur4_0OrOlderVersionInstalled = true };
                var xcalibur = new RealTimeChroMonitor { IsXCalibur4_0OrOlderVersionInstalled = true };

                Assert.Equal(RealTimeChroState.UnSupportedModel, traceFinder.ReadChro(RunState.Acquiring, null).RealTimeChroData.State);
                Assert.Equal(RealTimeChroState.UnSupportedXcaliburVersion, xcalibur.ReadChro(RunState.Acquiring, null).RealTimeChroData.State);
            });
        }

        [Fact]
        public void ReadChroStartsAgainWithAFullPlotAfterAReadWithoutNewScans()
        {
            using (var env = new TestEnvironment())
            {
                WithInstSettings(true, () =>
                {
                    var raw = Path.Combine(env.Folder, "a.raw");
                    var sample = new AcquisitionSample { Id = Guid.NewGuid(), RawFileNameFull = raw };
                    var events = new SampleEvents();
                    var monitor = new RealTimeChroMonitor();
                    // The reader follows the sample through the events, so `Start` is raised after
                    // the file is written and before the first read.
                    monitor.SetChroDataReader(new RawfileChroDataReader(events));
                    File.WriteAllText(raw, RawFile(true, (0.01, 100), (0.02, 200), (0.03, 300)));
                    events.Start(sample);

                    // Four reads in a row. The first gives a full plot of three scans with maximum
                    // 300. The second gives only scans 4 and 5 as added points, maximum 800. The
                    // third finds nothing new and gives neither. The fourth starts again with a
                    // full plot of all five scans.
                    var first = monitor.ReadChro(RunState.Acquiring, sample);
                    File.WriteAllText(raw, RawFile(true, (0.01, 100), (0.02, 200), (0.03, 300), (0.04, 800), (0.05, 700)));
                    var higher = monitor.ReadChro(RunState.Acquiring, sample);
                    var nothingNew = monitor.ReadChro(RunState.Acquiring, sample);
                    var again = monitor.ReadChro(RunState.Acquiring, sample);

                    Assert.Equal(3, first.RealTimeChroData.LastReadScan);
                    Assert.Equal(300, first.RealTimeChroData.ChroPlotData.MaxIntensity);
                    Assert.Equal(800, higher.RTAddPoints.MaxIntensity);
                    Assert.Equal(5, higher.RTAddPoints.LastReadScan);
                    Assert.Null(nothingNew.RTAddPoints);
                    Assert.Null(nothingNew.RealTimeChroData.ChroPlotData);
                    Assert.Null(again.RTAddPoints);
                    Assert.Equal(5, again.RealTimeChroData.LastReadScan);
                    Assert.Equal(800, again.RealTimeChroData.ChroPlotData.MaxIntensity);
                });
            }
        }

        [Fact]
        public void ReadChroSendsNoPlotWithoutAnAcquiringFileOrAReader()
        {
            using (var env = new TestEnvironment())
            {
                WithInstSettings(true, () =>
                {
                    var raw = Path.Combine(env.Folder, "a.raw");
                    var sample = new AcquisitionSample { Id = Guid.NewGuid(), RawFileNameFull = raw };
                    var events = new SampleEvents();
                    var monitor = new RealTimeChroMonitor();
                    monitor.SetChroDataReader(new RawfileChroDataReader(events));
                    events.Start(sample);

                    // Three reads find nothing to plot: before the file exists, with a file not in
                    // acquisition, and after the sample completed. Each still reports Acquiring
                    // but carries no plot and no added points.
                    var noFile = monitor.ReadChro(RunState.Acquiring, sample);
                    File.WriteAllText(raw, RawFile(false, (0.01, 100), (0.02, 200)));
                    events.Start(sample);
                    var notAcquiring = monitor.ReadChro(RunState.Acquiring, sample);
                    File.WriteAllText(raw, RawFile(true, (0.01, 100), (0.02, 200)));
                    events.Complete();
                    var completed = monitor.ReadChro(RunState.Acquiring, sample);
                    // This monitor never had `SetChroDataReader` called.
                    var withoutReader = new RealTimeChroMonitor().ReadChro(RunState.Acquiring, sample);

                    Assert.All(new[] { noFile, notAcquiring, completed }, update =>
                    {
                        Assert.Equal(RealTimeChroState.Acquiring, update.RealTimeChroData.State);
                        Assert.Null(update.RealTimeChroData.ChroPlotData);
                        Assert.Null(update.RTAddPoints);
                    });
                    // A failed read gives no update at all.
                    Assert.Null(withoutReader);
                });
            }
        }

        [Fact]
        public void ReadRawFileMetadataReadsTheMetadataOfAFileToUpload()
        {
            using (var env = new TestEnvironment())
            {
                var raw = Path.Combine(env.Folder, "a.raw");
                File.WriteAllText(raw, JsonConvert.SerializeObject(new
                {
                    CreationDate = new DateTime(2024, 5, 2, 10, 15, 30),
                    CreatorId = "alice",
                    SampleInformation = new { SampleType = "QC", InstrumentMethodFile = @"C:\Xcalibur\methods\test.meth", UserText = new[] { "0", "P-17", " " } },
                    UserLabel = new[] { "DoNotUpload", "Project", "Comment" },
                    Instruments = new object[]
                    {
                        new { DeviceType = "UV", Scans = new[] { new { Time = 30.0, Intensity = 1.0 } } },
                        new { DeviceType = "MS", Scans = new object[]
                        {
                            new { Time = 0.5, Intensity = 10.0, MSOrder = "Ms", ScanMode = "Full" },
                            new { Time = 6.1, Intensity = 20.0, MSOrder = "Ms2", ScanMode = "Full" },
                            new { Time = 12.3456, Intensity = 30.0, MSOrder = "Ms2", ScanMode = "Full" }
                        } }
                    },
                    InstrumentMethods = new[] { new { Name = "OrbitrapExploris", FriendlyName = "Orbitrap Exploris 480" }, new { Name = "Vanquish Pump", FriendlyName = (string)null } }
                }));

                // `true` makes the DoNotUpload label count. Its text here is 0, so the file may
                // still upload and no reason is given.
                var metadata = RawFileAccess.ReadRawFileMetadata(raw, true);

                Assert.False(metadata.DoNotUpload);
                Assert.Null(metadata.DoNotUploadReason);
                // The creation time is cut to the minute, seconds dropped, and the local time
                // zone's id is appended.
                Assert.Equal("2024-05-02 10:15 " + TimeZoneInfo.Local.Id, metadata.AcquisitionDateTimeStr);
                Assert.Equal("QC", metadata.SampleType);
                // Only the file name of the method path is kept.
                Assert.Equal("test.meth", metadata.InstrumentMethod);
                // Each configured instrument uses its friendly name when it has one, and its name
                // otherwise.
                Assert.Equal(new[] { "Orbitrap Exploris 480", "Vanquish Pump" }, metadata.ConfiguredInstruments);
                // The UV device is listed first, but Ms1 and full-scan detection use the MS
                // device.
                Assert.True(metadata.HasMs1Scans);
                Assert.True(metadata.FullScan);
                // The run duration is the last MS scan time rounded to two places, 12.3456 to
                // 12.35. The UV scan at 30 does not count.
                Assert.Equal(12.35, metadata.RunDuration);
                Assert.Equal("alice", metadata.CreatorId);
                Assert.Equal(2, metadata.ScanEventCount);
                // Labels are lower-cased and prefixed `ul-`, each paired with the user text at the
                // same index. Comment is left out because its text is blank.
                Assert.Equal(new Dictionary<string, string> { { "ul-donotupload", "0" }, { "ul-project", "P-17" } }, metadata.UserLabelValues);
            }
        }

        [Theory]
        [InlineData("MS", "Ms", "Sim", true, false)]
        [InlineData("MS", "Ms2", "Full", false, true)]
        [InlineData("UV", "Ms", "Full", false, false)]
        public void ReadRawFileMetadataLooksForMs1AndFullScansOnTheFirstMsDevice(string device, string msOrder, string scanMode, bool hasMs1Scans, bool fullScan)
        {
            using (var env = new TestEnvironment())
            {
                var raw = Path.Combine(env.Folder, "a.raw");
                File.WriteAllText(raw, JsonConvert.SerializeObject(new
                {
                    Instruments = new[] { new { DeviceType = device, Scans = new[] { new { Time = 1.0, Intensity = 1.0, MSOrder = msOrder, ScanMode = scanMode } } } }
                }));

                var metadata = RawFileAccess.ReadRawFileMetadata(raw, true);

                Assert.Equal(hasMs1Scans, metadata.HasMs1Scans);
                Assert.Equal(fullScan, metadata.FullScan);
            }
        }

        [Theory]
        [InlineData("{'UserLabel': ['donotupload'], 'SampleInformation': {'UserText': ['skip']}}", "UserLabel DoNotUpload=1")]
        [InlineData("not a raw file", "IsError=true")]
        [InlineData(null, "IsError=true")]
        public void ReadRawFileMetadataGivesTheReasonNotToUpload(string content, string reason)
        {
            using (var env = new TestEnvironment())
            {
                var raw = Path.Combine(env.Folder, "a.raw");
                // With null content no file is written, so the read fails the same way as
                // unreadable text and gives the same reason.
                if (content != null)
                {
                    File.WriteAllText(raw, content);
                }

                var metadata = RawFileAccess.ReadRawFileMetadata(raw, true);

                Assert.True(metadata.DoNotUpload);
                Assert.Equal(reason, metadata.DoNotUploadReason);
                // When the read blocks upload, the other metadata stays unfilled, so `SampleType`
                // is null.
                Assert.Null(metadata.SampleType);
            }
        }

        [Theory]
        [InlineData("{'UserLabel': ['DoNotUpload'], 'SampleInformation': {'UserText': ['1']}}", false)]
        [InlineData("{'UserLabel': ['DoNotUpload'], 'SampleInformation': {'UserText': ['yes']}}", true)]
        [InlineData("{'UserLabel': ['Project', 'DoNotUpload'], 'SampleInformation': {'UserText': ['P-17']}}", true)]
        public void ReadRawFileMetadataUploadsWhenTheLabelIsIgnoredOrHoldsAnotherValue(string content, bool considerDoNotUploadLabel)
        {
            using (var env = new TestEnvironment())
            {
                var raw = Path.Combine(env.Folder, "a.raw");
                File.WriteAllText(raw, content);

                // None of these blocks upload. In the first the label is ignored because the flag
                // is false. In the second the text yes does not block. In the third the label is
                // second, and the user text list has one entry.
                var metadata = RawFileAccess.ReadRawFileMetadata(raw, considerDoNotUploadLabel);

                Assert.False(metadata.DoNotUpload);
            }
        }

        [Fact]
        public void ReadRawFileMetadataGivesNoUserLabelValuesWhenTwoLabelsShareALowerCaseName()
        {
            using (var env = new TestEnvironment())
            {
                var raw = Path.Combine(env.Folder, "a.raw");
                File.WriteAllText(raw, "{'UserLabel': ['Project', 'PROJECT'], 'SampleInformation': {'UserText': ['a', 'b']}}");

                // Lower-casing makes the two keys collide, and then no label values are returned
                // at all, rather than one of them.
                Assert.Null(RawFileAccess.ReadRawFileMetadata(raw, true).UserLabelValues);
            }
        }

        [Fact]
        public void MethodFileHelpersReadTheDevicesAndDetectSimulatorMethods()
        {
            using (var env = new TestEnvironment())
            {
                var method = MethodFile(env.Folder, "a.meth", "Orbitrap Exploris 480", "Vanquish Pump");

                // Devices are read back in the order written. Simulator detection matches
                // SimulationMS with case counted, so the lower-case name does not match.
                Assert.Equal(new[] { "Orbitrap Exploris 480", "Vanquish Pump" }, InstMethodAccess.ReadInstruments(method));
                Assert.False(InstMethodAccess.IsMSSimulator(method));
                Assert.True(InstMethodAccess.IsMSSimulator(MethodFile(env.Folder, "b.meth", "Vanquish Pump", "SimulationMS")));
                Assert.False(InstMethodAccess.IsMSSimulator(MethodFile(env.Folder, "c.meth", "simulationms")));
            }
        }

        [Theory]
        [InlineData("Pump\nFlow 0.3", "Orbitrap Exploris 480\nMethod Duration (min): 12.00\nPolarity: positive", "12.00")]
        [InlineData("Pump\nMethod Duration: 7.5 min", null, "7.5")]
        [InlineData("Pump\nFlow 0.3", "Orbitrap Exploris 480\nPolarity: positive", null)]
        public void ReadInstrumentMethodRunDurationGivesTheNumberOnTheMethodDurationLine(string firstMethod, string secondMethod, string expected)
        {
            using (var env = new TestEnvironment())
            {
                var raw = Path.Combine(env.Folder, "a.raw");
                var methods = new[] { firstMethod, secondMethod }.Where(m => m != null).Select(m => new { Name = "Device", Text = m });
                File.WriteAllText(raw, JsonConvert.SerializeObject(new { InstrumentMethods = methods }));

                // The result is the number on the Method Duration line across the methods in
                // order, with a trailing unit dropped. No such line gives null.
                Assert.Equal(expected, InstMethodAccess.ReadInstrumentMethodRunDuration(raw));
                // A raw file that does not exist gives null and no exception.
                Assert.Null(InstMethodAccess.ReadInstrumentMethodRunDuration(Path.Combine(env.Folder, "missing.raw")));
            }
        }

        private static AcqQueue Queue(params AcqQueueSample[] samples)
        {
            // One sequence holding the given samples, in a list a test can add to after
            // estimating.
            return new AcqQueue { Sequences = new List<AcqQueueSequence> { new AcqQueueSequence { Samples = samples.ToList() } } };
        }

        private static AcqQueueSample QueueSample(string method, AcqQueueSampleStatus status)
        {
            // Each sample gets a new id and the same raw file name.
            return new AcqQueueSample { Id = Guid.NewGuid().ToString(), InstMethodFileName = method, RawFileName = "a.raw", Status = status };
        }

        private static void AddRunTimes(IMethodRunTimeLogic logic, string method, params double[] minutes)
        {
            // Each measurement is keyed by the method's file name and the MD5 hash of its content,
            // the same pair later passed to `FormatMethodKey`.
            logic.AddMeasurements(minutes.Select(m => new AddMethodRuntimeMeasurement
                { MethodName = Path.GetFileName(method), MethodHash = HashCalculator.CalculateMd5FileHash(method), MeasuredRunTime = m }).ToList());
        }

        /// <summary>The program's estimator and run-time logic, on a new local database.</summary>
        private static void WithEstimator(Action<TestEnvironment, IRunTimeEstimator, IMethodRunTimeLogic, ILocalAgentDb> test)
        {
            // The using order disposes the container before the environment that holds its
            // database file.
            using (var env = new TestEnvironment())
            using (var container = Program.BuildContainer())
            {
                var db = container.Resolve<ILocalAgentDb>();
                db.InitializeInstance();
                test(env, container.Resolve<IRunTimeEstimator>(), container.Resolve<IMethodRunTimeLogic>(), db);
            }
        }

        [Fact]
        public void EstimateTakesTheMedianOfTheRecordedRunTimesOfWaitingSamples()
        {
            WithEstimator((env, estimator, logic, db) =>
            {
                string a = MethodFile(env.Folder, "a.meth", "MS"), b = MethodFile(env.Folder, "b.meth", "MS"), c = MethodFile(env.Folder, "c.meth", "MS");
                // a has 4, 8 and 6, median 6. b has 3 and 5, median 4, the mean of the two. The
                // two waiting samples add up to 6 + 4 = 10 minutes.
                AddRunTimes(logic, a, 4, 8, 6);
                AddRunTimes(logic, b, 3, 5);
                var queue = Queue(QueueSample(a, AcqQueueSampleStatus.WAITING), QueueSample(b, AcqQueueSampleStatus.WAITING));

                var good = estimator.Estimate(queue).RuntimeEstimate;
                // c has no recorded history and has already Ended.
                queue.Sequences[0].Samples.Add(QueueSample(c, AcqQueueSampleStatus.Ended));
                var low = estimator.Estimate(queue).RuntimeEstimate;

                // An ended sample without history gets a null history-based run time.
                Assert.Equal(new double?[] { 6, 4, null }, queue.AllSamples().Select(s => s.SampleRunTimeEstimate.EstimatedRunTimeByHistory));
                Assert.Equal(10, good.RemainingExpectedDuration, 6);
                Assert.Equal(RunTimeEstimateConfidence.ConfidenceGood, good.Confidence);
                // An ended sample adds no time, but one without history lowers the confidence.
                Assert.Equal(10, low.RemainingExpectedDuration, 6);
                Assert.Equal(RunTimeEstimateConfidence.ConfidenceLow, low.Confidence);
            });
        }

        [Theory]
        [InlineData(0.5, 2)]
        [InlineData(0.0001, 1)]
        public void EstimatePadsARunningSampleWithinAMinuteOfOrPastItsExpectedRunTime(double history, double remaining)
        {
            WithEstimator((env, estimator, logic, db) =>
            {
                var method = MethodFile(env.Folder, "a.meth", "MS");
                // The one recorded run time sets the expected run time. After about 50 ms of
                // running, a 0.5-minute expectation is within a minute of its end and gives 2
                // minutes remaining; 0.0001 is already past and gives 1 minute.
                AddRunTimes(logic, method, history);
                var sample = QueueSample(method, AcqQueueSampleStatus.RUNNING);
                // DataStart records when this sample started. The sleep makes the elapsed time
                // greater than zero.
                estimator.RecordSampleRuntimeOnSampleStart(new RunEventEventArgs { RunEvent = new RunEventInfo { RunEvent = RunEvent.DataStart, SampleId = Guid.Parse(sample.Id) } });
                Thread.Sleep(50);

                var estimate = estimator.Estimate(Queue(sample)).RuntimeEstimate;

                // The lower bound allows for the elapsed time having been taken off the padded
                // remainder.
                Assert.InRange(estimate.RemainingExpectedDuration, remaining - 0.05, remaining + 0.0001);
                Assert.Equal(RunTimeEstimateConfidence.ConfidenceLow, estimate.Confidence);
                Assert.InRange(estimate.ExpectedCurrentSampleFinish.Value, DateTime.UtcNow.AddMinutes(remaining - 0.1), DateTime.UtcNow.AddMinutes(remaining));
            });
        }

        [Fact]
        public void EstimateGivesNothingForAnEmptyQueueAndAnErrorForAMethodFileThatCannotBeRead()
        {
            WithEstimator((env, estimator, logic, db) =>
            {
                // An empty queue gives neither an estimate nor new measurements. A method file
                // that cannot be read gives confidence Off and an error message instead of
                // throwing.
                var empty = estimator.Estimate(new AcqQueue());
                var error = estimator.Estimate(Queue(QueueSample(Path.Combine(env.Folder, "missing.meth"), AcqQueueSampleStatus.WAITING))).RuntimeEstimate;

                Assert.Null(empty.RuntimeEstimate);
                Assert.Null(empty.NewMethodRuntimeMeasurements);
                Assert.Equal(RunTimeEstimateConfidence.ConfidenceOff, error.Confidence);
                Assert.StartsWith("Error occurred while calculating runtime estimate.", error.ConfidenceMessage);
            });
        }

        [Fact]
        public void AddMeasurementsKeepsTheNineLatestRunTimesOfAMethod()
        {
            WithEstimator((env, estimator, logic, db) =>
            {
                var method = MethodFile(env.Folder, "a.meth", "MS");

                // Ten runs of one method, 1 to 10 minutes. Only the oldest, 1, is dropped. The
                // stored values are sorted before comparing, so the result does not depend on the
                // order the DAL returns.
                AddRunTimes(logic, method, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10);

                var stored = db.MethodRuntimeDal.GetByMethodKey(LocalMethodRunTime.FormatMethodKey("a.meth", HashCalculator.CalculateMd5FileHash(method)));
                Assert.Equal(new double[] { 2, 3, 4, 5, 6, 7, 8, 9, 10 }, stored.Select(m => m.MeasuredRunTime).OrderBy(m => m));
            });
        }
    }
}
