/*
 * Polls the OleDb MeasureData table on a Windows Forms timer and copies new HbA1c measurements
 * into Mac_Observation. load writes the highest RecNo already present to INDEX.txt beside the
 * executable, so only rows added after startup are sent. On each tick GetData reads the rows with
 * a larger RecNo, moves the index forward and adds two readings per row. The index file is the
 * only state that load and GetData share.
 */
using DataServer;
using System;
using System.Data;
using System.Data.OleDb;
using System.Windows.Forms;

public class G8_RecNo
{
    private OleDbConnection con = new OleDbConnection();
    private Timer _timer;
    string Machine = "";
    string Param = "";
    string Reading = "";
    DataLog dlog = new DataLog();

    public string sampleid = "";
    public void load()
    {
        try
        {
            Machine = Util.getApp("Machine");

            dlog.strPrefix = "LOAD";
            dlog.GeneralLog(DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"));

            _timer = new Timer();
            // A Windows Forms Timer raises Tick on the thread that runs the message loop, so
            // GetData runs there.
            _timer.Interval = Util.GetInt(Util.getApp("SyncInterval"));
            _timer.Start();
            _timer.Tick += new EventHandler(Timer1_Tick);

            GlobalData.DisplayData("AutoGenerateRecno");

            // CLng turns RecNo into a number so the order is numeric: 10 sorts above 9, not below
            // it as text would.
            string Query = "  select (RecNo) FROM MeasureData  order by CLng(RecNo) desc   ";
            DataTable dt = Util_Oledb.getDT(Query);
            string resultRecno = "0";
            // If the table is empty the index stays "0", so the first tick takes every row with a
            // RecNo above 0.
            if (dt.Rows.Count > 0)
            {
                resultRecno = dt.Rows[0]["RecNo"].ToString();
            }
            string FilePath = AppDomain.CurrentDomain.BaseDirectory + "INDEX.txt";

            System.IO.File.WriteAllText(FilePath, resultRecno.ToString());
        }
        catch (Exception Ex)
        {
            // Errors are only logged; the timer is already running, so polling goes on with
            // whatever INDEX.txt holds.
            DataLog datalog = new DataLog();
            datalog.strPrefix = "Error";
            datalog.GeneralLog("Erroronload: " + Ex.Message);
            

        }
    }
    private void Timer1_Tick(object sender, EventArgs e)
    {
        
        GetData();
    }

    public void GetData()
    {
        Mac_Observation objMac = new Mac_Observation();
        objMac.Machine = Machine;
        string FilePath = AppDomain.CurrentDomain.BaseDirectory + "INDEX.txt";
       
        if (!System.IO.File.Exists(FilePath))
        {
            System.IO.StreamWriter fi = System.IO.File.CreateText(FilePath);
            fi.Close();
            fi.Dispose();
        }
        
        // If the file was only just created, it is empty and has no str[0].
        string[] str = System.IO.File.ReadAllLines(FilePath);




        DataTable dt = new DataTable();
        try
        {
            // The lower bound is the stored index. If int.Parse throws on a non-numeric file, the
            // catch leaves dt empty, so nothing is sent and the index does not change.
            string Query = " select Barcode,Element5,Element3,DateTime,RecNo,FlagJudg FROM MeasureData where " +
                " CLng(RecNo) > " + int.Parse(str[0]) + "  order by CLng(RecNo) desc ";
            
            dt = Util_Oledb.getDT(Query);
        }
        catch (Exception Ex)
        {
            GlobalData.DisplayData(Ex.Message + "  " + (str.Length > 0 ? str[0] : ""));
        }
        // Rows are sorted descending, so the first row holds the new maximum RecNo. The index is
        // written before the rows are inserted; rows that fail to store wait in the result file
        // and Mac_Observation.Insert sends them again on its next call.
        if (dt.Rows.Count>0) System.IO.File.WriteAllText(FilePath , dt.Rows[0]["RecNo"].ToString());

        foreach (DataRow dRow in dt.Rows)
        {
            // Barcode is the lab number for both readings of the row.
            objMac.LabNo = dRow[0].ToString();
            string date = Convert.ToDateTime(dRow[3].ToString().Trim()).ToString("yyyyMMddHHmmss");
            string fParam = Machine + "_F";
            // Element3 (column 2) is stored under Machine + "_F" and Element5 (column 1) under
            // Machine + "_HbA1c"; for example, Machine "M1" gives "M1_F" and "M1_HbA1c".
            string fReading = dRow[2].ToString();
            objMac.Param = fParam;
            objMac.Reading = fReading;
            objMac.AddRecord();

            Param = Machine + "_HbA1c";
            Reading = dRow[1].ToString();
            objMac.Param = Param;
            objMac.Reading = Reading;

            GlobalData.DisplayData(dRow["DateTime"].ToString() + ": " + dRow[0].ToString() + " : Recno : " + dRow["RecNo"].ToString());

            objMac.AddRecord();
            
        }

        try
        {
            // All rows of one tick go into a single Insert; a failure is logged under the ERROR
            // prefix.
            if (objMac.dtRecord.Rows.Count > 0)
            {
                objMac.Insert();
            }
        }
        catch (Exception ex)
        {
            DataLog dl = new DataLog();
            dl.strPrefix = "ERROR";
            dl.GeneralLog(ex.ToString());
        }
        
    }

}
