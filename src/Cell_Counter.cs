using System;
using System.IO.Ports;
using System.Linq;
using MySql.Data.MySqlClient;


public partial class Cell_Counter
{
    public void load()
    { 

        Machine = Util.getApp("Machine");
        Insert("");

        // Configure port then open
        GlobalData.OpenPort();

        // Open our Com Port handler
        port = GlobalData.comPort;
        // The handler runs on a serial-port worker thread, not the UI thread.
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

    }

    //////incoming
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        
        // Collect the bytes that are sent from the port 
        int numBytes = port.BytesToRead;
        // BytesToRead is read once, so bytes arriving after this point wait for the next event.
        byte[] bufBytes = new byte[numBytes];
        port.Read(bufBytes, 0, numBytes);

        // Convert bytes into HEX values
        string msgHexData = Util.ByteArrayToHexString(bufBytes).Trim();

        // Display on the hex console and the reading console
        GlobalData.DisplayData(msgHexData);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(msgHexData));
       
        //Send Acknowledge
        SendACK();
       
        // Store the incoming data as a string
        msg = msg.Trim() + " " + msgHexData.Trim();

        // Lets trim any spaces
        msg = msg.Trim();    

        // We're sometimes receiving bad data so we'll just start over. 
        if (!msg.StartsWith("02"))
        {
            // Any accumulated text not beginning with 02 is dropped, so a chunk arriving mid-frame
            // discards everything until a new start byte.
            msg = "";
        }

        // A frame is complete only once the accumulated hex text both starts with the start byte
        // 02 and ends with 04; since bytes arrive in arbitrary chunks, a frame split across
        // several events is joined here first.
        if (msg.StartsWith("02") && msg.EndsWith("04"))
        {
            //Insert into DB
            Insert(msg);

            // Reset msg variable
            msg = "";
        }

    }

}
