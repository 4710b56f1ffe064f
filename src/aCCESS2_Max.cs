/*
 * Runs the same two-way serial exchange as Access2, adding NAK handling and fuller orders.
 * Incoming chunks are acknowledged and gathered into a hex message from 05 to 04. Insert stores R
 * results under the O line's lab number, or hands a Q query's request code to sendMachineParam.
 * That method builds a P record with patient ID, first name, age and gender, spreads the pending
 * assays over several O records and sends ENQ. Later 06 replies send one checksummed frame per
 * record, then EOT.
 */
using DataServer;
using System;
using System.IO.Ports;
using System.Data;

public class Access2_Max
{
	private SerialPort port = new SerialPort();
	private string sendData = "";
	private string msg = "";
	string Machine = "";
	bool isTransfer = false;
	int preFix = 1;
	int startIndex = 0;
	int Prefix = 1;
	string pname = "";
	string Age = "";
	string Gender = "";
	Mac_Observation objMac = new Mac_Observation();

	public void load()
	{
        Machine = Util.getApp("Machine");
		GlobalData.DtrEnable = true;
		GlobalData.OpenPort();
		port = GlobalData.comPort;
		port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
	}

	private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
	{
		try
		{
			if (port.IsOpen)
			{
				int len = port.BytesToRead;
				byte[] receivedBuf = new byte[len];
				port.Read(receivedBuf, 0, len);
				string indata = Util.ByteArrayToHexString(receivedBuf).Trim();
				GlobalData.DisplayData(indata);
				GlobalData.DisplayDataReading(Util.HexString2Ascii(indata));
				if (isTransfer && indata.Contains("06"))
				{
					string[] dataarr = sendData.Split('\n');
					string cmd;
					if (startIndex == dataarr.Length - 1)
					{
						msg = "";
						cmd = Convert.ToChar(4).ToString();
						isTransfer = false;
						startIndex = 0;
						preFix = 1;
					}
					else
					{
						msg = "";
						// Frames are checksummed with Access2.computeCheckSum over the frame
						// number and record text.
						cmd = Convert.ToChar(2).ToString() + preFix.ToString() + dataarr[startIndex] + Convert.ToChar(3).ToString() + Access2.computeCheckSum(preFix.ToString() + dataarr[startIndex]) + "\r\n";
						startIndex++;
						preFix++;
						if (preFix > 7)
						{
							preFix = 0;
						}
					}
					GlobalData.DisplayDataReading(cmd);
					byte[] dataToSend = System.Text.Encoding.ASCII.GetBytes(cmd);
					port.Write(dataToSend, 0, dataToSend.Length);
				}
				else if (isTransfer && indata.Contains("15"))
				{
					byte[] dataToSend = Util.HexStringToByteArray("04");
					port.Write(dataToSend, 0, dataToSend.Length);
					isTransfer = false;
				}
				else
				{
					SendACK();
					msg = msg.Trim() + " " + indata.Trim();
					msg = msg.Trim();
					if (!msg.StartsWith("05"))
					{
						msg = "";
					}
					if (msg.StartsWith("05") && msg.EndsWith("04"))
					{
						string x = Util.HexString2Ascii(msg);
						Insert(msg);
					}
				}
			}
		}
		catch (Exception ex)
		{
			DataLog DL = new DataLog();
			DL.strPrefix = "Exception";
			DL.GeneralLog(ex.GetBaseException().ToString());
		}
	}

