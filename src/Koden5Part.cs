/*
 * Reads hex-encoded frames from an analyser on the shared serial port, replies with one 06 byte
 * per chunk, and turns each complete frame into one row per parameter. load reads the machine
 * name, calls Insert once with an empty string, opens the shared port and attaches
 * port_DataReceived. The handler buffers hex pairs in msg and passes every whole frame to Insert.
 * Insert converts a frame to text, splits it on carriage returns, and reads 22 parameters from
 * consecutive fields 17 to 38, with the lab number in field 16. Rows are gathered in the single
 * objObservation instance and written once at the end of each frame.
 */
using System;
using System.IO.Ports;
using System.Text;

public class Koden5Part
{
    /// <summary>
    /// Replaced in load by GlobalData.comPort; the handler and SendACK use the port only after
    /// that.
    /// </summary>
    private SerialPort port = new SerialPort();
    /// <summary>
    /// Running hex text kept across DataReceived events until a whole frame is present; the handler
    /// puts any leftover after the last frame back here.
    /// </summary>
    string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    /// <summary>
    /// Shared by every Insert call; its fields are set again for each reading before AddRecord.
    /// </summary>
    Mac_Observation objObservation = new Mac_Observation();

    public void load()
    {
        // Read first because Insert, including the call on the next line, builds parameter names
        // from Machine.
        Machine = Util.getApp("Machine");
        // With an empty string, the split gives a single field, so result[16] throws
        // IndexOutOfRangeException, the catch logs the message, and no row is added. This runs
        // before the port is opened.
        Insert("");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        // The port must come from GlobalData before subscribing, or the handler would be attached
        // to the placeholder port.
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // Events that arrive once the port is closed return before reading or replying.
        if (port.IsOpen == false) return;

        int BytesToRead = port.BytesToRead;
        byte[] Data1 = new byte[BytesToRead];
        // Only the bytes buffered at this moment are read; the rest of a frame can come in later
        // events, which is why msg accumulates.
        port.Read(Data1, 0, BytesToRead);

        // Hex pairs separated by spaces, for example "02 41 0D", trimmed so that joining with msg
        // keeps single spacing.
        string strReceived = Util.ByteArrayToHexString(Data1).Trim();


        GlobalData.DisplayData(strReceived);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(strReceived));
        // The acknowledgement goes out for every chunk, before the buffer is checked for a
        // complete frame.
        SendACK();

        // Example: msg "02 41" plus chunk "42 0D" gives "02 41 42 0D"; with an empty msg the extra
        // leading space is trimmed away.
        msg = msg.Trim() + " " + strReceived.Trim();
        msg = msg.Trim();

        // A buffer not starting with the pair 02 is dropped whole. A chunk that arrives mid-frame
        // while nothing is buffered is therefore lost, and collection restarts only on a chunk
        // that begins with 02.
        if (msg.StartsWith("02") == false)
        {
            msg = "";
        }

