/*
 * Receives HL7 result messages from a middleware server over TCP using MLLP framing, and
 * acknowledges each one. load starts an asynchronous connect to the configured IP and port, then
 * loads the machine master table that maps instrument identifiers to machine IDs. Each read
 * callback appends text to pending, takes out complete MLLP messages and, for each message with an
 * MSH segment, saves its OBX results. It then sends an ACK^R22 reply before posting the next read.
 * SaveMessage passes the message control ID and the save outcome to the reply through the
 * controlid and saveFailed fields, so it must run before the reply is built.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Data;

namespace DataServer
{
    public class ADM_Reciver
    {
        private TcpClient tcpClient = null;
        DataLog dl = new DataLog();
        private  string MachineID = "";
        string controlid = "";
        DataTable dtMachineMaster = new DataTable();
        /// <summary>
        /// Connects first and then loads the machine master. A message can only be mapped once
        /// dtMachineMaster is filled, and a load error leaves it empty.
        /// </summary>
        public void load() 
        {
            ExecuteConnect();

            try
            {
                dtMachineMaster = Util.getDT("SELECT * FROM mac_machinemaster WHERE MachineCode<>'' ;");
            }
            catch (Exception ex)
            {
                GlobalData.DisplayData(ex.Message);
                GlobalData.DisplayDataReading("MachineMaster Load Error " + ex.Message);
            }
        }
        private void ExecuteConnect()
        {
            try
            {
                MachineID = Util.getApp("Machine");
                this.tcpClient = new TcpClient(AddressFamily.InterNetwork);
                System.Net.IPAddress[] addresslist = System.Net.Dns.GetHostAddresses(Util.getApp("IPAddress"));
                // Tries the resolved addresses asynchronously; ConnectCallback then runs on a
                // thread-pool thread.
                this.tcpClient.BeginConnect(addresslist, Util.GetInt(Util.getApp("PortNo")), new AsyncCallback(this.ConnectCallback), this.tcpClient);
            }
            catch (Exception ex)
            {
                dl.GeneralLog(ex.GetBaseException().ToString());
            }
        }

        /// <summary>
        /// Starts the first read into a buffer the size of the socket's receive buffer, passed as
        /// the callback state.
        /// </summary>
        void ConnectCallback(IAsyncResult result)
        {
            try
            {
                NetworkStream clientStream = tcpClient.GetStream();
                byte[] buffer = new byte[tcpClient.ReceiveBufferSize];
                clientStream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(this.ReadCallback), buffer);
            }
            catch (Exception ex)
            {
                dl.GeneralLog(ex.GetBaseException().ToString());
            }
        }

        private System.Text.ASCIIEncoding encoder;
        /// <summary>
        /// Received text not yet closed by an MLLP end byte, kept across reads.
        /// </summary>
        private string pending = "";
        private bool saveFailed = false;

        /// <summary>
        /// Each completed read decodes its bytes, handles every complete message, then posts a new
        /// read, so there is one read outstanding at a time. A read error is logged and stops
        /// further reading.
        /// </summary>
        void ReadCallback(IAsyncResult result)
        {
            NetworkStream clientStream = null;
            int bytesRead = 0;
            try
            {
                clientStream = this.tcpClient.GetStream();
                bytesRead = clientStream.EndRead(result);
            }
            catch (Exception ex)
            {
                dl.GeneralLog(ex.GetBaseException().ToString());
                return;
            }
            if (bytesRead <= 0)
            {
                // The peer closed the connection; no further reads are posted.
                tcpClient.Close();
                return;
            }
            byte[] buffer = result.AsyncState as byte[];
            // Only the bytes read are decoded and appended to the pending text; each complete
            // MLLP frame (ending with FS) is handled separately and any incomplete remainder is
            // kept for the next read.
            pending += System.Text.Encoding.ASCII.GetString(buffer, 0, bytesRead);
            foreach (string text in Util.TakeMllpMessages(ref pending))
            {
            if (text.Contains("MSH"))
            {
                SaveMessage(text, clientStream, tcpClient);
                GlobalData.DisplayData(text);
                try
                {                  
                    // HL7 ACK whose MSA reports AA when the save succeeded and AE when SaveMessage
                    // caught an exception, echoing the MSH-10 control ID.
                    string reply = "MSH|^~\\&|CentraLink|ResultExport|LIMS|ResultImport|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "||ACK^R22^ACK|"+controlid+"|P|2.5||||||8859/1"+
                    Convert.ToChar(13) + "MSA|" + (saveFailed ? "AE" : "AA") + "|"+controlid+"||" + Convert.ToChar(13);
                    // MLLP wrapping: VT (11) before the reply and FS (28) plus CR after it.
                    reply = Convert.ToChar(11) + reply + Convert.ToChar(28) + Convert.ToChar(13);
                   GlobalData.DisplayDataReading(reply);
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(reply);
                    clientStream.Write(bytes, 0, bytes.Length);
                    clientStream.Flush();
                    controlid = "";

                }
                catch (Exception ex)
                {
                    DataLog log = new DataLog();
                    log.strPrefix = "Error";
                    log.GeneralLog(ex.GetBaseException().ToString());
                }
            }
            }
            try
            {
            buffer = new byte[tcpClient.ReceiveBufferSize];
            clientStream.BeginRead(buffer, 0, buffer.Length, new AsyncCallback(ReadCallback), buffer);
            }
            catch (Exception ex)
            {
                dl.GeneralLog(ex.GetBaseException().ToString());
            }
        }

        /// <summary>
        /// Saves one HL7 message's OBX results. PID-3 gives the lab number, and OBX-3 and OBX-5
        /// give the parameter and value. OBX-18 is matched against MachineCode to choose the
        /// machine. A thrown exception sets saveFailed, so the ACK reports AE; an OBX with fewer
        /// than 19 fields causes this.
        /// </summary>
        private void SaveMessage(string Rec_Message, NetworkStream clientStream, TcpClient tcpClient)
        {
            try
            {
                saveFailed = false;
                Mac_Observation objObs=new Mac_Observation();
                string[] arrMessage = Rec_Message.Split('\r');
                // Segments are CR-separated; the element after the last CR is skipped.
                for (int i = 0; i < arrMessage.Length - 1; i++)
                {
                    if (arrMessage[i].Contains("MSH"))
                    {
                        // Field 9 after splitting MSH is MSH-10, the message control ID, because
                        // MSH-1 is the separator itself.
                        controlid = arrMessage[i].Split('|')[9].Trim();
                    }

                    if (arrMessage[i].StartsWith("PID"))
                    {
                        objObs.LabNo = arrMessage[i].Split('|')[3].Trim();
                    }
                    else if (arrMessage[i].StartsWith("OBX"))
                    {
                        string Param = arrMessage[i].Split('|')[3].Trim() ;
                         objObs.Reading = arrMessage[i].Split('|')[5].Trim();
                        objObs.Suffix = "";
                        string indentifer=arrMessage[i].Split('|')[18].Trim();
                        // If several master rows match, the last one wins; with no match Machine
                        // and Param stay empty, as they are cleared after each record.
                        foreach (DataRow dr in dtMachineMaster.Rows)
                        {
                            if (dr["MachineCode"].ToString() == indentifer)
                            {
                                objObs.Machine = dr["MACHINEID"].ToString().Trim();
                                objObs.Param = dr["MACHINEID"].ToString().Trim() + "_" + Param.Trim();
                            }
                        }
                        objObs.AddRecord();
                        objObs.Machine = "";
                        objObs.Param = "";
                    }
                }
                // The table is cleared after Insert so objObs holds no leftover rows.
                if (objObs.dtRecord.Rows.Count > 0)
                {
                    objObs.Insert();
                    objObs.dtRecord.Clear();
                }
            }
            catch (Exception ex)
            {
                saveFailed = true;
                GlobalData.DisplayDataReading(ex.Message);
            }
        }
    }
}
