/*
 * Links an instrument whose orders are pushed on a timer from a pending-batch table. load opens
 * the shared port, sets GlobalData.DtrEnable and starts a timer that calls batchRequest every
 * SyncInterval milliseconds. batchRequest builds an order for one lab number, marks its tests as
 * sent, writes ENQ and sets isTransfer. While isTransfer is set, each bare ACK makes
 * port_DataReceived send the next line of sendData as a frame, and finally EOT. Other input is
 * acknowledged and gathered in msg. Each complete ENQ…EOT block is turned into text and passed to
 * Insert, which stores results through Mac_Observation.
 */
using DataServer;
using System;
using System.Linq;
using System.Text;
using MySql.Data.MySqlClient;
using System.IO.Ports;
using System.Data;
using System.Net.Sockets;
using System.Windows.Forms;
using System.Data.SqlClient;


public class Imola
{
    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    /// <summary>
    /// Frame number for the next outgoing line; it cycles 1 to 7, then 0.
    /// </summary>
    int preFix = 1;
    string sendData = "";
    bool isTransfer = false;
    /// <summary>
    /// Index of the next line of sendData; it returns to 0 when EOT is sent.
    /// </summary>
    int startIndex = 0;
    int _testCount = 0;
    string _RequestCode = "";
    public string RacNo;
    public string Pos;

    public void load()
    {
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        Machine = Util.getApp("Machine");
        GlobalData.DtrEnable = true;

        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        // System.Timers.Timer raises Elapsed on a thread-pool thread, so batchRequest can run
        // while port_DataReceived is handling input. Setting Interval to zero or less throws.
        System.Timers.Timer timer = new System.Timers.Timer();
        timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        timer.Elapsed += delegate { batchRequest(); };
        timer.Start();
    }
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int bytes = port.BytesToRead;
        byte[] buffer = new byte[bytes];
        port.Read(buffer, 0, bytes);
        string recData = Util.ByteArrayToHexString(buffer).Trim();
        DataLog dlData = new DataLog();
        dlData.GeneralLog(recData);
        msg = msg.Trim() + " " + recData.Trim();
        msg = msg.Trim();

