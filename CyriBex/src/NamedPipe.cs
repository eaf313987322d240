/*
 * Base for a duplex named pipe endpoint that runs a listener thread and a reader thread,
 * coordinated by wait handles. The constructor starts the listener, whose subclass Listener calls
 * InitReader to start the reader, opens the stream and reports connection. Connected then sets
 * readEvent, so the reader pulls bytes and raises PayloadReceived for each complete message.
 * Termination sets the manual-reset terminateEvent that both threads wait on, joins them and
 * disposes the shared pipeStream. Subclasses supply TryReconnect, which the reader calls when the
 * peer goes away.
 */
using System;
using System.Text;
using System.IO.Pipes;
using System.Threading;
using IxneFenLib;
using System.Reflection;

namespace CyriBex
{
    // class that represents payload
    public class PayloadEventArgs : EventArgs 
    {
        public string Payload { get; set; }       
    }
    //  class that represents connection
    public class ConnectionEventArgs : EventArgs 
    {
        public bool IsConnected { get; set; }       
    }


    public abstract class NamedPipe
    {
        /// <summary>
        /// Handlers receive a PayloadEventArgs or a ConnectionEventArgs typed as EventArgs and cast
        /// it to read Payload or IsConnected. The events are raised on the reader or listener
        /// thread, not on the caller's thread.
        /// </summary>
        public EventHandler PayloadReceived;
        public EventHandler ConnectionChanged;

        protected PipeStream pipeStream;
        protected Thread readerThread;
        protected bool isShuttingDown = false;
        protected Thread listenerThread;

        /// <summary>
        /// A single read fills at most 2048 bytes, and the server also uses this value for the
        /// pipe's in and out buffer sizes.
        /// </summary>
        static protected int cbMaxBuffer = 2048;
        protected byte[] data = new byte[cbMaxBuffer]; // buffer for read operations    

        /// <summary>
        /// Auto-reset, so each Set releases one read session: the reader wakes once, reads until
        /// the stream is gone or disconnected, then waits again.
        /// </summary>
        protected EventWaitHandle readEvent = new EventWaitHandle(false, EventResetMode.AutoReset); // event for read operations
        /// <summary>
        /// Manual reset so the listener and the reader, which both wait on it, each wake;
        /// TerminateThread resets it only after both threads have been joined.
        /// </summary>
        protected EventWaitHandle terminateEvent = new EventWaitHandle(false, EventResetMode.ManualReset); // event for terminating pipe
        /// <summary>
        /// The client sets reconnectEvent through TryReconnect, and a completed connect sets
        /// connectEvent; the subclass listeners wait on both alongside terminateEvent.
        /// </summary>
        protected EventWaitHandle reconnectEvent = new EventWaitHandle(false, EventResetMode.AutoReset); // event for reconnecting pipe
        protected EventWaitHandle connectEvent = new EventWaitHandle(false, EventResetMode.AutoReset); // event for connected pipe       
        protected string className = string.Empty;
        protected string PipeName = string.Empty;

        protected abstract bool TryReconnect();
     

        // overriden base class
        protected abstract void Listener();
  
        /// <summary>
        /// The listener thread starts here, before any derived constructor body runs, so Listener
        /// must not depend on anything a derived constructor sets.
        /// </summary>
        public NamedPipe(string _PipeName, string _className)
        {
            PipeName = _PipeName;
            className = _className;
            listenerThread = new Thread(ListenerThread);
            listenerThread.IsBackground = true;
            listenerThread.Start();
        }

        /// <summary>
        /// Only true is accepted, so once shutting down, setting false has no effect, and the
        /// client's TryReconnect stops signalling reconnects.
        /// </summary>
        public bool ShuttingDown { get { return isShuttingDown; } set { if (value) isShuttingDown = value; } }

        //000000000000000000000000000000000000000000000000000000000

        // init reader
        protected void InitReader() 
        {
            // Any previous stream and reader are torn down first, so pipeStream is null when the
            // new reader starts and the subclass then assigns a fresh stream.
            ClosePipe();

            // kill background thread
            KillReaderThread();

            ReleasePipe();

            readerThread = new Thread(ReadPipeThread);
            readerThread.IsBackground = true;
            readerThread.Start();
        }

        // kill reader thread
        protected void KillReaderThread() 
        {
            if (readerThread != null)
            {
                if (readerThread.IsAlive)
                {
                    // Interrupt makes a blocked WaitAny or WaitOne in ReadPipe throw
                    // ThreadInterruptedException; both catch paths there end the loop, so Join
                    // returns.
                    readerThread.Interrupt();
                    readerThread.Join();
                }
                readerThread = null;
            }
        }

      
        // kill listener
        protected void KillListenerThread()
        {
            if (listenerThread != null)
            {
                if (listenerThread.IsAlive)
                {
                    // Joined without Interrupt, so the listener must leave its loop by itself,
                    // which it does once terminateEvent is set.
                    listenerThread.Join();
                }
                listenerThread = null;
            }
        }
     
