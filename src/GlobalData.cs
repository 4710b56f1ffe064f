/*
 * Holds process-wide state shared by the communication parts of the program: serial port settings,
 * the single SerialPort instance, a connection status text and two text boxes that show incoming
 * and outgoing messages. OpenPort configures and opens the port from application settings rather
 * than from the setting properties here, and records the outcome in ComStatus. DisplayData and
 * DisplayDataReading can be called from worker threads; they pass the text to the box's UI thread
 * and also log it under the in and out prefixes.
 */
using DataServer;
using System;
using System.Data;
using System.IO.Ports;
using System.Windows.Forms;

public static class GlobalData
{
    public enum TransmissionType
    {
        Text,
        Hex
    }
    public enum MessageType
    {
        Incoming,
        Outgoing,
        Normal,
        Warning,
        Error
    }

    private static string _baudRate = string.Empty;
    private static string _parity = string.Empty;
    private static string _stopBits = string.Empty;
    private static string _dataBits = string.Empty;
    private static string _portName = string.Empty;
    private static string _CurrentComm = string.Empty;
    /// <summary>
    /// Status text built by OpenPort, for example COM1,9600,8,One,None,Open.
    /// </summary>
    private static string _ComStatus;
    public static string ComStatus
    {
        get { return GlobalData._ComStatus; }
        set { GlobalData._ComStatus = value; }
    }
    /// <summary>
    /// When this is set before OpenPort, the port raises both its DTR and RTS lines.
    /// </summary>
    private static bool _DtrEnable = false;
    public static bool DtrEnable
    {
        get { return GlobalData._DtrEnable; }
        set { GlobalData._DtrEnable = value; }
    }

    public static string BaudRate
    {
        get { return _baudRate; }
        set { _baudRate = value; }
    }

    public static string Parity
    {
        get { return _parity; }
        set { _parity = value; }
    }

    public static string StopBits
    {
        get { return _stopBits; }
        set { _stopBits = value; }
    }

    public static string DataBits
    {
        get { return _dataBits; }
        set { _dataBits = value; }
    }

    public static string PortName
    {
        get { return _portName; }
        set { _portName = value; }
    }

    private static TransmissionType _transType;
    public static TransmissionType CurrentTransmissionType
    {
        get { return _transType; }
        set { _transType = value; }
    }

    /// <summary>
    /// The one port shared by the whole program; OpenPort reconfigures this same instance in place.
    /// </summary>
    static public SerialPort comPort = new SerialPort();

    /// <summary>
    /// Set by the form that shows incoming text; while it is null, DisplayData only logs.
    /// </summary>
    private static TextBox _txtInputSignal;
    public static TextBox txtInputSignal
    {
        get
        {
            return _txtInputSignal;
        }
        set
        {
            _txtInputSignal = value;
        }
    }

    private static TextBox _txtAsciiData;
    public static TextBox txtAsciiData
    {
        get
        {
            return _txtAsciiData;
        }
        set
        {
            _txtAsciiData = value;
        }
    }

    /// <summary>
    /// Closes the port if it is open, applies the configured settings and opens it, returning true
    /// on success and false on any failure.
    /// </summary>
    public static bool OpenPort()
    {
        try
        {
            if (comPort.IsOpen)
                comPort.Close();

            comPort.BaudRate = Util.GetInt(Util.getApp("BaudRate"));
            comPort.DataBits = Util.GetInt(Util.getApp("DataBit"));
            // The StopBit and Parity settings must name enum members, such as One or None; any
            // other text throws and OpenPort returns false.
            comPort.StopBits = (System.IO.Ports.StopBits)Enum.Parse(typeof(System.IO.Ports.StopBits), Util.getApp("StopBit"));
            comPort.Parity = (System.IO.Ports.Parity)Enum.Parse(typeof(System.IO.Ports.Parity), Util.getApp("Parity"));
            comPort.PortName = Util.getApp("PortName");
            if (_DtrEnable)
            {
                comPort.DtrEnable = true;
                comPort.RtsEnable = true;
            }
            // The status is built before Open, so a failed open still reports which settings were
            // tried.
            _ComStatus = comPort.PortName + "," + comPort.BaudRate.ToString() + "," + comPort.DataBits.ToString() + "," + Util.getApp("StopBit") + "," + Util.getApp("Parity");
            
            comPort.Open();
            _ComStatus += ",Open";
            return true;
        }
        catch (Exception)
        {
            // If the failure happens before the status is built, Close is appended to the status
            // left by the previous call.
            _ComStatus += ",Close";
            return false;
        }
    }

    /// <summary>
    /// Fetches the orders for one request code through the select_MachineOrder procedure, passing
    /// the configured Machine name, the escaped code and an empty third argument.
    /// </summary>
    public static DataTable getOrder(string RequestCode)
    {
        return Util_local.getDT("CALL select_MachineOrder('" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(Util.getApp("Machine") ?? "") + "','" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(RequestCode ?? "") + "','') ");
    }

    [STAThread]
    public static void DisplayData(string msg)
    {
        if (_txtInputSignal != null)
        {
            // Invoke runs the update on the thread that owns the box and waits for it, because the
            // listener threads that call this method cannot touch the control directly.
            _txtInputSignal.Invoke(new EventHandler(delegate
            {
                // Clearing the box once it passes 500 lines keeps it from growing without limit.
                if (_txtInputSignal.Lines.Length > 500) _txtInputSignal.Text = "";
                _txtInputSignal.AppendText(msg + "\r\n");
                _txtInputSignal.ScrollToCaret();
            }));
        }
        // The message is logged even when no box is attached, to DataLog/yyyyMMdd_in.txt.
        DataLog dlg = new DataLog();
        dlg.strPrefix = "in";
        dlg.GeneralLog(msg);
    }
    [STAThread]
    public static void DisplayDataReading(string msg)
    {
        if (_txtAsciiData != null)
        {
            _txtAsciiData.Invoke(new EventHandler(delegate
            {
                if (_txtAsciiData.Lines.Length > 500) _txtAsciiData.Text = "";
                _txtAsciiData.AppendText(msg + "\r\n");
                _txtAsciiData.ScrollToCaret();
            }));
        }
        // Outgoing text goes to the out log file instead.
        DataLog dlg = new DataLog();
        dlg.strPrefix = "out";
        dlg.GeneralLog(msg);
    }
}