        // Only a read of exactly one ACK advances the transfer; a longer read containing 06 takes
        // the else branch and is acknowledged like data.
        if (isTransfer && recData == "06")
        {
            DataLog dlTransfer = new DataLog();
            dlTransfer.strPrefix = "1234";

            // sendData ends in CR LF, so its split has one piece per record plus an empty last
            // piece. For five records there are six pieces: ACKs 1–5 send records 1–5 and ACK 6
            // sends EOT.
            string[] B1000sendData = sendData.Split('\n');
            string dataToSend = "";
            if (startIndex == B1000sendData.Length - 1)
            {
                if (recData.Contains("06")) recData = "";
                msg = "";
                dataToSend = Convert.ToChar(0x04).ToString();
                isTransfer = false;
                startIndex = 0;
                preFix = 1;


            }
            else
            {
                if (recData.Contains("06")) recData = "";
                msg = "";
                dataToSend = preFix.ToString() + B1000sendData[startIndex];
                // Frame is STX + frame number + line + ETX, then the checksum computed over the
                // frame number and line, then CR LF.
                dataToSend = Convert.ToChar(0x02).ToString() + preFix.ToString() + B1000sendData[startIndex] + Convert.ToChar(0x03).ToString() +
                Util.computeCheckSum(preFix.ToString() + B1000sendData[startIndex]) + "\r\n";
                startIndex++;

                preFix++;
                // After frame 7, preFix becomes 8 and is set to 0.
                if (preFix > 7) preFix = 0;
            }

            dlTransfer.GeneralLog(dataToSend);
            byte[] info = Encoding.ASCII.GetBytes(dataToSend);
            port.Write(info, 0, info.Length);

        }
        else
        {
            // Every read that is not a bare ACK during a transfer is acknowledged first, data
            // included.
            SendACK();

            // Text that does not begin with ENQ is discarded, so msg is either empty or starts a
            // session.
            if (!msg.StartsWith("05")) msg = "";
            // A whole session such as '05 02 31 … 0D 0A 04' is present once both ENQ and EOT have
            // been seen.
            if (msg.Contains("05") && msg.Contains("04"))
            {
                string txt = Util.HexString2Ascii(msg);
                // Marks block edges with a line break before each 05 and after each 04. STX codes
                // and spaces are then removed, so each byte is exactly two characters.
                msg = msg.Replace("05", "\r\n05");
                msg = msg.Replace("04", "04\r\n");
                msg = msg.Replace("02", "");
                msg = msg.Replace(" ", "");
                string[] allPacket = msg.Split('\n');
                for (int k = 0; k < allPacket.Length; k++)
                {
                    string wmgConvert = "";
                    if (allPacket[k].StartsWith("05"))
                    {

                        // Walks byte pairs after the leading 05 and stops at the first 04, so
                        // '05AABB04\r' yields 'AABB'.
                        for (int i = 2; i <= allPacket[k].Length - 2; i = i + 2)
                        {
                            if (allPacket[k].Substring(i, 2) == "04")
                            {
                                i = allPacket[k].Length;
                            }
                            else
                            {
                                wmgConvert = wmgConvert + allPacket[k].Substring(i, 2);
                            }
                        }
                        wmgConvert = Util.HexString2Ascii(wmgConvert);
                        Insert(wmgConvert);
                    }
                    msg = "";


                }
            }


        }

    }

    public void Insert(string Data)
    {


        StringBuilder SB = new StringBuilder();
        string labNo = "";
        // Each line still starts with its frame number, which the P and R checks skip with
        // Substring(1); the last piece of the split is not read.
        string[] Frames = Data.Split('\n');
        string param = "";
        string labno = "";
        _RequestCode = "";

        for (int i = 0; i < Frames.Length - 1; i++)
        {

            try
            {

                // The machine name is read from settings again for every line.
                Machine = Util.getApp("Machine");
                if (Frames[i].StartsWith("Q|"))
                {

                    // A query sets _RequestCode from field 2, which triggers the request at the
                    // end of this pass.
                    _RequestCode = Frames[i].Split('|')[2].Trim();
                }

                else if (Frames[i].Substring(1).StartsWith("P|"))
                {
                    // Patient record: the part of field 2 before '^' becomes the lab number for
                    // the results that follow.
                    labNo = Frames[i].Substring(1).Split('|')[2].Split('^')[0].Trim();

                }
                else if (Frames[i].Substring(1).StartsWith("R|"))
                {
                    // Results that arrive before any P record has set a lab number are skipped.
                    if (labNo != "")
                    {
                        string fd = "";
                        // A lab number such as '1234-2' is stored as LabNo '1234' with Suffix '2';
                        // without a '-' the suffix is empty.
                        if (labNo.Split('-').Length > 1)
                        {
                            fd = labNo.Split('-')[1];
                        }
                        string comp = Frames[i].Split('|')[2];
                        comp = comp.Split('^')[3];
                        string value = Frames[i].Split('|')[3];

                        // A result whose test code equals the one just stored is skipped and
                        // clears param. For codes A, A, A, the first and third are stored.
                        if (param != comp)
                        {
                            param = comp;
                            labno = labNo;
                            Mac_Observation obs = new Mac_Observation();
                            obs.LabNo = labNo.Split('-')[0];
                            obs.Param = param;
                            obs.Machine = Machine;
                            // Rounded to 2 decimals and printed with at least one decimal: 5.678
                            // becomes '5.68' and 5 becomes '5.0'.
                            double sVal = Math.Round(Util.GetFloat(value), 2);
                            obs.Reading = string.Format("{0:0.0###}", sVal);
                            obs.Suffix = fd;
                            obs.AddRecord();
                            // Each result is written at once through its own Mac_Observation.
                            obs.Insert();
                        }
                        else
                        {
                            param = "";
                        }

                    }


                }
                // Once a Q record has set _RequestCode, sendMachineParam is called and the
                // remaining lines are not read.
                if (_RequestCode != "")
                {
                    sendMachineParam(_RequestCode);
                    return;
                }

            }
            catch (Exception)
            {

            }



        }
    }

    public void batchRequest()
    {
        // Runs on each timer tick.
        if (!port.IsOpen) return;
       
        // A non-empty msg means incoming data is still being collected, so no batch starts on this
        // tick.
        if (msg != "")
        {

        }
        else
        {
            string MacNo = "";
            string LabNo = "";
            // Looks up this machine's id by name; both values are passed through
            // MySqlHelper.EscapeString before being placed in the SQL text.
            string machineid = Util.GetString(Util_local.exeScalar("SELECT" + "\t" + "mm.machineid FROM mac_machinemaster mm where mm.machinename='" + MySqlHelper.EscapeString(Machine) + "'"));
            StringBuilder MyStringBuilder = new StringBuilder();
            // Selects every pending row of this machine for a single lab number, the one that the
            // subquery's LIMIT 1 returns.
            MyStringBuilder.Append(" SELECT * FROM Mac_Pending_Batch WHERE machine_id='" + MySqlHelper.EscapeString(machineid) + "'  and labno=(SELECT labno FROM mac_pending_batch WHERE machine_id='" + MySqlHelper.EscapeString(machineid) + "' LIMIT 1) ");
            DataTable dtMachineParam = Util_local.getDT(MyStringBuilder.ToString());
            if (dtMachineParam.Rows.Count > 0)
            {
                MacNo = dtMachineParam.Rows[0]["MacNo"].ToString();
                LabNo = dtMachineParam.Rows[0]["LabNo"].ToString();
                StringBuilder PARAM = new StringBuilder();
                MyStringBuilder = new StringBuilder();
                // The header and patient records have fixed content.
                MyStringBuilder.Append("H|\\^&|||Host|||||Liaison||P||20120929122004\r\n");
                MyStringBuilder.Append("P|1||||^|||U||||||||||||||||||\r\n");
                for (int i = 0; i <= dtMachineParam.Rows.Count - 1; i = i + 1)
                {

                    // One O record per pending test, carrying MacNo from the first row and the
                    // row's Machine_Param; the sequence number is the loop index.
                    MyStringBuilder.Append("O|" + i + "|" + MacNo + "||^^^" + dtMachineParam.Rows[i]["Machine_Param"].ToString() + "|N|20040528|||||||||S||||||||||O|\r\n");
                    // Each test is marked as sent in mac_batch_list while the message is being
                    // built, before ENQ goes out.
                    Util_local.exeQuery(" update mac_batch_list set isSent=1,dtSent=now() where labno='" + MySqlHelper.EscapeString(LabNo) + "' and Machine_Param='" + MySqlHelper.EscapeString(dtMachineParam.Rows[i]["Machine_Param"].ToString()) + "'   ");

                }
                MyStringBuilder.Append("L|1|F\r\n");
                sendData = MyStringBuilder.ToString();
                DataLog dlData = new DataLog();
                dlData.strPrefix = "1234";
                dlData.GeneralLog("[ENQ]");
                byte[] ENQ = Util.HexStringToByteArray("05");
                port.Write(ENQ, 0, ENQ.Length);
                // From here on, bare ACKs pull the lines of sendData one at a time.
                isTransfer = true;

            }
            else
                _testCount = 0;
        }


    }
    public void sendMachineParam(string RequestCode)
    {
    }

    private void SendACK()
    {

        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);

    }
}
