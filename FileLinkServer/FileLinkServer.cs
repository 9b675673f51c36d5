/*
 * Starts an IPC remoting server and publishes a single _RemotableClass on it under the URI
 * "RemotableType". The channel is limited to the authenticated-users group, and its port name
 * carries the current session ID. Main starts the server and then keeps the process alive, because
 * the published object is served only while the process runs.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Security.Principal;
using System.Threading;

namespace RenbeTor.IWS.FileLink
{
    /// <summary>
    /// The background server: serves the one _RemotableClass that MDWClassHandler reaches over IPC.
    /// </summary>
    public static class FileLinkServer
    {
        private const string IPC_PORTNAME = "FileLinkServer";

        public static _RemotableClass Start()
        {
            SecurityIdentifier identity = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
            // The authorizedGroup property takes an account name, so the well-known SID is
            // translated into its localized NTAccount name.
            NTAccount account = identity.Translate(typeof(NTAccount)) as NTAccount;

            Hashtable map = new Hashtable();
            map.Add("name", IPC_PORTNAME);
            // For example, session 1 gives the port "FileLinkServer1", so servers in different
            // sessions on one machine get separate ports.
            map.Add("portName", IPC_PORTNAME + Process.GetCurrentProcess().SessionId.ToString());
            map.Add("authorizedGroup", account.Value);

            // clients hand in event delegates
            BinaryServerFormatterSinkProvider serverProvider = new BinaryServerFormatterSinkProvider();
            serverProvider.TypeFilterLevel = TypeFilterLevel.Full;

            IpcChannel serverIpcChannel = new IpcChannel(map, new BinaryClientFormatterSinkProvider(), serverProvider);
            // The second argument turns channel security on only when Type.GetType("Mono.Runtime")
            // finds no such type, that is, when not running on Mono.
            ChannelServices.RegisterChannel(serverIpcChannel, Type.GetType("Mono.Runtime") == null);

            _RemotableClass remotableClass = new _RemotableClass();
            RemotingServices.Marshal(remotableClass, "RemotableType");
            return remotableClass;
        }

        static void Main()
        {
            Start();
            Console.WriteLine("FileLinkServer is ready.");
            // Sleeping forever keeps the process, and with it the marshaled object, alive.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
