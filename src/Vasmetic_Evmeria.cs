/*
 * Stores A1c results that arrive on the shared serial port as fixed-width lines. The buffered hex
 * is decoded and split on carriage returns. Each 24-character line, and each line containing DATE,
 * goes to Insert, which logs it, cuts out the lab number and reading, and stores one record
 * stamped with the current time. The last shorter piece is re-encoded as hex and kept for the next
 * chunk.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using DataServer;
using System.Drawing.Drawing2D;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Linq;

public class Vasmetic_Evmeria
{
	public void load()
	{
		Machine=Util.getApp("Machine");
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
			string[] rec= Util.HexString2Ascii(msg).Split('\r');
			string tm = msg;
			for(int i=0;i<rec.Length;i++)
			{
				if(rec[i].Length==24)
				{
					Insert(rec[i]);
					tm="";
				}else if(rec[i].Length<24)
				{
					tm = rec[i];
				}if(rec[i].Contains("DATE")){
					Insert(rec[i]);
				}
			}
			msg = Util.ConvertToHex(tm);
		}
	}

	public void Insert(string Data)
	{
		DataLog dl = new DataLog(){strPrefix="vesmatic60"};
		dl.GeneralLog(Data.ToString());
		try{
			Mac_Observation objM = new Mac_Observation();
			objM.Machine=Machine;
			objM.Param=Machine+"_A1c";
			// The lab number is characters 5 to 17 with '=', '.' and '-' removed, and the reading
			// starts at position 20. A line too short for this throws, and the error is logged and
			// shown below.
			objM.LabNo=Data.Substring(5,13).Replace("=","").Replace(".","").Replace("-","").Trim();
			objM.Reading=Data.Substring(20).Trim();
			// The entry time is 14 digits, running from the year down to the second.
			objM.dtentry=DateTime.Now.ToString("yyyyMMddHHmmss");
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
