/*
 * Starts the program and builds its one window. Main turns on visual styles, starts
 * MonoSerialEvents and runs MainForm, which shows a hex box above a text box in a split view, with
 * a status label docked below. On Load the form puts both boxes into GlobalData and then has
 * Load_Machine load the class named by the MachineClass setting. After that, a one-second timer
 * keeps copying GlobalData.ComStatus into the label.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DataServer
{
    static class Program
    {
        /// <summary>
        /// The program's start: opens the main window, which runs the interface class named by the
        /// MachineClass setting.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            MonoSerialEvents.Start();
            Application.Run(new MainForm());
        }
    }

    /// <summary>
    /// The main window: the raw traffic in hex, the decoded text and the port status.
    /// </summary>
    public class MainForm : Form
    {
        TextBox txtInputSignal = new TextBox();
        TextBox txtAsciiData = new TextBox();
        Label lblComStatus = new Label();
        Timer tmrStatus = new Timer();
        Load_Machine objLoad = new Load_Machine();

        public MainForm()
        {
            // The title shows the Machine and MachineClass settings, read once when the form is
            // built.
            Text = "DataServer - " + Util.getApp("Machine") + " (" + Util.getApp("MachineClass") + ")";
            Size = new Size(900, 600);
            lblComStatus.Dock = DockStyle.Bottom;
            foreach (TextBox txt in new TextBox[] { txtInputSignal, txtAsciiData })
            {
                txt.Multiline = true;
                txt.ScrollBars = ScrollBars.Both;
                txt.Dock = DockStyle.Fill;
            }
            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            split.Panel1.Controls.Add(txtInputSignal);
            split.Panel2.Controls.Add(txtAsciiData);
            Controls.Add(split);
            Controls.Add(lblComStatus);
            tmrStatus.Interval = 1000;
            tmrStatus.Tick += delegate { lblComStatus.Text = GlobalData.ComStatus; };
            Load += new EventHandler(MainForm_Load);
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            // Both boxes go into GlobalData before objLoad.load runs, so the class loaded there
            // finds them already set.
            GlobalData.txtInputSignal = txtInputSignal;
            GlobalData.txtAsciiData = txtAsciiData;
            objLoad.load(Util.getApp("MachineClass"));
            lblComStatus.Text = GlobalData.ComStatus;
            // The timer starts only after loading, so the label's next refresh comes about a
            // second after this first read.
            tmrStatus.Start();
        }
    }
}
