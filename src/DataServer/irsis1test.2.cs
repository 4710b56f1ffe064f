/*
 * Receives 05…04 frames on the shared serial port and sends an ACK for each chunk, in the same way
 * as the other serial readers. Insert then decodes the frame in stages. First it filters control
 * bytes out of the hex. Then it decodes each line, which is itself hex text, and joins the
 * results. From the joined text it takes the third line as XML-like markup and splits it on "<AR"
 * elements. The lab number comes from the text before the first element. Each later element that
 * contains "Key" supplies one parameter and reading. LabNo is a public field that keeps its value
 * between calls until a successful save clears it.
 */
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace DataServer
{
    public class irsis1test
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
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
            GlobalData.DisplayData(Machine.ToString() + " - OM \t VALMEMEX - CALLARO");
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }
        
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            int noOfBytes = port.BytesToRead;
            byte[] buffer = new byte[noOfBytes];
            port.Read(buffer, 0, noOfBytes);
            
            string msg1 = Util.ByteArrayToHexString(buffer).Trim();
            GlobalData.DisplayData(msg1);
            GlobalData.DisplayDataReading(Util.HexString2Ascii(msg1));
            SendACK();
            msg = msg.Trim() + " " + msg1.Trim();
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



        public void Insert(string Data)
        {
            try
            {

                // Insert clears the shared receive buffer itself, so a direct call also discards
                // any partial frame.
                msg = "";
                string decodedMessage = "";
                string cleanMessage = Data.Replace(" ", "");
                // Walks the unspaced hex two characters at a time. It drops every byte whose first
                // digit is 1, plus the listed pairs, and keeps the rest space-separated for the
                // next pass.
                for (int CharacterIndex = 0; CharacterIndex < cleanMessage.Length; CharacterIndex += 2)
                {
                    string tempHexCode = cleanMessage.Substring(CharacterIndex, 2);
                    if (tempHexCode.StartsWith("1") | tempHexCode.Contains("06") | tempHexCode.Contains("11") | tempHexCode.Contains("01") | tempHexCode.Contains("08") | tempHexCode.Contains("1D") | tempHexCode.Contains("05") | tempHexCode.Contains("1F") | tempHexCode.Contains("7F"))
                    { tempHexCode = ""; }
                    
                    else
                    {
                        decodedMessage = decodedMessage + " " + tempHexCode;
                      
                    }
                }

                // A second pass removes more control pairs from the spaced hex, so only whole bytes
                // match.
                string str = decodedMessage.Replace("05", "").Replace("04", "").Replace("02", "").Replace("06", "").Replace("7E", "").Replace("1D", "").Replace("01", "").Trim();
                string str11 = Util.HexString2Ascii(str.Replace("17", "").Replace("06", "").Replace(" ", ""));
                Mac_Observation objmac = new Mac_Observation();
                string[] a2 = System.Text.RegularExpressions.Regex.Split(str11, "\r\n");
                string hexa = "";
                string da2 = "";
                string decimalVal;
               
                // The last two pieces of the split are skipped, and nothing is decoded when there
                // are fewer than three. Each line loses its first character. A line shorter than
                // three characters throws, and the whole frame falls to the catch.
                for (int i = 0; i < a2.Length -2; i++)
                {
                    string s = a2[i].Substring(1);
                    decimalVal = s.Substring(s.Length-2);
                    // When the last two characters of the line contain any of the listed pairs,
                    // those two characters are cut off before the line is decoded. Otherwise the
                    // line is decoded whole.
                    if (decimalVal.Contains("D2") | decimalVal.Contains("05") | decimalVal.Contains("13") |
                        decimalVal.Contains("30") | decimalVal.Contains("0F") | decimalVal.Contains("01") |
                        decimalVal.Contains("1C") | decimalVal.Contains("8C") | decimalVal.Contains("F4") |
                        decimalVal.Contains("C4") | decimalVal.Contains("C7") | decimalVal.Contains("F0") |
                        decimalVal.Contains("F3") | decimalVal.Contains("9B") | decimalVal.Contains("FB") |
                        decimalVal.Contains("1D") | decimalVal.Contains("1E") | decimalVal.Contains("1B") |
                        decimalVal.Contains("7F") | decimalVal.Contains("E0") | decimalVal.Contains("EE") |
                        decimalVal.Contains("2C") | decimalVal.Contains("7B") | decimalVal.Contains("E1") |
                        decimalVal.Contains("0C") | decimalVal.Contains("9F") | decimalVal.Contains("1A") |
                        decimalVal.Contains("3B") | decimalVal.Contains("E7") | decimalVal.Contains("00")
                        )
                    { da2 = s.Remove(s.Length - 2); }
                    else
                    { da2 = s; }
                  

                    pp.strPrefix = "valueI";

                    // All "00" pairs are removed before the hex is turned into text and appended
                    // to hexa.
                    string decvalue = da2.Replace("00", "").Trim();
                    string sCharacterValue = Util.HexString2Ascii(decvalue);
                    hexa += sCharacterValue;
                }

                        pp.strPrefix = "XMLAlex";
                        pp.GeneralLog(hexa);
                        string[] Arrr = System.Text.RegularExpressions.Regex.Split(hexa, "\r\n");
                        // Only the third line of the decoded text is used, and fewer than three
                        // lines throws. Converting it to ASCII with an empty replacement fallback
                        // drops every non-ASCII character.
                        string xmlrecord = Encoding.ASCII.GetString(Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(Encoding.ASCII.EncodingName, new EncoderReplacementFallback(string.Empty), new DecoderExceptionFallback()), Encoding.UTF8.GetBytes(Arrr[2])));
                        
                        string[] arr = System.Text.RegularExpressions.Regex.Split(xmlrecord, "<AR");
                        
                        for (int i = 0; i < arr.Length; i++)
                        {
                            // Pieces of 30 characters or fewer are ignored.
                            if (arr[i].Length > 30)
                            {
                                // A piece is parsed only after LabNo is set. On a fresh frame, the
                                // first long piece therefore only fills LabNo further down, and
                                // the parameters come from the pieces after it.
                                if (LabNo != "" && arr[i].Replace("{","").Contains("Key"))
                                {

                                    string param1 = arr[i].Split('"')[3];
                                    // Non-word characters and then digits are removed from the
                                    // second quoted value. For example, "SPGR 2" becomes "SPGR2"
                                    // and then "SPGR".
                                    Param = System.Text.RegularExpressions.Regex.Replace(param1, "[^\\w\\d]", ""); //to remove unwanted spl chars

                                    Param = System.Text.RegularExpressions.Regex.Replace(Param, "[0-9]", "");
                                    // The reading comes from the eleventh quote-delimited piece,
                                    // with tags and the listed markers stripped out.
                                    string r1 = arr[i].Split('"')[10].Replace("\t", "").Replace("</AR>", "").Replace("ACAC AT=", "").Replace(">", "").Replace("/", "").Replace("ã", "").Replace("G", "").Replace("%", "").Trim();


                                    System.Text.RegularExpressions.Regex rgx1 = new System.Text.RegularExpressions.Regex(@"[^\w\d+-.<[] ");

                                    r1 = rgx1.Replace(r1, "");



                                    // For these two parameters, any run of characters outside the
                                    // 0-9, '-' and '.' class is removed. For example, "1.020 x"
                                    // becomes "1.020".
                                    if (Param.Contains("PH") || Param.Contains("SPGR"))
                                    {
                                        System.Text.RegularExpressions.Regex rgx = new System.Text.RegularExpressions.Regex("[^0-9-.]+");

                                        r1 = rgx.Replace(r1, "");
                                    }
                                    Reading2 = Encoding.ASCII.GetString(Encoding.Convert(Encoding.UTF8, Encoding.GetEncoding(Encoding.ASCII.EncodingName, new EncoderReplacementFallback(string.Empty), new DecoderExceptionFallback()), Encoding.UTF8.GetBytes(r1)));
                                    // Only the text before the first '<' is kept. Values that look
                                    // like bracketed placeholders or contain "none" are blanked,
                                    // so no record is added for them.
                                    Reading = Reading2.Split('<')[0].Trim();
                                    r1 = "";
                                    if (Reading.StartsWith("[") || Reading.StartsWith("[n") || Reading.EndsWith("]") || Reading.Contains("none"))
                                    {
                                        Reading = "";
                                    }


                                }

                                GlobalData.DisplayDataReading(LabNo + "=> " + Param + "= " + Reading2);
                                // LabNo is taken from the fourth quoted value in the text before
                                // the first element. This happens after the display line, which
                                // shows the previous value.
                                LabNo = arr[0].Split('"')[3].Trim();


                                objmac.LabNo = LabNo.Trim();
                                objmac.Machine = Machine.Trim();
                                objmac.Param = Machine + "_" + Param.Trim();
                                objmac.Suffix = "";
                                objmac.Reading = Reading.Replace("ACACAT", "").Trim();
                                // A record is added only for a non-empty reading. Param and
                                // Reading are then cleared, so a piece that fails to parse cannot
                                // re-add the previous values.
                                if (objmac.Reading != "")
                                {
                                    objmac.AddRecord();
                                    Param = ""; Reading = "";
                                }
                            }

                        }
                
                // All rows for the frame are saved in one call. LabNo and the table are then
                // cleared so the next frame starts fresh. After an exception, LabNo stays set for
                // the next call.
                if (objmac.dtRecord.Rows.Count > 0)
                {
                    objmac.Insert();
                    pp.strPrefix = "valueI";
                    pp.GeneralLog(LabNo);
                    LabNo = "";
                    objmac.dtRecord.Clear();
                }
            }

             catch (Exception ex)
            {
                DataLog pp4 = new DataLog();
                pp4.strPrefix = "ERRORR";
                pp4.GeneralLog("BarcodeNo=" + LabNo.ToString());
                pp4.GeneralLog(ex.ToString());
            }

        }
       

        private void SendACK()
        {
            byte[] byte1 = Util.HexStringToByteArray("06");
            port.Write(byte1, 0, byte1.Length);
        }







    }


}
