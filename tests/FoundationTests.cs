/*
 * Tests the Foundation jobs of the running agent through the shared FoundationRun fixture:
 * connection, logbook events from sequence activity, configured-instrument reports, the timed
 * status push, instrument plugins, and acquisition control. Each test writes a JSON state through
 * Write; the acquisition service reads it and raises the events it lists, and the test then waits
 * on what the agent logged, buffered in SQLite or sent through CloudCalls. The fixture's
 * container, log and call history persist across the collection, so tests take counts before
 * acting and compare against that baseline. The constructor counts finished reports and captures
 * the last changed configuration from ProgressNotifier; Dispose undoes that and returns the
 * service to an idle, empty queue.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Agent.InstrumentConfigReporter.Acquisition;
using Autofac;
using Brimerel.Agent.InstrumentConfigReporter.FoundationManager;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Host;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.Model.Inst;
using BrimerelFisher.Foundation.Acquisition;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Agent.InstrumentConfigReporter.Tests
{
    /// <summary>The Foundation jobs of the start program, on the acquisition service stand-in.</summary>
    [Collection(FoundationCollection.Name)]
    public class FoundationTests : IDisposable
    {
        /// <summary>
        /// StringEnumConverter writes enums such as RunEvent, RunState and SampleStatus by name in
        /// the state file.
        /// </summary>
        private static readonly JsonSerializerSettings StateJson = new JsonSerializerSettings { Converters = { new StringEnumConverter() } };
        /// <summary>
        /// The default device list matches the two devices in FoundationRun.IdleState, so a default
        /// State leaves the configuration unchanged.
        /// </summary>
        private static readonly object[] IdleDevices = { Device("Orbitrap Exploris 480", "MS"), Device("Vanquish Pump", "LC") };
        /// <summary>
        /// Shared by every test in the collection; xUnit passes the same instance to each test
        /// class instance.
        /// </summary>
        private readonly FoundationRun _run;
        private readonly ProgressNotifier _notifier;
        /// <summary>
        /// Incremented from the notifier's thread each time the service reports connected, which is
        /// how Report knows a report round has ended.
        /// </summary>
        private int _reportsDone;
        /// <summary>
        /// The last list passed to InstConfigChanged; it stays null until that event fires.
        /// </summary>
        private List<LocalInstrumentConfiguration> _changedConfiguration;

        public FoundationTests(FoundationRun run)
        {
            _run = run;
            _notifier = run.Container.Resolve<ProgressNotifier>();
            // xUnit creates a new instance per test, so each one subscribes here and must
            // unsubscribe in Dispose.
            _notifier.AcquisitionStatusChanged += OnAcquisitionStatus;
            _notifier.InstConfigChanged += OnInstConfigChanged;
        }

        public void Dispose()
        {
            // The notifier lives as long as the fixture's container; handlers left attached would
            // keep counting for instances whose tests have finished.
            _notifier.AcquisitionStatusChanged -= OnAcquisitionStatus;
            _notifier.InstConfigChanged -= OnInstConfigChanged;
            // Removes any cloud replies this test scripted, so the next test starts with none.
            File.Delete(Path.Combine(_run.Env.Folder, "cloud-data.json"));
            // Reset waits until the listener has seen an empty queue, so no sequence from this
            // test carries over.
            _run.Reset();
        }

        [Fact]
        public void FirstConnectionReportsTheConfiguredInstruments()
        {
            // The first recorded report is the one the fixture waited for at startup, made from
            // FoundationRun.IdleState.
            var report = _run.Env.CloudCalls("UpdateConfiguredInstruments").First();
            Assert.Equal(new[] { "Orbitrap Exploris 480", "Vanquish Pump" }, report["Request"]["Configured"].Select(c => (string)c["Id"]));
            Assert.Contains("Connection] Acquisition: Connected", _run.Env.Log);
        }

        // Job 1: connection and relay.

        [Fact]
        public void ServiceGoneIsReportedDisconnectedAndItsReturnReconnects()
        {
            var statuses = new List<ConnectionStatus>();
            // Notifier events arrive on other threads, so both handlers lock their lists before
            // adding to them.
            Action<ConnectionType, ConnectionStatus> onStatus = (type, status) =>
            {
                if (type == ConnectionType.Acquisition) lock (statuses) statuses.Add(status);
            };
            var reports = _run.Env.CloudCalls("UpdateConfiguredInstruments").Count;
            var serviceConnected = new List<bool>();
            Action<IsAcquisitionServiceConnected> onService = connected => { lock (serviceConnected) serviceConnected.Add(connected.IsConnected); };
            _notifier.ConnectionStatusChanged += onStatus;
            _notifier.AcquisitionStatusChanged += onService;
            try
            {
                // Deleting the state file makes the service disappear; the disconnect can take a
                // while to be noticed, hence the 40-second wait.
                File.Delete(_run.StateFile);
                FoundationRun.WaitFor(() => statuses.Contains(ConnectionStatus.Disconnected) && serviceConnected.Contains(false), 40);
                Assert.Contains(false, serviceConnected);
                // While disconnected, no configuration report may be sent.
                Assert.Equal(reports, _run.Env.CloudCalls("UpdateConfiguredInstruments").Count);

                var updates = _run.Env.CloudCalls("Update").Count;
                // Rewriting the idle state brings the service back; reconnecting must produce both
                // a new configuration report and a status Update.
                _run.WriteState(FoundationRun.IdleState);
                FoundationRun.WaitFor(() => statuses.Last() == ConnectionStatus.Connected
                    && _run.Env.CloudCalls("UpdateConfiguredInstruments").Count > reports && _run.Env.CloudCalls("Update").Count > updates, 40);
            }
            finally
            {
                _notifier.ConnectionStatusChanged -= onStatus;
                _notifier.AcquisitionStatusChanged -= onService;
                // If the test failed before the rewrite, the file is restored here so the
                // following tests still find a service.
                if (!File.Exists(_run.StateFile)) _run.WriteState(FoundationRun.IdleState);
            }
        }

        // Job 2: run and sequence activity become logbook events.

        [Fact]
        public void SequenceActivityBecomesLogbookEventsSentToTheCloud()
        {
            // Starting from an empty queue keeps sequences from earlier tests out of the pending
            // and anonymous numbering.
            EmptyQueue();
            // Two samples: one acquiring and one not started, which gives the counts 2 total and 0
            // completed at start.
            var seq = Sequence("Seq Run", SampleStatus.Acquiring, 0);
            Write(new State { RunState = Running(seq, 0), Sequences = { seq }, Queue = { seq.Id }, Events = new[] { Run(RunEvent.SequenceStart, seq) } });
            var started = WaitForSequenceEvent(seq, AddSequenceEventType.Started);

            // Marking every sample Completed before SequenceComplete gives the completion event
            // its count of 2.
            seq.AcquisitionSamples.ForEach(s => s.Status = SampleStatus.Completed);
            Write(new State { Sequences = { seq }, Events = new[] { Run(RunEvent.SequenceComplete, seq) } });
            var completed = WaitForSequenceEvent(seq, AddSequenceEventType.Completed);

            // AnonymousSampleMode is on in the stored settings here, so the name is replaced and a
            // sequence number is assigned.
            Assert.Equal("Sequence (Anonymous)", (string)started["SequenceName"]);
            Assert.True((bool)started["IsAnonymousSampleMode"]);
            Assert.True((int)started["AnonymousSequenceNumber"] >= 1);
            Assert.Equal(new[] { 2, 0 }, new[] { (int)started["SampleCountTotal"], (int)started["SampleCountCompleted"] });
            Assert.Equal(2, (int)completed["SampleCountCompleted"]);
            Assert.Equal((int)EventCategory.Sequence, (int)Events(seq).First()["EventCategory"]);
            // Both logbook messages must leave the buffer marked synchronized, one for the start
            // and one for the completion.
            FoundationRun.WaitFor(() => !Buffered(seq).Any(m => !m.IsSynchronizedToCloud));
            Assert.Equal(2, Buffered(seq).Count);
        }

        [Fact]
        public void ASequenceStartedWithoutSamplesIsLoggedAsStarted()
        {
            EmptyQueue();
            var seq = Sequence("Seq Empty");
            // The event is built by hand without a SampleId, because Run reads
            // AcquisitionSamples[0] and would throw on a sequence with no samples.
            Write(new State { Sequences = { seq }, Queue = { seq.Id }, Events = new object[] { new { Event = "RunEventNotify", RunEvent = RunEvent.SequenceStart, SequenceId = seq.Id } } });

            Assert.Equal(0, (int)WaitForSequenceEvent(seq, AddSequenceEventType.Started)["SampleCountTotal"]);
        }

        [Fact]
        public void ASecondQueuedSequenceIsPendingNumberedNextAndHoldsBackTheCompletionOfTheFirst()
        {
            EmptyQueue();
            // A literal 0 converts implicitly to SampleStatus, so each of these sequences has one
            // sample that has not started.
            var first = Sequence("Seq First", 0);
            var second = Sequence("Seq Second", 0);
            // SequenceListChanged with two queued sequences makes the second one Pending.
            var state = new State { Sequences = { first, second }, Queue = { first.Id, second.Id }, Events = new[] { Raised("SequenceListChanged") } };
            Write(state);
            var pending = WaitForSequenceEvent(second, AddSequenceEventType.Pending);

            state.RunState = Running(first, 0);
            state.Events = new[] { Run(RunEvent.SequenceStart, first) };
            Write(state);
            var started = WaitForSequenceEvent(first, AddSequenceEventType.Started);
            // The started sequence gets the next number after the pending one: for example, if the
            // pending event carried 4, the start must carry 5.
            Assert.Equal((int)pending["AnonymousSequenceNumber"] + 1, (int)started["AnonymousSequenceNumber"]);

            first.AcquisitionSamples[0].Status = SampleStatus.Completed;
            state.RunState = new RunStateInfo();
            state.Queue.Remove(first.Id);
            state.Events = new[] { Run(RunEvent.SequenceComplete, first) };
            Write(state);
            // The first sequence's completion must show up in the buffer, unsent, while the second
            // sequence is still queued.
            FoundationRun.WaitFor(() => Buffered(first).Any(m => !m.IsSynchronizedToCloud && m.SerializedObj.Contains("\"AddSequenceEventType\":3")));
            // The cloud has no Completed event for the first sequence yet, so its completion is
            // being held back.
            Assert.Empty(Events(first).Where(e => IsSequenceEvent(e, AddSequenceEventType.Completed)));

            second.AcquisitionSamples[0].Status = SampleStatus.Completed;
            state.Queue.Clear();
            // Start and complete of the second sequence in one write; after that, both held
            // completions must reach the cloud.
            state.Events = new[] { Run(RunEvent.SequenceStart, second), Run(RunEvent.SequenceComplete, second) };
            Write(state);
            WaitForSequenceEvent(second, AddSequenceEventType.Completed);
            WaitForSequenceEvent(first, AddSequenceEventType.Completed);
        }

        [Fact]
        public void ASequenceRemovedFromTheQueueBeforeItStartedIsTerminatedOnce()
        {
            EmptyQueue();
            var first = Sequence("Seq Kept", 0);
            var removed = Sequence("Seq Removed", 0);
            var state = new State { Sequences = { first, removed }, Queue = { first.Id, removed.Id }, Events = new[] { Raised("SequenceListChanged") } };
            Write(state);
            WaitForSequenceEvent(removed, AddSequenceEventType.Pending);

            state.Queue.Remove(removed.Id);
            Write(state);
            WaitForSequenceEvent(removed, AddSequenceEventType.Terminated);
            // Counts the log line for a queue of one sequence, the same form as the "-0-" line
            // EmptyQueue waits for.
            var listChanges = Count("RecordSequenceQueuedEvent-1-");
            // Writing the unchanged state again makes the listener re-read the queue; the removed
            // sequence must not be terminated a second time.
            Write(state);
            FoundationRun.WaitFor(() => Count("RecordSequenceQueuedEvent-1-") > listChanges);
            // Gives any duplicate event time to arrive before the count is checked.
            Thread.Sleep(500);
            Assert.Single(Events(removed).Where(e => IsSequenceEvent(e, AddSequenceEventType.Terminated)));
        }

        [Fact]
        public void ADataCompleteIsAnAbortOnlyWhileASampleIsStillConvoluting()
        {
            EmptyQueue();
            // Sample 1 is running; its status decides whether DataComplete counts as an abort.
            var seq = Sequence("Seq Abort", SampleStatus.Completed, SampleStatus.Acquiring);
            var state = new State { RunState = Running(seq, 1), Sequences = { seq }, Queue = { seq.Id }, Events = new[] { Run(RunEvent.DataComplete, seq, 1) } };
            var dataCompletes = Count("RunEvent: DataComplete");
            try
            {
                Write(state);
                // With sample 1 still acquiring, the DataComplete is logged but produces no
                // logbook event; Assert.Single below confirms this.
                FoundationRun.WaitFor(() => Count("RunEvent: DataComplete") > dataCompletes);

                // The same event while sample 1 is convoluting is treated as an abort, counting
                // the one completed sample.
                seq.AcquisitionSamples[1].Status = SampleStatus.Convoluting;
                Write(state);
                var aborted = WaitForSequenceEvent(seq, AddSequenceEventType.Aborted);
                Assert.Equal(1, (int)aborted["SampleCountCompleted"]);
                Assert.Single(Events(seq));
            }
            finally
            {
                // The status push builds no queue while an aborted sequence is listed.
                EmptyQueue();
            }
        }

        [Fact]
        public void ASampleDeletedFromASequenceReportsItsCountsAgain()
        {
            // One of its three samples was deleted.
            var seq = Sequence("Seq Edited", SampleStatus.Completed, 0);
            // SequenceChanged for a sequence the listener has not seen yet produces a Started
            // event with the sequence's current counts.
            Write(new State { Sequences = { seq }, Queue = { seq.Id }, Events = new object[] { new { Event = "SequenceChanged", SequenceId = seq.Id } } });

            var started = WaitForSequenceEvent(seq, AddSequenceEventType.Started);
            Assert.Equal("Seq Edited", (string)started["SequenceName"]);
            Assert.Equal(new[] { 2, 1 }, new[] { (int)started["SampleCountTotal"], (int)started["SampleCountCompleted"] });
        }

        [Fact]
        public void AnInstrumentErrorOnARunEventIsLoggedOncePerSample()
        {
            var seq = Sequence("Seq Error", SampleStatus.Acquiring, 0);
            // Builds a failed SequencePaused event for the given sample index, carrying an
            // instrument message and a failed device.
            object Error(int sample) => new
            {
                Event = "RunEventNotify", RunEvent = RunEvent.SequencePaused, SequenceId = seq.Id, SampleId = seq.AcquisitionSamples[sample].Id,
                IsError = true, FailedDeviceNames = new[] { "Vanquish Pump" },
                InstrumentMessage = new InstrumentMessage { Message = "Pump overpressure", ErrorCode = 17, IsInstrumentError = true }
            };
            var state = new State { RunState = Running(seq, 0), Sequences = { seq }, Queue = { seq.Id }, Events = new[] { Error(0) } };
            Write(state);
            // The first error event on sample 0 is the one inspected below.
            var error = (JObject)WaitForEvent(seq, e => e["DetailError"] is JObject)["DetailError"];
            var errorEvents = Count("RunEvent: SequencePaused");
            // The same error on the same sample is written again; it is logged as a run event but
            // must not produce a second cloud event.
            Write(state);
            FoundationRun.WaitFor(() => Count("RunEvent: SequencePaused") > errorEvents);
            // An error on a different sample is logged again, so the count reaches exactly 2.
            state.Events = new[] { Error(1) };
            Write(state);
            FoundationRun.WaitFor(() => Events(seq).Count == 2);

            Assert.Equal("RunEventError", (string)error["ErrorType"]);
            // Error combines the instrument message text and error code into one string.
            Assert.Equal("InstrumentMessage:Pump overpressure, ErrorCode:17", (string)error["Error"]);
            Assert.Equal(new[] { "Vanquish Pump" }, error["FailedDevices"].Select(d => (string)d));
            // SampleName carries the raw file name, not the sample's name, which would be "Seq
            // Error 1".
            Assert.Equal("Seq Error1.raw", (string)error["SampleName"]);
            Assert.Equal("Seq Error", (string)error["SequenceName"]);
            Assert.Equal((int)EventCategory.Error, (int)Events(seq).First()["EventCategory"]);
            Assert.Equal("Seq Error2.raw", (string)Events(seq).Last()["DetailError"]["SampleName"]);
        }

        [Fact]
        public void AnErrorRunStateIsLoggedAsAStateError()
        {
            var seq = Sequence("Seq State", SampleStatus.Acquiring);
            try
            {
                Write(new State
                {
                    RunState = Running(seq, 0), Sequences = { seq }, Queue = { seq.Id },
                    Events = new object[] { new { Event = "RunStateChanged", RunState = RunState.ErrorPaused, SequenceId = seq.Id, SampleId = seq.AcquisitionSamples[0].Id } }
                });
                var error = WaitForEvent(seq, e => e["DetailError"] is JObject)["DetailError"];
                Assert.Equal("StateError", (string)error["ErrorType"]);
                // For a state error, Error holds the state's enum name.
                Assert.Equal("ErrorPaused", (string)error["Error"]);
                Assert.Equal("Seq State1.raw", (string)error["SampleName"]);
                Assert.Equal("Seq State", (string)error["SequenceName"]);
            }
            finally
            {
                // The sequence is left queued in the state file, so the queue is emptied even if
                // an assert fails.
                EmptyQueue();
            }
        }

        [Fact]
        public void WithoutAnonymousSampleModeTheSequenceKeepsItsName()
        {
            EmptyQueue();
            var seq = Sequence("Seq Named", SampleStatus.Acquiring);
            // Disposing the returned object saves the previous setting back to the database.
            using (AnonymousSampleMode(false))
            {
                Write(new State { RunState = Running(seq, 0), Sequences = { seq }, Queue = { seq.Id }, Events = new[] { Run(RunEvent.SequenceStart, seq) } });
                var started = WaitForSequenceEvent(seq, AddSequenceEventType.Started);
                Assert.Equal("Seq Named", (string)started["SequenceName"]);
                Assert.False((bool)started["IsAnonymousSampleMode"]);
                // Casting to int? turns a JSON null, or a missing property, into null.
                Assert.Null((int?)started["AnonymousSequenceNumber"]);
            }
        }

        [Fact]
        public void ALogbookEventTheCloudRefusesIsMarkedSentWithItsError()
        {
            // The cloud refuses every AddInstrumentEvent with an error text.
            _run.Env.WriteCloudData(@"{ ""AddInstrumentEvent"": { ""IsSuccess"": false, ""Error"": ""Unknown instrument"" } }");
            var seq = Sequence("Seq Refused", SampleStatus.Acquiring);
            Write(new State { RunState = Running(seq, 0), Sequences = { seq }, Queue = { seq.Id }, Events = new[] { Run(RunEvent.SequenceStart, seq) } });
            WaitForSequenceEvent(seq, AddSequenceEventType.Started);

            // A refused event is still marked synchronized, so it is not retried, and its
            // SyncError records the cloud's text.
            FoundationRun.WaitFor(() => Buffered(seq).All(m => m.IsSynchronizedToCloud));
            Assert.Equal("Unknown instrument", Buffered(seq).Single().SyncError);
        }

        [Fact]
        public void LogbookEventsWaitInTheBufferWhileCloudConnectIsNotAllowed()
        {
            EmptyQueue();
            var seq = Sequence("Seq Offline", SampleStatus.Acquiring);
            var state = new State { RunState = Running(seq, 0), Sequences = { seq }, Queue = { seq.Id }, Events = new[] { Run(RunEvent.SequenceStart, seq) } };
            // While cloud connect is not allowed, events are buffered but not sent; the pause
            // below gives a send the chance to happen before the check.
            _run.Env.WriteCloudData(@"{ ""IsCloudConnectAllowed"": false }");
            Write(state);
            FoundationRun.WaitFor(() => Buffered(seq).Count == 1);
            Thread.Sleep(500);
            Assert.Empty(Events(seq));

            // Deleting the scripted reply allows sending again; both the held start and the new
            // completion then reach the cloud in order.
            File.Delete(Path.Combine(_run.Env.Folder, "cloud-data.json"));
            seq.AcquisitionSamples[0].Status = SampleStatus.Completed;
            state.RunState = new RunStateInfo();
            state.Queue.Clear();
            state.Events = new[] { Run(RunEvent.SequenceComplete, seq) };
            Write(state);
            WaitForSequenceEvent(seq, AddSequenceEventType.Completed);
            Assert.Equal(new[] { (int)AddSequenceEventType.Started, (int)AddSequenceEventType.Completed },
                Events(seq).Select(e => (int)e["DetailSequence"]["AddSequenceEventType"]));
        }

        // Job 3: configured instruments discovered and reported.

        [Fact]
        public void ConfiguredInstrumentsAreComparedValidatedStoredAndReported()
        {
            // The mass spec row carries a serial and a service provider; the cloud's inventory
            // record matches that serial.
            Store(Row("Orbitrap Exploris 480", "MS", "OE480-1001", "Brimerel Field Service"), Row("Vanquish Pump", "LC"));
            _run.Env.WriteCloudData(@"{ ""ValidateSerialNumber"": { ""Result"": [ { ""InventoryRecordFound"": true, ""InventoryTarget"": {
                ""ReportedProductModel"": ""Orbitrap Exploris 480"", ""SerialNumber"": ""OE480-1001"", ""ProductFamily"": ""Orbitrap"",
                ""MaterialNumber"": ""BRE-4800"", ""WarrantyEndDate"": ""2027-01-31"", ""ExtendedWarrantyEndDate"": ""2028-01-31"" } } ] } }");
            // Same mass spec, a renamed pump and a new autosampler, so the stored pump row no
            // longer matches any device.
            Write(new State { Devices = new[] { Device("Orbitrap Exploris 480", "MS"), Device("Vanquish Binary Pump", "LC"), Device("Vanquish Autosampler", "AutoSampler") } });
            // The logbook baseline is taken after the write, so only this test's report can add a
            // configuration row.
            var logbook = LogbookRows();

            var report = Report();

            var stored = _run.Db.LocalInstrumentConfigurationDal.Get();
            // Stored rows follow the new device list, in the device list's order.
            Assert.Equal(new[] { "Orbitrap Exploris 480", "Vanquish Binary Pump", "Vanquish Autosampler" }, stored.Select(r => r.Id));
            var ms = stored[0];
            // The serial and service provider carry over from the stored row; product family and
            // material come from the inventory record.
            Assert.Equal(new[] { "OE480-1001", "Brimerel Field Service", "Orbitrap", "BRE-4800" }, new[] { ms.SerialNumber, ms.ServiceProvider, ms.ProductFamily, ms.MaterialId });
            // The extended warranty end is stored rather than the plain warranty end.
            Assert.Equal(new DateTime(2028, 1, 31), ms.WarrantyExpirationDate);
            Assert.True(ms.SerialNumberFound);
            // One history row keyed by serial and model keeps the material and service provider.
            var history = _run.Db.LocalInstrumentConfigurationHistoryDal.GetInstrumentConfigurationHistoryBySerialNumberAndModel("OE480-1001", "Orbitrap Exploris 480").Single();
            Assert.Equal(new[] { "BRE-4800", "Brimerel Field Service" }, new[] { history.MaterialId, history.ServiceProvider });
            Assert.Contains(_run.Env.CloudCalls("ValidateSerialNumber").Last()["Request"],
                m => (string)m["productModel"] == "Orbitrap Exploris 480" && (string)m["instrumentSerialNumber"] == "OE480-1001");

            Assert.Equal("Exploris480.png", (string)report["FirstMassSpecImageName"]);
            Assert.Equal("OE480-1001", (string)report["MSSerialNumber"]);
            Assert.Equal("OE480-1001", (string)report["Configured"][0]["SerialNumber"]);
            var changes = (JArray)WaitForLogbook(logbook)["DetailInstConfiguration"]["Configured"];
            // The dropped pump is reported with ChangeType 3 and the two new devices with
            // ChangeType 2.
            Assert.Equal(new[] { "Vanquish Pump:3", "Vanquish Binary Pump:2", "Vanquish Autosampler:2" }, changes.Select(c => c["Id"] + ":" + c["ChangeType"]));
            // The changed-configuration event carries the same serials that were stored.
            Assert.Equal(stored.Select(r => r.SerialNumber), _changedConfiguration.Select(r => r.SerialNumber));
        }

        [Fact]
        public void AnUnchangedConfigurationIsReportedWithoutValidationOrLogbookEntry()
        {
            Store(Row("Orbitrap Exploris 480", "MS", "OE480-1001"), Row("Vanquish Pump", "LC"));
            // A default State lists the same devices as the stored rows, so the comparison finds
            // no change.
            Write(new State());
            var validations = _run.Env.CloudCalls("ValidateSerialNumber").Count;
            var logbook = LogbookRows();

            var report = Report();

            Assert.Equal("OE480-1001", (string)report["MSSerialNumber"]);
            // With no change, neither a validation call nor a logbook row is made, but the report
            // is still sent.
            Assert.Equal(validations, _run.Env.CloudCalls("ValidateSerialNumber").Count);
            Assert.Equal(logbook, LogbookRows());
        }

        [Fact]
        public void AnInstrumentTypeNoLongerConfiguredIsRemovedOnce()
        {
            Store(Row("Orbitrap Exploris 480", "MS"), Row("Vanquish Pump", "LC"));
            // Only the mass spec remains, so the pump row is removed and logged as a single
            // change.
            Write(new State { Devices = new[] { Device("Orbitrap Exploris 480", "MS") } });
            var logbook = LogbookRows();

            Report();

            Assert.Equal(new[] { "Orbitrap Exploris 480" }, _run.Db.LocalInstrumentConfigurationDal.Get().Select(r => r.Id));
            var changes = WaitForLogbook(logbook)["DetailInstConfiguration"]["Configured"];
            Assert.Equal(new[] { "Vanquish Pump:3" }, changes.Select(c => c["Id"] + ":" + c["ChangeType"]));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("0.9")]
        public void ADeviceReportingANewDriverVersionIsChanged(string storedDriverVersion)
        {
            // The stored driver version is either absent or older than what the plugin reports.
            var detector = Row("Vendor UV Detector", "Detector");
            detector.DriverVersion = storedDriverVersion;
            Store(Row("Orbitrap Exploris 480", "MS"), detector);
            Write(new State { Devices = new[] { Device("Orbitrap Exploris 480", "MS"), Device("Vendor UV Detector", "Detector") } });
            var logbook = LogbookRows();

            Report();

            var change = WaitForLogbook(logbook)["DetailInstConfiguration"]["Configured"].Single();
            // Either way, the detector is logged with ChangeType 1, the plugin's driver version
            // and the plugin's serial.
            Assert.Equal(new[] { "Vendor UV Detector", "1", "1.0", "VUV-1001" },
                new[] { (string)change["Id"], (string)change["ChangeType"], (string)change["DriverVersion"], (string)change["SerialNumber"] });
        }

        [Fact]
        public void AFailedSerialNumberValidationIsLoggedAndTheCarriedSerialKept()
        {
            // The cloud fails validation with an error text.
            _run.Env.WriteCloudData(@"{ ""ValidateSerialNumber"": { ""IsSuccess"": false, ""Error"": ""Inventory unavailable"" } }");
            Store(Row("Orbitrap Exploris 480", "MS", "OE480-2002"), Row("Vanquish Pump", "LC"));
            Write(new State { Devices = new[] { Device("Orbitrap Exploris 480", "MS"), Device("Vanquish Pump", "LC"), Device("Vanquish Autosampler", "AutoSampler") } });

            Report();

            Assert.Contains("Received Error on SN Validation : Inventory unavailable", _run.Env.Log);
            var ms = _run.Db.LocalInstrumentConfigurationDal.Get()[0];
            // A failed validation keeps the serial carried from the stored row, leaves
            // SerialNumberFound false, and still writes one history row.
            Assert.Equal("OE480-2002", ms.SerialNumber);
            Assert.False(ms.SerialNumberFound);
            Assert.Single(_run.Db.LocalInstrumentConfigurationHistoryDal.GetInstrumentConfigurationHistoryBySerialNumberAndModel("OE480-2002", "Orbitrap Exploris 480"));
        }

        [Theory]
        [InlineData("12345", "SN12345")]
        [InlineData("", "")]
        [InlineData(null, null)]
        public void AQExactiveSerialNumberIsValidatedWithItsPrefixUnlessBlank(string stored, string validated)
        {
            Store(Row("Q Exactive Plus", "MS", stored));
            // The description differs from the name, but the stored row's Id still matches the
            // device name.
            Write(new State { Devices = new[] { Device("Q Exactive Plus", "MS", "Q Exactive Plus - Orbitrap MS"), Device("Vanquish Pump", "LC") } });

            Report();

            Assert.Contains(_run.Env.CloudCalls("ValidateSerialNumber").Last()["Request"],
                m => (string)m["productModel"] == "Q Exactive Plus" && (string)m["instrumentSerialNumber"] == validated);
            // A non-blank serial gains an "SN" prefix both in the validation request and in the
            // stored row, so "12345" becomes "SN12345"; empty and null serials are passed on
            // unchanged.
            Assert.Equal(validated, _run.Db.LocalInstrumentConfigurationDal.Get()[0].SerialNumber);
        }

        [Fact]
        public void AManualMassSpecSerialNumberIsTheOneReported()
        {
            Store(Row("Orbitrap Exploris 480", "MS", "OE480-1001"), Row("Vanquish Pump", "LC"));
            Write(new State());
            // The manual serial replaces the configured one in MSSerialNumber; it is deleted in
            // the finally block because the database is shared with later tests.
            _run.Db.SerialNumberManualDal.Replace(new SerialNumberManual { SerialNumber = "MANUAL-77" });
            try
            {
                Assert.Equal("MANUAL-77", (string)Report()["MSSerialNumber"]);
            }
            finally
            {
                _run.Db.SerialNumberManualDal.Delete();
            }
        }

        [Fact]
        public void WithoutARegistrationTheConfigurationIsStoredButNotSent()
        {
            Store(Row("Orbitrap Exploris 480", "MS"), Row("Vanquish Pump", "LC"));
            Write(new State { Devices = new[] { Device("Orbitrap Exploris 480", "MS"), Device("Vanquish Autosampler", "AutoSampler") } });
            var calls = new[] { "ValidateSerialNumber", "UpdateConfiguredInstruments" }.Select(c => _run.Env.CloudCalls(c).Count).ToList();
            var logbook = LogbookRows();
            var token = ICAgentSettingsInstance.Token;
            // Without a token the agent counts as unregistered; the token is restored in the
            // finally block so later tests stay registered.
            ICAgentSettingsInstance.Token = null;
            try
            {
                var before = _reportsDone;
                Reporter.UpdateDeviceStatusAndAcqDetail();
                // The connected notification still fires, so _reportsDone marks the end of this
                // round.
                FoundationRun.WaitFor(() => _reportsDone > before);
            }
            finally
            {
                ICAgentSettingsInstance.Token = token;
            }

            // The new configuration is stored and announced locally, but no validation, report or
            // logbook row is made.
            Assert.Equal(new[] { "Orbitrap Exploris 480", "Vanquish Autosampler" }, _run.Db.LocalInstrumentConfigurationDal.Get().Select(r => r.Id));
            Assert.Equal(new[] { "Orbitrap Exploris 480", "Vanquish Autosampler" }, _changedConfiguration.Select(r => r.Id));
            Assert.Equal(calls, new[] { "ValidateSerialNumber", "UpdateConfiguredInstruments" }.Select(c => _run.Env.CloudCalls(c).Count));
            Assert.Equal(logbook, LogbookRows());
        }

        [Fact]
        public void AReportAskedForWhileOneRunsIsRefusedUntilThatOneEnds()
        {
            // Without devices a report asks again for 18 seconds.
            Write(new State { Devices = new object[0] });
            var reporter = _run.Container.Resolve<IInstrumentConfigurationReporter>();
            // Baselines for finished reports, retry log lines and refusal log lines.
            var (before, retries, refused) = (_reportsDone, Count("No devices configured"), Count("ReportConfiguredInstruments already running"));

            // This call keeps retrying because no devices are configured; the wait makes sure it
            // is running before the next calls.
            reporter.ReportConfiguredFromStartup();
            FoundationRun.WaitFor(() => Count("No devices configured") > retries);
            // Both calls made while the first is still retrying are refused, so exactly two
            // refusal lines are added.
            reporter.ReportConfiguredFromStartup();
            FoundationRun.WaitFor(() => Count("ReportConfiguredInstruments already running") > refused);
            reporter.ReportConfiguredFromStartup();
            // The first report only finishes after its retries, hence the longer 60-second wait.
            FoundationRun.WaitFor(() => _reportsDone > before, 60);

            Assert.Equal(refused + 2, Count("ReportConfiguredInstruments already running"));
        }

        // Job 4: the status push on the timer.

        [Fact]
        public void StatusIsPushedEveryThreeSecondsWhileARunIsActive()
        {
            EmptyQueue();
            // The running sample is index 1, with one sample completed and one not started.
            var seq = Sequence("Seq Status", SampleStatus.Completed, SampleStatus.Acquiring, 0);
            // Anonymous mode is off so the status shows the real sequence name.
            using (AnonymousSampleMode(false))
            {
                try
                {
                    Write(new State
                    {
                        Devices = new[] { Device("Orbitrap Exploris 480", "MS"), Device("Vanquish Pump", "LC", status: "GettingReady") },
                        RunState = Running(seq, 1), Sequences = { seq }, Queue = { seq.Id },
                        Events = new[] { Run(RunEvent.SequenceStart, seq, 1), Raised("RunStateChanged") }
                    });
                    List<JObject> updates = null;
                    // Keeps only the Update calls whose queue lists this sequence, since calls
                    // from other tests are in the same history.
                    FoundationRun.WaitFor(() => (updates = _run.Env.CloudCalls("Update")
                        .Where(u => (u["Request"]["AcqQueue"] as JObject)?["Sequences"]?.Any(s => (string)s["SequenceId"] == seq.Id.ToString()) == true).ToList()).Count >= 2);

                    // Two pushes about three seconds apart while a run is active; the range allows
                    // for timer and polling delay.
                    Assert.InRange(((DateTime)updates[1]["Time"] - (DateTime)updates[0]["Time"]).TotalSeconds, 2.9, 4.5);
                    var update = updates[0]["Request"];
                    var status = update["RunManagerStatus"];
                    // The running sample 1 gives the names "Seq Status 2" and "Seq Status2.raw"
                    // and the row text "Seq Row # 2".
                    Assert.Equal(new[] { "Acquiring", "Seq Status", "Seq Status 2", "Seq Status2.raw", "Seq Row # 2" },
                        new[] { "Status", "Sequence", "SampleName", "Rawfile", "WorkingOn" }.Select(f => (string)status[f]));
                    Assert.Equal((int)RunStateSummary.Running, (int)status["StatusSummary"]);
                    // One sequence, three samples, one of them completed.
                    Assert.Equal(new[] { 1, 3, 1 }, new[] { "Queue_SequencesTotal", "Queue_SamplesTotal", "Queue_SamplesCompleted" }.Select(f => (int)update["AcqQueue"][f]));
                    Assert.Equal(new[] { "Ready for run", "Preparing for run" }, update["DeviceStatuses"].Select(d => (string)d["StatusDisplay"]));
                    Assert.NotNull(update["UpdateRuntimeEstimate"]["RuntimeEstimate"] as JObject);
                }
                finally
                {
                    EmptyQueue();
                }
            }
        }

        [Fact]
        public void TheStatusTimerTicksEveryThreeSecondsWhileActiveAndWaitsLongerWhenIdle()
        {
            // A timer of its own, outside the container, so its ticks are not mixed with the
            // agent's.
            using (var timer = new InstrumentStatusTimer())
            {
                var ticks = new List<DateTime>();
                timer.OnInstrumentStatusTimerTrigger += (sender, args) =>
                {
                    ticks.Add(DateTime.Now);
                    // The first tick leaves the run active, so the next tick comes after about
                    // three seconds; the second tick marks it idle.
                    timer.IsRunStateActive = ticks.Count < 2;
                };
                timer.Initialize();
                // The first tick fires at once instead of after an interval.
                timer.TriggerNow();
                Thread.Sleep(6500);

                // Ticks come at about 0 s and 3 s; the idle interval after that must be longer
                // than the roughly 3.5 s left of the 6.5 s sleep, so exactly two ticks are
                // counted.
                Assert.Equal(2, ticks.Count);
                Assert.InRange((ticks[1] - ticks[0]).TotalSeconds, 2.9, 4);
            }
        }

        [Theory]
        [InlineData("NoRegistration", "[Connection] Cloud: NotSetup")]
        [InlineData("AlmanacOff", "IsAlmanacEnabled - False")]
        [InlineData("CloudConnectNotAllowed", "IsCloudConnectAllowed - False")]
        [InlineData("ServiceNotConnected", "Not reporting instrument status because acquisition service is not running.")]
        public void StatusIsNotPushedWhenAGateIsClosed(string gate, string reason)
        {
            // Baselines for Update calls and for the reason's log line, both taken before the gate
            // is closed.
            var updates = _run.Env.CloudCalls("Update").Count;
            var reasons = Count(reason);
            var token = ICAgentSettingsInstance.Token;
            switch (gate)
            {
                case "NoRegistration": ICAgentSettingsInstance.Token = null; break;
                case "AlmanacOff": ICAgentSettingsInstance.InstSettings.IsAlmanacEnabled = false; break;
                // This scripted reply is left in place and removed by Dispose.
                case "CloudConnectNotAllowed": _run.Env.WriteCloudData(@"{ ""IsCloudConnectAllowed"": false }"); break;
                case "ServiceNotConnected": ICAgentSettingsInstance.IsFoundationInstalled = false; break;
            }
            try
            {
                _run.Container.Resolve<IFoundationUpdateInstrumetStatusOnCloud>().UpdateDeviceStatusAndAcqDetail();
            }
            finally
            {
                // All three settings are restored even though only one was changed, so a failed
                // call cannot leave a gate closed.
                ICAgentSettingsInstance.Token = token;
                ICAgentSettingsInstance.InstSettings.IsAlmanacEnabled = true;
                ICAgentSettingsInstance.IsFoundationInstalled = true;
            }

            // No Update is sent, and the reason is logged exactly once.
            Assert.Equal(updates, _run.Env.CloudCalls("Update").Count);
            Assert.Equal(reasons + 1, Count(reason));
        }

        // Job 5: instrument plugins.

        [Fact]
        public void APluginNextToTheModuleFillsInTheSystemInfoOfItsInstrument()
        {
            Store(Row("Orbitrap Exploris 480", "MS"), Row("Vanquish Pump", "LC"));
            // The detector has a plugin next to the module; the mass spec has none.
            Write(new State { Devices = new[] { Device("Orbitrap Exploris 480", "MS"), Device("Vendor UV Detector", "Detector") } });

            var report = Report();

            var stored = _run.Db.LocalInstrumentConfigurationDal.Get();
            var detector = stored.Single(r => r.Id == "Vendor UV Detector");
            // Serial, firmware, driver version, model id and model name all come from the plugin,
            // and a plugin-filled row cannot be edited.
            Assert.Equal(new[] { "VUV-1001", "2.4.1", "1.0", "VUV3000", "Vendor UV 3000" },
                new[] { detector.SerialNumber, detector.FirmwareVersion, detector.DriverVersion, detector.ModelId, detector.ModelName });
            Assert.False(detector.IsEditable);
            var ms = stored.Single(r => r.Id == "Orbitrap Exploris 480");
            // Without a plugin, the mass spec stays editable with no serial, and the lookup
            // failure is logged.
            Assert.True(ms.IsEditable);
            Assert.True(string.IsNullOrEmpty(ms.SerialNumber));
            Assert.Contains("Unable to get metadata from instrument plugin. Reason: Instrument Plugin not found for foundation instrument name 'Orbitrap Exploris 480'", _run.Env.Log);
            // The cloud report carries the serial and firmware from the plugin.
            var reported = report["Configured"].Single(c => (string)c["Id"] == "Vendor UV Detector");
            Assert.Equal(new[] { "VUV-1001", "2.4.1" }, new[] { (string)reported["SerialNumber"], (string)reported["FirmwareVersion"] });
        }

        // Job 6: Pause, Resume and Stop.

        [Fact]
        public void PauseResumeAndStopReachTheAcquisitionService()
        {
            EmptyQueue();
            var seq = Sequence("Seq Control", SampleStatus.Acquiring);
            Write(new State { RunState = Running(seq, 0), Sequences = { seq }, Queue = { seq.Id }, Events = new[] { Run(RunEvent.SequenceStart, seq) } });
            WaitForSequenceEvent(seq, AddSequenceEventType.Started);
            var listener = _run.Container.Resolve<IAcquisitionListener>();
            try
            {
                var paused = Count("[VerboseAcquisition] Paused");
                // The service writes its new state back into the same file, so the state is read
                // back right after each call.
                listener.Pause();
                Assert.True((bool)ServiceState()["IsPaused"]);
                FoundationRun.WaitFor(() => Count("[VerboseAcquisition] Paused") > paused);

                var resumed = Count("[VerboseAcquisition] Resumed");
                listener.Resume();
                Assert.False((bool)ServiceState()["IsPaused"]);
                FoundationRun.WaitFor(() => Count("[VerboseAcquisition] Resumed") > resumed);

                // Stop returns the service to WaitToStart.
                listener.Stop();
                Assert.Equal("WaitToStart", (string)ServiceState()["RunState"]["RunState"]);
            }
            finally
            {
                EmptyQueue();
            }
        }

        [Fact]
        public void PauseResumeAndStopDoNothingWhileAnAcquireXRunIsActive()
        {
            EmptyQueue();
            var seq = Sequence("Seq AcquireX", SampleStatus.Acquiring);
            // A JSON id in this UserText slot of the running sample is what marks this run as an
            // AcquireX run.
            seq.AcquisitionSamples[0].UserText[19] = "{\"id\": \"" + Guid.NewGuid() + "\"}";
            var state = new State { RunState = Running(seq, 0), Sequences = { seq }, Queue = { seq.Id }, Events = new[] { Run(RunEvent.SequenceStart, seq) } };
            Write(state);
            WaitForSequenceEvent(seq, AddSequenceEventType.Started);
            var listener = _run.Container.Resolve<IAcquisitionListener>();
            try
            {
                listener.Pause();
                listener.Stop();
                // While that run is active, Pause and Stop leave the file untouched: not paused,
                // still acquiring.
                Assert.False((bool)ServiceState()["IsPaused"]);
                Assert.Equal("Acquiring", (string)ServiceState()["RunState"]["RunState"]);

                state.Events = new[] { Run(RunEvent.SequenceComplete, seq) };
                Write(state);
                WaitForSequenceEvent(seq, AddSequenceEventType.Completed);
                // Once the sequence has completed, Pause works again.
                listener.Pause();
                Assert.True((bool)ServiceState()["IsPaused"]);
            }
            finally
            {
                EmptyQueue();
            }
        }

        [Fact]
        public void TheCloudsAcquisitionCommandsStayRefused()
        {
            // The Update reply carries an acquisition Pause command numbered 77, requested now so
            // it is not stale.
            _run.Env.WriteCloudData(@"{ ""Update"": { ""Result"": { ""InstCommandMessages"": [ { ""Id"": { ""MessageId"": 77 },
                ""InstCommand"": { ""Type"": ""Acquisition"", ""RequestedBy"": ""alice"", ""RequestedTime"": " + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + @",
                                   ""Data"": { ""AcquisitionCommand"": ""Pause"" } } } ] } } }");
            EmptyQueue();
            var seq = Sequence("Seq Remote", SampleStatus.Acquiring);
            Write(new State { RunState = Running(seq, 0), Sequences = { seq }, Queue = { seq.Id } });
            var refused = Count("Remote acquisition command recieved, but remote commands are disabled");
            try
            {
                _run.Container.Resolve<IFoundationUpdateInstrumetStatusOnCloud>().UpdateDeviceStatusAndAcqDetail();

                Assert.True(Count("Remote acquisition command recieved, but remote commands are disabled") > refused);
                // The refused command is still recorded as seen.
                Assert.Equal(77L, _run.Db.LocalLastSeenCommandDal.Load().CommandId);
                // Gives a wrongly executed Pause time to reach the state file before it is
                // checked.
                Thread.Sleep(500);
                Assert.False((bool)ServiceState()["IsPaused"]);
            }
            finally
            {
                // The scripted reply is removed here as well, so later pushes in this test class
                // do not see the command again.
                File.Delete(Path.Combine(_run.Env.Folder, "cloud-data.json"));
                EmptyQueue();
            }
        }

        // The state file of the acquisition service stand-in.

        private sealed class State
        {
            public string InstrumentName = "Orbitrap Exploris 480";
            public object[] Devices = IdleDevices;
            public RunStateInfo RunState = new RunStateInfo();
            public bool IsPaused;
            public List<AcquisitionSequence> Sequences = new List<AcquisitionSequence>();
            public List<Guid> Queue = new List<Guid>();
            /// <summary>
            /// An empty event list means the service raises nothing for this write.
            /// </summary>
            public object[] Events = new object[0];
        }

        private void Write(State state)
        {
            // Goes through the fixture, which writes a temporary file and copies it over, so the
            // service reads either the whole old state or the whole new one.
            _run.WriteState(JsonConvert.SerializeObject(state, StateJson));
        }

        private JObject ServiceState()
        {
            // Returns the file as the service last wrote it, including the pause and run-state
            // changes it makes.
            return JObject.Parse(File.ReadAllText(_run.StateFile));
        }

        private static object Device(string name, string type, string description = null, string status = "Ready")
        {
            // The description falls back to the name when none is given.
            return new { Name = name, Description = description ?? name, DeviceType = type, Status = status };
        }

        /// <summary>A sequence with a sample per status given (0: not started yet).</summary>
        private static AcquisitionSequence Sequence(string name, params SampleStatus[] statuses)
        {
            // Sequence("Seq Run", Acquiring, 0) gives samples named "Seq Run 1" and "Seq Run 2"
            // with raw files "Seq Run1.raw" and "Seq Run2.raw"; the raw name has no space.
            return new AcquisitionSequence
            {
                Id = Guid.NewGuid(),
                Name = name,
                AcquisitionSamples = statuses.Select((status, i) => new AcquisitionSample
                {
                    Id = Guid.NewGuid(), SampleName = name + " " + (i + 1), Status = status, RawFileName = name + (i + 1) + ".raw"
                }).ToList()
            };
        }

        private static RunStateInfo Running(AcquisitionSequence seq, int sample)
        {
            // Throws if the sequence has no sample at that index.
            return new RunStateInfo { RunState = RunState.Acquiring, SequenceId = seq.Id, SampleId = seq.AcquisitionSamples[sample].Id };
        }

        private static object Run(RunEvent runEvent, AcquisitionSequence seq, int sample = 0)
        {
            // The sample index defaults to 0, so this too needs a sequence with at least one
            // sample.
            return new { Event = "RunEventNotify", RunEvent = runEvent, SequenceId = seq.Id, SampleId = seq.AcquisitionSamples[sample].Id };
        }

        private static object Raised(string name)
        {
            return new { Event = name };
        }

        /// <summary>
        /// An idle service with an empty queue: the listener forgets the sequences it has seen.
        /// </summary>
        private void EmptyQueue()
        {
            // Counts the empty-queue log line before writing, then waits for one more, the same
            // way the fixture's Reset does.
            var emptied = Count("RecordSequenceQueuedEvent-0-");
            Write(new State { Events = new[] { Raised("SequenceListChanged"), Raised("RunStateChanged") } });
            FoundationRun.WaitFor(() => Count("RecordSequenceQueuedEvent-0-") > emptied);
        }

        private IDisposable AnonymousSampleMode(bool on)
        {
            var settings = _run.Db.InstSettingsDal.Get();
            // The old value is captured before saving, and the same settings object is saved again
            // on restore.
            var previous = settings.AnonymousSampleMode;
            settings.AnonymousSampleMode = on;
            _run.Db.InstSettingsDal.Save(settings);
            return new Restore(() =>
            {
                settings.AnonymousSampleMode = previous;
                _run.Db.InstSettingsDal.Save(settings);
            });
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _restore;

            public Restore(Action restore)
            {
                _restore = restore;
            }

            public void Dispose()
            {
                _restore();
            }
        }

        // What the module sent, logged and buffered.

        private int Count(string logText)
        {
            // Regex.Escape makes brackets and dots match literally; the count covers the whole log
            // since the fixture started.
            return Regex.Matches(_run.Env.Log, Regex.Escape(logText)).Count;
        }

        private List<JObject> Events(AcquisitionSequence seq)
        {
            // A sequence's events are the AddInstrumentEvent requests whose EventValue is its id.
            return _run.Env.CloudCalls("AddInstrumentEvent").Select(c => (JObject)c["Request"])
                .Where(e => (string)e["EventValue"] == seq.Id.ToString()).ToList();
        }

        private static bool IsSequenceEvent(JObject instrumentEvent, AddSequenceEventType type)
        {
            // False when DetailSequence is missing or is not an object, such as for error events.
            return instrumentEvent["DetailSequence"] is JObject detail && (int)detail["AddSequenceEventType"] == (int)type;
        }

        private JObject WaitForEvent(AcquisitionSequence seq, Func<JObject, bool> match)
        {
            JObject found = null;
            // The lambda stores the last match it found, so the event the wait succeeded on is the
            // one returned.
            FoundationRun.WaitFor(() => (found = Events(seq).FirstOrDefault(match)) != null);
            return found;
        }

        private JObject WaitForSequenceEvent(AcquisitionSequence seq, AddSequenceEventType type)
        {
            return (JObject)WaitForEvent(seq, e => IsSequenceEvent(e, type))["DetailSequence"];
        }

        private List<BufferedMessage> Buffered(AcquisitionSequence seq)
        {
            // Matches every buffered row whose serialized text contains the sequence id anywhere;
            // the id is passed as a parameter.
            return _run.Db.SQLiteConnection.Query<BufferedMessage>("SELECT * FROM BufferedMessage2 WHERE SerializedObj LIKE @Id",
                new { Id = "%" + seq.Id + "%" }).ToList();
        }

        // Configured instruments.

        private IInstrumentConfigReporter Reporter =>
            _run.Container.Resolve<Func<InstrumentSystemDiType, IInstrumentConfigReporter>>()(InstrumentSystemDiType.Foundation);

        private static LocalInstrumentConfiguration Row(string id, string type, string serialNumber = null, string serviceProvider = null)
        {
            // InstKey comes from FormatKey over type and id, and rows are editable, as
            // user-entered rows are.
            return new LocalInstrumentConfiguration
            {
                InstKey = LocalInstrumentConfiguration.FormatKey(type, id), Id = id, InstrumentType = type, InstrumentTypeDisplay = type,
                InstrumentNameDisplay = id, SerialNumber = serialNumber, ServiceProvider = serviceProvider, IsEditable = true
            };
        }

        private void Store(params LocalInstrumentConfiguration[] rows)
        {
            // Replaces every stored row, so each test compares against exactly these rows.
            _run.Db.LocalInstrumentConfigurationDal.DeleteAllAndInsert(rows.ToList());
        }

        /// <summary>
        /// Asks the Foundation reporter for the status and configuration report, as the agent does,
        /// and returns the configuration the cloud received.
        /// </summary>
        private JToken Report()
        {
            var before = _reportsDone;
            // The report count is taken first, so the row returned is one sent by this call.
            var reports = _run.Env.CloudCalls("UpdateConfiguredInstruments").Count;
            Reporter.UpdateDeviceStatusAndAcqDetail();
            // Waits for the connected notification the report round raises; Last() throws if no
            // report was sent.
            FoundationRun.WaitFor(() => _reportsDone > before);
            return _run.Env.CloudCalls("UpdateConfiguredInstruments").Skip(reports).Last()["Request"];
        }

        private int LogbookRows()
        {
            // Counts buffered rows whose serialized text holds this EventCategory value, whether
            // they have been sent or not.
            return _run.Db.SQLiteConnection.ExecuteScalar<int>("SELECT COUNT(*) FROM BufferedMessage2 WHERE SerializedObj LIKE @Category",
                new { Category = "%\"EventCategory\":3%" });
        }

        private JObject WaitForLogbook(int rowsBefore)
        {
            // Waits first for a new row, then for the cloud to receive a configuration event, for
            // exactly one new row, and for none of those rows to still be unsent.
            FoundationRun.WaitFor(() => LogbookRows() > rowsBefore);
            JObject entry = null;
            FoundationRun.WaitFor(() => (entry = _run.Env.CloudCalls("AddInstrumentEvent").Select(c => (JObject)c["Request"])
                .LastOrDefault(e => (int)e["EventCategory"] == (int)EventCategory.InstrumentConfiguration)) != null
                && LogbookRows() == rowsBefore + 1 && !_run.Db.BufferedMessageDal.GetNonSynchronizedMessages().Any(m => m.SerializedObj.Contains("\"EventCategory\":3")));
            return entry;
        }

        private void OnAcquisitionStatus(IsAcquisitionServiceConnected connected)
        {
            // Only connected notifications count; Interlocked is used because the event arrives on
            // another thread.
            if (connected.IsConnected) Interlocked.Increment(ref _reportsDone);
        }

        private void OnInstConfigChanged(List<LocalInstrumentConfiguration> configuration)
        {
            // Each notification replaces the list seen before it.
            _changedConfiguration = configuration;
        }
    }
}
