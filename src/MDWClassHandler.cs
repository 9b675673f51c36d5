/*
 * Connects a COM client to a file-writing service in another process of the same Windows session
 * over .NET Remoting IPC, and re-raises that service's write events as COM events. The constructor
 * sets up the channel and proxy before any public method can run. Each remote event goes through a
 * chain of three handlers: the remote object raises it, a RemotableClassWrapper handler receives
 * it and raises its own event, and a private handler here raises the public COM event. The public
 * methods forward their calls straight to the remote proxy.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Lifetime;
using System.Security.Principal;

namespace RenbeTor.IWS.FileLink
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComSourceInterfaces(typeof(IMDWClassHandlerEvents))]
    [Guid("EE29D8D1-B661-4ab6-9B29-46B667A8A0D8")]
    [ComVisible(true)]
    public class MDWClassHandler : IMDWClassHandler
    {
        public event OnFileWriteStarted FileWriteStarted;
        public event OnFileWriteCompleted FileWriteCompleted;
        public event OnFileWriteError FileWriteError;

        private const string IPC_PORTNAME = "FileLinkServer";

        private _RemotableClass remotableClass;

        private RemotableClassWrapper remotableClassWrapper;

        /// <summary>
        /// Setup runs in the constructor, so if the channel or the proxy cannot be created, no
        /// instance is produced.
        /// </summary>
        public MDWClassHandler()
        {
            SetupClientIPC();
        }

        private void SetupClientIPC()
        {
            // Resolves the Authenticated Users group to its account name; it is used as
            // authorizedGroup so the server process can call back into this client's channel.
            SecurityIdentifier identity = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
    
            // Translate SID into account name
            NTAccount account = identity.Translate(typeof(NTAccount)) as NTAccount;
            
            Hashtable map = new Hashtable();
            
            string uuid = System.Guid.NewGuid().ToString();
            
            IpcChannel clientIpcChannel = null;

            // A fresh GUID is used as both the channel name and the pipe name, so each instance
            // gets its own uniquely named channel and never clashes with one already registered.
            map.Add("name", uuid);
            map.Add("portName", uuid);
            map.Add("priority", "20");
            map.Add("typeFilterLevel", "Low");
            map.Add("authorizedGroup", account.Value);

            // A server formatter sink is needed alongside the client sink because the remote
            // events arrive as incoming calls on this channel.
            clientIpcChannel = new IpcChannel(map, new BinaryClientFormatterSinkProvider(), new BinaryServerFormatterSinkProvider());
            
            // ensureSecurity is true unless the Mono runtime type is present.
            ChannelServices.RegisterChannel(clientIpcChannel, Type.GetType("Mono.Runtime") == null);

            remotableClass = (_RemotableClass)Activator.GetObject(typeof(_RemotableClass), "ipc://" + IPC_PORTNAME + System.Diagnostics.Process.GetCurrentProcess().SessionId.ToString() + "/RemotableType");

            remotableClassWrapper = new RemotableClassWrapper();

            // Each remote event is routed through the wrapper's handler, and the wrapper's event
            // is then routed to the handler below that raises the public event.
            remotableClass.FileWriteStarted += new _InternalOnFileWriteStartedRemote(remotableClassWrapper.WrapperFileWriteStartedHandler);
            remotableClassWrapper.WrapperFileWriteStartedRemote += new _InternalOnFileWriteStartedRemote(remotableClassWrapper_WrapperFileWriteStartedRemote);

            remotableClass.FileWriteCompleted += new _InternalOnFileWriteCompletedRemote(remotableClassWrapper.WrapperFileWriteCompletedHandler);
            remotableClassWrapper.WrapperFileWriteCompletedRemote += new _InternalOnFileWriteCompletedRemote(remotableClassWrapper_WrapperFileWriteCompletedRemote);

            remotableClass.FileWriteError += new _InternalOnFileWriteErrorRemote(remotableClassWrapper.WrapperFileWriteErrorHandler);
            remotableClassWrapper.WrapperFileWriteErrorRemote += new _InternalOnFileWriteErrorRemote(remotableClassWrapper_WrapperFileWriteErrorRemote);
        }
    
        #region Event Handlers

        /// <summary>
        /// Handled is passed by reference, so a value set by a COM subscriber flows back through
        /// the wrapper to the remote raiser.
        /// </summary>
        void remotableClassWrapper_WrapperFileWriteErrorRemote(int ErrorID, string Msg, ref bool Handled)
        {
            if (FileWriteError != null)
            {
                FileWriteError(ErrorID, Msg, ref Handled);
            }
        }

        /// <summary>
        /// FileList is passed by reference, so changes a subscriber makes reach the remote caller.
        /// </summary>
        void remotableClassWrapper_WrapperFileWriteCompletedRemote(ref string[] FileList)
        {
            if (FileWriteCompleted != null)
            {
                FileWriteCompleted(ref FileList);
            }
        }

        private void remotableClassWrapper_WrapperFileWriteStartedRemote()
        {
            if (FileWriteStarted != null)
            {
                FileWriteStarted();
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Runs on the remote object; exceptions thrown there come back to the caller through the
        /// proxy.
        /// </summary>
        public void WriteSelectedFiles()
        {
            remotableClass.WriteSelectedFiles();
        }

        public void WriteSelectedFilesEx(string Test)
        {
            remotableClass.WriteSelectedFilesEx(Test);
        }
        #endregion
    }
}
