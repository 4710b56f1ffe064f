/*
 * Reads data from a serial-attached instrument, answers each received chunk, and stores the parsed
 * results. load opens the shared port and hooks port_DataReceived, which appends each chunk as hex
 * to msg; once msg starts with 05 and ends with 04, Insert converts it to ASCII lines and saves a
 * record per R| line through Mac_Observation. msg is shared state: the handler builds it up and
 * Insert clears it. The image helpers are independent of this flow.
 */
using System;
using System.Windows.Forms;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.IO.Ports;
using System.Data.Sql;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using MySql.Data;
using System.Runtime.InteropServices;
using System.IO;

using System;
using System.Windows;

using Newtonsoft.Json.Linq;

public class D10_New
{
    SerialPort port = new SerialPort();
    DataTable dtRef = null;
    string msg = "";
    string Machine = "";
    Mac_Observation objMac = new Mac_Observation();
    string moveImage = "";
    FileInfo objFI;
    FileInfo infomove;
    string LabNo = "";

    public void load()
    {
        // Read once here; every stored parameter name is prefixed with it.
        Machine = Util.getApp("Machine");

        GlobalData.DtrEnable = true;
        GlobalData.OpenPort();

        port = GlobalData.comPort;
        // The port field is replaced by the shared GlobalData port before hooking, so the handler
        // listens on the port GlobalData opened.
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    #region DataRecived
    void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            if (port.IsOpen == true)
            {
                int byteCount = port.BytesToRead;
                Byte[] data = new Byte[byteCount];
                port.Read(data, 0, byteCount);
                String DataString = Util.ByteArrayToHexString(data).Trim();
                GlobalData.DisplayData(DataString);
                GlobalData.DisplayDataReading(Util.HexString2Ascii(DataString));
                
                SendACK();

                // Chunks are joined with one space and trimmed, so StartsWith and EndsWith test
                // the first and last bytes of the whole accumulated frame.
                msg = msg.Trim() + " " + DataString.Trim();
                msg = msg.Trim();
              
                // Text that does not begin with 05 is discarded, so a chunk arriving mid-frame is
                // dropped until one starting with 05 arrives.
                if (!(msg.StartsWith("05")))//Start
                {
                    msg = "";                                      
                } if (msg.StartsWith("05") && msg.EndsWith("04"))//End
                {
                    Insert(msg);
                }
            }
        }
        catch (Exception ex)
        {
            new DataLog { strPrefix = "Exception" }.GeneralLog(ex.Message);
        }
    }
    #endregion

    public void Insert(string Data)
    {
        // Cleared before parsing so the next chunk starts a fresh frame even if parsing throws.
        msg = "";

        try
        {
            Data = Data.Replace("05", "").Replace("04", "");
            Data = Util.HexString2Ascii(Data.Trim());
            string[] arrData = Data.Split(new char[] { '\n' });

            Mac_Observation objMac = new Mac_Observation();
            // Stops before the last element, so text after the final newline is not parsed.
            for (int i = 0; i < arrData.Length - 1; i++)
            {
                if (arrData[i].Contains("O|"))
                {
                    // Third pipe field; the field keeps it so later R| lines take the most recent
                    // value.
                    LabNo = arrData[i].Split(new char[] { '|' })[2].Trim();
                }
                else if (arrData[i].Contains("R|"))
                {
                    string Param = arrData[i].Split(new char[] { '|' })[2].Replace("^", "").Trim();
                    string Result = arrData[i].Split(new char[] { '|' })[3].Trim();

                    objMac.LabNo = LabNo;
                    objMac.Machine = Machine;
                    // For example, Machine "M1" and a field "^^^GLU" give "M1_GLU".
                    objMac.Param = Machine + "_" + Param;
                    objMac.Suffix = "";
                    objMac.Reading = Result;
                    objMac.AddRecord();
                }
            }
            // Nothing is written when no R| line was found.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
                      
        }
        catch (Exception ex)
        {
            new DataLog { strPrefix = "Exception" }.GeneralLog(ex.Message);
        }
    }
    
    private void SendACK()
    {       
        byte[] returnValue = Util.HexStringToByteArray("06");
        port.Write(returnValue, 0, returnValue.Length);
    }

    private void bwWork_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
    {
    }

    /// <summary>
    /// Returns the first installed decoder whose format GUID matches, or null if none does.
    /// </summary>
    private ImageCodecInfo GetEncoder(ImageFormat format)
    {

        ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();

        foreach (ImageCodecInfo codec in codecs)
        {
            if (codec.FormatID == format.Guid)
            {
                return codec;
            }
        }
        return null;
    }

    private Image returnImage = null;
    public Image byteArrayToImage(byte[] byteArrayIn)
    {
        try
        {
            MemoryStream ms = new MemoryStream(byteArrayIn, 0, byteArrayIn.Length);
            ms.Write(byteArrayIn, 0, byteArrayIn.Length);
            // On failure the field keeps its previous value, so the last decoded image (or null)
            // is returned.
            returnImage = Image.FromStream(ms, true);
        }
        catch
        {
        }
        return returnImage;
    }

    public Image Base64ToImage(string base64String)
    {
        // Convert Base64 String to byte[]
        byte[] imageBytes = Convert.FromBase64String(base64String);
        MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);

        // Convert byte[] to Image
        ms.Write(imageBytes, 0, imageBytes.Length);
        // Invalid Base64 throws here rather than returning null.
        return Image.FromStream(ms, true);
    }
}
