/*
 * Reads results from an instrument on the shared serial port. Every chunk is acknowledged, and its
 * hex text is collected into msg from a leading 05 until the buffer ends with 04. The finished
 * message has its framing bytes removed and is turned back into text and split into lines. Order
 * lines set the lab number, each result line adds one reading to a Mac_Observation batch, and the
 * batch is stored with one Insert call. load must run first, since it opens the port and hooks the
 * handler.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DataServer;
using System.Drawing.Drawing2D;
using System.Data.SqlClient;
using System.Data.OleDb;

public class Vasmetic80
{
	public void load()
	{
		Machine=Util.getApp("Machine");
		GlobalData.DtrEnable = true;
		GlobalData.OpenPort();
		port = GlobalData.comPort;
		port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
	}


	private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
	{
		try
		{
			if (!port.IsOpen)
				return;
			// Only the bytes buffered now are read, and a message can span several events, so each
			// piece is appended to msg with a space between.
			int x = port.BytesToRead;
			byte[] m = new byte[x];
			port.Read(m, 0, x);
			string str1 = Util.ByteArrayToHexString(m).Trim();
			GlobalData.DisplayData(str1);
			GlobalData.DisplayDataReading(Util.HexString2Ascii(str1));
			SendACK();
			msg = msg.Trim() + " " + str1.Trim();
			msg = msg.Trim();
			// A buffer that does not begin with 05 is dropped, so stray bytes ahead of a message
			// never accumulate.
			if (!msg.StartsWith("05"))
					msg = "";

			if (msg.StartsWith("05") && msg.EndsWith("04")) {
				Insert(msg);
			}
		} catch (Exception ex) {
			DataLog dt = new DataLog();
			dt.strPrefix = "Exception";
			dt.GeneralLog(ex.Message);
		}
	}

	public void Insert(string Data)
	{
		// The shared buffer is cleared before parsing, so the next message starts empty even if
		// parsing throws.
		msg = "";

		try{
			Data = Data.Replace("05","").Replace("02","").Replace("03","").Replace("04","").Trim();
			Data = Util.HexString2Ascii(Data);

			string[] Records = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
			string labno = "";
			string param = "";
			string reading = "";
			int i = Records.Length;

			Mac_Observation objM = new Mac_Observation();
			for (int x = 0; x < i; x++) {
				string str = Records[x].Split('|')[0].ToString();
				// Record lines keep their leading frame number, so an order line reads e.g. "3O"
				// and a result line "4R", whatever the frame number.
				if (str.Length == 2 && char.IsDigit(str[0]) && str[1] == 'O') {
					labno = Records[x].Split('|')[2].ToString();
					objM.LabNo=labno;
				}

				// Each result line, whatever its frame number, fills the fields of objM and is
				// added as its own record.
				if (str.Length == 2 && char.IsDigit(str[0]) && str[1] == 'R') {
					// The third field, split on '^', gives the test name as its fifth component;
					// for example, field "^^^^GLU" on machine M gives param "M_GLU".
					param = Machine+"_"+Records[x].Split('|')[2].ToString().Split('^')[4].ToString();
					reading = Records[x].Split('|')[3].ToString();

					objM.Machine=Machine;
					objM.Param=param;
					objM.Suffix="";
					objM.Reading=reading;
					// LabNo is set only by an order line, so each result is added under the most
					// recent lab number seen in the message.
					if (objM.LabNo!="")
						objM.AddRecord();
				}
			}

			//Upload Final records
			if(objM.dtRecord.Rows.Count>0)
			{
				objM.Insert();
			}
		} catch (Exception ex) {
			DataLog dl= new DataLog();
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
	Mac_Observation objmac = new Mac_Observation();

}
