/*
 * Collects a printed-style report from an analyser over the shared serial port and turns its
 * electrolyte lines into stored readings. The receive handler adds each read to a hex buffer. Once
 * the buffer ends with 1B 00 20 0A and is longer than 1500 characters, it passes the buffer to
 * Insert. Insert decodes the text to lines and remembers the patient ID. It adds one
 * Mac_Observation row for each matching Na, K, iCa or Cl line and saves them all with one Insert
 * call. Neither the handler nor Insert writes to the port.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using DataServer;
using System.IO.Ports;

public class ST200PRO_Beng
{

    #region MemberDeclaration
    string msg = "";
    string Machine = "";
    string LabNo = "";
    string Param = "";
    string Reading = "";
    Mac_Observation objObs = new Mac_Observation();
    DataLog dlMsgLog = new DataLog();
    #endregion
    #region Constructors
    public ST200PRO_Beng()
    {
    }
    #endregion
    #region Extra Methods
    private SerialPort port = new SerialPort();
    #endregion
    /// <summary>
    /// Opens the shared port and subscribes the handler; it must be called before any readings can
    /// arrive.
    /// </summary>
    public void load()
    {
        Machine = Util.getApp("Machine");
        GlobalData.OpenPort();
        port = GlobalData.comPort;
        port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
    }

    /// <summary>
    /// No ACK is sent and no start marker is required; every read is appended to msg until the end
    /// condition holds.
    /// </summary>
    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        if (port.IsOpen)
        {
            int numBytes1 = port.BytesToRead;
            byte[] buff = new byte[numBytes1];
            port.Read(buff, 0, numBytes1);
            string strM = Util.ByteArrayToHexString(buff).Trim();
            GlobalData.DisplayData(strM);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(strM));
            msg = msg.Trim() + " " + strM.Trim();
            msg = msg.Trim();
            DataLog dlLogi = new DataLog();
            dlLogi.strPrefix = "insertsection";
            // Both conditions must hold; a buffer with this ending that is 1500 characters or
            // shorter keeps growing.
            if (msg.EndsWith("1B 00 20 0A") && msg.Length > 1500)
            {
                dlLogi.GeneralLog("msg.EndsWith(20 0A) ) => " + msg.Length.ToString());
                dlLogi.GeneralLog("\n"+msg.ToString());
                Insert(msg);
                msg = "";
            }
        }
    }
    public void Insert(string Data)
    {
        msg = "";
        try
        {
            // Every occurrence of the text 1B and 21 is removed before decoding, and NUL
            // characters after it.
            Data = Data.Replace("1B", "").Replace("21", "");
            Data = Util.HexString2Ascii(Data.Trim());
            Data = Data.Replace("\0", "");

            Mac_Observation objenq = new Mac_Observation();
            string LabNo = "";
            string[] sdata = Data.Split('\n');
            DataLog dlLog = new DataLog();


            // Each line except the piece after the last '\n' is logged with its index.
            for (int i = 0; i <= sdata.Length - 2; i++)
            {
                dlLog.strPrefix = "St200";
                dlLog.GeneralLog(i + " => " + sdata[i].ToString());
            }
          
            for (int i = 0; i < sdata.Length - 1; i++)
            {
                // The lab number applies to every following result line until another Patient ID
                // line.
                if (sdata[i].Contains("Patient ID :"))
                {
                    LabNo = sdata[i].Replace("Patient ID :","").Replace("\0","").Trim();
                }

                if (sdata[i].StartsWith("Na") && sdata[i].Contains("mmol/L"))
                {
                    // Split(' ') keeps empty tokens between repeated spaces, so the token
                    // positions 3, 4, 2 and 3 used for Na, K, iCa and Cl count those empty entries
                    // too.
                    string Param = sdata[i].Split(' ')[0].Replace("\0","").Trim();
                    string Reading = sdata[i].Split(' ')[3].Replace("\0", "").Trim();
                    objenq.LabNo = LabNo;
                    objenq.Param = Machine + "_" + Param;
                    objenq.Machine = Machine;
                    objenq.Reading = Reading;
                }
                // Any line that starts with K and contains mmol/L matches here, with its reading
                // at token 4.
                if (sdata[i].StartsWith("K") && sdata[i].Contains("mmol/L"))
                {
                    string Param = sdata[i].Split(' ')[0].Replace("\0", "").Trim();
                    string Reading = sdata[i].Split(' ')[4].Replace("\0", "").Trim();

                    objenq.LabNo = LabNo;
                    objenq.Param = Machine + "_" + Param;
                    objenq.Machine = Machine;
                    objenq.Reading = Reading;
                }

                if (sdata[i].StartsWith("iCa") && sdata[i].Contains("mg/dL"))
                {
                    string Param = sdata[i].Split(' ')[0].Replace("\0", "").Replace("=","").Trim();
                    string Reading = sdata[i].Split(' ')[2].Replace("\0", "").Trim();

                    objenq.LabNo = LabNo;
                    objenq.Param = Machine + "_" + Param;
                    objenq.Machine = Machine;
                    objenq.Reading = Reading;
                }

                if (sdata[i].StartsWith("Cl") && sdata[i].Contains("mmol/L"))
                {
                    // For Cl, every 'i' and '=' is also removed from the name token.
                    string Param = sdata[i].Split(' ')[0].Replace("i", "").Replace("\0", "").Replace("=","").Trim();
                    string Reading = sdata[i].Split(' ')[3].Replace("\0", "").Trim();
                    
                    objenq.LabNo = LabNo;
                    objenq.Param = Machine + "_" + Param;
                    objenq.Machine = Machine;
                    objenq.Reading = Reading;
                }
                // A row is added only when this line set both a name and a reading; clearing Param
                // afterwards stops the same reading being added again on lines that match nothing.
                if (objenq.Param != "")
                {
                    if (objenq.Reading!= "")
                    {
                        objenq.AddRecord();
                        objenq.Param = "";
                    }
                   
                }

               
            }

            // All rows of the report are saved together, and only if at least one line matched.
            if (objenq.dtRecord.Rows.Count > 0)
            {
                objenq.Insert();
            }

        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "EXception";
            dl.GeneralLog(ex.ToString());
        }
    }

    private void SendACK()
    {

        byte[] buff = Util.HexStringToByteArray("06");
        port.Write(buff, 0, buff.Length);
    }
}
