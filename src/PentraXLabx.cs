/*
 * Receives results from an analyser over the shared serial port and stores them. The receive
 * handler collects hex text from ENQ to EOT, acknowledging the ENQ and each complete frame, and
 * passes the finished message to Insert. Insert strips the framing, splits the records and adds
 * one Mac_Observation row per R record, then saves them all with a single Insert call. The only
 * bytes this class writes are ACKs.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using DataServer;
using System.IO.Ports;
using System.Windows.Forms;
public class PentraXLabx
{
    #region MemberDeclaration
    string msg = "";
    string Machine = "";
    string MsgData = "";
    DataLog dlMsgLog = new DataLog();
    #endregion
    #region Constructors
    public PentraXLabx()
    {
    }
    #endregion
    #region Extra Methods
    private SerialPort port = new SerialPort();
    #endregion
    public string RacNo;
    public string Pos;
    public void load()
    {
        Machine = Util.getApp("Machine");
        dlMsgLog.strPrefix = "Trace";
        GlobalData.OpenPort();
        GlobalData.DtrEnable = true;
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// msg holds the current partial frame and MsgData the message since ENQ. The EOT chunk is
    /// appended without an ACK, and the message is passed on only once MsgData starts with 05 and
    /// ends with 04.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (!port.IsOpen) return;
        int numBytes1 = port.BytesToRead;
        byte[] buff = new byte[numBytes1];
        port.Read(buff, 0, numBytes1);
        string strM = Util.ByteArrayToHexString(buff).Trim();
        msg = msg.Trim() + " " + strM.Trim();
        msg = msg.Trim();
        GlobalData.DisplayData(strM);
        GlobalData.DisplayDataReading(Util.HexString2Ascii(strM));
        dlMsgLog.GeneralLog(DateTime.Now + " " + "PentraXL80:".PadLeft(15, ' ') + Util.HexString2Ascii(strM));

        if (strM == "05")
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("02") && msg.EndsWith("0D 0A"))
        {
            MsgData = MsgData + " " + msg;
            msg = "";
            SendACK();
        }
        else if (msg.StartsWith("04"))
        {
            MsgData = MsgData + " " + msg;
            msg = "";
        }
        else if (msg.Contains("06"))
        {
            msg = "";
            MsgData = "";
        }
        MsgData = MsgData.Trim();

        // Anything received without a preceding ENQ is thrown away.
        if (!MsgData.StartsWith("05"))
        {
            MsgData = "";
            msg = "";
        }

        if (MsgData.StartsWith("05") && MsgData.EndsWith("04"))
        {
            DataLog objTrn = new DataLog();
            Insert(MsgData);
            msg = "";
        }
    }

    /// <summary>
    /// Clears both buffers first, so bytes arriving after this message start a new one.
    /// </summary>
    public void Insert(string Data)
    {
        try
        {
            MsgData = "";
            msg = "";
            Data = Data.Replace("05", "").Replace("04", "").Trim();
            Data = Util.HexString2Ascii(Data);

            string[] strRecord = Regex.Split(Data, "\r\n");
            Data = "";
            for (int i = 0; i < strRecord.Length - 1; i++)
            {
                // Each frame loses its first two characters (STX and frame number) and its last
                // three (ETX and two checksum characters); the piece after the final CR LF is
                // skipped.
                Data += strRecord[i].Substring(2, strRecord[i].Length - 5);
            }
            strRecord = Data.Split('\r');

            string LabNo = "", Reading = "", Param = "";
            Mac_Observation objObservation = new Mac_Observation();

            // This loop also visits the last piece after the final '\r', which only matters if
            // that piece begins with a known record letter.
            for (int i = 0; i < strRecord.Length; i++)
            {
                if (strRecord[i].StartsWith("O|"))
                {
                    // The lab number is field 2 of the O record, cut at the first '^' when
                    // components are present, e.g. "12345^1" gives "12345".
                    LabNo = strRecord[i].Split('|')[2].Trim();
                    if (LabNo.Contains("^")) LabNo = strRecord[i].Split('|')[2].Split('^')[0].Trim();
                    DataLog dlLog = new DataLog();
                    dlLog.strPrefix = "BarcodeDetails";
                    dlLog.GeneralLog(System.DateTime.Now + " =>  " + LabNo);
                }
                else if (strRecord[i].StartsWith("R|"))
                {
                    string entry = "";
                    try
                    {
                        // The entry time is field 13 of the first record; if that field is blank
                        // or the record has fewer fields, the current time is used.
                        entry = strRecord[0].Split('|')[13].Trim();
                        if (string.IsNullOrEmpty(entry)) entry = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                    }
                    catch (Exception ex)
                    {
                        GlobalData.DisplayData(ex.Message);
                        entry = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                    }

                    objObservation.dtentry = entry;
                    // The reading is the whole of field 3, with no split on '^'.
                    Param = strRecord[i].Split('|')[2].Split('^')[3].Trim();
                    Reading = strRecord[i].Split('|')[3].Trim();
                    objObservation.LabNo = LabNo;
                    objObservation.Machine = Machine;
                    objObservation.Param = Machine + "_" + Param;
                    objObservation.Suffix = "";
                    objObservation.Reading = Reading;
                    objObservation.AddRecord();
                }
                else if (strRecord[i].StartsWith("Q|"))
                {
                }

            }
            // Observations are saved once per message, and only if at least one R record was
            // found.
            if (objObservation.dtRecord.Rows.Count > 0)
            {
                objObservation.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "Error";
            dl.GeneralLog(ex.GetBaseException().ToString());
        }
    }


    private void SendACK()
    {
        dlMsgLog.GeneralLog(DateTime.Now + " " + "Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }
}
