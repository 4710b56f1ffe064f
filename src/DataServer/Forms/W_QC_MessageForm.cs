using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace DataServer.Machine
{
    /// <summary>
    /// The QC notice: shows the QC service's reply (machine, parameter, lock state, message) for
    /// the control readings just posted, so the user sees which parameters were locked.
    /// </summary>
    public class W_QC_MessageForm : Form
    {
        public DataTable qcformdatatable;
        private DataGridView grdQC = new DataGridView();

        public W_QC_MessageForm()
        {
            Text = "QC Message";
            Size = new Size(640, 300);
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            grdQC.Dock = DockStyle.Fill;
            grdQC.ReadOnly = true;
            grdQC.AllowUserToAddRows = false;
            grdQC.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            Controls.Add(grdQC);
            Load += delegate { grdQC.DataSource = qcformdatatable; };
        }
    }
}
