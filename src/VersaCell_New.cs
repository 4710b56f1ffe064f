/*
 * Exchanges data both ways with an instrument over the shared serial port. Incoming pieces are
 * acknowledged and gathered in MsgData, from a lone 05 through lines framed by 02 and CR LF up to
 * 04. The finished message is unwrapped: its result lines are stored in one batch, and a query
 * line makes sendMachineParam build an order from database rows and send 05. After that, each 06
 * reply makes the receive handler send the next framed order line, and 04 ends the transfer.
 */
using System;
using System.Text;
using System.Data;
using System.Windows.Forms;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using DataServer;
using System.Drawing.Drawing2D;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Linq;

public class VersaCell_New
{
	public string RacNo;
	public string Pos;

	public void load()
	{
		Machine=Util.getApp("Machine");
		dlMsgLog.strPrefix="Trace";
		Insert("");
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

		dlMsgLog.GeneralLog("VersaCell:".PadLeft(15,' ') +Util.HexString2Ascii(str1));
		
		
		msg = msg.Trim()+" "+str1.Trim();
		msg = msg.Trim();
		// msg holds hex that has not yet been accepted. A lone 05, a piece starting 02 and ending
		// 0D 0A, or a piece starting 04 moves into MsgData and is acknowledged. A piece containing
		// 06 clears both buffers, and anything else waits for more bytes.
		if(msg=="05")
		{
			MsgData=MsgData+" "+msg;
			msg="";
			SendACK();
		}else if(msg.StartsWith("02")&& msg.EndsWith("0D 0A"))
		{
			MsgData=MsgData+" "+msg;
			msg="";
			SendACK();
		}else if(msg.StartsWith("04"))
		{
			MsgData=MsgData+" "+msg;
			msg="";
			SendACK();
		}
		else if(msg.Contains("06"))
		{
			msg="";
			MsgData = "";
			
		}
		
		MsgData=MsgData.Trim();
		if(isTransfer)
		{
			// During a transfer, a chunk of exactly 06 advances to the next order line. Any other
			// chunk sends 04 and resets the transfer state.
			if(str1=="06")
			{

				// sendData ends in '\r' with no '\n', so Split('\n') yields four parts for its
				// four records. Once the fourth has been sent, strIndex equals 4 and 04 closes the
				// transfer.
				if(sendData.Split('\n').Length==strIndex)
				{
					GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
					byte[] Data = Util.HexStringToByteArray("04");
					Prefix=1;
					strIndex=0;
					dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') +Util.HexString2Ascii("04"));
					port.Write(Data, 0, Data.Length);
					isTransfer=false;
					sendData="";
				}else{
					// The frame number counts 1 to 7 and then wraps to 0. Each line, still ending
					// in its '\r', is wrapped as char 2, number, text, char 3, followed by the
					// checksum of that span and CR LF.
					string order= Prefix + sendData.Split('\n')[strIndex];
					Prefix++;
					if(Prefix>7)
						Prefix=0;
					strIndex+=1;
					order=Convert.ToChar(2).ToString()+order+Convert.ToChar(3).ToString()+Util.computeCheckSum(Convert.ToChar(2).ToString()+order+Convert.ToChar(3).ToString())+ "\r\n";
					GlobalData.DisplayDataReading(order);

					dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') +order);
					byte[] Data = System.Text.Encoding.ASCII.GetBytes(order);
					port.Write(Data, 0, Data.Length);
				}

			}else{
				byte[] Data = Util.HexStringToByteArray("04");
				port.Write(Data, 0, Data.Length);
				isTransfer=false;
				sendData="";
				Prefix=1;
				strIndex=0;
			}
		}
		// A message is assembled only from its start. If MsgData does not begin with 05, both
		// buffers are dropped.
		if (!MsgData.StartsWith("05")){
			MsgData="";
			msg = "";
		}

		if (MsgData.StartsWith("05") && MsgData.EndsWith("04")) {
			DataLog dl = new DataLog();
			dl.strPrefix = "Hex";
			dl.GeneralLog(MsgData);
			GlobalData.DisplayData(Util.HexString2Ascii(MsgData));
			Insert(MsgData);
		}
	}

