/*
 * Sends one HL7 message over a fresh TCP connection with MLLP framing and reports whether the
 * reply contained MSA|AA. Line feeds are removed first, so only carriage returns separate
 * segments.
 */
using MySql.Data.MySqlClient;
using System;
using System.Net;
using System.Net.Sockets;

public class sendMessage
{
    DataLog dl = new DataLog();
    public bool SendHL7(string server, int port, string hl7message)
    {

        hl7message = hl7message.Replace("\n", "");


        dl.strPrefix = "Outgoing";
        dl.GeneralLog("Host:" + server + ", Port:" + port + ", Datetime: " + DateTime.Now.ToString());
        dl.GeneralLog(hl7message + "\r\n");

        try
        {

            string headerV = Convert.ToChar(11).ToString();
            string trailerV = Convert.ToChar(28).ToString() + Convert.ToChar(13).ToString();
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(headerV + hl7message + trailerV);
            // Only one Receive of up to 256 bytes is read, so MSA|AA must arrive within those
            // bytes and within the 5-second timeout; a timeout throws and yields false.
            Byte[] byteDatas = new Byte[256];

            Socket s = ConnectSocket(server, port);
            // Null means the host name resolved to no IPv4 address.
            if (s == null)
            {
                return false;
            }
            s.Send(bytes, bytes.Length, SocketFlags.None);

            GlobalData.DisplayDataReading("sentmessage");
            Int32 bytesReceived = 0;
            s.ReceiveTimeout = 5000;
            bytesReceived = s.Receive(byteDatas, byteDatas.Length, SocketFlags.None);
            string output = System.Text.Encoding.ASCII.GetString(byteDatas, 0, bytesReceived);
            s.Close();
            dl.GeneralLog(output);
            if (output.Contains("MSA|AA"))
            {
                return true;

            }
            else
            {
                return false;
            }
        }
        catch (Exception x)
        {
            dl.GeneralLog(x.Message);
            return false;
        }
    }
    private Socket ConnectSocket(string server, int port)
    {
        Socket s = null;
        IPHostEntry hostEntry = null;
        hostEntry = Dns.GetHostEntry(server);

        foreach (IPAddress address in hostEntry.AddressList)
        {
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                IPEndPoint ipe = new IPEndPoint(address, port);
                Socket tempSocket = new Socket(ipe.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // Connect throws on failure instead of returning, so an unreachable address ends
                // the attempt in SendHL7's catch, and later addresses are not tried.
                tempSocket.Connect(ipe);

                if (tempSocket.Connected)
                {
                    s = tempSocket;
                    break;
                }
            }
        }

        return s;
    }
}
