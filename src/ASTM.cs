/*
 * Parses comma-separated ASTM-style records from Data and answers a query record by building an
 * order reply for the serial port. Insert keeps the sample ID, rack and position from O records.
 * It writes each R result both to the mac_review table through Util_local.exeQuery and to a new
 * Mac_Observation. Once a Q record yields a request code, sendMachineParam looks up pending assays
 * in MySQL, stores the reply in sendData, writes an ENQ byte and sets isTransfer. Callers must set
 * port and dtRecord first, since both start null.
 */
using System;
using System.Data;
using System.IO.Ports;
using System.Text;
using DataServer;
using System.Collections.Generic;
using MySql.Data.MySqlClient;

public class ASTM
{
public string Data
{
	get { return _Data; }
	set { _Data = value; }
}
string _Data = "";
public string Machine
{
	get { return _machine; }
	set { _machine = value; }
}
string _machine = "astm";
public string sendData
{
	get { return _sendData; }
	set { _sendData = value; }
}
string _sendData = "";
public SerialPort port
{
	get { return _port; }
	set { _port = value; }
}
SerialPort _port = null;
public bool isTransfer
{
	get { return _isTransfer; }
	set { _isTransfer = value; }
}
bool _isTransfer = false;
public DataTable dtRecord
{
	get { return _dtRecord; }
	set { _dtRecord = value; }
}
DataTable _dtRecord = null;
/// <summary>
/// Rack and SamplePOS are fields, so an R record uses the rack and position of the latest O record,
/// even one seen in an earlier Insert call.
/// </summary>
string Rack = "";
string SamplePOS = "";
string SID = "";
string AssayID = "";
string Unit = "";
string flag = "";

/// <summary>
/// Escapes a value for use inside the single-quoted MySQL literals of the hand-built queries; null
/// becomes an empty string.
/// </summary>
private static string Esc(string value)
{
	return value == null ? "" : MySqlHelper.EscapeString(value);
}

public void Insert()
{
	string SampleID = "";
	string SID1 = "";
	string[] StrData = Data.Split(',');
	string AssayID = "";
	string SID = "";

	string s1 ="";
	string[] strData2 = s1.Split(',');
	for (int i = 0; i < strData2.Length; i++)
	{
		string bStr = "";
		if (strData2[i].StartsWith("30"))
		{
			for (int j = 2; j <= strData2[i].Length - 2; j = j + 2)
			{
				if (strData2[i].Substring(j, 2) == "04")
					j = strData2[i].Length;
				else
					bStr = bStr + strData2[i].Substring(j, 2);
			}
			// The final element of StrData is never examined, and Substring(1) skips each record's
			// first character before its type is tested.
			for (int j = 0; j < StrData.Length - 1; j++)
			{
				if (StrData[j].Substring(1).StartsWith("30"))
				{
					Machine = StrData[j].Split(',')[4].Split(',')[0].Trim();

				}
				else if (StrData[j].Substring(1).StartsWith("Q|"))
				{
					// The request code is the second caret component of the third field, e.g.
					// "Q|1|^123456789" gives "123456789".
					SID1 = StrData[j].Split('|')[2].Split('^')[1].Trim();
				}
				else if (StrData[j].Substring(1).StartsWith("O|"))
				{
					SampleID = StrData[j].Split('|')[3].Split('^')[0].Trim();
					Rack = StrData[j].Split('|')[3].Split('^')[1].Trim();
					SamplePOS = StrData[j].Split('|')[3].Split('^')[2].Trim();
				}
				else if (StrData[j].Substring(1).StartsWith("R|") && StrData[j].Split('|')[2].EndsWith("F"))
				{
					// Only R records whose third field ends in F are stored, and only after an O
					// record has supplied a sample ID.
					if (SampleID != "")
					{
						string suff = "";
						string SampleLabNo = SampleID;
						// Sample IDs longer than seven characters are split into a seven-character
						// lab number and a suffix: "12345678A" gives "1234567" and "8A".
						if (SampleLabNo.Length > 7)
						{
							suff = SampleLabNo.Substring(7);
							SampleLabNo = SampleLabNo.Substring(0, 7);
						}
						string Param =StrData[j].Split('|')[2];
							Param = Param.Split('^')[4];
						string Reading = StrData[j].Split('|')[3];
						Unit = StrData[j].Split('|')[4];
						flag = StrData[j].Split('|')[6];
						// The row holds the rack, the position, the full sample ID, the assay, the
						// reading joined to its unit by a space, and the flag, each escaped.
						Util_local.exeQuery("INSERT INTO mac_review(Rack,POSITION,SampleID,Assay,Result,Flag) VALUES ('" + Esc(Rack) + "','" + Esc(SamplePOS) + "','" + Esc(SampleLabNo + suff) + "','" + Esc(Param) + "','" + Esc(Reading + " " + Unit) + "','" + Esc(flag) + "')");
						AssayID = Param;
						SID = SampleLabNo;
						// dtRecord is emptied once it holds more than 20 rows.
						if (dtRecord.Rows.Count > 20)
							dtRecord.Clear();
						Mac_Observation objMac = new Mac_Observation();
						objMac.LabNo = SampleLabNo;
						objMac.Param = Param;
						objMac.Machine = Machine;
						objMac.Reading = Reading;
						objMac.Suffix = suff;
						objMac.Insert();
					}
				}
				// This test runs after every record, so the record that sets SID1 triggers the
				// reply and ends the loop at once.
				if (SID1 != "")
				{
					sendMachineParam(SID1);
					break;
				}


			}
		}
	}

}

private void sendMachineParam(string RequestCode)
{
	// Uses the same seven-character split as Insert, so the query matches the lab number and the
	// suffix separately.
	string suff = "";
	if (RequestCode.Length > 7)
	{
		suff = RequestCode.Substring(7);
		RequestCode = RequestCode.Substring(0, 7);
	}
	StringBuilder sb = new StringBuilder();
	sb.Append(" SELECT distinct(mpm.AssayNo) as AssayNo FROM mac_param_master pm  ");
	sb.Append(" INNER JOIN mac_data md ON md.LabObservation_ID=pm.LabObservation_id  ");
	sb.Append(" INNER JOIN mac_machineparam mpm ON mpm.Machine_ParamID=pm.Machine_ParamID  ");
	sb.Append(" INNER JOIN mac_machinemaster mm ON mm.MACHINEID=mpm.MACHINEID ");
	// Only assays whose mac_data reading is still empty are requested, for this machine name and
	// for the lab number mapped by Util.getMachine_To_LabNo.
	sb.Append(" AND mm.MACHINENAME='" + Esc(Machine) + "' AND md.Reading='' AND md.LabNo='" + Esc(Util.getMachine_To_LabNo( RequestCode)) + "' AND Suffix='" + Esc(suff) + "' ");

	DataTable dt = Util_local.getDT(sb.ToString());
	StringBuilder strHeader = new StringBuilder();
	strHeader.Append("H|\\^&||||||||||P|1\r\n");
	// The patient record carries the full code twice and a fixed birth date.
	strHeader.Append("P|1|" + RequestCode + suff + "|" + RequestCode + suff + "||"  + "||18000101||||||||||||||||||\r\n");

	if (dt.Rows.Count > 0)
	{
		int ii = 1;
		// Assays go out fifteen per O record with rising sequence numbers: 32 rows give three O
		// records holding 15, 15 and 2 assays.
		for (int i = 0; i < dt.Rows.Count; i = i + 15)
		{
			sb = new StringBuilder();
			sb.Append("O|" + ii.ToString() + "|" + RequestCode + suff + "||");
			ii++;
			for (int j = i; j < i + 15; j++)
			{
				if (j < dt.Rows.Count)
				{
					DataRow dr = dt.Rows[j];
					sb.Append("^^^" + Util.GetString(dr["AssayNo"]) + "\\");
				}
			}
			string AssayCodes = sb.ToString();
			// Drops the backslash left after the last assay of the batch.
			if (AssayCodes.EndsWith("\\")) AssayCodes = AssayCodes.Remove(AssayCodes.Length - 1);
			sb = new StringBuilder();
			// The order time is the current time minus two hours.
			sb.Append(AssayCodes + "|||" + DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q");
			strHeader.Append(sb.ToString() + "\r\n");
		}

	}
	else
	{
		// With no pending assays, a single O record with assay code 0 is sent.
		strHeader.Append("O|1|" + RequestCode + suff + "||^^^0|||" + DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "||||A|Hep|lipemic||serum||||||||||Q\r\n");
	}

	strHeader.Append("L|1|N\r\n");

	sendData = strHeader.ToString();
	DataLog d1 = new DataLog();
	d1.strPrefix = "1234";
	d1.GeneralLog(strHeader.ToString());
	// Only the ENQ byte is written here; the reply itself stays in sendData with isTransfer set.
	byte[] arr = Util.HexStringToByteArray("05");

	port.Write(arr, 0, arr.Length);

	isTransfer = true;
}

}
