using System;
using System.IO.Ports;

public class abx_micro60_old
{
	private SerialPort port = new SerialPort();
	private string msg = "";
	string Machine = "";
	string sendData = "";
	bool isTransfer = false;
	int startIndex = 0;
	public string RacNo;
	private string _RequestCode = "";
	public int Prefix;
	public string Pos;

	public void load()
	{
		GlobalData.OpenPort();
		port = GlobalData.comPort;
		port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
		Machine = Util.getApp("Machine");
	}

	private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
	{
		if (port.IsOpen)
		{
			int len = port.BytesToRead;
			byte[] receivedBuf = new byte[len];
			port.Read(receivedBuf, 0, len);
			string indata = Util.ByteArrayToHexString(receivedBuf).Trim();
			DataLog DL = new DataLog();
			DL.GeneralLog(indata);
			GlobalData.DisplayData(indata);
			GlobalData.DisplayDataReading(Util.HexString2Ascii(indata));
			msg = msg.Trim() + " " + indata.Trim();
			msg = msg.Trim();
			if (isTransfer && indata == "06")
			{
				DataLog DL2 = new DataLog();
				DL2.strPrefix = "1234";
				if (startIndex == 0)
				{
					string sendstr = Convert.ToChar(2).ToString() + sendData + Convert.ToChar(3).ToString() + Util.computeCheckSum(sendData) + "\r\n";
					DL2.GeneralLog(sendstr);
					startIndex = 1;
					byte[] dataToSend = System.Text.Encoding.ASCII.GetBytes(sendstr);
					port.Write(dataToSend, 0, dataToSend.Length);
					return;
				}
			}
			if (!msg.StartsWith("02"))
			{
				msg = "";
			}
			if (msg.StartsWith("02") && msg.EndsWith("03"))
			{
				// The buffer is copied and cleared before Insert so the next message starts empty.
				string newData = msg;
				msg = "";
				Insert(newData);
			}
		}
	}

	public void Insert(string Data)
	{
		DataLog DL2 = new DataLog();
		Mac_Observation objMac = new Mac_Observation();
		Machine = Util.getApp("Machine");
		try
		{
			DL2.strPrefix = "IN";
			DL2.GeneralLog(Data.ToString());
			Data = Data.Replace("02", "").Replace("03", "");
			Data = Util.HexString2Ascii(Data);
			Data = Data.Replace("\"", "");
			string LabNo = "";
			string[] strdataline = Data.Split('\r');
			if (strdataline[28].StartsWith("u"))
			{
				LabNo = strdataline[28].Substring(1).Trim();
			}
			else if (strdataline[50].StartsWith("u"))
			{
				LabNo = strdataline[50].Substring(1).Trim();
			}
			else if (strdataline[44].StartsWith("u"))
			{
				LabNo = strdataline[44].Substring(1).Trim();
			}
			string Param = "";
			int z = 1;
			if (LabNo != "")
			{
				objMac.LabNo = LabNo;
				objMac.Machine = Machine;
				for (int i = 2; i < 28; i++)
				{
					// The reading is the first five characters of the second space-separated field
					// with flag letters removed, so 12.3H becomes 12.3; a shorter field throws and
					// the whole message is logged without storing.
					string Reading = strdataline[i].Split(' ')[1].Substring(0, 5).Replace("l", "").Replace("SL", "").Replace("RH", "").Replace("H", "").Replace("L", "").Replace("Sh", "").Replace("S", "").Replace("R", "").Replace("|", "").Trim();
					if (Reading != "" && Reading != "--.--")
					{
						if (i == 0)
						{
							Param = Util.GetString(Math.Round(Util.GetDouble(Reading), 1));
						}
						else
						{
							objMac.Param = Machine + "_" + z.ToString();
							Param = Util.GetString(Math.Round(Util.GetDouble(Reading), 2));
							// Values of at most two characters get .0 appended, so 5 becomes 5.0
							// while 12.35 is kept.
							if (!(Param.Length > 2))
							{
								Param = Param + ".0";
							}
							objMac.Reading = Param;
						}
						objMac.AddRecord();
					}
					else if (Reading == "")
					{
						// An empty reading ends parsing; "--.--" is skipped but keeps its
						// parameter number.
						break;
					}
					z++;
				}
			}
			if (objMac.dtRecord.Rows.Count > 0)
			{
				objMac.Insert();
				objMac.dtRecord.Clear();
			}
		}
		catch (Exception ex)
		{
			DataLog DL = new DataLog();
			DL.strPrefix = "error";
			DL.GeneralLog(ex.ToString());
		}
	}
}