        // Each whole frame, up to a pair "03", is handled; what follows is put back in msg, which
        // Insert clears, as the start of the next frame.
        string rest = msg;
        foreach (string frame in Util.TakeHexFrames(ref rest))
        {
            Insert(frame);
        }
        msg = rest;
    }
    /// <summary>
    /// Inserts into database.
    /// </summary>
    /// <param name="Data">Required data to export in database.</param>
    public void Insert(string Data)
    {
        // A fixed frame of hex pairs, kept as a sample of the layout; the parsing below works on
        // the value passed in as Data.
        StringBuilder str = new StringBuilder();
        str.Append("02 4D 45 4B 2D 36 34 30 ");
        str.Append("30 20 20 0D 31 38 20 20 ");
        str.Append("20 0D 30 31 30 32 34 0D ");
        str.Append("4D 41 4E 55 41 4C 20 20 ");
        str.Append("20 20 20 20 0D 43 42 43 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 0D 30 31 0D 42 4C 4F ");
        str.Append("4F 44 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 0D 4D 4D ");
        str.Append("4D 20 0D 30 30 30 35 35 ");
        str.Append("35 30 20 20 20 0D 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("0D 32 30 31 37 0D 31 30 ");
        str.Append("0D 32 38 0D 20 20 20 20 ");
        str.Append("20 0D 31 35 0D 32 30 0D ");
        str.Append("33 36 0D 20 20 20 20 20 ");
        str.Append("34 30 30 30 31 36 30 39 ");
        str.Append("20 20 0D 31 32 2E 38 48 ");
        str.Append("20 0D 20 20 20 20 20 20 ");
        str.Append("0D 20 20 20 20 20 20 0D ");
        str.Append("20 20 20 20 20 20 0D 20 ");
        str.Append("20 20 20 20 20 0D 20 20 ");
        str.Append("20 20 20 20 0D 20 20 20 ");
        str.Append("20 20 20 0D 20 20 20 20 ");
        str.Append("20 20 0D 20 20 20 20 20 ");
        str.Append("20 0D 20 20 20 20 20 20 ");
        str.Append("0D 20 20 20 20 20 20 0D ");
        str.Append("34 2E 33 32 20 20 0D 31 ");
        str.Append("31 2E 30 4C 20 0D 33 34 ");
        str.Append("2E 35 4C 20 0D 37 39 2E ");
        str.Append("39 4C 20 0D 32 35 2E 35 ");
        str.Append("4C 20 0D 33 31 2E 39 4C ");
        str.Append("20 0D 31 33 2E 35 20 20 ");
        str.Append("0D 20 20 37 30 4C 20 0D ");
        str.Append("30 2E 30 36 4C 20 0D 20 ");
        str.Append("39 2E 31 20 20 0D 31 37 ");
        str.Append("2E 37 20 20 0D 35 38 2E ");
        str.Append("30 48 20 0D 20 38 2E 33 ");
        str.Append("20 20 0D 33 33 2E 37 4C ");
        str.Append("20 0D 20 37 2E 34 48 20 ");
        str.Append("0D 20 31 2E 31 48 20 0D ");
        str.Append("20 34 2E 33 20 20 0D 20 ");
        str.Append("20 20 20 20 20 0D 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 0D 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 0D 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 20 20 ");
        str.Append("20 20 20 20 20 20 0D 03 ");

        msg = "";

        {
            try
            {
                // Every 03, 02 and 0A pair and every "20 20" substring is removed before
                // conversion, and the field indexes below count what remains. Example: a run "20
                // 20 20" becomes " 20", which leaves one space character in the text.
                Data = Data.Replace("03", "").Replace("02", "").Replace("20 20", "").Replace("0A", "").Trim();
                string strResult = Util.HexString2Ascii(Data.ToString());
                // Fields are split on character 13 (carriage return); reading up to index 38 needs
                // at least 39 fields.
                string[] result = strResult.Split((char)13);
                // Field 16 holds the lab number in this layout; when it is blank, the frame adds
                // no rows and nothing is written.
                LabNo = result[16].Trim();


                if (LabNo != "")
                {
                    // WBC is field 17, and each later parameter takes the next field, up to PDW in
                    // field 38.
                    Param = "WBC";
                    Reading = result[17].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        // L, H and C are stripped wherever they occur, so "7.1C" is stored as
                        // "7.1" and "4.5H" as "4.5"; every other character stays.
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        // Only non-blank fields add a row, so a frame can produce anywhere from
                        // none to 22 rows.
                        objObservation.AddRecord();
                    }

                    // Fields 18 to 22 map in order to NE_PER, LY_PER, MO_PER, EO_PER and BA_PER.
                    Param = "NE_PER";
                    Reading = result[18].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "LY_PER";
                    Reading = result[19].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "MO_PER";
                    Reading = result[20].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    // EO_PER and BA_PER, fields 21 and 22, are the two percentages that this
                    // five-part layout adds beyond neutrophils, lymphocytes and monocytes.
                    Param = "EO_PER";
                    Reading = result[21].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "BA_PER";
                    Reading = result[22].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    // Fields 23 to 27 hold the absolute values in the same order as the
                    // percentages: NE, LY, MO, EO, BA.
                    Param = "NE_ABS";
                    Reading = result[23].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "LY_ABS";
                    Reading = result[24].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "MO_ABS";
                    Reading = result[25].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    // EO_ABS and BA_ABS, fields 26 and 27, mirror the EO_PER and BA_PER fields
                    // above.
                    Param = "EO_ABS";
                    Reading = result[26].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "BA_ABS";
                    Reading = result[27].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    // Fields 28 to 38 map in order to RBC, HGB, HCT, MCV, MCH, MCHC, RDW_CV, PLT,
                    // PCT, MPV and PDW.
                    Param = "RBC";
                    Reading = result[28].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    // HGB comes straight after RBC at field 29; each field is read by a fixed
                    // index, so removing one field earlier in the frame moves every later value
                    // into the wrong parameter.
                    Param = "HGB";
                    Reading = result[29].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "HCT";
                    Reading = result[30].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "MCV";
                    Reading = result[31].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "MCH";
                    Reading = result[32].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "MCHC";
                    Reading = result[33].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    // RDW_CV at field 34 passes through the same L, H and C stripping as the other
                    // values.
                    Param = "RDW_CV";
                    Reading = result[34].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "PLT";
                    Reading = result[35].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "PCT";
                    Reading = result[36].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    Param = "MPV";
                    Reading = result[37].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    // PDW at field 38 is the last and highest index read. A frame with fewer
                    // fields throws here or earlier, so the write below is skipped for that frame.
                    Param = "PDW";
                    Reading = result[38].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "").Replace("C", "");
                        objObservation.AddRecord();
                    }
                    // The rows are written only when at least one was added. After an exception
                    // above, this step is not reached, and rows already passed to AddRecord are
                    // not written by this call.
                    if (objObservation.dtRecord.Rows.Count > 0)
                    {
                        objObservation.Insert();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message text of the exception is logged; the handler then moves on to
                // the next frame in its loop.
                DataLog objLog = new DataLog();
                objLog.GeneralLog(ex.Message);
            }
        }
    }

    private void SendACK()
    {
        // The single byte 06 is sent once for each received chunk, on the shared port taken in
        // load.
        byte[] Data1 = Util.HexStringToByteArray("06");
        port.Write(Data1, 0, Data1.Length);
    }
}
