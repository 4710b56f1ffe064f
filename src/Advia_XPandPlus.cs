/*
 * Talks both ways with an analyzer over the shared serial port. It answers requests for pending
 * work orders from the mac_batch_list table, records whether an order was taken, and stores
 * results. port_DataReceived gathers hex chunks in msg into a frame from byte 02 to byte 03,
 * acknowledges it, and picks a branch by the frame's second character. Replies are fields ended by
 * character 28, framed as character 2, body, checksum of the body, character 3. RequestCode links
 * the calls: a P request sets it to the order sent, and a later M message marks that order in the
 * table.
 */
using DataServer;
using System;
using System.Linq;
using System.IO.Ports;
using System.Data;
using System.Text;
using System.Windows.Forms;

public class Advia_XPandPlus
{
    #region Connection

    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";

    Mac_Observation objMac = new Mac_Observation();
    /// <summary>
    /// macno of the last order sent in reply to a P message; empty until one is sent, and read by
    /// the M branch to choose which rows to update.
    /// </summary>
    string RequestCode = "";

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




            // Steps of the order exchange are logged under the 'Order' prefix.
            DataLog objLog = new DataLog();
            objLog.strPrefix = "Order";

            if (!port.IsOpen)
                return;

            int bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            port.Read(comBuffer, 0, bytes);
            string hex = Util.ByteArrayToHexString(comBuffer).Trim();
            GlobalData.DisplayData(hex);

            GlobalData.DisplayDataReading(Util.HexString2Ascii(hex));

            msg = msg.Trim() + " " + hex.Trim();
            msg = msg.Trim();

            // Example: chunks '02 4D' then '41 03' form '02 4D 41 03', a complete frame; a buffer
            // not starting with 02 is dropped.
            if (!msg.StartsWith("02"))
            {
                msg = "";
            }

