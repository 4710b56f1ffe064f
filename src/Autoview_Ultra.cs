/*
 * Runs two jobs in turn on one background worker, repeated by a timer: importing result files and
 * exporting pending orders. ProcessData reads each .UPL file. In it, O records set the lab number
 * and look up the test_id that names the images, and M records give reagent values. The Anti-D M
 * record also names an image, which is copied and passed to VaryQualityLevel to be re-encoded,
 * cropped and labelled, and R record pairs become observation rows. OrderQuery takes one unsent
 * mac_batch_list entry, writes an order message per row through OrderPath, then marks the rows
 * sent. The reagent, image and R fields are shared state between these steps.
 */
using DataServer;
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Timers;
using System.Data;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;

public class Autoview_Ultra
{
    BackgroundWorker bwWork = new BackgroundWorker();
    string imagecode = "";
    String Machine = "";
        String moveImage = "";
        /// <summary>
        /// Reagent values from the M records. They are kept across lines and files and drawn as
        /// labels by VaryQualityLevel.
        /// </summary>
        String AntiA = "";

        String AntiB = "";
        String AntiD = "";
        String Ctrl = "";
        String A1Cells = "";
        String BCells = "";
    
    FileInfo objFI,image,infomove;

    string Image1 = "";
    string labno = "";
    /// <summary>
    /// State carried from the R|1 line to the R|2 line of a result pair.
    /// </summary>
    string read2 = "";
    string read1 = "";
    string read3 = "";
    string para = "";

    public void load()
    {
        Machine = Util.getApp("Machine");
        System.Timers.Timer tmr = new System.Timers.Timer();
        // The period comes from SyncInterval, and the worker is also started once right away, so
        // the first pass does not wait a full interval.
        tmr.Interval = Util.GetInt(Util.getApp("SyncInterval"));
        tmr.Elapsed += new ElapsedEventHandler(time_Elapsed);
        tmr.Enabled = true;
        tmr.Start();

        bwWork.DoWork += new DoWorkEventHandler(bwWork_DoWork);
        bwWork.RunWorkerAsync();
    }

    /// <summary>
    /// Files are imported before orders are sent. An exception escaping either method ends that run
    /// inside BackgroundWorker, and a later tick can start a new one.
    /// </summary>
    void bwWork_DoWork(object sender, DoWorkEventArgs e)
    {
        ProcessData();
        OrderQuery();
    }
    
