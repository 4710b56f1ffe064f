/*
 * Reads framed record messages from the shared serial port and stores their results, and builds
 * order queries for a request code. The handler acknowledges every chunk, buffers the hex text
 * while it starts with "05", and calls Insert once the buffer ends with "04". Insert converts the
 * text to lines, takes the lab number from order lines and the readings from result lines, and
 * saves them through Mac_Observation. sendMachineParam reads order rows from MySQL and builds
 * header, patient, query and terminator records into sendData, then writes byte 05.
 */
using DataServer;
using System;


using System.Linq;

using System.Text;


using System.IO.Ports;
using System.Windows.Forms;
using System.Data;
using MySql.Data.MySqlClient;

public class liaison_Gallarel

{

    SerialPort port = new SerialPort();

    string sendData = "";

    bool isTransfer = false;

    string _RequestCode = "";


    /// <summary>
    /// Reset to 1 whenever a new order is prepared.
    /// </summary>
    int Prefix = 1;

    string MsgData = "";

   

    string msg = "";

    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";


    /// <summary>
    /// Log with the default prefix, used to record bytes written by the host side.
    /// </summary>
    DataLog dlMsgLog = new DataLog();
    Mac_Observation objObs = new Mac_Observation();

    public string RacNo;
    public string Pos;
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // The buffer is reset unless it starts with "05" and is inserted once it also ends with
        // "04". Each chunk is acknowledged first, whether or not it is kept.
        if (!port.IsOpen) return;
        int count = port.BytesToRead;
        byte[] data = new byte[count];
        port.Read(data, 0, count);
        string Data = Util.ByteArrayToHexString(data).Trim();

        GlobalData.DisplayData(Data);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(Data));

        SendACK();
        msg = msg.Trim() + " " + Data.Trim();

        msg = msg.Trim();
        if (!msg.StartsWith("05"))
        {
            msg = "";
        }
        if (msg.StartsWith("05") && msg.EndsWith("04"))
        {
            Insert(msg);
            msg = "";
        }
    }

    public void Insert(String Data)
    {
        try
        {

            msg = "";

            // Every 05 and 04 pair is removed, not only the ones at each end.
            Data = Data.Replace("05", "").Replace("04", "").Trim();

            Data = Util.HexString2Ascii(Data);

            string[] lines = Data.Split('\n');

            string LabNo = "";
            
            string Param = "";
            string Reading = "";

            Mac_Observation obj = new Mac_Observation();

            // Parsing starts at line index 2.
            for (int i = 2; i < lines.Length; i++)
            {

                // An order line sets LabNo, and the value stays in force for the result lines
                // after it until the next order line.
                if (lines[i].Contains("O|"))
                {
                    LabNo = lines[i].Split('|')[2].Trim();
                }
                // A result line is one whose first '|' field ends in "R". For "R|1|^^^TSH|2.5",
                // Param becomes "<Machine>_TSH" and Reading becomes "2.5".
                if (lines[i].Split('|')[0].EndsWith("R"))
                {
                    Param = lines[i].Split('|')[2].Split('^')[3].Replace("25OH", "").Trim();
                    Reading = lines[i].Split('|')[3];
                    obj.LabNo = LabNo;
                    obj.Machine = Machine;
                    obj.Param = Machine + "_" + Param;
                    obj.Suffix = "";
                    obj.Reading = Reading;
                    // Results before any order line, or with an empty reading, are not recorded.
                    if (LabNo != "")
                    {
                        if(obj.Reading !="")
                        obj.AddRecord();
                    }
                }


            }
           // Parse errors are caught and logged, so a bad message leaves no rows.
           if (obj.dtRecord.Rows.Count > 0)
                obj.Insert();
        }
        catch(Exception ex)
        {
            DataLog objDataLog = new DataLog();
            objDataLog.strPrefix = "Error";
            objDataLog.GeneralLog(ex.GetBaseException().ToString());
        }

    }

    /*Ack Response for receive the data
     */
    private void SendACK()
    {
        // Writes the single byte 06 after each received chunk.
        byte[] SendResponse = Util.HexStringToByteArray("06");
        port.Write(SendResponse, 0, SendResponse.Length);
    }

    /*********************************
     * This Function send the data
     * to Host
     * ******************************
     */
    public void sendMachineParam(string RequestCode)
    {        

        try
        {
            string Sub = "";
            
            _RequestCode = RequestCode;

            // Both values are escaped, and null becomes "", before they go into the
            // stored-procedure call text.
            DataTable dtHost = Util_local.getDT("CALL select_MachineOrder('" + MySqlHelper.EscapeString(Machine ?? "") + "','" + MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");

            StringBuilder SB = new StringBuilder();

            StringBuilder parameter = new StringBuilder();
            
            string PatName = "";
            string PatID = "";
            string PatAge = "";
            string PatGender = "";
        
            for(int i=0;i<dtHost.Rows.Count;i++)
            {
                // Assay numbers are joined with a backslash between them, so assays 10 and 20 give
                // "^^^10^\^^^20^".
                if (dtHost.Rows.Count - 1 != i)
                    parameter.Append("^^^" + dtHost.Rows[i]["AssayNo"].ToString() + "^\\");
                else
                    parameter.Append("^^^" + dtHost.Rows[i]["AssayNo"].ToString() + "^");

                // Patient fields are overwritten on each row, so the last row's values are used.
                // With no rows, they and the assay list stay empty.
                PatName = dtHost.Rows[i]["Pname"].ToString();
                PatID = dtHost.Rows[i]["PatientID"].ToString();
                PatAge = dtHost.Rows[i]["Age"].ToString();
                PatGender = dtHost.Rows[i]["Gender"].ToString();
                
            }

            // Each record ends with '\r': a header, then a patient line, then a query for the
            // request code with its assay list, then a terminator.
            SB.Append("H|\\^&|||Liaison|||||LaborEDV|||1|19941115202738\r");
            SB.Append("P|1|L|" + PatName.Trim() + "^" + PatID + "^" + PatAge + "^" + PatGender + "^|G\r");
            SB.Append("Q|1|" + RequestCode + "||" + parameter.ToString() + "||||||||O\r");
            SB.Append("L|1|N\r");

            sendData = SB.ToString();

            DataLog objDataLog = new DataLog();
            objDataLog.strPrefix = "Order";
            objDataLog.GeneralLog("order");
            objDataLog.GeneralLog(sendData);
           
            Prefix = 1;

            isTransfer = true;
                        
           GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));


           byte[] SendResponse = Util.HexStringToByteArray("05");
           port.Write(SendResponse, 0, SendResponse.Length);                                   
           dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));
        }
        catch (Exception ex)
        {
            DataLog objDataLog = new DataLog();
            objDataLog.strPrefix = "Error";
            objDataLog.GeneralLog(ex.GetBaseException().ToString());
        }
    }

}
