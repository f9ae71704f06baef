/*
 * Keeps a TCP connection on port 23 to one named target, sends CRLF-terminated ASCII commands, and
 * answers keep-alive messages. Connect starts an asynchronous connect whose status changes all
 * arrive in ClientSocketStatusChange. That handler schedules a reconnect, logs a user disconnect,
 * or, once connected, waits for one incoming message and replies to "ALIVE" with two carriage
 * returns. The disconnectInitiated flag, set by Disconnect and cleared by Connect, is what tells
 * the handler whether a drop was requested.
 */
using Crestron.SimplSharp;                         	// For Basic SIMPL# Classes
using Crestron.SimplSharp.CrestronSockets;
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Crestron.PeldevioAPI
{
    public enum LPEC_RESULT_CODES
    {
        LPEC_CLIENT_SUCCESS = 0,
        LPEC_CLIENT_CONNECT_ERROR = -1
    }

    public class LpecClient
    {
        private TCPClient client;
        /// <summary>
        /// Also serves as the receive buffer size passed to TCPClient and as the character limit
        /// that Send enforces.
        /// </summary>
        private static int bufferSize = 256;
        private readonly byte[] CRCR = new byte[] { 0x0D, 0x0D };    // Acknowledgement
        private readonly byte[] CRLF = new byte[] { 0x0D, 0x0A };    // Carriage return line feed - added to the end of each add command
        private readonly string targetName;

        private bool disconnectInitiated = false;

        private Log log;

        /// <summary>
        /// Counts reconnects scheduled by the status handler; after five, later unexpected drops
        /// are only logged.
        /// </summary>
        private int reconnectAttempt = 0;
        private const int maxReconnectAttempts = 5;

        public void EnableLogging()
        {
            this.log = new Log("LpecClient");
        }

        /// <summary>
        /// The socket is created here but not opened; Connect must be called before Send will
        /// transmit anything.
        /// </summary>
        public LpecClient(string targetName, string ipAddress)
        {
            this.targetName = targetName;
            this.client = new TCPClient(ipAddress, 23, LpecClient.bufferSize);
            this.client.SocketSendOrReceiveTimeOutInMs = 5000;
        }

        public void Connect()
        {
            // Cleared so that a drop after this connect is retried, even after an earlier
            // Disconnect.
            this.disconnectInitiated = false;
            try
            {
                this.client.ConnectToServerAsync(this.ClientSocketStatusChange);
            }
            catch (Exception e)
            {
                this.log?.Print("ERROR: failed to estabilish LPEC connection: " + e.ToString());
            }
        }

        /// <summary>
        /// The flag is set before disconnecting so that the status change this causes is treated as
        /// user-initiated and does not start a reconnect.
        /// </summary>
        public void Disconnect()
        {
            this.disconnectInitiated = true;
            this.client.DisconnectFromServer();
        }

        private void ClientSocketStatusChange(TCPClient tcpClient)
        {
            if (tcpClient.ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED && this.disconnectInitiated == false)
            {
                if (this.reconnectAttempt < maxReconnectAttempts)
                {
                    this.reconnectAttempt++;
                    this.log?.Print("Warning: Unexpected disconnect of LPEC connection to <" + this.targetName + ">. Attempting to reconnect...");
                    // The retry runs on a pool thread after a 5 second delay so that the socket's
                    // callback thread is not blocked. The 60 s timeout set afterwards is put back
                    // to 5 s once the connection reports connected.
                    Task.Run(() => {
                        Thread.Sleep(TimeSpan.FromSeconds(5));
                        this.Connect();
                        this.client.SocketSendOrReceiveTimeOutInMs = 60000;
                    });
                    
                }
                else
                    this.log?.Print("Error: Unexpected disconnect of LPEC connection to <" + this.targetName + ">. Max reconnect attempts reached, restart module");
                
            }
            else if (tcpClient.ClientStatus != SocketStatus.SOCKET_STATUS_CONNECTED && this.disconnectInitiated == true)
                this.log?.Print("LPEC connection to <" + this.targetName + "> disconnected. Initiated by user");
            else
            {
                this.log?.Print("Socket status of LPEC connection to <" + this.targetName + "> changed: " + tcpClient.ClientStatus.ToString());
                this.client.SocketSendOrReceiveTimeOutInMs = 5000;

                // Polls until data arrives, reads it once, answers if it starts with "ALIVE", then
                // leaves the loop. A drop before any data arrives also ends the loop.
                while (this.client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
                {
                    if (this.client.DataAvailable == true)
                    {
                        int receivedBytes = this.client.ReceiveData();
                        string response = Encoding.ASCII.GetString(this.client.IncomingDataBuffer, 0, receivedBytes);
                        if (response.StartsWith("ALIVE"))
                        {
                            this.log?.Print("Received alive response to LPEC connection: " + response);

                            this.client.SendData(this.CRCR, 2);
                        }
                        else
                            this.log?.Print("Received something other than an alive message: " + response);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Messages over 256 characters are refused. Otherwise CRLF is appended and the message is
        /// sent only while connected, and the outcome is logged rather than returned.
        /// </summary>
        public void Send(string message)
        {
            if (message.Length > LpecClient.bufferSize)
            {
                this.log?.Print("Maximum string length for LPEC commands exceeded. Ignoring send request");
                return;
            }

            if (this.client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                this.log?.Print("Sending LPEC message to <" + targetName + ">...");
                byte[] messageBytes = this.Combine(Encoding.ASCII.GetBytes(message), CRLF);
                SocketErrorCodes sendResult = this.client.SendData(messageBytes, messageBytes.Length);
                if (sendResult == SocketErrorCodes.SOCKET_OK)
                    this.log?.Print("LPEC message successfully sent to <" + targetName + ">: " + message);
                else
                    this.log?.Print("Error sending LPEC message to <" + targetName + ">. Socket error code: " + sendResult.ToString());
            }
            else
                this.log?.Print("ERROR: Attempted to send LPEC command whilst client is not connect. Client status: " + this.client.ClientStatus.ToString());
        }

        public bool Connected()
        {
            return this.client.ClientStatus == SocketStatus.SOCKET_STATUS_CONNECTED;
        }

        private byte[] Combine(params byte[][] arrays)
        {
            byte[] rv = new byte[arrays.Sum(a => a.Length)];
            int offset = 0;
            foreach (byte[] array in arrays)
            {
                System.Buffer.BlockCopy(array, 0, rv, offset, array.Length);
                offset += array.Length;
            }
            return rv;
        }
    }
}