        //000000000000000000000000000000000000000000000000000000000

        protected void TerminateThread() 
        {
            ClosePipe();
            // Set after closing the stream so both waiting threads wake to a closed pipe.
            terminateEvent.Set();
            KillListenerThread();

            // kill background thread
            KillReaderThread();
          
            ReleasePipe();
            // Reset so that a later listener or reader does not see a stale terminate signal.
            terminateEvent.Reset();
        }

        // low level termination
        public void Terminate() 
        {
            // Teardown runs on its own thread so that the listener and reader can call Terminate;
            // TerminateThread joins both, which it could not do from one of them.
            var thread = new Thread(TerminateThread);
            thread.IsBackground = true;
            thread.Start();
        }

        //000000000000000000000000000000000000000000000000000000000
        // read method and thread

        // read pipe
        protected void ReadPipe() 
        {
            string payload = string.Empty;
            bool exitLoop = false;
            int iTest = -1;
            // WaitAny returns the lowest signalled index, so a terminate takes priority over a
            // read signalled at the same time.
            var waitEvents = new WaitHandle[] { terminateEvent, readEvent };
            bool isReadMsgCompleted = false;
            do 
            {
                try
                {
                    iTest = WaitHandle.WaitAny(waitEvents);
                    switch (iTest)
                    {
                        case 0: // EVENT_TERMINATE
                            Terminate();
                            exitLoop = true;
                            break;
                        case 1: // EVENT_READ                        
                            // Reads repeat while the stream stays connected; leaving this loop
                            // returns to WaitAny until the next readEvent.
                            do
                            {                       
                                // A null stream ends this read session without ending the thread,
                                // and the next readEvent tries again.
                                if (pipeStream == null)
                                {
                                    Logger.LogError($"{className}.{MethodBase.GetCurrentMethod().Name} : pipe is NULL");
                                    break;
                                }
                                int cbBytes = 0;
                                try 
                                {
                                    // BeginRead followed by a wait on its handle and then EndRead
                                    // acts as a blocking read whose wait Interrupt can break;
                                    // ReadCallback does nothing.
                                    IAsyncResult result = pipeStream.BeginRead(data, 0, cbMaxBuffer, ReadCallback, this);
                                    result.AsyncWaitHandle.WaitOne();
                                    cbBytes = pipeStream.EndRead(result);
                                    // A message longer than the buffer takes several reads; a pipe that reads
                                    // bytes marks no end of message.
                                    isReadMsgCompleted = (pipeStream.ReadMode != PipeTransmissionMode.Message) || pipeStream.IsMessageComplete;
                                }
                                catch (Exception ex)
                                {
                                    // A failed or interrupted read reports a disconnect, asks the
                                    // subclass to reconnect and ends the reader thread.
                                    Logger.LogError($"{className}.{MethodBase.GetCurrentMethod().Name}(ReadPipe) : Exception='{ex.Message}'\n{ex.StackTrace}");  
                                    Disconnected();
                                    TryReconnect();
                                    exitLoop = true;
                                    break;
                                }

                                if (pipeStream != null)
                                {
                                    if (cbBytes != 0)
                                    {
                                        // Bytes arrive as UTF-16 and are narrowed to ASCII, so
                                        // "hi" sent as 68 00 69 00 appends "hi"; characters
                                        // outside ASCII become '?'.
                                        payload += Encoding.ASCII.GetString(Encoding.Convert(Encoding.Unicode, Encoding.ASCII, data, 0, cbBytes));

                                        // In message mode with the 2048-byte buffer, a 5000-byte
                                        // message arrives as reads of 2048, 2048 and 904 bytes,
                                        // which collect in payload and are passed on once after
                                        // the last read; in byte mode every read is passed on by
                                        // itself.
                                        if (isReadMsgCompleted)
                                        {
                                            ProcessPayload(payload);
                                            payload = string.Empty;
                                        }

                                        for (int i = 0; i < cbBytes; i++) // ensure buffer has been nulled
                                        {
                                            data[i] = 0;
                                        }
                                    }
                                    else
                                    {
                                        // A 0-byte read means the peer closed the pipe (Mono keeps IsConnected true then).
                                        Disconnected();
                                        if (!TryReconnect())
                                        {
                                            Logger.LogWarn($"{className}.{MethodBase.GetCurrentMethod().Name} : TryReconnect failed");
                                        }
                                        // Leaving the outer loop ends ReadPipe and, with it, the
                                        // reader thread.
                                        exitLoop = true;
                                        break;
                                    }
                                }
                            } while ((pipeStream != null) && (pipeStream.IsConnected));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Any other failure, including an interrupt during WaitAny or an exception
                    // from a Disconnected handler, ends the reader thread.
                    Logger.LogError($"{className}.{MethodBase.GetCurrentMethod().Name} : Exception='{ex.Message}'\n{ex.StackTrace}");
                    exitLoop = true;
                }
            } while (!exitLoop);
        }
        /// <summary>
        /// Thread entry point used by InitReader.
        /// </summary>
        protected void ReadPipeThread() 
        {
            ReadPipe();
        }

        // process a complete line of payload 
        protected void ProcessPayload(string payload) 
        {
            // Empty text is logged and not raised, so handlers only ever receive non-empty
            // payloads.
            if (!string.IsNullOrEmpty(payload))
            {
                try
                {
                    OnPayloadReceived(payload);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"{className}.{MethodBase.GetCurrentMethod().Name} : exception: {ex.Message}\n{ex.StackTrace.ToString()}");
                }
            }
            else
            {
                Logger.LogError($"{className}.{MethodBase.GetCurrentMethod().Name} : payload is null");
            }
        }        

