// Runs RedRegistry as its caller would, against the stand-ins from stubs/ on loopback ports.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using RedDir;
using RedDir.Stubs;
using SelteviaEE;

using var aRed = new SoapStandIn("http://+:18751/RedService/");
using var aClient = new SoapStandIn("http://+:18752/LormefenBack/");
Helper.Address = ":18751";
// Nothing listens on 18753, so the second client cannot be reached.
var aClients = new Dictionary<string, ClientRecord>
{
    ["http://localhost:18752/LormefenBack"] = new ClientRecord(),
    ["http://localhost:18753/LormefenBack"] = new ClientRecord()
};
var aRegistry = new RedRegistry
{
    RedList = new Dictionary<string, RedListEntry>(),
    CandidatesList = new Dictionary<string, bool>(),
    Logger = new ConsoleLogger(),
    CallBackEndPoint = "http://localhost:18750/RedDirCallBack",
    Clients = aClients
};
aRegistry.Init();

var aReds = new[] { new RedRecord { Name = "localhost", Power = 80 }, new RedRecord { Name = "127.0.0.2", Power = 90 } };
foreach (var aRedRecord in aReds)
    aRegistry.NotifyWorkerRed(aRedRecord, 1);
// The first announcement of each Red only hands shake with it. This waits for both handshakes.
SpinWait.SpinUntil(() => aRed.Calls.Count == 2, 5000);
foreach (var aCall in aRed.Calls)
    Console.WriteLine($"HandShake at {aCall.Host}: " + string.Join(", ", aCall.Arguments.Skip(1).Select(aArg => aArg.Key + "=" + aArg.Value)));

// The directory's callback service passes the Reds' answers on.
aRegistry.NotifyCompatibility("localhost", true, eEvaluationState.None);
aRegistry.NotifyCompatibility("127.0.0.2", true, eEvaluationState.Eval);
// Announcing again after the answers is what gives each entry its power. Until then it stays at 0.
foreach (var aRedRecord in aReds)
    aRegistry.NotifyWorkerRed(aRedRecord, 1);
SpinWait.SpinUntil(() => aRegistry.RedList.Values.All(aEntry => aEntry.Power > 0), 5000);

var aBest = aRegistry.GetWorkerRed(null);
Console.WriteLine($"GetWorkerRed(): {aBest.Name} {aBest.Power}");
// Names in the list are left out of the choice.
var aNext = aRegistry.GetWorkerRed(new List<string> { aBest.Name });
Console.WriteLine($"GetWorkerRed([{aBest.Name}]): {aNext.Name} {aNext.Power}");
aRegistry.RemoveNoneAnsweringRed(aBest);
aNext = aRegistry.GetWorkerRed(null);
Console.WriteLine($"After RemoveNoneAnsweringRed({aBest.Name}): {aNext.Name} {aNext.Power}");

SpinWait.SpinUntil(() => aClient.Calls.Count == 2, 5000);
foreach (var aCall in aClient.Calls)
    Console.WriteLine($"Client told: {(eMessageIds)int.Parse(aCall.Arguments["MessageId"])} ({aCall.Arguments["Message"]})");
// Locked because the registry removes clients from this dictionary while others may read it.
lock (aClients)
    Console.WriteLine("Clients left: " + string.Join(", ", aClients.Keys));

class ConsoleLogger : ILogger
{
    public void LogException(DateTime iTime, LogMsgSource iSource, Exception iException)
    {
        Console.WriteLine($"{iTime:T} {iSource} exception: {iException.Message}");
    }

    public void LogMessage(DateTime iTime, LogMsgSource iSource, LogMsgType iType, string iMessage)
    {
        Console.WriteLine($"{iTime:T} {iSource} {iType}: {iMessage}");
    }
}
