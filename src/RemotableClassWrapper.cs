/*
 * Forwards the start, error and completion notices of a file write to subscribers of matching
 * events, as a by-reference object usable across application domains; each handler does nothing
 * when its event has no subscribers.
 */
using System;

namespace RenbeTor.IWS.FileLink
{
    internal class RemotableClassWrapper : MarshalByRefObject
    {
        public event _InternalOnFileWriteStartedRemote WrapperFileWriteStartedRemote;

        public void WrapperFileWriteStartedHandler()
        {
            if (WrapperFileWriteStartedRemote != null)
            {
                WrapperFileWriteStartedRemote();
            }
        }

        public event _InternalOnFileWriteErrorRemote WrapperFileWriteErrorRemote;

        public void WrapperFileWriteErrorHandler(int ErrorID, string Msg, ref bool Handled)
        {
            if (WrapperFileWriteErrorRemote != null)
            {
                // Subscribers can set Handled, and the change reaches the caller through ref.
                WrapperFileWriteErrorRemote(ErrorID, Msg, ref Handled);
            }
        }

        public event _InternalOnFileWriteCompletedRemote WrapperFileWriteCompletedRemote;

        public void WrapperFileWriteCompletedHandler(ref string[] FileList)
        {
            if (WrapperFileWriteCompletedRemote != null)
            {
                WrapperFileWriteCompletedRemote(ref FileList);
            }
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remote object alive indefinitely.
            return null;
        }

    }
}