        // write message to pipe
        public bool SendMessage(string payload)
        {
            bool retVal = false;
            // When the stream is missing or not connected, the method returns false without
            // writing or logging.
            if ((pipeStream != null) && (pipeStream.IsConnected))
            {               
                // The text is encoded to UTF-8, converted from Encoding.Default to UTF-16 and
                // written as one block, so "hi" becomes the four bytes 68 00 69 00; ReadPipe
                // narrows UTF-16 back to ASCII.
                byte[] data = Encoding.Convert(Encoding.Default, Encoding.Unicode, Encoding.UTF8.GetBytes(payload));
                try {
                    pipeStream.Write(data, 0, data.Length);
                    try
                    {
                        // Where supported, this blocks until the other end has read every written
                        // byte.
                        pipeStream.WaitForPipeDrain();
                    }
                    catch (PlatformNotSupportedException)
                    {
                        // Mono cannot wait for the reader; the message was written whole.
                    }
                    retVal = true;
                }
                catch (Exception ex)
                {
                    Logger.LogError($"{className}.{MethodBase.GetCurrentMethod().Name} : exception='{ex.Message}'\n{ex.StackTrace}");
                }
             
            }
            return retVal;
        }

        // completion callback for asynchronous reads
        void ReadCallback(IAsyncResult result)
        {
        }

        // fire payload event
        virtual protected void OnPayloadReceived(string payload)
        {
            try
            {
                var args = new PayloadEventArgs();
                args.Payload = payload;
                // Handler exceptions are logged here, so one failing subscriber does not end the
                // reader loop.
                PayloadReceived?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                Logger.LogError($"{className}.{MethodBase.GetCurrentMethod().Name} : Exception={ex.Message}\n{ex.StackTrace.ToString()}");
            }
        }
     
        // fire connected event
        protected void Connected()
        {
            // readEvent is set before the event is raised, so reading starts even if a handler
            // throws.
            readEvent.Set(); // trigger an initial read           
            try
            {
                var args = new ConnectionEventArgs();
                args.IsConnected = true;
                ConnectionChanged?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                Logger.LogError($"{className}.{MethodBase.GetCurrentMethod().Name} : Exception={ex.Message}\n{ex.StackTrace.ToString()}");
            }
        }

        // close pipe
        protected void ClosePipe() 
        {
            if (pipeStream != null)
            {
                // The stream is closed but not nulled; ReleasePipe disposes and nulls it later, so
                // code running in between sees a closed, non-null stream.
                pipeStream.Close();            
            }
        }

        // release pipe
        protected void ReleasePipe() 
        {
            if (pipeStream != null) 
            {
                pipeStream.Dispose();
                pipeStream = null;
            }
        }

        // do connection dropping stuff
        protected void Disconnected() 
        {
            var args = new ConnectionEventArgs();
            args.IsConnected = false;
            // Unlike Connected and OnPayloadReceived, handler exceptions are not caught here and
            // reach the reader or client listener loop, whose catch blocks end that loop.
            ConnectionChanged?.Invoke(this, args);
        }                 
 
        //000000000000000000000000000000000000000000000000000000000
        // thread runner methods

        // runs listener

        protected void ListenerThread() 
        {
            // Thread entry for the constructor's listener thread; it runs the subclass Listener to
            // its end.
            Listener();
        }

    }
}
