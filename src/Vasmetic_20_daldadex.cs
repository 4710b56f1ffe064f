/*
 * Turns each chunk read from the shared serial port into text and splits it on carriage returns.
 * Every line that contains '=' is stored at once as an A1c result for the configured machine, and
 * no text is carried over between chunks.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Runtime.InteropServices;
using DataServer;
using System.Drawing.Drawing2D;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Linq;

public class Vasmetic_20_daldadex
{
	public void load()
	{
		Machine=Util.getApp("Machine");
		GlobalData.DtrEnable = true;
		GlobalData.OpenPort();
		port = GlobalData.comPort;
		port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
		new DataLog(){strPrefix="hex"}.GeneralLog("Start");
	}


	private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
	{
		if (port.IsOpen)
		{
			int x = port.BytesToRead;
			byte[] m = new byte[x];
			port.Read(m, 0, x);
			string str1 = Util.ByteArrayToHexString(m).Trim();
			GlobalData.DisplayData(str1);
			GlobalData.DisplayDataReading(Util.HexString2Ascii(str1));
			// The buffer is parsed on every chunk and then cleared for the next one.
			msg += str1;
			Insert(msg);
			msg = "";
		}
	}

	public string Insert(string Data)
	{
		Data = Util.HexString2Ascii(Data);
		string[] Records = Data.Split('\r');
		for(int i=0;i<Records.Length;i++)
		{
			if(Records[i].Contains("="))
			{

				Mac_Observation objM = new Mac_Observation();
				objM.Machine=Machine;
				objM.Param="A1c";
				// The lab number is the 13 characters from position 5, with '_' and spaces
				// removed, and the reading starts at position 19. A line with '=' that is too
				// short for these positions throws, and nothing here catches that exception.
				objM.LabNo=Records[i].Substring(5,13).Replace("_","").Replace(" ","").Trim();
				objM.Reading=Records[i].Substring(19).Trim();
				objM.AddRecord();
				objM.Insert();
			}

		}
		// The decoded text is returned, but the receive handler ignores it.
		return Data;
	}


	private void SendACK()
	{
		byte[] Data = Util.HexStringToByteArray("06");
		port.Write(Data, 0, Data.Length);
	}

	SerialPort port = new SerialPort();
	string msg = "";
	string Machine = "";
	Mac_Observation objmac = new Mac_Observation();

}