	public void Insert(string Data)
	{
		try{
			MsgData="";
			Data = Data.Replace("05","").Replace("04","").Trim();
			Data = Util.HexString2Ascii(Data);

			string[] OldRecords = System.Text.RegularExpressions.Regex.Split(Data, "\r\n");
			Data = "";
			// The last split part is skipped. Every other line loses its first two and last three
			// characters, and the remainders are joined and then split on '\r' into records.
			for (int x = 0; x < OldRecords.Length-1; x++) {
				Data +=OldRecords[x].Substring(2,OldRecords[x].Length-5);
			}
			string[] Records = Data.Split('\r');
			string labno = "";
			string param = "";
			string reading = "";
			int i = Records.Length;



			Mac_Observation objM = new Mac_Observation();
			for (int x = 0; x < i; x++) {
				string str = Records[x];
				//O|1|200610536
				if (str.StartsWith("O|")) {
					labno = Records[x].Split('|')[2].Trim().ToString();
				}

				//R|1||^^1^CRP^CRP|7.12|mg/dL||||F||||123012
				if (str.StartsWith("R|")) {
					// The test name is the fourth '^' component of field 4, cut before any '/'. In
					// the sample line above that gives CRP with reading 7.12.
					param = Records[x].Split('|')[3].ToString().Split('^')[3].Split('/')[0].Trim();
					reading = Records[x].Split('|')[4].Split('/')[0].Trim();

					objM.LabNo=labno;
					objM.Machine=Machine;
					objM.Param=Machine+"_"+param;
					objM.Suffix="";
					objM.Reading=reading;
					objM.AddRecord();
				}
				//Send2Host
				//Q|1|^100035666
				if (str.StartsWith("Q|")) {
					labno = Records[x].Split('|')[2].Split('^')[1].Trim().ToString();
					sendMachineParam(labno);
					// A query ends parsing, so later records are not read, but results already
					// added are still stored below.
					break;
				}
			}

			//Upload Final records
			if(objM.dtRecord.Rows.Count>0)
				objM.Insert();

		}catch (Exception ex) {
			DataLog dl= new DataLog();
			dl.strPrefix = "Error";
			dl.GeneralLog(ex.GetBaseException().ToString());
		}

	}

	public void sendMachineParam(string RequestCode)
	{
		string param = "";
		_RequestCode=RequestCode;
		DataTable dtOrder = GlobalData.getOrder(RequestCode);
		StringBuilder sbOrder = new StringBuilder();
		StringBuilder arrAssays = new StringBuilder();
		string pname = "";
		string pid = "";
		string age = "";
		string gender = "";
		for(int i=0;i<dtOrder.Rows.Count;i++)
		{
			// Assays are joined as ^^^n with '\' between them, so assays 5 and 9 give "^^^5\^^^9",
			// and no rows gives "^^^0". The name, with spaces turned into '^', comes from the last
			// row.
			if((dtOrder.Rows.Count-1)!=i)
				arrAssays.Append("^^^"+dtOrder.Rows[i]["AssayNo"].ToString()+"\\");
			else
				arrAssays.Append("^^^"+dtOrder.Rows[i]["AssayNo"].ToString());
			pname = dtOrder.Rows[i]["Pname"].ToString().Replace(" ","^");
			pid = dtOrder.Rows[i]["PatientID"].ToString();
			age = dtOrder.Rows[i]["Age"].ToString();
			gender = dtOrder.Rows[i]["Gender"].ToString();
		}
		
		if(arrAssays.ToString()=="")
				arrAssays.Append("^^^0");
		
		sbOrder.Append("H|\\^&||||||||||P|1\r\n");
		//Record Type 2 - Patient Information
		sbOrder.Append("P|1|" + RequestCode + "|||"+pname+"||19611102||||||\r\n");
		//Record Type 3 - Order Record
		sbOrder.Append("O|1|" + RequestCode + "||" + arrAssays.ToString() + "|R|" + DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "|" + DateTime.Now.AddHours(-2).ToString("yyyyMMddHHmmss") + "||||||2\r\n");

		//Record Type 5 - Termination Record
		sbOrder.Append("L|1|N\r");


		sendData = sbOrder.ToString();
		DataLog dl = new DataLog();
		dl.strPrefix="Order";
		dl.GeneralLog(sendData);


		// Prefix is reset and isTransfer set before 05 is written, so the handler takes the next
		// 06 as the signal to send the first line.
		Prefix=1;
		isTransfer=true;
		GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
		byte[] Data = Util.HexStringToByteArray("05");
		port.Write(Data, 0, Data.Length);
		dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') +Util.HexString2Ascii("05"));
	}

	private void SendACK()
	{
		dlMsgLog.GeneralLog("Host:".PadLeft(15,' ') +Util.HexString2Ascii("06"));
		byte[] Data = Util.HexStringToByteArray("06");
		port.Write(Data, 0, Data.Length);
	}

	SerialPort port = new SerialPort();
	string msg = "";
	string Machine = "";
	string sendData = "";
	bool isTransfer=false;
	string _RequestCode="";
	int Prefix=1;

	string MsgData = "";
	int strIndex=0;
	DataLog dlMsgLog= new DataLog();
}
