using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace SelteviaEE
{
    public enum LogMsgSource
    {
        Server
    }

    public enum LogMsgType
    {
        Normal
    }

    /// <summary>
    /// Handed in by the library's caller through RedRegistry.Logger.
    /// </summary>
    public interface ILogger
    {
        void LogException(DateTime iTime, LogMsgSource iSource, Exception iException);
        void LogMessage(DateTime iTime, LogMsgSource iSource, LogMsgType iType, string iMessage);
    }

    public enum eEvaluationState
    {
        None,
        Eval
    }

    /// <summary>
    /// Sent to clients as int. The zero value is none of the availability states, so a new
    /// ClientRecord differs from the current state and the client is told it.
    /// </summary>
    public enum eMessageIds
    {
        None,
        FarRedServicesUp,
        HasFarRedServices,
        NoOnlineRedServices,
        EvalRedInformation
    }

    public class ClientRecord
    {
        public eMessageIds State { get; set; }
    }

    [DataContract]
    public class CallerID
    {
    }

    public static class Versions
    {
        public const string MyStringPass = "1,0,0,0";
        public const string AllowedVerMin = "1.0.0.0";
    }

    public static class Helper
    {
        /// <summary>
        /// Put after a Red's name to make its address: ":" and the port that Reds listen on.
        /// </summary>
        public static string Address { get; set; } = ":8733";

        /// <summary>
        /// Returns iEndPoint with its host replaced by the local address that this machine uses
        /// to reach iServerName, so that the server can call back on it.
        /// </summary>
        public static string FixUpAddressByServerIp(string iEndPoint, string iServerName)
        {
            var aAddresses = Dns.GetHostAddresses(iServerName);
            var aServerIp = aAddresses.FirstOrDefault(aIp => aIp.AddressFamily == AddressFamily.InterNetwork) ?? aAddresses[0];
            using (var aSocket = new Socket(aServerIp.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
            {
                // Connecting a UDP socket sends nothing; it only picks the route and local address.
                aSocket.Connect(aServerIp, 9);
                var aBuilder = new UriBuilder(iEndPoint) { Host = ((IPEndPoint)aSocket.LocalEndPoint).Address.ToString() };
                return aBuilder.Uri.ToString();
            }
        }
    }

    [ServiceContract]
    public interface IServerFront
    {
        [OperationContract]
        void HandShake(CallerID iCaller, string MachineName, string CallBackEndPoint, string Version, string AllowedVerMin);
    }

    [ServiceContract]
    public interface ILormefenBack
    {
        [OperationContract]
        void NotifyMessage(CallerID iCaller, int MessageId, string Message);
    }

    /// <summary>
    /// .NET reads no configuration file, so the endpoint name selects nothing: every client talks
    /// BasicHttpBinding to the address given.
    /// </summary>
    public class ServerFrontClient : ClientBase<IServerFront>, IServerFront
    {
        public ServerFrontClient(string iEndpointName, string iRemoteAddress)
            : base(new BasicHttpBinding(), new EndpointAddress(iRemoteAddress))
        {
        }

        public void HandShake(CallerID iCaller, string MachineName, string CallBackEndPoint, string Version, string AllowedVerMin)
        {
            Channel.HandShake(iCaller, MachineName, CallBackEndPoint, Version, AllowedVerMin);
        }
    }

    public class LormefenBackClient : ClientBase<ILormefenBack>, ILormefenBack
    {
        public LormefenBackClient(string iEndpointName, string iRemoteAddress)
            : base(new BasicHttpBinding(), new EndpointAddress(iRemoteAddress))
        {
        }

        public void NotifyMessage(CallerID iCaller, int MessageId, string Message)
        {
            Channel.NotifyMessage(iCaller, MessageId, Message);
        }
    }
}
