/*
 * Exchanges data with an analyser over the shared serial port in both directions. Incoming bytes
 * are acknowledged chunk by chunk and gathered as hex in msg, from an ENQ byte (05) up to an EOT
 * byte (04). Insert splits each complete message into '|'-separated fields, and their two-letter
 * codes decide whether a field is a lab number, a plain reading or part of a susceptibility block.
 * The new rows replace earlier rows for that lab number. sendMachineParam builds an order from
 * GlobalData.getOrder rows, keeps it in sendData and opens the exchange by writing ENQ.
 */
using System;
using System.Text;
using System.IO.Ports;
using System.Threading;
using MySql.Data;
using MySql.Data.MySqlClient;
using System.Windows;
using System.Data;


    public class Vitek2c
    {
        SerialPort port = new SerialPort();
        string msg = "";
        string Machine = "";
        /// <summary>
        /// Order text built by sendMachineParam, one CR-terminated record per line.
        /// </summary>
        string sendData = "";
        bool isTransfer = false;
        string _RequestCode = "";
        
        int Prefix = 1;
        string MsgData = "";
        DataLog dlMsgLog = new DataLog();
        /// <summary>
        /// Rack and position placed into the order record as they are; a null adds nothing to the
        /// string.
        /// </summary>
        public string RacNo ;
        public string Pos ;

        public void load()
        {
            Machine = Util.getApp("Machine");
            
            dlMsgLog.strPrefix = "Trace";
            GlobalData.OpenPort();
            port = GlobalData.comPort;
            port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
        }

        /// <summary>
        /// Synchronized locks on this instance, so overlapping DataReceived events run one after
        /// another and do not interleave their changes to msg.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            if (!port.IsOpen) return;
            // The 100 ms pause lets more of a message arrive before BytesToRead is taken.
            Thread.Sleep(100);
            int iq = port.BytesToRead;
            byte[] b = new byte[iq];
            port.Read(b, 0, iq);

            SendACK();

            string str = Util.ByteArrayToHexString(b).Trim();
            msg = msg.Trim() + " " + str.Trim();
            msg = msg.Trim();
            // Anything not starting with ENQ is dropped, so the buffer only holds a message from
            // its first byte.
            if (!msg.StartsWith("05"))
            {
                msg = "";
            }
            if (msg.StartsWith("05") && msg.EndsWith("04"))
            {
                new DataLog { strPrefix = "vitek" }.GeneralLog(Util.HexString2Ascii(msg));
                GlobalData.DisplayData(Util.HexString2Ascii(msg));
                Insert(msg);
                new DataLog { strPrefix = "hex" }.GeneralLog(msg);
                // Insert catches its own exceptions, so the buffer is cleared here even when
                // parsing fails.
                msg = "";
            }
        }
        public void Insert(string Data)
        {
            try
            {
                MsgData ="";
                string enq ="05,04,02,03,1D,1E";
                // The work is done on the hex text. Every 05 and 04 pair is removed, and with the
                // next two lines the 02, 03, 1D and 1E pairs and the quote pairs 27 and 22 go too.
                // This leaves only field text and '|' separators for the ASCII conversion.
                Data = Data.Replace("05", "").Replace("04", "").Trim();
                //sending 02 03 1D 1E other Reoir hence replacing these with "" 
                Data = Data.Replace("02 ", "").Replace(" 03", "").Replace("27", "").Trim();
                Data = Data.Replace("1D ", "").Replace(" 1E", "").Replace("22", "").Trim();
                 string LabNo = "";
                string ObservationName = ""; 
                Data = Util.HexString2Ascii(Data);

                // Each field is a two-character code followed by its value, e.g. 'pi12345' gives
                // code 'pi' and value '12345'. Both loops skip fields shorter than two characters.
                string[] arrReading = Data.Split('|');

                Mac_Observation_Vitek objMac = new Mac_Observation_Vitek();
                
              string Type = "1";
              
                // The first pass takes the lab number from the last 'pi' field before the first
                // 'o1' field. It takes the observation name from that 'o1' field and stops there.
                for (int i = 0; i < arrReading.Length; i++)
                {
                    string _arrReading = arrReading[i];
                    if (_arrReading.Length < 2) continue;
                    string lbCode = _arrReading.Substring(0, 2).Trim();
                    string Result = _arrReading.Substring(2);
                   
                    if(lbCode=="pi")
                    {
                        LabNo = Result; 
                    }
                    if (lbCode == "o1")
                    {
                        ObservationName = Result;
                        break;
                    }
                 
                   
                }

                // The second pass stops before the last field, which is read only as a lookahead.
                // Type changes from '1' to '2' at the first 'a1' and never changes back. So only
                // fields before it are stored as plain readings, and later non-'a1' fields,
                // including those an 'a1' block has read, are only logged.
                for (int i = 0; i < arrReading.Length-1; i++)
                {
                    string _arrReading = arrReading[i];
                    if (_arrReading.Length < 2) continue;
                    string lbCode = _arrReading.Substring(0, 2).Trim();
                    string Result = _arrReading.Substring(2);
                
                    // An "a1" field starts a susceptibility block and reads the next four fields
                    // as name, reading and two interpretations; a field missing at the end reads
                    // as empty.
                    if (lbCode == "a1")
                    {
                        
                        Type = "2";
                        string namePrefix = "";
                        // The field just before 'a1' marks the name: 'ad' prefixes it with '+',
                        // 'ae' with '#'.
                        if (i > 0 && arrReading[i - 1].StartsWith("ad"))
                            namePrefix = "+";
                        else if(i > 0 && arrReading[i - 1].StartsWith("ae"))
                            namePrefix = "#";

                        int index = 1;
                        
                        objMac.LabNo = LabNo;
                        objMac.ObservationName = ObservationName;
                        objMac.Machine = Machine;
                        objMac.Param = Result; 
                        objMac.ParamName = Util.FieldValue(arrReading, i + index); 
                        if(namePrefix != "")
                            objMac.ParamName = namePrefix + objMac.ParamName;
                        objMac.Reading = Util.FieldValue(arrReading, i + index + 1);
                        objMac.Interpretation = Util.FieldValue(arrReading, i + index + 2);
                        // When a second interpretation is present and differs from the first, the
                        // first is stored with a leading '*', e.g. 'S' then 'R' gives '*S'.
                        if (Util.FieldValue(arrReading, i + index + 3)!="" && objMac.Interpretation != Util.FieldValue(arrReading, i + index + 3))
                            objMac.Interpretation = "*"+objMac.Interpretation;
                        objMac.Type = Type;
                        objMac.dtrun = "";
                        objMac.AddRecord();

                    }
                    else
                    {
                        if (Type == "1")
                        {
                            objMac.LabNo = LabNo;
                            objMac.ObservationName = ObservationName;
                            objMac.Machine = Machine;
                            objMac.Param = lbCode.Trim(); 
                            // RemoveChar is a comma-separated config list of substrings cut out of
                            // each plain reading. Empty entries are skipped, and the list is read
                            // again for every field.
                            string[] toReplace = Util.getApp("RemoveChar").Split(',');
                            for(int t=0;t<toReplace.Length;t++)
                            {
                                if(toReplace[t] != "" && Result.Contains(toReplace[t]))
                               {
                                    Result = Result.Replace(toReplace[t], "").Trim();
                                }
                            }
                            objMac.Reading = Result.Trim();
                            objMac.Type = Type;
                            objMac.dtrun = "";
                            objMac.AddRecord();
                        }
                    }
                    new DataLog { strPrefix = "vitek_reading" }.GeneralLog(lbCode + " " + Result);
                   
                }
              
                if (objMac.dtRecord.Rows.Count > 0)
                {
                    // Earlier rows for this lab number are set inactive before the insert, so a
                    // resent result replaces the old one and the new rows are not caught by the
                    // update.
                    Util.exeQuery("update mac_observation_vitek set isactive=0 where LabNo='" + MySqlHelper.EscapeString(LabNo) + "'");
                    objMac.Insert();
                }
            }
            catch (Exception ex)
            {
                new DataLog { strPrefix = "vitek_error" }.GeneralLog(ex.GetBaseException().ToString());
            }

        }

        /// <summary>
        /// Builds the order for RequestCode and keeps it in sendData. It resets Prefix to 1, sets
        /// isTransfer and writes only ENQ to the port.
        /// </summary>
        public void sendMachineParam(string RequestCode)
        {
            string s = "";
            _RequestCode = RequestCode;
            DataTable dtOrder = GlobalData.getOrder(RequestCode);
            StringBuilder sbOrder = new StringBuilder();
            StringBuilder sbAssayID = new StringBuilder();
            string PName = "";
            string PatientID = "";
            string age = "";
            string sex = "";
            // Assay numbers are joined with '\' between entries and none after the last, e.g. 12
            // and 34 give '^^^12^\^^^34^'. Name, ID, age and sex are overwritten on each row, so
            // the last row's values are sent; with no rows all of them are empty.
            for (int i = 0; i < dtOrder.Rows.Count; i++)
            {
                if ((dtOrder.Rows.Count - 1) != i)
                    sbAssayID.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^\\");
                else
                    sbAssayID.Append("^^^" + dtOrder.Rows[i]["AssayNo"].ToString() + "^");
                PName = dtOrder.Rows[i]["Pname"].ToString();
                PatientID = dtOrder.Rows[i]["PatientID"].ToString();
                age = dtOrder.Rows[i]["Age"].ToString();
                sex = dtOrder.Rows[i]["Gender"].ToString();
            }
            sbOrder.Append("H|\\^&*|||PowerLink||||||TSDWN^REPLY|||\r");
            //(field 3) and ( prompts 5) in VITEK 4.02 as of now there is no support for both. So (field 2) value is sent as ( field 3)
            sbOrder.Append("P|1|||||||||||||||||||||||||||||||||\r");
            // The request code is left-padded with spaces to 22 characters.
            sbOrder.Append( "O|1|" + _RequestCode.PadLeft(22,' ') + "|0^" + RacNo + "^" + Pos + "^^S1^SC|" + sbAssayID.ToString() + "|R||||||A||||1||||||||||O|||||\r");
            sbOrder.Append("C|1|L|" + PName.Trim() + "^" + PatientID + "^" + age + "^" + sex + "^|G\r");
            sbOrder.Append("L|1|N\r");
            sendData = sbOrder.ToString();
            new DataLog { strPrefix = "Order" }.GeneralLog(sendData);
            Prefix = 1;
            isTransfer = true;
            GlobalData.DisplayDataReading(Util.HexString2Ascii("05"));

            byte[] hexstring = Util.HexStringToByteArray("05");
            port.Write(hexstring, 0, hexstring.Length);
            dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("05"));

        }

        /// <summary>
        /// Logs the ACK under a 15-wide 'Host:' label before writing the 0x06 byte.
        /// </summary>
        private void SendACK()
        {
             dlMsgLog.GeneralLog("Host:".PadLeft(15, ' ') + Util.HexString2Ascii("06"));
            byte[] hexstring = Util.HexStringToByteArray("06");
            port.Write(hexstring, 0, hexstring.Length);

        }
    
  }
