/*
 * Tests RedRegistry's lists and its choice of a Red, with a SoapStandIn answering every HandShake
 * on port 18743. xUnit builds a new instance for each test, so each test gets a fresh registry and
 * listener, and Dispose closes the listener. Each test announces names with NotifyWorkerRed, waits
 * for them to become candidates, answers with NotifyCompatibility, then checks RedList,
 * CandidatesList or what GetWorkerRed returns. Keys in both lists are the upper-cased names.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using RedDir.Stubs;
using SelteviaEE;
using Xunit;

namespace RedDir.Tests
{
    public class RegistryTests : IDisposable
    {
        private readonly TestLogger _logger = new TestLogger();
        private readonly RedRegistry _registry;
        /// <summary>
        /// Each instance binds 18743 again; this works only because Dispose closes the previous
        /// listener and the tests run one at a time.
        /// </summary>
        private readonly SoapStandIn _red = new SoapStandIn("http://+:18743/RedService/");

        public RegistryTests()
        {
            // The handshakes succeed, so each Red stays a candidate until its answer comes.
            Helper.Address = ":18743";
            _registry = Support.NewRegistry(_logger);
        }

        public void Dispose()
        {
            _red.Dispose();
        }

        [Fact]
        public void NotifyCompatibility_TurnsAnInFlightCandidateIntoAnEntry()
        {
            _registry.NotifyWorkerRed(new RedRecord { Name = "localhost", Power = 80 }, 1);
            // The handshake runs off the test thread, hence the wait; "localhost" is stored as
            // "LOCALHOST".
            Assert.True(SpinWait.SpinUntil(() => _registry.CandidatesList.ContainsKey("LOCALHOST"), 5000));

            _registry.NotifyCompatibility("localhost", true, eEvaluationState.Eval);
            // A name that was never announced must produce no entry; Assert.Single below checks
            // this.
            _registry.NotifyCompatibility("127.0.0.2", true, eEvaluationState.None);

            var aEntry = Assert.Single(_registry.RedList);
            Assert.Equal("LOCALHOST", aEntry.Key);
            // An answered candidate is expected to start with power 0 until it is announced again.
            Assert.Equal(0, aEntry.Value.Power);
            Assert.True(aEntry.Value.CanBeUsed);
            Assert.Equal(eEvaluationState.Eval, aEntry.Value.EvalState);
            Assert.Empty(_registry.CandidatesList);
        }

        [Fact]
        public void GetWorkerRed_ChoosesTheStrongestFreshUsableUnvisitedRed()
        {
            Support.AnnounceAndAnswer(_registry, "localhost", 50, true);
            Support.AnnounceAndAnswer(_registry, "127.0.0.2", 90, true);
            Support.AnnounceAndAnswer(_registry, "127.0.0.3", 95, false);
            Support.AnnounceAndAnswer(_registry, "127.0.0.4", 99, true);
            _registry.RedList["127.0.0.4"].LastRefresh = DateTime.UtcNow.AddSeconds(-21);

            var aBest = _registry.GetWorkerRed(null);
            Assert.Equal("127.0.0.2", aBest.Name);
            Assert.Equal(90, aBest.Power);

            var aNone = _registry.GetWorkerRed(new List<string> { "127.0.0.2" });
            Assert.Null(aNone.Name);
            Assert.Equal(0, aNone.Power);
            Assert.Equal("S: 127.0.0.2 = 90; ", Assert.Single(_logger.Messages));
        }

        [Fact]
        public void RemoveNoneAnsweringRed_TheRemovedRedIsNoLongerChosen()
        {
            Support.AnnounceAndAnswer(_registry, "localhost", 70, true);
            Support.AnnounceAndAnswer(_registry, "127.0.0.2", 90, true);

            _registry.RemoveNoneAnsweringRed(_registry.GetWorkerRed(null));

            Assert.Equal("LOCALHOST", _registry.GetWorkerRed(null).Name);
        }

        [Fact]
        public void NotifyWorkerRed_UpdatesAKnownRedAndResetsAChangedOrStaleOne()
        {
            Support.AnnounceAndAnswer(_registry, "localhost", 60, true);
            // The same second argument (1) with a new power is expected to update the entry in
            // place.
            _registry.NotifyWorkerRed(new RedRecord { Name = "localhost", Power = 75 }, 1);
            Assert.True(SpinWait.SpinUntil(() => _registry.RedList["LOCALHOST"].Power == 75, 5000));

            // A different second argument (2) for a known name is expected to drop the entry and
            // start a new handshake.
            _registry.NotifyWorkerRed(new RedRecord { Name = "localhost", Power = 75 }, 2);
            Assert.True(SpinWait.SpinUntil(() => _registry.CandidatesList.ContainsKey("LOCALHOST"), 5000));
            Assert.Empty(_registry.RedList);

            Support.AnnounceAndAnswer(_registry, "127.0.0.2", 80, true);
            // Even with the same power and second argument, the entry is expected to be reset
            // because it is 21 seconds old.
            _registry.RedList["127.0.0.2"].LastRefresh = DateTime.UtcNow.AddSeconds(-21);
            _registry.NotifyWorkerRed(new RedRecord { Name = "127.0.0.2", Power = 80 }, 1);
            Assert.True(SpinWait.SpinUntil(() => _registry.CandidatesList.ContainsKey("127.0.0.2"), 5000));
            Assert.Empty(_registry.RedList);
        }

        [Fact]
        public void NotifyWorkerRed_WithoutCallBackEndPointChangesNothing()
        {
            // With an empty callback endpoint nothing should change; the 300 ms sleep leaves time
            // for any background work to show up.
            _registry.CallBackEndPoint = "";
            _registry.NotifyWorkerRed(new RedRecord { Name = "localhost", Power = 80 }, 1);
            Thread.Sleep(300);

            Assert.Empty(_registry.CandidatesList);
            Assert.Empty(_registry.RedList);
        }
    }
}
