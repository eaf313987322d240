/*
 * Checks CyriBex named pipes and the JSON payload format without the device table. The exchange
 * test connects a server and a client on a unique pipe name. It sends a command one way and a
 * status back, then expects the server to see the client close. The payload test checks how a
 * payload splits into a class name and its JSON, including malformed input.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CyriBex;
using INT127Pipes;
using Xunit;

namespace DockUtilityTest
{
    /// <summary>
    /// CyriBex's named pipes and the JSON messages that cross them.
    /// </summary>
    public class PipeTest
    {
        [Fact]
        public void ServerAndClientExchangeMessagesAndTheServerSeesTheClientClose()
        {
            // A fresh GUID suffix keeps this pipe apart from the service's pipe and from any other
            // run.
            string pipeName = "DockUtilityTest" + Guid.NewGuid().ToString("N");
            var server = new NamedPipeServer(pipeName);
            var client = new NamedPipeClient(pipeName);
            var received = new List<string>();
            var serverConnection = new List<bool>();
            bool clientConnected = false;
            // Both sides append to one list, so the order asserted later is the order in which
            // messages crossed the pipe.
            server.PayloadReceived += (sender, e) => { lock (received) received.Add(((PayloadEventArgs)e).Payload); };
            server.ConnectionChanged += (sender, e) => { lock (serverConnection) serverConnection.Add(((ConnectionEventArgs)e).IsConnected); };
            client.PayloadReceived += (sender, e) => { lock (received) received.Add(((PayloadEventArgs)e).Payload); };
            client.ConnectionChanged += (sender, e) => clientConnected |= ((ConnectionEventArgs)e).IsConnected;
            try
            {
                DeviceTableTest.WaitFor(() => clientConnected && serverConnection.Contains(true), "the connection");
                string command = new INT127Command(INT127Command.ServiceCommand.QueryStatus).ToJson();
                string status = new INT127Status().ToJson();

                Assert.True(client.SendMessage(command));
                // Each send waits for its message to arrive before the next send starts, which
                // fixes the order in received.
                DeviceTableTest.WaitFor(() => received.Count == 1, "the command");
                Assert.True(server.SendMessage(status));
                DeviceTableTest.WaitFor(() => received.Count == 2, "the status");
                // The pause gives any extra message time to arrive, so the equality check also
                // shows that nothing else was sent.
                Thread.Sleep(200);
                Assert.Equal(new[] { command, status }, received);

                client.Terminate();
                DeviceTableTest.WaitFor(() => serverConnection.Contains(false), "the close");
            }
            finally
            {
                // Terminate and Stop run again in finally, so a failed assertion still closes both
                // ends.
                client.Terminate();
                server.Stop();
            }
        }

        [Fact]
        public void PayloadNamesItsClassAndCarriesItsJson()
        {
            string json = string.Empty;
            string className = JsonPayload.JsonClassFromPayload(new INT127Command(INT127Command.ServiceCommand.EnablePassThru, 1).ToJson(), ref json);

            Assert.Equal("INT127Command", className);
            INT127Command command = INT127Command.CreateInstance(json);
            Assert.Equal(INT127Command.ServiceCommand.EnablePassThru, command.Command);
            Assert.Equal(1, command.Setting);

            string withEquals = string.Empty;
            // The class name ends at the first '=', so an '=' inside the JSON stays part of the
            // JSON.
            Assert.Equal("INT127Status", JsonPayload.JsonClassFromPayload("INT127Status={\"CurrentMac\":\"a=b\"}", ref withEquals));
            Assert.Equal("{\"CurrentMac\":\"a=b\"}", withEquals);

            string none = string.Empty;
            // A payload without '=' yields a null class and leaves json empty. JSON that does not
            // parse gives a command of Unknown.
            Assert.Null(JsonPayload.JsonClassFromPayload("INT127Command", ref none));
            Assert.Empty(none);
            Assert.Equal(INT127Command.ServiceCommand.Unknown, INT127Command.CreateInstance("{not json").Command);
        }
    }
}
