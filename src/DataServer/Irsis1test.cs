/*
 * Reads serial data from the shared GlobalData port as hex text and collects it until a frame
 * starts with pair 05 and ends with pair 04. Each chunk is also acknowledged with a 06 byte.
 * Insert cleans the frame in two rounds: it drops chosen byte pairs, decodes the hex to text,
 * trims each line and decodes that line again as hex. It then takes the third CRLF line of the
 * result and splits it on "<AR". From each piece it reads a Key-named parameter and its value into
 * Mac_Observation rows, which are stored with objObservation.Insert. The public LabNo field
 * carries the lab number from the first long piece to the rest and is reset after a store.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Data.Odbc;
using System.Text.RegularExpressions;

namespace DataServer
{
    public class Irsis1test
    {

        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        /// <summary>
        /// Set while a frame is parsed and reset to empty after rows are stored. Only a non-empty
        /// value lets a piece's reading be parsed.
        /// </summary>
        public string LabNo = "";
        string Param = "";
        string Reading = "";
        string sr = "";
        string Reading2 = "";

        /// <summary>
        /// Shared logger; Insert switches its strPrefix before each GeneralLog call.
        /// </summary>
        DataLog pp = new DataLog();


        Mac_Observation objObs = new Mac_Observation();

        public void load()
        {

            // The value from Util.getApp("Machine") prefixes every Param written to the rows.
            Machine = Util.getApp("Machine");
            GlobalData.DisplayData(Machine.ToString() + " - OM \t VALMEMEX - CALLARO");

            GlobalData.OpenPort();
            port = GlobalData.comPort;

            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);

        }
        /// <summary>
        /// Runs for each burst of bytes on the shared port; the buffer must begin with 05 or it is
        /// discarded. Chunks 05 41 and then 42 04 join as 05 41 42 04, which goes to Insert.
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
                Insert(msg);

                msg = "";

            }
        }

        public void Insert(string Data)
        {
            try
            {

                msg = "";

                string sr2Dte = "";
                string sres5 = Data.Replace(" ", "");
                // Walks the spaceless hex two characters at a time. It drops any pair whose first
                // digit is 1, or that equals 06, 01, 08, 05 or 7F. Kept pairs are rebuilt with a
                // leading space, so 05 41 11 42 becomes " 41 42".
                for (int i = 0; i < sres5.Length; i += 2)
                {
                    string thisByte = sres5.Substring(i, 2);
                    if (thisByte.StartsWith("1") | thisByte.Contains("06") | thisByte.Contains("11") | thisByte.Contains("01") |
                        thisByte.Contains("08") | thisByte.Contains("1D") | thisByte.Contains("05")
                        | thisByte.Contains("1F") | thisByte.Contains("7F"))
                    {
                        thisByte = "";
                    }
                    else
                    {
                        sr2Dte = sr2Dte + " " + thisByte;
                    }
                }


                // Runs a further strip of whole bytes on the spaced hex.
                string Dte1 = sr2Dte.Replace("05", "").Replace("04", "")
                    .Replace("02", "").Replace("06", "").Replace("7E", "").Replace("1D", "").Replace("01", "").Trim();
                
                // The first hex decode turns the filtered pairs into text whose lines themselves
                // hold hex.
                Data = Util.HexString2Ascii(Dte1.Replace("17", "").Replace("06", "").Replace(" ", ""));

                Mac_Observation objObservation = new Mac_Observation();

                string s9 = "";
                string[] valueI = Regex.Split(Data, "\r\n");
                // The last two CRLF-split entries are skipped. Each handled line must have at
                // least three characters, or Substring throws and the catch logs the frame.
                for (int d = 0; d < valueI.Length - 2; d++)
                {
                    
                    string strResutl = valueI[d].Substring(1);

                    // The line's last two characters are tested against the listed pairs. Replace
                    // then removes every occurrence of that pair in the line, not only the one at
                    // the end.
                    string charValue = strResutl.Substring(strResutl.Length - 2);
                    string s1 = "";
                    if (charValue.Contains("D2") | charValue.Contains("05") | charValue.Contains("13") | charValue.Contains("30") | charValue.Contains("0F") | charValue.Contains("01") | charValue.Contains("1C") | charValue.Contains("8C") |
                        charValue.Contains("F4") | charValue.Contains("C4") | charValue.Contains("C7") | charValue.Contains("F0") | charValue.Contains("F3") | charValue.Contains("9B")
                        | charValue.Contains("FB") | charValue.Contains("1D") | charValue.Contains("1E") | charValue.Contains("1B") | charValue.Contains("7F") | charValue.Contains("E0") | charValue.Contains("EE")
                        | charValue.Contains("2C") | charValue.Contains("7B") | charValue.Contains("E1") | charValue.Contains("0C") | charValue.Contains("9F") | charValue.Contains("1A") | charValue.Contains("3B")
                        | charValue.Contains("E7") | charValue.Contains("00"))
                    {
                        s1 = strResutl.Replace(charValue, "");
                    }
                    else
                    {
                        s1 = strResutl;
                    }


                    pp.strPrefix = "valueI";
                    // Every 00 byte is removed before the second hex decode.
                    string strResult = Regex.Replace(s1, "..", m => m.Value == "00" ? "" : m.Value).Trim();
                    
                    // The second decode turns the line's hex into text. The results of all lines
                    // are concatenated into s9.
                    string strValue = Util.HexString2Ascii(strResult);
                    s9 = s9 + strValue;

                }
                pp.strPrefix = "XMLSam";
                pp.GeneralLog(s9);

                string[] tstt = Regex.Split(s9, "\r\n");
                        // Keeps only the third CRLF line of s9 and re-encodes it to ASCII with an
                        // empty replacement, so every non-ASCII character is dropped. s9 needs at
                        // least three lines, or the index throws into the catch.
                        string xs = System.Text.ASCIIEncoding.ASCII.GetString(System.Text.Encoding.Convert(
                                    /*current Encoding*/  System.Text.UTF8Encoding.UTF8,
                                    /*Filter to ASCII*/System.Text.Encoding.GetEncoding(
                            System.Text.ASCIIEncoding.ASCII.EncodingName,
                                        /*Replace char*/   new System.Text.EncoderReplacementFallback(string.Empty),
                            /*error preference*/   new System.Text.DecoderExceptionFallback()),
                                System.Text.UTF8Encoding.UTF8.GetBytes(tstt[2])));

                        string[] value = Regex.Split(xs, "<AR");

                        for (int i = 0; i < value.Length ; i++)
                        {
                        
                            // Pieces of 30 characters or fewer are skipped entirely.
                            if ((value[i].Length) > 30)
                            {
                            
                                    // While LabNo is empty, the piece is not parsed. LabNo is only
                                    // set afterwards from value[0], so the first long piece of a
                                    // frame sets the lab number and its own reading is not used.
                                    if (LabNo != "")
                                    {
                                    
                                        if (value[i].Replace("{", "").Contains("Key"))
                                        {
                                            // Element 3 of the quote-split piece names the
                                            // parameter. For a="1" b="GLU2", it is GLU2; non-word
                                            // characters and then digits are stripped, giving
                                            // Param GLU.
                                            string KeyResult = System.Text.RegularExpressions.Regex.Replace(value[i].Split('"')[3], "[^\\w\\d]", "");

                                            Param = System.Text.RegularExpressions.Regex.Replace(KeyResult, @"[0-9]", "");

                                            // Element 10 holds the value. The chained Replace
                                            // calls strip listed substrings and characters before
                                            // filtering, and a piece with fewer than eleven
                                            // quote-split parts throws into the catch.
                                            string result5 = value[i].Split('"')[10].Replace
                                                ("\t", "").Replace("</AR>", "").Replace("ACAC AT=", "").Replace(">", "").Replace("/", "").Replace("ã", "").Replace("G", "").Replace("%", "").Trim();
                                        // The pattern ends with a space, so it removes one
                                        // character outside the class only together with the space
                                        // that follows it.
                                        Regex rgx5 = new Regex("[^\\w\\d+-.<[] ");
                                            result5 = rgx5.Replace(result5, "");
                                        // For PH and SPGR parameters, only digits, '-' and '.' are
                                        // kept.
                                        if (Param.Contains("PH") || Param.Contains("SPGR"))
                                        {
                                            Regex rgx_new = new Regex("[^0-9-.]+");
                                            result5 = rgx_new.Replace(result5, String.Empty);
                                        }
                                        Reading2 = System.Text.ASCIIEncoding.ASCII.GetString(System.Text.Encoding.Convert(
                                        /*current Encoding*/  System.Text.UTF8Encoding.UTF8,
                                        /*Filter to ASCII*/System.Text.Encoding.GetEncoding(
                                        System.Text.ASCIIEncoding.ASCII.EncodingName,
                                                    /*Replace char*/   new System.Text.EncoderReplacementFallback(string.Empty),
                                        /*error preference*/   new System.Text.DecoderExceptionFallback()),
                                        System.Text.UTF8Encoding.UTF8.GetBytes(result5)));
                                            // The reading is the ASCII-filtered value up to the
                                            // first '<'. Bracketed values or values containing
                                            // "none" become empty, so no row is added for them.
                                            Reading = Reading2.Split('<')[0].Trim();
                                            result5 = "";

                                            if ((Reading.StartsWith("[") || Reading.StartsWith("[n") || Reading.EndsWith("]")) || (Reading.Contains("none")))
                                            {
                                                Reading = "";
                                            }
                                        }

                                    }
                                    GlobalData.DisplayDataReading(LabNo + "=> " + Param + "= " + Reading2);
                                    LabNo = value[0].Split('"')[3].Trim();

                            objObservation.LabNo = LabNo.Trim();

                            objObservation.Machine = Machine.Trim();
                            objObservation.Param = Machine + "_" + Param.Trim();
                            objObservation.Suffix = "";
                            objObservation.Reading = Reading.Replace("ACACAT", "").Trim();

                            // Param and Reading are cleared only after a row is added. A blanked
                            // reading therefore leaves Param as it was until the next Key piece.
                            if (objObservation.Reading != "")
                            {
                                objObservation.AddRecord();
                                Param = "";
                                Reading = "";
                            }
                            }
                }

                            // Stores the frame's rows and logs the lab number, then resets LabNo
                            // and clears dtRecord so the next frame starts without a lab number.
                            if (objObservation.dtRecord.Rows.Count > 0)
                            {
                                objObservation.Insert();
                                pp.strPrefix = "valueI";
                                pp.GeneralLog(LabNo);
                                LabNo = "";
                                objObservation.dtRecord.Clear();
                            }



            }
            catch (Exception E)
            {
                // Logs the lab number and the exception under the ERRORR prefix; LabNo is left as
                // it was.
                DataLog dpp = new DataLog();
                dpp.strPrefix = "ERRORR";
                dpp.GeneralLog("BarcodeNo=" + LabNo.ToString());
                dpp.GeneralLog(E.ToString());
            }
          
        }

        /// <summary>
        /// Writes the byte 0x06 to the shared port for every chunk received.
        /// </summary>
        private void SendACK()
        {
            byte[] array = Util.HexStringToByteArray("06");
            port.Write(array, 0, array.Length);
        }



    }
}
