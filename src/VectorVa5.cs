using DataServer;
using System;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class VectorVa5
{

	public void load()
	{
		Machine=Util.getApp("Machine");
		GlobalData.OpenPort();
		port = GlobalData.comPort;
		port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
	}


	private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
	{
		if (!port.IsOpen)
			return;
		int x = port.BytesToRead;
		byte[] m = new byte[x];
		port.Read(m, 0, x);
		string str1 = Util.ByteArrayToHexString(m).Trim();
		GlobalData.DisplayData(str1);
		GlobalData.DisplayDataReading(Util.HexString2Ascii(str1));
		SendACK();
		msg = msg.Trim() + " " + str1.Trim();
		msg = msg.Trim();
		if (!msg.StartsWith("01"))
				msg = "";

		if (msg.StartsWith("01") && msg.EndsWith("04")) {
			Insert(msg);
		}
	}

	public void Insert(string Data)
	{
		msg = "";

		try{
			Data = Data.Replace("05","").Replace("02","").Replace("03","").Replace("04","").Replace("0A","").Trim();
			Data = Util.HexString2Ascii(Data);
			string[] Records = Data.Split('\r');
			string labno = "";
			string param = "";
			string reading = "";

			labno = Records[9].Replace("Sample ID:","").Trim();
			Mac_Observation objM = new Mac_Observation();

			int i=19;
			while(i<44)
			{
				reading = "";
				// A line with no third tab field, or a line beyond the end of the report, leaves
				// reading empty and is skipped. The first field is the test name.
				try{
					param = Records[i].Split('\t')[0].Trim();
					reading = Records[i].Split('\t')[2].Trim();
				}catch(Exception){}
				if(reading!="")
				{
					objM.LabNo=labno;
					objM.Machine=Machine;
					objM.Param=Machine+"_"+param;
					objM.Suffix="";
					objM.Reading=reading;
					objM.AddRecord();
				}
				i=i+1;
			}

			//Upload Final records
			if(objM.dtRecord.Rows.Count>0)
			{
				objM.Insert();
			}
		}catch (Exception ex) {
			DataLog dl = new DataLog();
			dl.strPrefix = "Exception";
			dl.GeneralLog(ex.Message);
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
}
