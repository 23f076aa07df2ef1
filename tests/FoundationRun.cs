using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Autofac;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.SqliteModel;
using Xunit;

namespace Agent.InstrumentConfigReporter.Tests
{
    [CollectionDefinition(Name)]
    public class FoundationCollection : ICollectionFixture<FoundationRun>
    {
        public const string Name = "Foundation";
    }

    /// <summary>
    /// The start program on the Foundation stand-in, registered, shared by the tests of the
    /// Foundation jobs: the acquisition client is one per process, as the agent's is.
    /// </summary>
    public class FoundationRun : IDisposable
    {
        public const string IdleState = @"{
          ""InstrumentName"": ""Orbitrap Exploris 480"",
          ""Devices"": [
            { ""Name"": ""Orbitrap Exploris 480"", ""Description"": ""Orbitrap Exploris 480"", ""DeviceType"": ""MS"", ""Status"": ""Ready"" },
            { ""Name"": ""Vanquish Pump"", ""Description"": ""Vanquish Pump"", ""DeviceType"": ""LC"", ""Status"": ""Ready"" } ],
          ""RunState"": { ""RunState"": ""WaitToStart"" }, ""Sequences"": [], ""Queue"": [] }";

        public TestEnvironment Env { get; } = new TestEnvironment();
        public IContainer Container { get; }
        public ILocalAgentDb Db => Container.Resolve<ILocalAgentDb>();
        public string StateFile => TestEnvironment.FoundationStateFile;

        public FoundationRun()
        {
            File.Copy(typeof(ContainerBuilder).Assembly.Location, @"Brimerel\Foundation\BrimerelFisher.Foundation.AcquisitionService.exe");
            WriteState(IdleState);
            using (var container = Program.BuildContainer())
            {
                var db = container.Resolve<ILocalAgentDb>();
                db.InitializeInstance();
                new LocalInstrumentRegistrationDal(db.SQLiteConnection).EncryptAndInsert(new LocalInstrumentRegistration
                    { DeviceId = "dev-1", MasterTokenUnencrypted = "master", PrivKeyUnencrypted = "", RegisteredByUserName = "alice", InstrumentName = "Orbitrap" });
            }
            InstrumentConfigSystem.InstrumentSystemType = null;
            Container = Program.BuildContainer();
            Program.Start(Container);
            WaitFor(() => Env.CloudCalls("UpdateConfiguredInstruments").Count > 0);
        }

        /// <summary>Rewrites the state file in one step; the stand-in raises the events it lists.</summary>
        public void WriteState(string json)
        {
            File.WriteAllText(StateFile + ".tmp", json);
            File.Copy(StateFile + ".tmp", StateFile, true);
        }

        /// <summary>
        /// Leaves the service idle with an empty queue and waits until the listener has seen the
        /// empty queue, which clears the sequences it remembers from the test before.
        /// </summary>
        public void Reset()
        {
            const string emptyQueueSeen = "RecordSequenceQueuedEvent-0-";
            var seen = Regex.Matches(Env.Log, emptyQueueSeen).Count;
            WriteState(IdleState.Replace(@"""Queue"": [] }", @"""Queue"": [], ""Events"": [ { ""Event"": ""SequenceListChanged"" }, { ""Event"": ""RunStateChanged"" } ] }"));
            WaitFor(() => Regex.Matches(Env.Log, emptyQueueSeen).Count > seen);
        }

        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(200);
            }
            Assert.True(condition(), "timed out waiting");
        }

        public void Dispose()
        {
            WriteState(IdleState);
            Container.Dispose();
            Env.Dispose();
        }
    }
}
