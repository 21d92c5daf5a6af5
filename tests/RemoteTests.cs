/*
 * Checks the SOAP calls RedRegistry makes: handshakes to Reds and messages to clients, both
 * received by SoapStandIn listeners on loopback ports. Each test creates its own listeners and
 * registry. The listeners are disposed by using, and parallelization is switched off, so both
 * tests can bind port 18741 in turn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using RedDir.Stubs;
using SelteviaEE;
using Xunit;

namespace RedDir.Tests
{
    public class RemoteTests
    {
        [Fact]
        public void NotifyWorkerRed_HandsShakeOnceWithEachNewRed()
        {
            using var aRed = new SoapStandIn("http://+:18741/RedService/");
            Helper.Address = ":18741";
            var aLogger = new TestLogger();
            var aRegistry = Support.NewRegistry(aLogger);

            aRegistry.NotifyWorkerRed(new RedRecord { Name = "localhost", Power = 80 }, 1);
            aRegistry.NotifyWorkerRed(new RedRecord { Name = "127.0.0.2", Power = 90 }, 1);
            // Announcing "localhost" a second time must not cause a second handshake. The
            // ".invalid" name cannot resolve, so its handshake fails.
            aRegistry.NotifyWorkerRed(new RedRecord { Name = "localhost", Power = 80 }, 1);
            aRegistry.NotifyWorkerRed(new RedRecord { Name = "no-such-red.invalid", Power = 90 }, 1);
            // Waits for two handshakes and the one logged failure.
            Assert.True(SpinWait.SpinUntil(() => aRed.Calls.Count == 2 && aLogger.Exceptions.Count == 1, 5000));
            // A failed handshake frees the name, so the next announcement tries again.
            aRegistry.NotifyWorkerRed(new RedRecord { Name = "no-such-red.invalid", Power = 90 }, 1);
            Assert.True(SpinWait.SpinUntil(() => aLogger.Exceptions.Count == 2, 5000));
            // Gives any unexpected extra handshake time to arrive before the counts are checked.
            Thread.Sleep(300);

            // Handshakes arrive in no fixed order, so they are sorted by host before comparing.
            var aCalls = aRed.Calls.OrderBy(aCall => aCall.Host).ToList();
            Assert.Equal(new[] { "127.0.0.2", "localhost" }, aCalls.Select(aCall => aCall.Host));
            foreach (var aCall in aCalls)
            {
                Assert.Equal("HandShake", aCall.Operation);
                Assert.Equal(Environment.MachineName, aCall.Arguments["MachineName"]);
                // The registry is set up with "localhost:8734", but the host is replaced by the
                // local address used to reach the Red; for these loopback Reds the test expects
                // 127.0.0.1.
                Assert.Equal("http://127.0.0.1:8734/LormefenBack", aCall.Arguments["CallBackEndPoint"]);
                // The expected version uses dots, while Versions.MyStringPass holds "1,0,0,0".
                Assert.Equal("1.0.0.0", aCall.Arguments["Version"]);
                Assert.Equal(Versions.AllowedVerMin, aCall.Arguments["AllowedVerMin"]);
            }
            // Name lookup for the unresolvable host throws SocketException, once for each of the
            // two announcements.
            Assert.All(aLogger.Exceptions, aExp => Assert.IsType<SocketException>(aExp));
        }

        [Fact]
        public void Init_TellsClientsWhenTheRedsChangeAndDropsUnreachableOnes()
        {
            using var aClient = new SoapStandIn("http://+:18742/LormefenBack/");
            using var aRed = new SoapStandIn("http://+:18741/RedService/");
            Helper.Address = ":18741";
            // Nothing listens on port 1, and the test expects that client to be gone from the
            // dictionary at the end.
            var aClients = new Dictionary<string, ClientRecord>
            {
                ["http://localhost:18742/LormefenBack"] = new ClientRecord(),
                ["http://localhost:1/LormefenBack"] = new ClientRecord()
            };
            var aRegistry = Support.NewRegistry(new TestLogger(), aClients);

            aRegistry.Init();
            // With no Reds known, Init is expected to send one message (NoOnlineRedServices).
            Assert.True(SpinWait.SpinUntil(() => aClient.Calls.Count == 1, 5000));
            // An unusable Red is expected to produce HasFarRedServices; a usable Red in Eval state
            // is then expected to produce EvalRedInformation.
            Support.AnnounceAndAnswer(aRegistry, "127.0.0.2", 80, false);
            Assert.True(SpinWait.SpinUntil(() => aClient.Calls.Count == 2, 5000));
            Support.AnnounceAndAnswer(aRegistry, "localhost", 80, true, eEvaluationState.Eval);
            Assert.True(SpinWait.SpinUntil(() => aClient.Calls.Count == 3, 5000));

            var aExpected = new[] { eMessageIds.NoOnlineRedServices, eMessageIds.HasFarRedServices, eMessageIds.EvalRedInformation };
            // MessageId arrives as the integer's text, so the expected values are converted the
            // same way.
            Assert.Equal(aExpected.Select(aId => ((int)aId).ToString()), aClient.Calls.Select(aCall => aCall.Arguments["MessageId"]));
            // The dictionary is read under a lock on itself.
            lock (aClients)
            {
                Assert.Equal("http://localhost:18742/LormefenBack", Assert.Single(aClients).Key);
            }
        }
    }
}