	public void Insert(string Data)
	{
		msg = "";
		try
		{
			Data = Data.Replace("05", "").Replace("04", "").Replace("02", "");
			Data = Util.HexString2Ascii(Data.Trim());
			string[] strdataline = Data.Split('\n');
			string LabNo = "";

			Mac_Observation objMac = new Mac_Observation();
			for (int i = 0; i < strdataline.Length - 1; i++)
			{
				// Substring(1) drops the frame number before the record type; an empty line other
				// than the last would throw here, ending the parse with the error logged.
				if (strdataline[i].Substring(1).StartsWith("O|"))
				{
					LabNo = strdataline[i].Split('|')[2].Trim();
				}
				else if (strdataline[i].Substring(1).StartsWith("Q|"))
				{
					LabNo = strdataline[i].Split('|')[2].Split('^')[1].Trim();
					sendMachineParam(LabNo);
					break;
				}
				else if (strdataline[i].Substring(1).StartsWith("R|"))
				{
					string Param = strdataline[i].Split('|')[2].Split('^')[3].Trim();
					string Reading = strdataline[i].Split('|')[3].Trim();
					objMac.LabNo = LabNo;
					objMac.Machine = Machine;
					objMac.Param = Machine + "_" + Param;
					objMac.Suffix = "";
					objMac.Reading = Reading;
					objMac.AddRecord();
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
			DL.strPrefix = "Exception";
			DL.GeneralLog(ex.GetBaseException().ToString());
		}
	}

	public void sendMachineParam(string RequestCode)
	{
		DataTable dt = Util_local.getDT("CALL select_MachineOrder('" + EscapeSql(Machine) + "','" + EscapeSql(RequestCode) + "','') ");
		System.Text.StringBuilder strHeader = new System.Text.StringBuilder();
		System.Text.StringBuilder strSpcId = new System.Text.StringBuilder();
		System.Text.StringBuilder strSpcId1 = new System.Text.StringBuilder();
		string PatientID = "";
		// These fields are reset on each call; with no order rows they and PatientID stay empty,
		// so the P record carries empty fields.
		pname = "";
		Age = "";
		Gender = "";
		int k = 1;
		if (dt.Rows.Count != 0)
		{
			for (int j = 0; j < dt.Rows.Count; j++)
			{
				strSpcId.Append("^^^" + dt.Rows[j]["AssayNo"].ToString() + "\\");
				if (strSpcId.ToString() == "^^^")
				{
					strSpcId.Append("^^^0");
				}
				// An O record is closed at j = 10, 20, 30 and so on, and at the last row. With 25
				// rows, O|1 holds rows 0 to 10, O|2 rows 11 to 20 and O|3 rows 21 to 24; a single
				// row gives one O record.
				if (j > 0 || ((dt.Rows.Count - 1) == j))
				{
					if (j % 10 == 0 || ((dt.Rows.Count - 1) == j))
					{
						// Trimming backslashes removes the separator left after the group's last
						// assay.
						strSpcId1.Append("O|" + k + "|" + RequestCode + "||" + strSpcId.ToString().Trim(new char[] { '\\' }) + "|R||||||A||||Serum\r\n");
						k++;
						strSpcId = new System.Text.StringBuilder();
					}
				}

				// Patient fields are overwritten on every row, so the P record uses the last row's
				// values.
				PatientID = dt.Rows[j]["PatientID"].ToString();
				Age = dt.Rows[j]["Age"].ToString().Replace("-", "");
				Gender = dt.Rows[j]["Gender"].ToString();
				// Only the first word of the name is sent, and a gender other than "Male" or "Female" is
				// sent as U (unknown).
				pname = dt.Rows[j]["Pname"].ToString().Split(' ')[0];
                if (Gender == "Male")
                    Gender = "M";
                else if (Gender == "Female")
                    Gender = "F";
                else
                    Gender = "U";
            }
		}
		else
		{
			string MachineOrder = "^^^0";
			strSpcId1 = new System.Text.StringBuilder();
			strSpcId1.Append("O|1|" + RequestCode + "||" + MachineOrder + "|R||||||A||||Serum\r\n");
		}

		// The header is followed by one P record, the O records built above and a closing L
		// record.
		strHeader.Append("H|\\^&||||||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
		strHeader.Append("P|1|" + PatientID.Trim() + "|||" + pname + "^^^^||" + Age.ToString() + "|" + Gender + "|||||\r\n");
		strHeader.Append(strSpcId1.ToString());
		strHeader.Append("L|1|F\r\n");

		sendData = strHeader.ToString();
		DataLog DL = new DataLog();
		DL.strPrefix = "Order";
		DL.GeneralLog(sendData);
		preFix = 1;
		startIndex = 0;
		isTransfer = true;
		GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
		byte[] dataToSend = Util.HexStringToByteArray("05");
		port.Write(dataToSend, 0, dataToSend.Length);
	}

	private static string EscapeSql(string value)
	{
		if (value == null)
		{
			return "";
		}
		return value.Replace("\\", "\\\\").Replace("'", "''");
	}

	private void SendACK()
	{
		byte[] dataToSend = Util.HexStringToByteArray("06");
		port.Write(dataToSend, 0, dataToSend.Length);
	}

	/// <summary>
	/// Sums character codes from the last STX up to and including ETX or ETB, adds 3 and returns
	/// the total modulo 256 as two uppercase hex digits; "2B" gives 50 + 66 + 3 = 119, which is 77.
	/// </summary>
	public static string computeCheckSum(string frame)
	{
		string returnvalue = "00";
		int sum = 0;
		bool isBreak = false;
		for (int i = 0; i < frame.Length; i++)
		{
			int parseInt = Convert.ToInt32(frame[i]);
			switch (parseInt)
			{
				case 2:
					sum = 0;
					break;
				case 3:
					sum += parseInt;
					isBreak = true;
					break;
				default:
					if (parseInt == 23)
					{
						sum += parseInt;
						isBreak = true;
					}
					else
					{
						sum += parseInt;
					}
					break;
			}
			if (isBreak)
			{
				break;
			}
		}
		sum += 3;
		if (sum > 0)
		{
			returnvalue = Convert.ToString(sum % 256, 16).ToUpper();
		}
		return returnvalue.Length == 1 ? "0" + returnvalue : returnvalue;
	}
}
