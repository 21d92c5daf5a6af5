/*
 * Shared helpers for the test classes. TestLogger keeps whatever RedRegistry logs in queues so
 * that tests can assert on it. Support builds a registry with empty lists and takes a Red from its
 * first announcement to a listed entry with power. Parallelization is off because Helper.Address
 * is static.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using RedDir;
using SelteviaEE;
using Xunit;

// Helper.Address is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RedDir.Tests
{
    public class TestLogger : ILogger
    {
        /// <summary>
        /// These are concurrent queues because logging happens during background handshakes while
        /// the test thread polls the counts.
        /// </summary>
        public readonly ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<Exception> Exceptions = new ConcurrentQueue<Exception>();

        public void LogException(DateTime iTime, LogMsgSource iSource, Exception iException)
        {
            Exceptions.Enqueue(iException);
        }

        public void LogMessage(DateTime iTime, LogMsgSource iSource, LogMsgType iType, string iMessage)
        {
            Messages.Enqueue(iMessage);
        }
    }

    public static class Support
    {
        /// <summary>
        /// iClients defaults to null for tests that do not involve clients.
        /// </summary>
        public static RedRegistry NewRegistry(TestLogger iLogger, Dictionary<string, ClientRecord> iClients = null)
        {
            // The callback uses localhost; RemoteTests expect its host to arrive rewritten to
            // 127.0.0.1.
            return new RedRegistry
            {
                RedList = new Dictionary<string, RedListEntry>(),
                CandidatesList = new Dictionary<string, bool>(),
                Logger = iLogger,
                CallBackEndPoint = "http://localhost:8734/LormefenBack",
                Clients = iClients
            };
        }

        /// <summary>
        /// Announces a Red, answers its handshake and announces it again, so that it holds its power.
        /// </summary>
        public static void AnnounceAndAnswer(RedRegistry iRegistry, string iName, int iPower, bool iUsable,
            eEvaluationState iEval = eEvaluationState.None)
        {
            // Keys are upper-cased names, so "localhost" is polled as "LOCALHOST"; dotted
            // addresses stay the same.
            var aKey = iName.ToUpper();
            iRegistry.NotifyWorkerRed(new RedRecord { Name = iName, Power = iPower }, 1);
            // The answer is sent only once the handshake has made the name a candidate.
            Assert.True(SpinWait.SpinUntil(() => iRegistry.CandidatesList.ContainsKey(aKey), 5000));
            iRegistry.NotifyCompatibility(iName, iUsable, iEval);
            // After the answer the entry has power 0; this second announcement brings it to
            // iPower, and the wait below confirms that.
            iRegistry.NotifyWorkerRed(new RedRecord { Name = iName, Power = iPower }, 1);
            Assert.True(SpinWait.SpinUntil(() => iRegistry.RedList[aKey].Power == iPower, 5000));
        }
    }
}
