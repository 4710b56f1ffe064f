/*
 * Talks to an instrument over the shared serial port. It answers each incoming chunk, buffers the
 * hex text, and turns a finished message into observation rows. load turns on DTR, opens the
 * global port and hooks port_DataReceived. The handler replies to single control bytes and
 * acknowledges other data, and it calls insert once msg starts with "30" and ends with "03".
 * insert cleans the buffer, splits it into rows, picks the lab number and stores one reading per
 * row. sendMachineParam builds a fixed order text and starts a transfer by writing byte 05, but
 * only when msg is empty.
 */
using System;



using System.Text;


using System.IO.Ports;



public class LH750_TELTAVAN

{

    SerialPort port = new SerialPort();

    string sendData = "";

    bool isTransfer = false;

    /// <summary>
    /// Hex-pair buffer shared by the handler, insert and sendMachineParam; a non-empty value means
    /// a message is still arriving.
    /// </summary>
    string msg = "";

    string Machine = "";

    public string RacNo;
    public string Pos;

    int startIndex = 0;


    /*
     This Functionload initiate the port for
     listening of data.
     */
    public void load()
    {
        // DtrEnable is set before OpenPort is called, and the handler is attached only after the
        // port is taken from GlobalData.
        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        Machine = Util.getApp("Machine");
        GlobalData.DisplayData("Connection open successfully.");
    }
    /*
     * this event occurred when data arrived at port
     * */
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Unlike the other readers, this handler never clears a buffer that does not start with
        // "30"; msg is only cleared by insert.
        if (port.IsOpen)
        {
            int count = port.BytesToRead;
            byte[] data = new byte[count];
            port.Read(data, 0, count);
            string Data = Util.ByteArrayToHexString(data).Trim();

            DataLog objDataLog = new DataLog();
            objDataLog.strPrefix = "_Alex";
            objDataLog.GeneralLog(Data);
            // Chunks are compared as a whole, so a 16 or 05 that arrives together with other bytes
            // takes the acknowledge path instead.
            if (Data == "16")
            {
                msg = msg.Trim() + " " + Data.Trim();

                msg = msg.Trim();
                byte[] SendResponse = Util.HexStringToByteArray("16");
                port.Write(SendResponse, 0, SendResponse.Length);
            }
            else if (Data == "05")
            {
                // A chunk of exactly 05 is answered with the two bytes 31 38 and is not added to
                // the buffer.
                byte[] SendResponse = Util.HexStringToByteArray("31 38");
                port.Write(SendResponse, 0, SendResponse.Length);
            }
            else
            {
                msg = msg.Trim() + " " + Data.Trim();

                msg = msg.Trim();
                SendACK();
            }
            // Needs at least two pairs, for example "30 03", before insert is called.
            if (msg.StartsWith("30") && msg.EndsWith("03") && msg.Length > 4)
            {
                insert(msg);
                msg = "";
            }
        }
    }

    /// <summary>
    /// The parameter is not read; insert works on the field msg, which the caller passes in anyway.
    /// </summary>
    private void insert(string _msg)
    {
        String m_data = Util.HexString2Ascii(msg);

        try
        {
            // Drops the first six characters, that is the first two hex pairs with their spaces.
            msg = msg.Substring(6);
            // Removes the block headers 02 30 31 through 02 30 35, every 0A pair and every 2D
            // pair. Rows are then separated only by carriage returns.
            msg = msg.Replace("02 30 31 ", "").Replace("02 30 32 ", "").Replace("02 30 33 ", "").Replace("02 30 34 ", "").Replace("02 30 35 ", "").Replace("0A ", "").Replace("2D ", "");
            string[] arrStr = msg.Split(' ');
            msg = "";
            for (int i = 0; i < arrStr.Length; i++)
            {
                msg = msg + " " + arrStr[i];
                msg = msg.Trim();
                if (arrStr[i] == "03")
                {
                    // When the token 03 has just been appended, the last 14 characters are cut.
                    // That removes the 03 and the four pairs before it, so "41 42 43 44 45 03"
                    // becomes "41 ".
                    msg = msg.Substring(0, msg.Length - 14);
                }
            }
            string st = Util.HexString2Ascii(msg);
            string[] rows = st.Split('\r');
            // Messages with 21 rows or fewer are ignored, because fixed row positions up to 25 are
            // read below.
            if (rows.Length > 20)
            {
                bool diff = false;
                // Row 9 equal to "DIFF" moves the lab number from row 15 to row 16.
                if (rows[9].Trim() == "DIFF")
                {
                    diff = true;
                }
                string RecieveLabNo = "";
                if (diff)
                {
                    RecieveLabNo = rows[16].Split(' ')[1];
                    // When the DIFF lab number is empty and the PatientID setting is "1", the
                    // first row starting with "PID" supplies it.
                    if (string.IsNullOrEmpty(RecieveLabNo) && Util.GetString(Util.getApp("PatientID")) == "1")
                    {
                        for (int i = 0; i < rows.Length; i++)
                        {
                            if (rows[i].StartsWith("PID"))
                            {
                                RecieveLabNo = rows[i].Split(' ')[1];
                                break;
                            }
                        }
                    }
                }
                else
                {
                    RecieveLabNo = rows[15].Split(' ')[1];
                }
                for (int i = 0; i < rows.Length; i++)
                {

                    GlobalData.DisplayData(rows[i]);
                    DataLog objDataLog1 = new DataLog();
                    objDataLog1.strPrefix = "_Rec";
                    objDataLog1.GeneralLog(i + "> " + rows[i]);
                }
                Mac_Observation objMac_Observation = new Mac_Observation();
                // Readings start at row 25, and the last row is left out. Each row with a space
                // gives Param "<Machine>_<first word>" and its second word as the reading.
                for (int i = 25; i < rows.Length - 1; i++)
                {
                    if (rows[i].Split(' ').Length > 1)
                    {
                        objMac_Observation.LabNo = RecieveLabNo.Trim();
                        objMac_Observation.Machine = Util.getApp("Machine");
                        Machine = Util.getApp("Machine");
                        objMac_Observation.Reading = rows[i].Split(' ')[1].Trim();
                        objMac_Observation.Param = Machine + "_" + rows[i].Split(' ')[0].Trim();
                        GlobalData.DisplayDataReading(RecieveLabNo.Trim() + "  |  " + rows[i].Split(' ')[1].Trim() + "  |  " + rows[i].Split(' ')[0].Trim());
                        objMac_Observation.AddRecord();
                    }
                }
                if (objMac_Observation.dtRecord.Rows.Count > 0)
                {
                    objMac_Observation.Insert();
                }
            }
        }
        catch (Exception ex)
        {
            // Only the inner exception is logged, through Util.GetString.
            DataLog objDelteLog = new DataLog();
            objDelteLog.strPrefix = "error";
            objDelteLog.GeneralLog(Util.GetString(ex.InnerException));
        }
        // msg is cleared even after an error, so the next message starts fresh.
        msg = "";
    }

    private void SendACK()
    {
        byte[] SendResponse = Util.HexStringToByteArray("06");
        port.Write(SendResponse, 0, SendResponse.Length);
    }
    /*
     this Function send data to Machine
     * */
    public void sendMachineParam()
    {
        // A non-empty buffer means reception is in progress, so no order is started.
        if (msg != "")
        {
            GlobalData.DisplayData("Please wait...");
        }
        else
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("ID 12345678");
            builder.AppendLine("PL DOE");
            builder.AppendLine("PF JANE");
            builder.AppendLine("SN 123456789");
            builder.AppendLine("BD 21/12/1985");
            builder.AppendLine("SX M");
            builder.AppendLine("LN WARD1");
            builder.AppendLine("DL INFOSYSTEMS");
            builder.AppendLine("DF CALLARO");
            builder.AppendLine("U1 1");
            builder.AppendLine("U2 2");
            builder.AppendLine("U3 3");
            builder.AppendLine("CM 4");
            builder.AppendLine("RP 01");
            builder.AppendLine("ED 12/02/2013");
            builder.AppendLine("ET 13:05");
            builder.AppendLine("TS CBC,12345678");
            builder.AppendLine("SR 1");
            // Splitting on '\r' and joining the parts drops each carriage return but keeps the
            // line feeds, so "ID 12345678\r\nPL DOE\r\n" becomes "ID 12345678\nPL DOE\n".
            for (int i = 0; i < builder.ToString().Split('\r').Length; i++)
            {
                // sendData is appended to and not reset here, so repeated calls add to the text
                // already held.
                sendData += builder.ToString().Split('\r')[i];
            }
            // Marks a transfer as started from the first character before byte 05 is written.
            isTransfer = true;
            startIndex = 0;
            byte[] SendResponse = Util.HexStringToByteArray("05");
            port.Write(SendResponse, 0, SendResponse.Length);
            GlobalData.DisplayData("Enquiry Sent");
        }
    }

}