    public void OrderQuery()
    {
        DataTable dt = new DataTable();
        OrderPath path = new OrderPath();
        StringBuilder sh = new StringBuilder();
        string labNo = "";

        StringBuilder str = new StringBuilder();
        // Picks one unsent row for this machine; if there is none, dt stays empty and the method
        // does nothing.
        str.Append(" SELECT Labno,macNo,Assayno FROM mac_batch_list WHERE machine_ID='" + Util.getApp("Machine") + "'and issent='0'  LIMIT 1 ");
        dt = Util_local.getDT(str.ToString());
        str = new StringBuilder();
        if (dt.Rows.Count > 0)
        {
            // The first row's MacNo then selects every row with that MacNo for the machine, whose
            // id is looked up in mac_machinemaster by name, while the first query matched
            // machine_ID against the name itself.
            str.Append("  SELECT * FROM mac_batch_list WHERE machine_id=(select machineid from mac_machinemaster where machineName='" + Util.getApp("Machine") + "')   ");
            str.Append("  and macNo='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(dt.Rows[0]["MacNo"].ToString()) + "'  ");
            dt = Util_local.getDT(str.ToString());

        }

        if (dt.Rows.Count > 0)
        {
            string sid = dt.Rows[0]["MacNo"].ToString();
            labNo = dt.Rows[0]["LabNo"].ToString().PadLeft(15, ' ');

            str = new StringBuilder();

            // The builder is cleared on each pass, so each log call receives only that row's
            // message block.
            for (int f = 0; f < dt.Rows.Count; f++)
            {
                str.Clear();
                // Each pass builds H, P, O and L records ended by CR LF, the last by CR only. Only
                // sid and the current time are filled in, so every row yields the same content
                // apart from timestamps.
                str.Append("H|\\^&|||OCD^AV2G^1.0^|||||||P|1|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "\r\n");
                str.Append("P|1||" + sid + "||" + sid + "|Doe^Alex||19790519000000|M||||||||||||||||||||||||||\r\n");
                str.Append("O|1|" + sid + "||GROUPING|N|" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||||||||CENTBLOOD|||||||" + DateTime.Now.ToString("yyyyMMddHHmmss") + "|||F|||||\r\n");
                str.Append("L\r");




                string strAddress = str.ToString();

                path.strPrefix1 = DateTime.Now.ToString("yyyyMMddHHmmss");
                path.strPrefix2 = "DNL" + DateTime.Now.ToString("yyyyMMddHHmmss");
                path.GeneralLog(strAddress);
                path.GeneralLog1(strAddress);

            }
            for (int f = 0; f < dt.Rows.Count; f++)
            {
                // Rows are marked sent only after all messages are written, so a failure while
                // writing leaves them unsent for the next run. Each row is matched by its
                // labObservation_ID, the first row's lab number and the configured machine name.
                string stra = "update mac_batch_list set isSent=1,dtSent=now() where labno='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(labNo.Trim()) + "' and labObservation_ID='" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(dt.Rows[f]["labObservation_ID"].ToString()) + "' and Machine_ID='" + Machine + "'";
                Util_local.exeQuery(stra);
            }


        }
    }
    private void ProcessData()
    {
       
        // Each .UPL file in Data_Path is read whole, its rows saved, and the file moved to
        // Data_Path_BK; a file whose processing throws is logged and moved there too.
        string[] files = Directory.GetFiles(Util.getApp("Data_Path"), "*.UPL");

        foreach (string filename in files)
        {
            try
            {
                
                objFI = new FileInfo(filename);
                string[] txt = File.ReadAllLines(filename);
                Mac_Observation objObs = new Mac_Observation();

                foreach (var line in txt)
                {
                    if (line.StartsWith("O|"))
                    {
                    labno = line.Split('|')[2].Trim();

                        objObs.LabNo = labno;

 DataTable dti = new DataTable();
                string code = "SELECT md.test_id FROM mac_data md INNER JOIN mac_batch_list mb WHERE md.labobservation_id=mb.labobservation_id AND md.barcodeno='"
                       + MySql.Data.MySqlClient.MySqlHelper.EscapeString(objObs.LabNo) + "' AND mb.machine_id='"+Util.getApp("Machine")+"'" 
                    ;

                dti = Util_local.getDT(code);
                // The test_id of the first matching row names this sample's image files. With no
                // match, Rows[0] throws and the file reaches the catch with nothing saved.
                imagecode = dti.Rows[0]["test_id"].ToString();
                        Image1 = "";
                    }
                    if (line.StartsWith("M|"))
                    {
                        if (line.StartsWith("M|1|Anti-A|"))
                        {
                            // Each M value is field 5 up to any ^. It must parse as an integer or
                            // the file goes to the catch, and values above zero are divided by 10,
                            // so 25 becomes 2.5.
                            AntiA = line.Split('|')[5].Split('^')[0].Trim();
                            int x = int.Parse(AntiA);
                            if (x > 0)
                            {
                                AntiA = Util.GetString(Util.GetFloat(AntiA) / 10);

                            }
                        }
                        else if (line.StartsWith("M|2|Anti-B|"))
                        {
                            AntiB = line.Split('|')[5].Split('^')[0].Trim();
                            int x = int.Parse(AntiB);
                            if (x > 0)
                            {
                                AntiB = Util.GetString(Util.GetFloat(AntiB) / 10);
                            }
                        }
                        else if (line.StartsWith("M|3|A1-Cells|"))
                        {
                            A1Cells = line.Split('|')[5].Split('^')[0].Trim();
                            int x = int.Parse(A1Cells);
                            if (x > 0)
                            {
                                A1Cells = Util.GetString(Util.GetFloat(A1Cells) / 10);
                            }
                        }
                        else if (line.StartsWith("M|4|B-Cells"))
                        {
                            BCells = line.Split('|')[5].Split('^')[0].Trim();
                            int x = int.Parse(BCells);
                            if (x > 0)
                            {
                                BCells = Util.GetString(Util.GetFloat(BCells) / 10);
                            }
                        }
                        else if (line.StartsWith("M|5|Ctrl|"))
                        {
                            Ctrl = line.Split('|')[5].Split('^')[0].Trim();
                            int x = int.Parse(Ctrl);
                            if (x > 0)
                            {
                                Ctrl = Util.GetString(Util.GetFloat(Ctrl) / 10);
                            }
                        }
                        else if (line.StartsWith("M|1|Anti-D|"))
                        {
                            
                            AntiD = line.Split('|')[5].Split('^')[0].Trim();
                            int x = int.Parse(AntiD);
                            if (x > 0)
                            {
                                AntiD = Util.GetString(Util.GetFloat(AntiD) / 10);
                            }
                            // Only the Anti-D record names an image, taken from the sixth ^ part
                            // of field 3.
                            Image1 = line.Split('|')[3].Split('^')[5].Trim();

                        }

                        // The name is searched only once an Anti-D record gave one, and only when it
                        // has no directory part, so a path in the record cannot reach outside
                        // Image_Path.
                        String[] files1 = Image1 != "" && Image1 == Path.GetFileName(Image1)
                            ? Directory.GetFiles(Util.getApp("Image_Path"), Image1)
                            : new string[0];
                        // The search follows every M line, not only the Anti-D one, so once Image1
                        // is set each later M line in the file repeats the copy and
                        // VaryQualityLevel until Image1 is cleared. The labels then use whatever
                        // reagent values are held, possibly from an earlier file.
                        foreach (string filename1 in files1)
                        {
try{
                            infomove = new FileInfo(filename1);
                            // The copy is named by imagecode plus the source extension and
                            // replaces any file of that name; a failure in copying or in
                            // VaryQualityLevel only clears Image1.
                            moveImage = Util.getApp("ImageMove") + "/" + imagecode + infomove.Extension;
                            File.Copy(filename1, moveImage, true);
                            VaryQualityLevel();
                        }

                          catch (Exception ex)
                            {
                          
                          Image1="";
                        }
                            }


                    }
                    if (line.StartsWith("R|"))
                    {
                        if (line.StartsWith("R|1"))
                        {
                            para = line.Split('|')[2].Trim();
                            read1 = line.Split('|')[3].Trim();
                        }
                        else if (line.StartsWith("R|2"))
                        {
                            read2 = line.Split('|')[3].Trim();
                        }
                        // R|1 supplies the parameter and first reading, and R|2 a second value.
                        // For example, R|1|P1|A followed by an R|2 with POS in field 3 gives Param
                        // Machine plus _P1 and Reading A Positive. NEG wins when both appear, and
                        // read1 and para carry over to later pairs.
                        if (read2.Contains("POS"))
                        {
                            read3 = read1 + " Positive";
                        }
                        if (read2.Contains("NEG"))
                        {
                            read3 = read1 + " Negative";
                        }
                        if (read3 != "")
                        {
                            objObs.Param = Machine +"_"+ para.Trim();
                            objObs.Machine = Machine;
                            objObs.Reading = read3.Trim();
                            objObs.AddRecord();
                            read3 = "";
                            read2 = "";
                        }
                    }
                }
                // One batch insert per file, then the file moves to Data_Path_BK after any older
                // copy there is deleted.
                if (objObs.dtRecord.Rows.Count > 0) objObs.Insert();

                string NewFile = Util.getApp("Data_Path_BK") + "/" + objFI.Name;
                if (File.Exists(NewFile)) File.Delete(NewFile);
                File.Move(filename, NewFile);
            }
            catch (Exception ex)
            {
                DataLog _DataLog = new DataLog();
                _DataLog.strPrefix = "Error";
                _DataLog.GeneralLog(ex.GetBaseException().ToString());

                if (File.Exists(filename)) File.Move(filename, Util.getApp("Data_Path_BK") + "/" + objFI.Name);
                Image1 = "";
            }

        }

    }
    void VaryQualityLevel()
    {
        // The copied image is reloaded as a bitmap for re-encoding; imagecode fixes every output
        // name below.
        System.Drawing.Bitmap bmpImage = new System.Drawing.Bitmap(Image.FromFile(moveImage));

        // Get an ImageCodecInfo object that represents the JPEG codec.
        ImageCodecInfo imageCodecInfo = GetEncoder(ImageFormat.Jpeg);

        // Create an Encoder object based on the GUID

        // for the Quality parameter category.
        System.Drawing.Imaging.Encoder myEncoder =System.Drawing.Imaging.Encoder.Quality;

        // Create an EncoderParameters object.
        // An EncoderParameters object has an array of EncoderParameter
        // objects. In this case, there is only one
        // EncoderParameter object in the array.
        EncoderParameters myEncoderParameters = new EncoderParameters(1);

        EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, 50L);
        myEncoderParameters.Param[0] = myEncoderParameter;
        myEncoderParameter = new EncoderParameter(myEncoder, 100L);

        myEncoderParameters.Param[0] = myEncoderParameter;
        myEncoderParameter = new EncoderParameter(myEncoder, 50L);

        // The parameter array has one slot, so each assignment replaces the last and the saves
        // below use quality 50.
        myEncoderParameters.Param[0] = myEncoderParameter;

        bmpImage.Save(Util.getApp("ImageBKP") + "/" +imagecode+".jpg", imageCodecInfo,myEncoderParameters);
// The saved JPEG is reloaded and its top-left 1700 by 800 pixel area kept. Crop disposes the
// loaded image first, releasing the file Image.FromFile holds, so the result can overwrite the
// same path. A smaller image makes Clone throw, and that exception reaches the copy loop's catch
// in ProcessData.
Crop(Image.FromFile(Util.getApp("ImageBKP") + "/" +imagecode+".jpg"),new System.Drawing.Rectangle(0,0,1700,800)).Save(Util.getApp("ImageBKP") + "/" + imagecode + ".jpg",imageCodecInfo, myEncoderParameters);
string inputImage=Util.getApp("ImageBKP") + "/" +imagecode+".jpg";

    //create bitmap of image
    Bitmap img = (Bitmap)System.Drawing.Image.FromFile(inputImage);
    //create graphics
    System.Drawing.Graphics graphicsImage = System.Drawing.Graphics.FromImage(img);
    

    // A white band from y 750 to 800 across the width gives the six labels drawn at y 750 a plain
    // background, each label showing one reagent value.
    graphicsImage.FillRectangle(Brushes.White, new Rectangle(0, 750, 1700,50));

    //use anti-aliasing, increase quality at the expense of speed
    graphicsImage.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

    //draw the string onto image
    graphicsImage.DrawString("Anti-A ("+AntiA+")", new Font("Arial", 30, FontStyle.Bold), SystemBrushes.WindowText, new Point(100, 750));
graphicsImage.DrawString("Anti-B ("+AntiB+")", new Font("Arial", 30, FontStyle.Bold), SystemBrushes.WindowText, new Point(380,750));
graphicsImage.DrawString("Anti-D ("+AntiD+")", new Font("Arial", 30, FontStyle.Bold), SystemBrushes.WindowText, new Point(650, 750));
graphicsImage.DrawString("Ctrl ("+Ctrl+")", new Font("Arial", 30, FontStyle.Bold), SystemBrushes.WindowText, new Point(950, 750));
graphicsImage.DrawString("A1-Cells ("+A1Cells+")", new Font("Arial", 30, FontStyle.Bold), SystemBrushes.WindowText, new Point(1250, 750));
graphicsImage.DrawString("B-Cells ("+BCells+")", new Font("Arial", 30, FontStyle.Bold), SystemBrushes.WindowText, new Point(1550, 750));
img.Save(Util.getApp("NameImage") + "/" + imagecode + ".jpg");
    
   

  graphicsImage.Dispose();
   img.Dispose();
   // Each .jpg in checkpath is moved to imageBK, replacing a same-named file. Every successful
   // move also clears Image1 and labno, which stops the per-M-line image repeats in ProcessData.
   String[] filesSS = System.IO.Directory.GetFiles(Util.getApp("checkpath"), "*.jpg");
   

        foreach (string filename123 in filesSS)
        {
            try
            {
                
                image = new FileInfo(filename123);
                string[] txtt = File.ReadAllLines(filename123);
string NewFile = Util.getApp("imageBK") + "/" + image.Name;
                if (File.Exists(NewFile)) File.Delete(NewFile);
                File.Move(filename123, NewFile);
                Image1 = "";
                labno = "";
}
catch (Exception ex)
                {
                        Image1 = "";
                        DataLog _ex = new DataLog();
                    _ex.strPrefix = "imageerror";
                    _ex.GeneralLog(Util.GetString(ex.InnerException)); 
     }
}
    }
    



    private ImageCodecInfo GetEncoder(ImageFormat format)
    {

        // Returns the first codec whose FormatID matches the format's Guid, or null if none does.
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

   

    /// <summary>
    ///     Crops an image
    /// </summary>
    /// <param name="image">Image to be cropped</param>
    /// <param name="selection">Rectangle selection to be cropped</param>
    /// <returns>Returns the cropped image</returns>
    public Image Crop(Image image, Rectangle selection)
    {
        Bitmap bmp = image as Bitmap;

        if(bmp==null)
        throw new ArgumentException("No valid bitmap");

        Bitmap cropBmp = bmp.Clone(selection, bmp.PixelFormat);
        
        // The source is disposed here, so callers must not use it afterwards; a non-Bitmap image
        // throws before anything is disposed.
        image.Dispose();
        
        return cropBmp;
    }

   

    void time_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Ticks that arrive while a run is still going are skipped, so ProcessData and OrderQuery
        // never run twice at once.
        if (!bwWork.IsBusy)
            bwWork.RunWorkerAsync();
    }
}
