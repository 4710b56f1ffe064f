using System;
using System.IO.Ports;
using System.Text.RegularExpressions;

public class Abacus
{
	SerialPort port = new SerialPort();
	protected string msg = "";
	string Machine = "";
	Mac_Observation objMac = new Mac_Observation();

	public void load()
	{
		Machine = Util.getApp("Machine");
		GlobalData.OpenPort();
		port = GlobalData.comPort;
		port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
	}

	private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
	{
		if (!port.IsOpen)
			return;

		int len = port.BytesToRead;
		byte[] receivedBuf = new byte[len];
		port.Read(receivedBuf, 0, len);
		string indata = Util.ByteArrayToHexString(receivedBuf).Trim();
		GlobalData.DisplayData(indata);
		GlobalData.DisplayDataReading(Util.HexString2Ascii(indata));
		SendACK();
		msg = msg.Trim() + " " + indata.Trim();
		msg = msg.Trim();
		if (!msg.StartsWith("01"))
			msg = "";
		// A trailing 04 in a buffer of 1000 characters or fewer does not end the message, so later
		// chunks keep being appended.
		if (msg.StartsWith("01") && msg.EndsWith("04") && msg.Length > 1000)
		{
			DataLog DL = new DataLog();
			DL.strPrefix = "Log";
			DL.GeneralLog(msg);
			Insert(msg);
		}
	}

	public void Insert(string Data)
	{
		msg = "";
		try
		{
			Data = Util.HexString2Ascii(Data);
			string[] strdataline = Regex.Split(Data, "\n");
			Data = "";
			string LabNo = "";
			string Param = "";
			string Reading = "";
			objMac = new Mac_Observation();
			for (int i = 8; i < 12; i++)
			{
				if (strdataline[i].Contains("Patient ID"))
				{
					// The lab number is the second tab field; if several of these lines match, the
					// last one wins.
					LabNo = strdataline[i].Split('\t')[1].Trim();
					this.objMac.LabNo = LabNo;
				}
			}
			// More than 40 lines selects the long layout (lines 20 to 42, ending before the piece
			// after the last line feed); otherwise lines 21 to 28 are read, with the reading in the
			// third tab field.
			if (strdataline.Length > 40)
			{
				for (int i = 20; i <= 42 && i < strdataline.Length - 1; i++)
				{
					Param = strdataline[i].Split('\t')[0].Trim();
					Reading = strdataline[i].Split('\t')[2].Trim();
					this.objMac.Machine = Machine;
					this.objMac.Param = Machine + "_" + Param.Trim();
					this.objMac.Reading = Reading;
					objMac.AddRecord();
				}
			}
			else
			{
				// The short layout needs at least 29 lines; with fewer, the index throws, the
				// error is logged and nothing is stored.
				for (int i = 21; i < 29; i++)
				{
					Param = strdataline[i].Split('\t')[0].Trim();
					Reading = strdataline[i].Split('\t')[2].Trim();
					this.objMac.Machine = Machine;
					this.objMac.Param = Machine + "_" + Param.Trim();
					this.objMac.Reading = Reading;
					objMac.AddRecord();
				}
			}
			if (this.objMac.dtRecord.Rows.Count > 0)
			{
				objMac.Insert();
			}
		}
		catch (Exception ex)
		{
			DataLog DL = new DataLog();
			DL.GeneralLog(ex.Message);
		}
	}

	private void SendACK()
	{
		byte[] dataToSend = Util.HexStringToByteArray("06");
		port.Write(dataToSend, 0, dataToSend.Length);
	}
}
