using System.Linq;
using Xunit;

namespace Agent.InstrumentConfigReporter.Tests
{
    /// <summary>The Foundation jobs of the start program, on the acquisition service stand-in.</summary>
    [Collection(FoundationCollection.Name)]
    public class FoundationTests
    {
        private readonly FoundationRun _run;

        public FoundationTests(FoundationRun run)
        {
            _run = run;
        }

        [Fact]
        public void FirstConnectionReportsTheConfiguredInstruments()
        {
            var report = _run.Env.CloudCalls("UpdateConfiguredInstruments").First();
            Assert.Equal(new[] { "Orbitrap Exploris 480", "Vanquish Pump" }, report["Request"]["Configured"].Select(c => (string)c["Id"]));
            Assert.Contains("Connection] Acquisition: Connected", _run.Env.Log);
        }
    }
}
