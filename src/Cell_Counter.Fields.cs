/*
 * Holds the serial port, receive buffer and parse fields used by the rest of the partial
 * Cell_Counter class, along with SendACK, which writes a single ACK byte (06) to port.
 */
using System.IO.Ports;
using System.Net.Sockets;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.IO;
using System.Net.NetworkInformation;


/// <summary>
/// Machine File
/// </summary>
public partial class Cell_Counter
{

    public Cell_Counter()
    {
       
    }

   
    SerialPort port = new SerialPort();
    string msg = "";
    private string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    string rr = "";
   
    Mac_Observation objObs = new Mac_Observation();
    private void SendACK()
    {
        byte[] myBuffer = Util.HexStringToByteArray("06");
        port.Write(myBuffer, 0, myBuffer.Length);

    }
    
}
