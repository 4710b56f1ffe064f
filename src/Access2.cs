/*
 * Handles two-way serial traffic with the instrument. While no order is being sent, each chunk is
 * acknowledged and added to a hex buffer that must start with 05; at 04 Insert stores R results
 * under the O line's lab number, or hands a Q query to sendMachineParam. That method looks up
 * pending assays, builds H, P, O and L records into sendData and sends ENQ. Each reply containing
 * 06 then sends the next record as a numbered, checksummed frame, then EOT; isTransfer, startIndex
 * and preFix carry this state between events.
 */
using DataServer;
using System;
using System.IO.Ports;
using System.Data;

public class Access2
{
	private SerialPort port = new SerialPort();
	private string sendData = "";
	private string msg = "";
	string Machine = "";
	/// <summary>
	/// While true, replies containing 06 advance the order transfer instead of being acknowledged
	/// and buffered.
	/// </summary>
	bool isTransfer = false;
	int preFix = 1;
	int startIndex = 0;
	int Prefix = 1;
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
					// sendData ends with CRLF, so splitting at LF leaves an empty last piece, and
					// reaching it means every record is sent. Four records give five pieces: the
					// 06 replies at indexes 0 to 3 send frames and the next sends EOT. Each piece
					// keeps its CR, which lands just before ETX.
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
						cmd = Convert.ToChar(2).ToString() + preFix.ToString() + dataarr[startIndex] + Convert.ToChar(3).ToString() + computeCheckSum(preFix.ToString() + dataarr[startIndex]) + "\r\n";
						startIndex++;
						preFix++;
						// Frame numbers run 1 to 7 and then wrap to 0.
						if (preFix > 7)
						{
							preFix = 0;
						}
					}
					GlobalData.DisplayDataReading(cmd);
					byte[] dataToSend = System.Text.Encoding.ASCII.GetBytes(cmd);
					port.Write(dataToSend, 0, dataToSend.Length);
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
				// Substring(1) skips the frame number digit in front of the record type.
				if (strdataline[i].Substring(1).StartsWith("O|"))
				{
					LabNo = strdataline[i].Split('|')[2].Trim();
				}
				else if (strdataline[i].Substring(1).StartsWith("Q|"))
				{
					LabNo = strdataline[i].Split('|')[2].Split('^')[1].Trim();
					sendMachineParam(LabNo);
					// A query ends the parse, so R lines after it in the same message are not
					// read.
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
		if (dt.Rows.Count != 0)
		{
			for (int j = 0; j < dt.Rows.Count; j++)
			{
				if ((dt.Rows.Count - 1) != j)
				{
					// Each assay is written as ^^^ plus its number, joined by backslashes: rows
					// with 5 and 7 give ^^^5\^^^7, and no rows give ^^^0.
					strSpcId.Append("^^^" + dt.Rows[j]["AssayNo"].ToString() + "\\");
				}
				else
				{
					strSpcId.Append("^^^" + dt.Rows[j]["AssayNo"].ToString());
				}
				string pname = dt.Rows[j]["Pname"].ToString();
				string PatientID = dt.Rows[j]["PatientID"].ToString();
				string Age = dt.Rows[j]["Age"].ToString();
				string Gender = dt.Rows[j]["Gender"].ToString();
			}
		}
		else
		{
			strSpcId.Append("^^^0");
		}
		string MachineOrder = strSpcId.ToString();
		strHeader.Append("H|\\^&|||TalsaVex|||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
		strHeader.Append("P|1|" + "\r\n");
		strHeader.Append("O|1|" + RequestCode + "||" + MachineOrder + "|R||||||A||||Serum\r\n");
		strHeader.Append("L|1|F\r\n");
		sendData = strHeader.ToString();
		DataLog DL = new DataLog();
		DL.strPrefix = "Order";
		DL.GeneralLog(sendData);
		// Counters are reset and isTransfer set before ENQ goes out, so the instrument's 06 reply
		// starts the first frame.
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
	/// Adds up character codes, restarting at STX and stopping after ETX or ETB, then adds 3 for
	/// the ETX that callers place after the text. It returns the total modulo 256 as two uppercase
	/// hex digits; for "1A", 49 + 65 + 3 = 117, which is 75.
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
		// A single hex digit is padded: a total of 268 gives 12, which is C, and returns 0C.
		return returnvalue.Length == 1 ? "0" + returnvalue : returnvalue;
	}
}
