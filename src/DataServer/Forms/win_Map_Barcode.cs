using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace DataServer
{
    /// <summary>
    /// Shows readings whose sample number the analyser did not give or gave in a form the LIS
    /// cannot use. The user checks or types the sample number (barcode), or corrects the LabNo of
    /// a row in the grid, and saves; the rows are then stored through Mac_Observation.
    /// </summary>
    public class win_Map_Barcode : Form
    {
        /// <summary>
        /// A copy of a store's rows: LabNo, Machine, Param, Suffix, Reading, Result, EntryDate.
        /// </summary>
        public DataTable dtRecord;
        /// <summary>
        /// The sample number for every row; left blank, each row keeps the LabNo of its grid line.
        /// </summary>
        public TextBox txtSampleID = new TextBox();
        protected DataGridView grdRecord = new DataGridView();
        protected Label lblSampleID = new Label();
        protected Button btnSave = new Button();

        public win_Map_Barcode()
        {
            Text = "Map Barcode";
            Size = new Size(640, 400);
            StartPosition = FormStartPosition.CenterScreen;
            lblSampleID.Text = "Sample No";
            lblSampleID.SetBounds(10, 14, 80, 20);
            txtSampleID.Name = "txtSampleID";
            txtSampleID.SetBounds(95, 10, 200, 22);
            btnSave.Text = "Save";
            btnSave.Name = "btnSave";
            btnSave.SetBounds(310, 9, 90, 25);
            btnSave.Click += new EventHandler(btnSave_Click);
            grdRecord.SetBounds(10, 45, 605, 305);
            grdRecord.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            grdRecord.AllowUserToAddRows = false;
            Controls.AddRange(new Control[] { lblSampleID, txtSampleID, btnSave, grdRecord });
            Load += delegate { grdRecord.DataSource = dtRecord; };
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            grdRecord.EndEdit();
            string SampleID = txtSampleID.Visible ? txtSampleID.Text.Trim() : "";
            Mac_Observation objMac = new Mac_Observation();
            foreach (DataRow dr in dtRecord.Rows)
            {
                objMac.LabNo = SampleID != "" ? SampleID : dr["LabNo"].ToString().Trim();
                if (objMac.LabNo == "")
                {
                    MessageBox.Show("Enter the sample number.");
                    return;
                }
                objMac.Machine = dr["Machine"].ToString();
                objMac.Param = dr["Param"].ToString();
                objMac.Suffix = dr["Suffix"].ToString();
                objMac.Reading = dr["Reading"].ToString();
                objMac.Result = dr["Result"].ToString();
                objMac.dtentry = dr["EntryDate"].ToString();
                objMac.AddRecord();
            }
            objMac.Insert();
            GlobalData.DisplayDataReading("Saved " + dtRecord.Rows.Count + " reading(s) for " + (SampleID != "" ? SampleID : "the grid's sample numbers"));
            Close();
        }
    }

    /// <summary>
    /// The barcode-mapping window for the G8 database readings: each row keeps the barcode that
    /// the G8 gave, which the user may correct in the grid before saving.
    /// </summary>
    public class win_Map_Barcode_g8 : win_Map_Barcode
    {
        public win_Map_Barcode_g8()
        {
            Text = "Map Barcode G8";
            lblSampleID.Visible = false;
            txtSampleID.Visible = false;
        }
    }
}
