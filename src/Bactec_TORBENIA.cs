/*
 * Runs a serial-port exchange with a culture instrument. It collects hex-encoded frames, stores
 * positive or negative results from result records, and answers query records by sending an order
 * message in numbered frames. port_DataReceived builds msg from chunks that begin with 01 (SOH).
 * Once msg ends with 04 (EOT), it sends ACK and calls Insert. A query record makes Insert call
 * sendMachineParam, which prepares sendData, resets Prefix and sends ENQ. Each later ACK sends the
 * next frame of at most 240 characters, and an ACK with nothing left sends EOT.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.IO.Ports;
using System.Linq;
using System.Data;
 
public class Bactec_TORBENIA
{
    #region Package Arrangement
    public string RacNo;
    public string Pos;
    #endregion



    SerialPort port = new SerialPort();
    string msg = "";
    string Machine = "";
    string sendData = "";
    /// <summary>
    /// True from the ENQ sent by sendMachineParam until EOT ends the order transfer. While it is
    /// set, incoming chunks are read as replies to the host.
    /// </summary>
    bool isTransfer = false;
     string _RequestCode = "";

     /// <summary>
     /// Frame number written before each frame's text. It runs 1 to 7, then wraps to 0, then 1
     /// again.
     /// </summary>
     int Prefix = 1;
     string MsgData = "";
     int strIndex = 0;
     DataLog dlMsgLog = new DataLog();
    #region StartUp Events

    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        dlMsgLog.GeneralLog("Shree");
        GlobalData.OpenPort();

        port = GlobalData.comPort;


        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    #endregion

    #region Serial Port Events



    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int bytes = port.BytesToRead;
        byte[] k = new byte[bytes];
        port.Read(k, 0, bytes);
        string readBuffer = Util.ByteArrayToHexString(k).Trim();

        GlobalData.DisplayData(readBuffer);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(readBuffer));

        msg = msg.Trim() + " " + readBuffer.Trim();

        msg = msg.Trim();
        // Only text that opened with SOH is kept between chunks; anything else resets msg.
        if (!msg.StartsWith("01")) msg = "";

        dlMsgLog.GeneralLog("Bactec_TORBENIA:".PadLeft(15, ' ') + Util.HexString2Ascii(readBuffer));


        if (isTransfer)
        {
            // A chunk that is exactly 06 is the instrument's ACK, and it lets the next frame or
            // the closing EOT go out.
            if (readBuffer == "06")
            {
                if (sendData.Length == 0)
                {
                    GlobalData.DisplayDataReading(Util.HexString2Ascii("04"));
                    byte[] b15 = Util.HexStringToByteArray("04");
                    dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("04"));
                    port.Write(b15, 0, b15.Length);
                    

                    // The transfer ends here, so later chunks are handled only as incoming data.
                    isTransfer = false;
                }
                else
                {
                    // Text over 240 characters is sent in slices, one per ACK. For example, 500
                    // characters go out as 240, 240 and then 20, and the fourth ACK gets EOT.
                    if (sendData.Length > 240)
                    {
                        string temp = Prefix + sendData.Substring(0, 240);

                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }
                        sendData = sendData.Substring(240);
                        // A middle frame is STX, frame number, text and ETB (23), then the
                        // checksum of those characters and CR LF.
                        temp = (char)(2) + temp + (char)(23) + Util.computeCheckSum((char)(2) + temp + (char)(23)) + "" + "\r\n";


                        
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + temp);
                        GlobalData.DisplayDataReading(temp);

                        byte[] b15 = System.Text.Encoding.ASCII.GetBytes(temp);
                        port.Write(b15, 0, b15.Length);

                    }
                    else
                    {
                       
                        string temp = Prefix + sendData;
                        Prefix++;
                        if (Prefix > 7)
                        {
                            Prefix = 0;
                        }

                        // The last frame ends with ETX (3) in place of ETB, and the checksum
                        // covers STX through ETX.
                        temp = (char)(2) + temp + (char)(3) + Util.computeCheckSum((char)(2) + temp + (char)(3)) + "" + "\r\n";


                        GlobalData.DisplayDataReading(temp);
                        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + temp);
                        byte[] b15 = System.Text.Encoding.ASCII.GetBytes(temp);
                        port.Write(b15, 0, b15.Length);
                        
                        // Empty sendData makes the next ACK send EOT.
                        sendData = "";
                    }

                }


            }
            else
            {
                // Any reply other than ACK during a transfer ends it. EOT is sent, the pending
                // text is dropped and the frame number goes back to 1.
                byte[] b15 = Util.HexStringToByteArray("04");
                port.Write(b15, 0, b15.Length);
                isTransfer = false;
                sendData = "";
                Prefix = 1;
            }
        }

        if (msg.StartsWith("16") && msg.EndsWith("04"))
        {
            SendACK();
            DataLog dl = new DataLog();
            dl.strPrefix = "Hex";
            dl.GeneralLog(msg);

        }
        else if (msg.StartsWith("01") && msg.EndsWith("04"))
        {
            SendACK();
            DataLog dl = new DataLog();
            dl.strPrefix = "Hex";
            dl.GeneralLog(msg);
            Insert(msg);
        }
    }
    #endregion


    #region Record Insert





    /// <summary>
    /// Removes the 05, 04, 16 and 01 hex pairs, converts the rest to ASCII and drops NUL
    /// characters. It then walks the CR-separated records, skipping the last element after the
    /// final CR.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {

            msg = "";
            Data = Data.Replace("05", "").Replace("04", "").Replace("16", "").Replace("01", "").Trim();
            Data = Util.HexString2Ascii(Data);
            Data = Data.Replace("\0", "");
            string[] LineData = Data.Split('\r');


            Data = "";
            String OrderNo = "";
            String Value = "";
            String Param = "";
            Mac_Observation objObs = new Mac_Observation();
            for (int i = 0; i < LineData.Length - 1; i++)
            {
                if (LineData[i].StartsWith("O|"))
                {
                    // The third field of the order record is the order number used for the result
                    // records after it.
                    OrderNo = LineData[i].Split('|')[2].Trim();


                }
                else if (LineData[i].StartsWith("R|"))
                {
                    // The parameter is the fifth caret component of the third field. For example,
                    // R|1|a^b^c^d^CODE|POS gives CODE, with reading POS stored as Positive.
                    Param = LineData[i].Split('|')[2].Split('^')[4].Trim();
                    Value = LineData[i].Split('|')[3].Trim();
                    // Readings containing POS or NEG become Positive or Negative. Only readings
                    // that then contain one of those words are stored.
                    if (Value.Contains("POS"))
                    {
                        Value = "Positive";
                    }
                    else if (Value.Contains("NEG"))
                    {
                        Value = "Negative";
                    }
                    if (Value.Contains("Positive") || Value.Contains("Negative"))
                    {
                        objObs.LabNo = OrderNo;
                        objObs.Machine = Machine;
                        objObs.Param = Machine + "_" + Param;
                        objObs.Suffix = "";
                        objObs.Reading = Value;
                        objObs.AddRecord();

                    }

                }
                else if (LineData[i].StartsWith("Q|"))
                {

                    // The requested id is the second caret component of the query's third field.
                    // For example, Q|1|^12345 gives 12345. Records after the query are not read.
                    OrderNo = LineData[i].Split('|')[2].Split('^')[1].Trim();


                    sendMachineParam(OrderNo);
                    break;
                }
            }


            if (objObs.dtRecord.Rows.Count > 0)
            {

                objObs.Insert();
                objObs.dtRecord.Clear();
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Error";
            dl.GeneralLog(ex.GetBaseException().ToString());

        }

    }





    #endregion

    /// <summary>
    /// Looks up the order through GlobalData.getOrder and builds header, patient, order and
    /// terminator records around the request code. The text goes into sendData, and ENQ starts the
    /// transfer; port_DataReceived sends the frames as ACKs arrive.
    /// </summary>
    public void sendMachineParam(string RequestCode)
    {
        string strSex = "";
        int i1 = 0;
       

        _RequestCode = RequestCode;
 

        DataTable dtM = GlobalData.getOrder(RequestCode);

        StringBuilder sb = new StringBuilder();
        StringBuilder sb2 = new StringBuilder();

        string Name = "";
        string PId = "";
        string sage = "";
        string gender = "";

        // Fields read in the loop are overwritten on each row, so the patient name used below
        // comes from the last row, with spaces removed.
        for (int i = 0; i < dtM.Rows.Count; i++)
        {
            if (dtM.Rows.Count - 1 == i)
            {
                sb2.Append("!!!" + dtM.Rows[i]["AssayNo"].ToString());
            }
            else
            {
                sb2.Append("!!!" + dtM.Rows[i]["AssayNo"].ToString() + "\\");
            }
           

            Name = dtM.Rows[i]["Pname"].ToString().Replace(" ", "");
            PId = dtM.Rows[i]["PatientID"].ToString();
            sage = dtM.Rows[i]["Age"].ToString().Replace("-", "");
            int age = Util.GetInt(dtM.Rows[i]["Age"].ToString().Replace("-", ""));
            int dt = Util.GetInt(DateTime.Now.ToString("yyyymmdd"));
            i1 = (dt - age) / 10000;
            gender = dtM.Rows[i]["Gender"].ToString();
            if (gender == "Male")
            {
                gender = "M";
            }
            else
            {
                gender = "F";
            }
        }
        if (sb2.ToString() == "")
            sb2.Append("!!!0");


        sb.Append("H|\\^&|||LIS|||||||P|1|" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "\r");

        sb.Append("P|1||" + RequestCode +  "||^"+Name+"| |19800806 |M||||||||||||||||||||||||ER|Example Clinic\r");
        sb.Append("O|1|" + RequestCode + "|||||" + System.DateTime.Now.ToString("yyyyMMddHHmmss") + "| | | | | | | |URINE^Clean Catch|\r");
        sb.Append("L|1|N\r");

         
        sendData = sb.ToString();

        DataLog dl = new DataLog();
        dl.strPrefix = "Order";
        dl.GeneralLog(sendData);

        // The frame number and transfer flag are set before ENQ is written, so the instrument's
        // ACK finds the transfer ready.
        Prefix = 1;
        isTransfer = true;
        GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));
        byte[] b = Util.HexStringToByteArray("05");


        port.Write(b, 0, b.Length);

        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));

        
    }


    /// <summary>
    /// Logs and writes one ACK byte on the shared port.
    /// </summary>
    private void SendACK()
    {
        dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] ACK = Util.HexStringToByteArray("06");
        port.Write(ACK, 0, ACK.Length);
    }

}
