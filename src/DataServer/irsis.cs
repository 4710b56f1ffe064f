/*
 * Reads serial data from the shared GlobalData port as hex text and acknowledges each chunk with a
 * 06 byte. Once the buffer starts with 05 and ends with 04, it logs the buffer with a timestamp
 * and passes it to Insert. Insert splits the hex on 04 into blocks. Each block is decoded twice,
 * with the two outer characters of each line trimmed between decodes and non-printable characters
 * filtered out. The third CRLF line is split on "<AR" and read for Key-named parameters and
 * values. The public LabNo field is set from the first piece and reset after each block's rows are
 * stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data.Odbc;
using System.Text.RegularExpressions;

namespace DataServer
{
   public class irsis
    {

        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        /// <summary>
        /// Empty at the start of a block; only a non-empty value lets a piece's reading be parsed.
        /// </summary>
        public string LabNo = "";
        string Param = "";
        string Reading = "";
        string sr = "";
        string Reading2 = "";

        DataLog pp = new DataLog();


        Mac_Observation objObs = new Mac_Observation();

        public void load()
        {

            Machine = Util.getApp("Machine");
            GlobalData.DisplayData(Machine.ToString() + "  \t VALMEMEX - CALLARO");

            GlobalData.OpenPort();
            port = GlobalData.comPort;

            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        }
        /// <summary>
        /// A buffer that does not start with 05 is cleared. Chunks 05 41 and 42 04 join as 05 41 42
        /// 04, which is logged and then passed to Insert.
        /// </summary>
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;

            int bytes = port.BytesToRead;
            byte[] comBuffer = new byte[bytes];
            port.Read(comBuffer, 0, bytes);
            string sData = Util.ByteArrayToHexString(comBuffer).Trim();
            GlobalData.DisplayData(sData);
            GlobalData.DisplayDataReading((Util.HexString2Ascii(sData)));
            SendACK();

           
            msg = msg.Trim() + " " + sData.Trim();
            msg = msg.Trim();
            if (!msg.StartsWith("05"))
            {
                msg = "";
            }

            if (msg.StartsWith("05") && (msg.EndsWith("04")))
            {
                DataLog lg = new DataLog();
                 
                lg.strPrefix = "InsertDateHex";
                lg.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + msg);
                Insert(msg);

                msg = "";

            }
        }


        public void Insert(string Data)
        {
            try
            {
                // Splitting on 04 leaves an empty last entry after the closing pair, and the loop
                // skips it. For 05 41 04 05 42 04, the blocks are 05 41 and 05 42.
                string[] strdatacount = Regex.Split(Data, "04");
                for (int j = 0; j < strdatacount.Length - 1; j++)
                {
                    msg = "";
                    Data = strdatacount[j].Trim();
                    string strdata = Data.Replace("17", "");
                    string strdata5 = "";
                    // Drops the first two characters of the trimmed block, which is the leading 05
                    // pair, then all spaces: 05 41 42 becomes 4142.
                    string Data5 = strdata.Substring(2).Replace(" ", "");
                    DataLog lg = new DataLog();
                    strdata5 = Util.HexString2Ascii(Data5);

                    string Datas = "";
                    string[] value = Regex.Split(strdata5, "\r\n");
                    // The last two entries are skipped. Each handled line loses two characters at
                    // each end before the second hex decode, so a line shorter than four
                    // characters throws and ends the whole Insert call in the catch.
                    for (int i = 0; i < value.Length - 2; i++)
                    {
                        string remark = value[i].Remove(value[i].Length - 2, 2);
                        string remark2 = remark.Substring(2).Trim();
                        string value5 = Util.HexString2Ascii(remark2);
                        // Keeps tab, LF, CR and characters from 0x20 to 0x7E and removes
                        // everything else.
                        string final =
                           System.Text.RegularExpressions.Regex.Replace(value5,
                         @"[^\u0009^\u000A^\u000D^\u0020-\u007E]", "");

                        Datas = Datas + final;

                    }


                    lg.strPrefix = "XMLCODESAM";
                    string xmltags = System.Text.RegularExpressions.Regex.Replace(Datas, @"[^\u0009^\u000A^\u000D^\u0020-\u007E]", "");
                    string[] values = Regex.Split(xmltags, "\r\n");
                    // Needs at least three CRLF lines, or the index throws into the catch.
                    string[] strarr = Regex.Split(values[2], "<AR");

                    Mac_Observation objObservation = new Mac_Observation();

                    for (int i = 0; i < strarr.Length; i++)
                    {
                        lg.GeneralLog(strarr[i]);

                        if ((strarr[i].Length) > 30)
                        {

                            // The first piece over 30 characters only sets LabNo, from strarr[0].
                            // The Key and value parsing follows the rules of Irsis1test.Insert,
                            // without its ASCII re-encoding and without removing "G".
                            if (LabNo != "")
                            {

                                if (strarr[i].Replace("{", "").Contains("Key"))
                                {
                                    string KeyResult = System.Text.RegularExpressions.Regex.Replace(strarr[i].Split('"')[3], "[^\\w\\d]", "");

                                    Param = System.Text.RegularExpressions.Regex.Replace(KeyResult, @"[0-9]", "");

                                    string result5 = strarr[i].Split('"')[10].Replace
                                        ("\t", "").Replace("</AR>", "").Replace("ACAC AT=", "").Replace(">", "").Replace("/", "").Replace("ã", "").Replace("%", "").Trim();
                                    Regex rgx5 = new Regex("[^\\w\\d+-.<[] ");
                                    result5 = rgx5.Replace(result5, "");
                                    if (Param.Contains("PH") || Param.Contains("SPGR"))
                                    {
                                        Regex rgx_new = new Regex("[^0-9-.]+");
                                        result5 = rgx_new.Replace(result5, String.Empty);
                                    }
                                    // The reading is the text before the first '<'. Bracketed
                                    // readings or readings with "none" are blanked and add no row.
                                    Reading = result5.Split('<')[0].Trim();
                                    result5 = "";

                                    if ((Reading.StartsWith("[") || Reading.StartsWith("[n") || Reading.EndsWith("]")) || (Reading.Contains("none")))
                                    {
                                        Reading = "";
                                    }
                                }

                            }
                            LabNo = strarr[0].Split('"')[3].Trim();

                            objObservation.LabNo = LabNo.Trim();

                            objObservation.Machine = Machine.Trim();
                            objObservation.Param = Machine + "_" + Param.Trim();
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("ACACAT", "").Trim();

                            if (objObservation.Reading != "")
                            {
                                objObservation.AddRecord();
                                Param = "";
                                Reading = "";
                            }
                        }
                    }

                    // Stores this block's rows and logs the lab number with a timestamp. LabNo and
                    // dtRecord are then reset so the next block starts without a lab number.
                    if (objObservation.dtRecord.Rows.Count > 0)
                    {
                        objObservation.Insert();
                        lg.strPrefix = "Barcodeno";
                        lg.GeneralLog(DateTime.Now.ToString("dd:MM:yyyy:HH:mm:ss") + " =>  BarcodeNo=" + LabNo.ToString());
                        LabNo = "";
                        objObservation.dtRecord.Clear();
                    }

                }
        
            }
            catch (Exception E)
            {
                DataLog dpp = new DataLog();
                dpp.strPrefix = "ERRORR";
                dpp.GeneralLog(DateTime.Now + " =>  BarcodeNo=" + LabNo.ToString());
                dpp.GeneralLog(E.ToString());
            }

          
        }

        private void SendACK()
        {
            byte[] array = Util.HexStringToByteArray("06");
            port.Write(array, 0, array.Length);
        }


        

    }
}
