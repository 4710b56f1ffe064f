/*
 * load reads the machine name and port number from settings and starts a thread that accepts TCP
 * clients, each served by HandleClientComm on its own thread. Every read is turned into hex, cut
 * at the first 00, shown, acknowledged and appended to that client's local buffer, which goes to
 * Insert and is emptied once it forms a complete message. Insert strips the framing bytes, splits
 * at CR, takes the lab number from P lines and stores R results through Mac_Observation.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.IO.Ports;
using System.Data;
using System.Diagnostics;

/// <summary>
/// Listens on the configured TCP port and handles each connecting instrument on its own thread,
/// with its own message buffer; one client's message is stored at a time.
/// </summary>
public class ABL80_Network
{
	private TcpListener tcpListener;
	private Thread listenThread;
	/// <summary>
	/// Shared by all client threads and replaced on each read; sendAck relies on it having been set
	/// by the read just before.
	/// </summary>
	private ASCIIEncoding encoder;
	DataLog dl = new DataLog();
	protected string msg = "";
	private readonly object msgLock = new object();
	string Machine = "";

	public void load()
	{
		try
		{
			Machine = Util.getApp("Machine");
			tcpListener = new TcpListener(IPAddress.Any, Util.GetInt(Util.getApp("PortNo")));
			listenThread = new Thread(new ThreadStart(ListenForClients));
			listenThread.Start();
			dl.GeneralLog("HL7 Server(Port No." + Util.GetInt(Util.getApp("PortNo")) + ") : " + DateTime.Now.ToString());
		}
		catch (Exception ex)
		{
			dl.GeneralLog(ex.Message);
			throw ex;
		}
	}

	private void ListenForClients()
	{
		this.tcpListener.Start();
		while (true)
		{
			//blocks until a client has connected to the server
			TcpClient client = this.tcpListener.AcceptTcpClient();

			//create a thread to handle communication with connected client
			Thread clientThread = new Thread(new ParameterizedThreadStart(HandleClientComm));
			clientThread.Start(client);
		}
	}

	private void HandleClientComm(object client)
	{
		TcpClient tcpClient = (TcpClient)client;
		NetworkStream clientStream = tcpClient.GetStream();
		byte[] buffer = new byte[4096];
		string msg = "";
		while (true)
		{
			int bytesRead = 0;
			try
			{
				//blocks until a client sends a message
				bytesRead = clientStream.Read(buffer, 0, 4096);
			}
			catch
			{
				//a socket error has occured
				return;
			}
			if (bytesRead == 0)
			{
				//the client has disconnected from the server
				return;
			}
			try
			{
				encoder = new ASCIIEncoding();
				Debug.WriteLine(encoder.GetString(buffer, 0, bytesRead));
				// The whole 4096-byte buffer is converted, not just bytesRead; since a zero-filled
				// buffer replaces it after each read, the first 00 marks where this read's data
				// ends, though a real zero byte in the data also cuts it there.
				string indata = Util.ByteArrayToHexString(buffer);
				int index = indata.IndexOf("00");
				if (index == -1)
				{
					index = indata.Length;
				}
				indata = indata.Substring(0, index).Trim();
				buffer = new byte[4096];
				GlobalData.DisplayData(indata);
				GlobalData.DisplayDataReading(Util.HexString2Ascii(indata));

				sendAck(clientStream);

				lock (msgLock)
				{
					if (indata.StartsWith("05") || indata.EndsWith("0A"))
					{
						dl.strPrefix = "log";
					}
					msg = msg + " " + indata;
					msg = msg.Trim();
					// A message is complete when it starts with 01 and ends with 04, or ends with
					// the bytes 7C 4E 0D 04, that is "|N", CR and EOT; otherwise the buffer keeps
					// growing with later reads.
					if (msg.StartsWith("01") && msg.EndsWith("04"))
					{
						dl.strPrefix = "Hex";
						Insert(msg);
						msg = "";
					}
					else if (msg.EndsWith("7C 4E 0D 04"))
					{
						dl.strPrefix = "Hex";
						Insert(msg);
						msg = "";
					}
				}
			}
			catch (Exception ex)
			{
				DataLog DL = new DataLog();
				DL.GeneralLog(ex.Message);
			}
		}
	}

	//send ACK function
	private void sendAck(NetworkStream clientStream)
	{
		GlobalData.DisplayData("ACK");
		byte[] bMsg = encoder.GetBytes(Convert.ToChar(6).ToString());
		clientStream.Write(bMsg, 0, bMsg.Length);
	}

	public void Insert(string Data)
	{
		// Clears the msg field, not the client's local buffer, which HandleClientComm empties
		// after this returns.
		msg = "";
		try
		{
			Data = Data.Replace("05", "").Replace("02", "").Replace("03", "").Replace("04", "").Replace("0A", "").Trim();
			Data = Util.HexString2Ascii(Data);
			string[] strdataline = Data.Split('\r');
			string LabNo = "";
			Machine = Util.getApp("Machine");
			Mac_Observation objMac = new Mac_Observation();
			// The piece after the last CR is left out, and each line has its own try, so a
			// malformed line is logged under errorinsert while the rest are still stored.
			for (int i = 0; i < strdataline.Length - 1; i++)
			{
				try
				{
					if (strdataline[i].StartsWith("P|"))
					{
						// A P line sets the lab number for the R lines after it until the next P
						// line; R lines before any P line get an empty lab number.
						LabNo = strdataline[i].Split('|')[3].Trim();
					}
					else if (strdataline[i].StartsWith("R|"))
					{
						string Param = strdataline[i].Split('|')[2].Split('^')[3].Trim();
						string Reading = strdataline[i].Split('|')[3];
						objMac.LabNo = LabNo;
						objMac.Param = Machine + "_" + Param;
						objMac.Machine = Machine;
						objMac.Reading = Reading;
						if (objMac.Reading != "----")
						{
							objMac.AddRecord();
						}
					}
				}
				catch (Exception ex)
				{
					DataLog DL1 = new DataLog();
					DL1.strPrefix = "errorinsert";
					DL1.GeneralLog(ex.ToString());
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

	public void closeCon()
	{
		listenThread.Abort();
		tcpListener.Stop();
	}
}
