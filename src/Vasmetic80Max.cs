/*
 * Stores ESR readings that arrive on the shared serial port as fixed-width text lines. The
 * buffered hex is decoded and split on newlines. Each line of exactly 21 characters goes to
 * Insert, which cuts out the lab number and the reading and stores them at once. What is left over
 * is re-encoded as hex and kept for the next chunk.
 */
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DataServer;

public class Vasmetic80Max
{
	public void load()
	{
		Machine=Util.getApp("Machine");
		GlobalData.DisplayData(DateTime.Now + "VALMEMEX-SYNORIO");
		GlobalData.DtrEnable = true;
		GlobalData.OpenPort();
		port = GlobalData.comPort;
		port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
		new DataLog(){strPrefix="Ixreto"}.GeneralLog("Start");
	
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
			msg = msg.Trim()+" "+str1.Trim();
			msg = msg.Trim();
			string[] rec= Util.HexString2Ascii(msg).Split('\n');
			string tm = msg;
			// tm ends up holding whatever follows the last complete line: a shorter line replaces
			// it, a 21-character line clears it, and a longer line leaves it unchanged.
			for(int i=0;i<rec.Length;i++)
			{
				if(rec[i].Length==21)
				{
					Insert(rec[i]);
					tm="";
				}else if(rec[i].Length<21)
				{
					tm = rec[i];
				}
			}
			msg = Util.ConvertToHex(tm);
		}
	}

	public void Insert(string Data)
	{
		try{
			Data=Data.Trim();
			Mac_Observation objM = new Mac_Observation();
			objM.Machine=Machine;
			objM.Param=Machine+"_ESR";
			// The lab number is the text before the first '_', without its first two characters
			// and with '=' and '.' removed. The reading is everything from position 15 on.
			objM.LabNo=Data.Split('_')[0].Substring(2).Trim().Replace("=","").Replace(".","").TrimEnd('_').Trim();
			string reading = Data.Substring(15).Trim();
			objM.Reading=reading.Trim();
			objM.AddRecord();
			objM.Insert();
		}catch(Exception ex)
		{
				new DataLog(){strPrefix="EXceptionInsert"}.GeneralLog(ex.ToString());
				GlobalData.DisplayDataReading(ex.ToString());
		}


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
