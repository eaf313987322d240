/*
 * Connects to a named pipe server on the local machine and tracks the connection through the base
 * class threads. Its listener creates the client stream and starts a connect thread whose
 * asynchronous connect sets connectEvent. On that event it raises Connected, which starts reading.
 * A reconnectEvent from TryReconnect raises Disconnected, releases the stream and starts a new
 * connect thread.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using IxneFenLib;

using System;
namespace CyriBex
{
    public class NamedPipeClient : NamedPipe
    {
        public string CurrentMac { get; private set; }
        /// <summary>
        /// Typed view of the shared base pipeStream; reading it returns null when that stream is
        /// not a client stream.
        /// </summary>
        protected NamedPipeClientStream pipe
        {
            get
            {
                return base.pipeStream as NamedPipeClientStream;
            }
            set
            {
                base.pipeStream = value;
            }
        }     
        public NamedPipeClient(string PipeName) : base(PipeName, typeof(NamedPipeClient).ToString())
        {         
        }
        // Creates a new client handle for this pipe
        void CreatePipe()
        {
            if (pipe != null)
            {
                pipe.Dispose();       
            }
            // Any earlier stream is disposed before being replaced; "." names the local machine,
            // and Asynchronous opens the handle for the overlapped reads the base BeginRead uses.
            pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        }
        Thread connectThread;

        // create connect thread
        protected void CreateConnectThread()
        {
            KillConnectThread();
            connectThread = new Thread(ConnectThread);
            connectThread.IsBackground = true;
            connectThread.Start();
        }

        // kill background thread
        protected void KillConnectThread()
        {
            if (connectThread != null)
            {
                if (connectThread.IsAlive)
                {
                    // ConnectThread is async void, so its thread ends at the first await and the
                    // pending connect continues on the thread pool; Interrupt and Join therefore
                    // do not stop a connect already in progress.
                    connectThread.Interrupt();
                    connectThread.Join();
                }

                connectThread = null;
            }
        }

        // overriden handler
        protected override void Listener()
        {
            bool exitLoop = false;
            int iTest = -1;
            var waitEvents = new WaitHandle[] { terminateEvent, connectEvent, reconnectEvent };
            // InitReader must come before CreatePipe because it closes and releases any existing
            // stream; in the reverse order it would dispose the new one.
            InitReader();
            CreatePipe();
            if (pipe == null)
            {
                Logger.LogError($"{typeof(NamedPipeClient)}.{MethodBase.GetCurrentMethod().Name} - Unable to create client pipe");
            }
            else
            {
                CreateConnectThread();
                do
                {
                    try
                    {             
                        iTest = WaitHandle.WaitAny(waitEvents);
                        switch (iTest)
                        {
                            case 0:
                                Terminate();
                                exitLoop = true;
                                break;
                            case 1:
                                // Connected sets readEvent, so the reader that has been waiting
                                // since InitReader starts reading this connection.
                                Connected();
                                KillConnectThread();
                                break;
                            case 2:
                                // The reader reaches this case through TryReconnect after a failed
                                // or zero-byte read.
                                Disconnected();
                                ReleasePipe();
                                CreateConnectThread();
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception ends the loop, and the connect and reader threads are then
                        // stopped below.
                        Logger.LogError($"{typeof(NamedPipeClient)}.{MethodBase.GetCurrentMethod().Name} - exception='{ex.Message}'");
                        break;
                    }
                } while (!exitLoop);
            }
                        
            // Both helper threads are stopped on every way out of the loop, whether by terminate
            // or by error.
            KillConnectThread();
            KillReaderThread();
        }
        async void ConnectThread()
        {
            if (pipe != null)
            {
                try
                {
                    // ConnectAsync with no timeout keeps waiting until a server instance accepts
                    // the connection.
                    await pipe.ConnectAsync();
                    try
                    {
                        // Read whole messages, as the server writes them.
                        pipe.ReadMode = PipeTransmissionMode.Message;
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // Mono has no message mode.
                    }
                    // connectEvent is set only after a successful connect; a failed connect is
                    // logged and leaves the listener waiting.
                    connectEvent.Set();
                }
                catch (Exception ex)
                {
                    Logger.LogError($"{typeof(NamedPipeClient)}.{MethodBase.GetCurrentMethod().Name} - exception='{ex.Message}'");
                }
            }
        }
        protected override bool TryReconnect()
        {
            // Once ShuttingDown is set, no reconnect is signalled; the result is true either way.
            if (!isShuttingDown)
            {
                reconnectEvent.Set();
            }

            return true;
        }
    }
}