            if (msg.StartsWith("02") && msg.EndsWith("03"))
            {
                objLog.GeneralLog("02 and 05");
                SendACK();

                string AsciiMsg = Util.HexString2Ascii(msg);
                string Response = "N" + Convert.ToChar(28).ToString();

                // Character 0 is the 02 byte, so character 1 is the message type.
                if (AsciiMsg.Substring(1, 1) == "M")
                {
                    // The order named by RequestCode is marked sent with 1, or with -1 when
                    // character 2 is 'R'.
                    string isSent = "1";
                    if (AsciiMsg.Substring(2, 1) == "R") isSent = "-1";



                    Util_local.exeQuery("update mac_batch_list set isSent=" + isSent + ",dtSent=now() where macno='" + RequestCode + "' ");

                    objLog.GeneralLog("update mac_batch_list set isSent=" + isSent + ",dtSent=now() where macno='" + RequestCode + "' ");

                }
                else if (AsciiMsg.Substring(1, 1) == "I")
                {

                    // The checksum is computed over the body alone, before the framing characters
                    // are added.
                    Response = Convert.ToChar(2).ToString() + Response + Util.computeCheckSum(Response) + Convert.ToChar(3).ToString();


                    byte[] bufferIdle = System.Text.Encoding.ASCII.GetBytes(Response);
                    port.Write(bufferIdle, 0, bufferIdle.Length);
                    GlobalData.DisplayData(Response);

                    objLog.GeneralLog("I:" + Response);



                }
                else if (AsciiMsg.Substring(1, 1) == "P")
                {
                    StringBuilder Query1 = new StringBuilder();
                    // Only one unsent order for this machine is read. Its macno becomes
                    // RequestCode, and then every row with that macno for the machine ID looked up
                    // by name is loaded.
                    Query1.Append(" SELECT Labno,macNo FROM mac_batch_list WHERE isSent=0 and machine_ID='" + Util.getApp("Machine") + "' LIMIT 1 ");

                    objLog.GeneralLog("P:" + Query1.ToString());


                    DataTable dtbatch = Util_local.getDT(Query1.ToString());

                    Query1 = new StringBuilder();
                    if (dtbatch.Rows.Count > 0)
                    {
                        RequestCode = dtbatch.Rows[0]["macno"].ToString();
                        Query1.Append("  SELECT * FROM mac_batch_list WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + Util.getApp("Machine") + "')   ");
                        Query1.Append("  and macno='" + RequestCode + "'  ");

                        objLog.GeneralLog("count >0 :" + Query1.ToString());

                        dtbatch = Util_local.getDT(Query1.ToString());
                    }

                    // This test covers both queries: if either returns no rows, the reply stays
                    // the default N body.
                    if (dtbatch.Rows.Count > 0)
                    {
                        // The D record holds fixed fields, RequestCode and the row count, then
                        // each row's AssayNo. Example: two rows with AssayNo 5 and 9 end the body
                        // with '2', character 28, '5', character 28, '9', character 28.
                        Response = "D" + Convert.ToChar(28).ToString() + "0" + Convert.ToChar(28).ToString() + "0" + Convert.ToChar(28).ToString() + "A" + Convert.ToChar(28).ToString() + Convert.ToChar(28).ToString() + RequestCode + Convert.ToChar(28).ToString() + "2" + Convert.ToChar(28).ToString() + Convert.ToChar(28).ToString() + "0" + Convert.ToChar(28).ToString() + "1" + Convert.ToChar(28).ToString() + "**" + Convert.ToChar(28).ToString() + "1" + Convert.ToChar(28).ToString() + dtbatch.Rows.Count + Convert.ToChar(28).ToString();

                        foreach (DataRow dr1 in dtbatch.Rows)
                        {
                            Response = Response + dr1["AssayNo"].ToString() + Convert.ToChar(28).ToString();
                        }
                    }

                    Response = Convert.ToChar(2).ToString() + Response + Util.computeCheckSum(Response) + Convert.ToChar(3).ToString();


                    objLog.GeneralLog("ORDER_LAST:" + Response);
                    byte[] bufferIdle = System.Text.Encoding.ASCII.GetBytes(Response);
                    port.Write(bufferIdle, 0, bufferIdle.Length);
                    GlobalData.DisplayData(Response);

                }
                else if (AsciiMsg.Substring(1, 1) == "R")
                {


                    // An R message gets this fixed M reply before its results are stored; Insert
                    // empties msg itself.
                    Response = "M" + Convert.ToChar(28).ToString() + "A" + Convert.ToChar(28).ToString() + Convert.ToChar(28).ToString();


                    Response = Convert.ToChar(2).ToString() + Response + Util.computeCheckSum(Response) + Convert.ToChar(3).ToString();


                    byte[] bufferIdle = System.Text.Encoding.ASCII.GetBytes(Response);
                    port.Write(bufferIdle, 0, bufferIdle.Length);
                    GlobalData.DisplayData(Response);
                    objLog.GeneralLog("R :" + Response);
                    Insert(msg);

                }
                // Every complete frame, whatever its type, empties the buffer.
                msg = "";
            }
        }
        catch (Exception ex)
        {
            // A failure also empties the buffer, so the next frame is built from scratch.
            msg = "";
            DataLog obj = new DataLog();
            obj.strPrefix = "Exception";
            obj.GeneralLog(ex.Message);
        }
    }

    #endregion

    public void Insert(string Data)
    {
        msg = "";
        string _LabNo = "";
        string TestCode = "";
        string Reading = "";
        Mac_Observation objMac = new Mac_Observation();

        try
        {
            // Each 1C token becomes 0A, so after conversion to ASCII every field separator is a
            // newline and Split yields one element per field.
            Data = Data.Replace("1C", "0A");
            Data = Util.HexString2Ascii(Data.Trim());

            string[] Datasplit = Data.Split('\n');


            // Field 3 is the lab number.
            _LabNo = Datasplit[3];

            // Results come in groups of four fields from field 11, with the test code at i and the
            // reading at i + 1, so codes sit at 11, 15, 19 and so on. The bound Length - 2 keeps i
            // + 1 in range. Groups whose code is empty or 'mg/dl' are skipped.
            for (int i = 11; i < Datasplit.Length - 2; i = i + 4)
            {
                if (Datasplit[i] != "" && Datasplit[i] != "mg/dl")
                {
                    TestCode = Datasplit[i];
                    Reading = Datasplit[i + 1];
                    objMac.LabNo = _LabNo;
                    objMac.Machine = Machine;
                    objMac.Param = Machine + "_" + TestCode;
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
            // Failures here are logged under '_Exception', and the exception message is shown on
            // the reading display.
            DataLog objLog = new DataLog();
            objLog.strPrefix = "_Exception";
            objLog.GeneralLog(msg);
            GlobalData.DisplayDataReading(ex.Message.ToString());
        }
    }

    /// <summary>
    /// Acknowledges a complete frame with byte 06, sent before any reply frame.
    /// </summary>
    private void SendACK()
    {
        byte[] buffer = Util.HexStringToByteArray("06");
        port.Write(buffer, 0, buffer.Length);
    }

}
