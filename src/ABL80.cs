/*
 * Collects serial data, acknowledges every chunk with a 06 byte and rebuilds one hex message that
 * must begin with 05. When the message also ends with 04, Insert turns it back into text and
 * splits it at CRLF. It stores one sample type per O line and one reading per R line under the lab
 * number from the second line, all in a single batch.
 */
using System;
using System.IO.Ports;
using System.Data;
using System.Text.RegularExpressions;

public class ABL80
{
	SerialPort port = new SerialPort();
	string msg = "";
	DataTable dtRef = null;
	string Machine = "";

	public void load()
	{
		Machine = Util.getApp("Machine");
		GlobalData.OpenPort();
		port = GlobalData.comPort;
		// The handler is attached to the port opened by GlobalData, so load must run before any
		// data can be read.
		port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
	}

	private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
	{
		if (port.IsOpen)
		{
			// A chunk holds only the bytes buffered at that moment, so one message usually spans
			// several events and is rebuilt below, joined by spaces.
			int len = port.BytesToRead;
			byte[] receivedBuf = new byte[len];
			port.Read(receivedBuf, 0, len);
			string indata = Util.ByteArrayToHexString(receivedBuf).Trim();
			GlobalData.DisplayData(indata);
			GlobalData.DisplayDataReading(Util.HexString2Ascii(indata));

			SendACK();
			msg = msg.Trim() + " " + indata.Trim();
			msg = msg.Trim();
			if (!msg.StartsWith("05"))
			{
				msg = "";
			}
			if (msg.StartsWith("05") && msg.EndsWith("04"))
			{
				Insert(msg);
			}
		}
	}

	public void Insert(string Data)
	{
		msg = "";
		try
		{
			Data = Data.Replace("03", " ");
			Data = Util.HexString2Ascii(Data);
			string Param = "";
			string Reading = "";
			string[] strdataline = Regex.Split(Data, "\r\n");
			string LabNo = strdataline[1].Split('|')[3].Split('\r')[0].Trim();
			Mac_Observation objMac = new Mac_Observation();
			for (int i = 1; i <= strdataline.Length - 1; i++)
			{
				if (strdataline[i].Length > 3)
					if (strdataline[i].Substring(2).StartsWith("O|"))
					{
						string SampleType = strdataline[i].Split('|')[15].Replace("^", "").Trim();
						objMac.LabNo = LabNo;
						objMac.Param = Machine + "_sampletype";
						objMac.Machine = Machine;
						objMac.Reading = SampleType.Replace("?", "").Trim();
						objMac.AddRecord();
					}
				if (strdataline[i].Length > 3)
					if (strdataline[i].Substring(2).StartsWith("R|"))
					{
						Param = strdataline[i].Split('|')[2].Split('^')[3].Trim();
						Reading = strdataline[i].Split('|')[3].Replace("?", "").Trim();
						if (Reading != "?.....")
						{
							objMac.LabNo = LabNo;
							objMac.Param = Machine + "_" + Param;
							objMac.Machine = Machine;
							objMac.Reading = Reading.Replace("?", "").Trim();
							objMac.AddRecord();
						}
					}
			}
			if (objMac.dtRecord.Rows.Count > 0)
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
