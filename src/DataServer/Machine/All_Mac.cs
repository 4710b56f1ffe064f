/*
 * Relays data between a serial port and TCP. Bytes arriving on the shared serial port are
 * converted with Util.ByteArrayToHexString and sent to a remote endpoint, where only a reply
 * containing "MSA|AA" counts as success. A background thread listens on a local endpoint, trims
 * each received message, turns it back into bytes and writes them to the serial port. Call load
 * first: it opens the global port, hooks the handler and starts the listener.
 */
using System;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;


namespace Dataserver.Machine
{
    public class All_Mac
    {
        /// <summary>
        /// Replaced in load by GlobalData.comPort, so both directions use that shared port.
        /// </summary>
        private SerialPort port = new SerialPort();

        public void load()
        {

            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
            // Background, so this endless listener does not keep the process alive.
            new System.Threading.Thread(new System.Threading.ThreadStart(openConnection)) { IsBackground = true }.Start();

        }
        void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The event can still fire after the port closes.
            if (!port.IsOpen) return;
            // Reads only the bytes available now, so a message split across events is forwarded in
            // several pieces.
            int bytes = port.BytesToRead;
            byte[] buffer = new byte[bytes];
            port.Read(buffer, 0, bytes);

            string msg = Util.ByteArrayToHexString(buffer).Trim();

            SendHL7(Util.getApp("Remote_IPAddress"), Util.GetInt(Util.getApp("RemotePort")), msg);
        }

        private bool SendHL7(string server, int port, string hl7message)
        {
            try
            {

                byte[] ASCIIMessage = Encoding.ASCII.GetBytes(hl7message);

                byte[] receiveBuffer = new byte[256];

                Socket g_socket = ConnectSocket(server, port);

                // Null means no resolved address accepted a connection.
                if (g_socket == null) return false;

                g_socket.Send(ASCIIMessage, ASCIIMessage.Length, SocketFlags.None);

                int bytes = 0;
                // A reply slower than 3000 ms throws, and the catch returns false.
                g_socket.ReceiveTimeout=3000;
                // One read of at most 256 bytes, so a longer reply is cut off.
                bytes = g_socket.Receive(receiveBuffer, receiveBuffer.Length, SocketFlags.None);

                string returnMessage = Encoding.ASCII.GetString(receiveBuffer, 0, bytes);

               
                g_socket.Close();
                if (returnMessage.Contains("MSA|AA"))
                {
                    return true;

                }
                return false;
            }
            catch (Exception ex)
            {
                DataLog dl = new DataLog();
                dl.strPrefix = "Exception";
                dl.GeneralLog(ex.Message);
                return false;
            }
        }

        private Socket ConnectSocket(string server, int port)
        {
            Socket g_socket = null;

            IPHostEntry hostEntry = null;

            // Get host related information.
            hostEntry = Dns.GetHostEntry(server);

            // Uses the first resolved address that connects.
            foreach (IPAddress address in hostEntry.AddressList)
            {
                IPEndPoint ipe = new IPEndPoint(address, port);

                Socket tempSocket = new Socket(ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                tempSocket.Connect(ipe);

                if (tempSocket.Connected)
                {
                    g_socket = tempSocket;
                    break;
                }
            }

            return g_socket;
        }

        private void openConnection()
        {
            try
            {
                // A new listener is started for each message and handles a single connection.
                while (true)
                {
                    string Rec_Message = "";
                    IPAddress IP = IPAddress.Parse(Util.getApp("Local_ipAddress"));
                    TcpListener Listener;
                    Listener = new TcpListener(IP, Util.GetInt(Util.getApp("Local_Port")));
                    Listener.Start();
                    // Blocks until a client connects.
                    Socket soc = Listener.AcceptSocket();

                    byte[] b = new byte[5000];

                    int k = soc.Receive(b);
                    // Drops the first byte and the last four, e.g. k = 10 keeps bytes 1 to 5; if k
                    // is 5 or less, nothing is kept.
                    for (int i = 1; i < k-4; i++)
                        Rec_Message += Convert.ToChar(b[i]);
                    writeToPort(Rec_Message);
                    soc.Close();
                    Listener.Stop();
                }

            }
            catch (Exception Exc)
            {
                // Any exception ends the loop, so listening stops after it is logged.
                DataLog dl = new DataLog();
                dl.strPrefix = "Exception";
                dl.GeneralLog(Exc.Message);
            }
        }

        private void writeToPort(String Rec_Message)
        {
            byte[] buf = Util.HexStringToByteArray(Rec_Message);
            port.Write(buf, 0,buf.Length);
        }

        /// <summary>
        /// Khởi tạo đối tượng
        /// </summary>
        public All_Mac() { }
    }

}
