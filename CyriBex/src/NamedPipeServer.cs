/*
 * Serves one named pipe instance and waits on it for a client, using the base class threads for
 * reading and teardown. Its listener opens the stream, in message mode with an access rule, or in
 * byte mode where that is not supported. It then repeatedly begins an asynchronous wait for a
 * client. The completion callback sets connectEvent, and the listener then completes the wait and
 * raises Connected so the reader starts.
 */
using System;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using IxneFenLib;

namespace CyriBex
{
    public class NamedPipeServer : NamedPipe
    {
        protected NamedPipeServerStream pipe
        {
            get
            {
                return base.pipeStream as NamedPipeServerStream;
            }
            set
            {
                base.pipeStream = value;
            }
        }   
        //=============================================================================      
        public NamedPipeServer(string PipeName) : base(PipeName, typeof(NamedPipeServer).ToString()) { }

        //=============================================================================
        public bool Stop()
        {
            // Terminate returns before teardown finishes, so true only means that teardown has
            // started.
            Terminate();
            return true;
        }

        //=============================================================================
        public bool RequestUpdate()
        {
            return false;        
        }

        //=============================================================================
        // starts pipe: the listener thread that the constructor started opens it, so a pipe
        // already there is this server's own and stays
        public bool Start() 
        {
            return true;
        }

        //=============================================================================
        // overriden base class
        protected override void Listener() 
        {
            IAsyncResult iAsyncResult = null;
            int iTest = -1;
            bool exitLoop = false;
            var waitEvents = new WaitHandle[] { terminateEvent, connectEvent, reconnectEvent };
            // InitReader runs first so the reader is already waiting before any client can
            // connect, and any earlier stream is released before the new one is assigned.
            InitReader();
            try
            {
                var ps = new PipeSecurity();

                // Grants the built-in Users group read and write access to the pipe.
                ps.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
                // MaxAllowedServerInstances allows more instances under the same name, and both
                // buffers use cbMaxBuffer, matching the reader's 2048-byte reads.
                pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Message, PipeOptions.Asynchronous, cbMaxBuffer, cbMaxBuffer, ps);
            }
            catch (PlatformNotSupportedException)
            {
                // Mono has neither message mode nor pipe security.
                pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, cbMaxBuffer, cbMaxBuffer);
            }
            do
            {
                try
                {
                    if (pipe == null) // sanity check
                    {
                        Logger.LogError($"{className}.{MethodBase.GetCurrentMethod().Name} - pipe is null");
                        throw new System.Exception("msg");
                    }

                    // A new wait starts only while no client is attached; the callback's
                    // connectEvent then ends the WaitAny below.
                    if (!pipe.IsConnected) 
                        iAsyncResult = pipe.BeginWaitForConnection(PipeConnectThread, this);   
                    
                    iTest = WaitHandle.WaitAny(waitEvents);
                    switch (iTest)
                    {
                        case 0:
                            Terminate();
                            exitLoop = true;
                            break;
                        case 1:
                            // This completes the wait begun above and throws if it failed, which
                            // ends the loop through the catch.
                            pipe.EndWaitForConnection(iAsyncResult);
                            Connected();
                            break;
                        case 2:
                            // Nothing is done here; the loop head starts a new wait if the pipe is
                            // not connected.
                            break;
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.LogError($"{typeof(NamedPipeServer)}.{MethodBase.GetCurrentMethod().Name} - exception='{ex.Message}\n{ex.StackTrace.ToString()}'");
                    exitLoop = true;
                }
            } while (!exitLoop);

            // Only the reader is stopped here; when termination ends the loop, TerminateThread
            // joins this listener thread.
            KillReaderThread();
        }
   
        private void PipeConnectThread(IAsyncResult iar)
        {
            // Runs on a pool thread when a client connects; it only signals, and the listener
            // calls EndWaitForConnection.
            connectEvent.Set();
        }
   
        //=============================================================================     
        protected override bool TryReconnect()
        {
            // Returns true without setting reconnectEvent, so the reader's disconnect path does
            // not wake this listener.
            return true;
        }
    }
}
