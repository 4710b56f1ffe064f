/*
 * Reads hex-encoded frames from an analyser on a serial port, shows each chunk, answers each chunk
 * with one 06 byte, and turns each complete frame into one row per parameter for a lab number.
 * load must run first: it reads the machine name from settings, opens the shared port and attaches
 * port_DataReceived. The handler keeps a running hex string in msg, cuts whole frames from it and
 * passes each one to Insert. Insert converts the frame to text, splits it on carriage returns and
 * reads fixed field positions. Readings go through the single objObservation instance via
 * AddRecord, and one write at the end of Insert stores them.
 */
using System;
using System.IO.Ports;

public class Koden3Part_privedex
{
    /// <summary>
    /// Starts as a fresh SerialPort, but load replaces it with GlobalData.comPort, so the handler
    /// and SendACK only work on the shared port after load has run.
    /// </summary>
    private SerialPort port = new SerialPort();
    /// <summary>
    /// Hex text gathered across DataReceived events, with pairs separated by single spaces, until
    /// at least one whole frame is present.
    /// </summary>
    string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    /// <summary>
    /// One instance lives as long as this object; each reading sets LabNo, Machine, Param, Suffix
    /// and Reading again before AddRecord, and the rows it gathers are written at the end of
    /// Insert.
    /// </summary>
    Mac_Observation objObservation = new Mac_Observation();

    public void load()
    {
        // Machine prefixes every stored parameter name, so it is read before the handler is
        // attached and can fire.
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        // The port is opened and taken from GlobalData before subscribing; subscribing earlier
        // would attach the handler to the placeholder port created in the field initialiser.
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen == false)
        {
            return;
        }
        else
        {
            // Only the bytes buffered right now are read, so a frame can arrive split over several
            // events; that is why msg accumulates.
            int BytesToRead = port.BytesToRead;
            byte[] Data1 = new byte[BytesToRead];
            port.Read(Data1, 0, BytesToRead);
            // The hex form is pairs separated by spaces, for example "02 41 0D"; Trim removes edge
            // spaces so that joining with msg keeps single spacing.
            String strReceived = Util.ByteArrayToHexString(Data1).Trim();


            GlobalData.DisplayData(strReceived);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strReceived));
            // An acknowledgement is sent for every chunk, whether or not it completes a frame, and
            // before any parsing.
            SendACK();

            // Example: msg "02 41" and chunk "42 0D" give "02 41 42 0D"; when msg is empty the
            // leading space added here is removed by the next Trim.
            msg = msg.Trim() + " " + strReceived.Trim();
            msg = msg.Trim();

            // A buffer that does not begin with the pair 02 is discarded whole, so a chunk
            // arriving mid-frame while nothing is buffered is dropped; collection restarts only
            // when a chunk begins with 02.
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
    }
    /// <summary>
    /// Inserts into database.
    /// </summary>
    /// <param name="Data">Required data to export in database.</param>
    public void Insert(string Data)
    {
        msg = "";
        {
            try
            {

                // Every 03, 02 and 0A pair and every "20 20" substring is removed before
                // conversion, so the field positions below count what remains. Example: "20 20 20"
                // loses its first two pairs and leaves " 20", one space character after
                // conversion.
                Data = Data.Replace("03", "").Replace("02", "").Replace("20 20", "").Replace("0A", "").Trim();
                string strResult = Util.HexString2Ascii(Data.ToString());
                // Character 13 (carriage return) separates fields. The fixed indexes below need at
                // least 46 fields; a shorter frame throws IndexOutOfRangeException at the first
                // missing index, and the catch handles it.
                string[] result = strResult.Split((char)13);
                // Field 17 is taken as the lab number; when it is blank after trimming, no rows
                // are added and nothing is written for this frame.
                LabNo = result[17].Trim();


                if (LabNo != "")
                {
                    // WBC comes from field 18, right after the lab number. The other parameters
                    // come from fields 40 to 45 and then 29 to 39, so rows are added in a
                    // different order from the fields.
                    Param = "WBC";
                    Reading = result[18].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        // The letters L and H are stripped wherever they occur, so "4.5H" is
                        // stored as "4.5"; every other character stays.
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        // Each non-blank field adds one row; a blank field is skipped and adds
                        // nothing.
                        objObservation.AddRecord();
                    }
                    // Fields 40 to 45 map in order to LY_PER, MO_PER, NE_PER, LY_ABS, MO_ABS and
                    // NE_ABS.
                    Param = "LY_PER";
                    Reading = result[40].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "MO_PER";
                    Reading = result[41].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "NE_PER";
                    Reading = result[42].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "LY_ABS";
                    Reading = result[43].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "MO_ABS";
                    Reading = result[44].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "NE_ABS";
                    // NE_ABS reads field 45, the highest index used, so this is where a frame with
                    // fewer than 46 fields stops parsing.
                    Reading = result[45].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    // Fields 29 to 39 map in order to RBC, HGB, HCT, MCV, MCH, MCHC, RDW_CV, PLT,
                    // PCT, MPV and PDW.
                    Param = "RBC";
                    Reading = result[29].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "HGB";
                    Reading = result[30].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "HCT";
                    Reading = result[31].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "MCV";
                    Reading = result[32].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "MCH";
                    Reading = result[33].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "MCHC";
                    Reading = result[34].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "RDW_CV";
                    Reading = result[35].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "PLT";
                    Reading = result[36].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "PCT";
                    Reading = result[37].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "MPV";
                    Reading = result[38].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    Param = "PDW";
                    Reading = result[39].Trim();
                    if (Reading != "")
                    {
                        objObservation.LabNo = LabNo;
                        objObservation.Machine = Machine;
                        objObservation.Param = Machine + "_" + Param;
                        objObservation.Suffix = "";
                        objObservation.Reading = Reading.Replace("L", "").Replace("H", "");
                        objObservation.AddRecord();
                    }
                    // The rows are written only when at least one was added. If an exception is
                    // thrown earlier, this step is skipped, and rows already passed to AddRecord
                    // are not written by this call.
                    if (objObservation.dtRecord.Rows.Count > 0)
                    {
                        objObservation.Insert();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged; the handler then continues with the next
                // frame from its loop.
                DataLog objLog = new DataLog();
                objLog.GeneralLog(ex.Message);
            }
        }
    }


    private void SendACK()
    {
        // The one-byte reply 06 is the only thing this code writes to the port.
        byte[] Data1 = Util.HexStringToByteArray("06");
        port.Write(Data1, 0, Data1.Length);
    }
}
