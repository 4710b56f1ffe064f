/*
 * Represents one row of the mac_Process table, a machine's serial and network connection settings,
 * and inserts it with a parameterised command. By default Insert opens the connection created with
 * the object, works inside its own transaction, and then commits and closes it. Assigning objTrans
 * switches the object to the caller's transaction: Insert then runs on that transaction's
 * connection and leaves commit, rollback and closing to the caller. Failures roll back a local
 * transaction and are rethrown.
 */
using DataServer;
using System;
using System.Data;
using System.Text;
using MySql.Data.MySqlClient;

public class mac_Process
{
    #region Variable Declaration
    private int _ProcessID;
    private string _MACHINENAME = "";
    private string _PROTOCOL = "";
    private string _COM_PORT = "";
    private int _BAUD_RATE;
    private string _PARITY = "";
    private int _DATA_BITS;
    private int _STOP_BITS;
    private string _IP_ADDRESS = "";
    private int _PORT_NO;
    #endregion
    #region Properties
    /// <summary>
    /// Created along with the object and used only when no outside transaction is given; a
    /// successful local Insert disposes it.
    /// </summary>
    MySqlConnection _objCon = Util_local.GetMySqlCon();
    MySqlTransaction _objTrans;
    /// <summary>
    /// True until objTrans is assigned; it decides whether Insert or its caller owns the
    /// transaction.
    /// </summary>
    bool IsLocalConn = true;
    public virtual int ProcessID
    {
        get { return _ProcessID; }
        set { _ProcessID = value; }
    }
    public virtual string MACHINENAME
    {
        get { return _MACHINENAME; }
        set { _MACHINENAME = value; }
    }
    public virtual string PROTOCOL
    {
        get { return _PROTOCOL; }
        set { _PROTOCOL = value; }
    }
    public virtual string COM_PORT
    {
        get { return _COM_PORT; }
        set { _COM_PORT = value; }
    }
    public virtual int BAUD_RATE
    {
        get { return _BAUD_RATE; }
        set { _BAUD_RATE = value; }
    }
    public virtual string PARITY
    {
        get { return _PARITY; }
        set { _PARITY = value; }
    }
    public virtual int DATA_BITS
    {
        get { return _DATA_BITS; }
        set { _DATA_BITS = value; }
    }
    public virtual int STOP_BITS
    {
        get { return _STOP_BITS; }
        set { _STOP_BITS = value; }
    }
    public virtual string IP_ADDRESS
    {
        get { return _IP_ADDRESS; }
        set { _IP_ADDRESS = value; }
    }
    public virtual int PORT_NO
    {
        get { return _PORT_NO; }
        set { _PORT_NO = value; }
    }
    /// <summary>
    /// Setting this hands transaction control to the caller, and nothing here sets the object back
    /// to its local connection.
    /// </summary>
    public virtual MySqlTransaction objTrans
    {
        get { return _objTrans; }
        set
        {
            _objTrans = value;
            IsLocalConn = false;
        }
    }
    #endregion
    #region Methods
    public void Insert()
    {
        try
        {
            string StrQry = "INSERT INTO mac_Process (ProcessID,MACHINENAME,PROTOCOL,COM_PORT,BAUD_RATE,PARITY,DATA_BITS,STOP_BITS,IP_ADDRESS,PORT_NO) VALUES (@ProcessID,@MACHINENAME,@PROTOCOL,@COM_PORT,@BAUD_RATE,@PARITY,@DATA_BITS,@STOP_BITS,@IP_ADDRESS,@PORT_NO)";
            if (IsLocalConn)
            {
                _objCon.Open();
                _objTrans = _objCon.BeginTransaction();
            }

            // The connection is taken from the transaction in both modes, so a local transaction
            // must already be begun by this line.
            MySqlCommand cmd = new MySqlCommand(StrQry, objTrans.Connection, objTrans);
            cmd.CommandType = CommandType.Text;
            // Each value is passed through Util.GetInt or Util.GetString and stored back before it
            // is bound.
            ProcessID = Util.GetInt(ProcessID);
            MACHINENAME = Util.GetString(MACHINENAME);
            PROTOCOL = Util.GetString(PROTOCOL);
            COM_PORT = Util.GetString(COM_PORT);
            BAUD_RATE = Util.GetInt(BAUD_RATE);
            PARITY = Util.GetString(PARITY);
            DATA_BITS = Util.GetInt(DATA_BITS);
            STOP_BITS = Util.GetInt(STOP_BITS);
            IP_ADDRESS = Util.GetString(IP_ADDRESS);
            PORT_NO = Util.GetInt(PORT_NO);
            cmd.Parameters.Add(new MySqlParameter("@ProcessID", ProcessID));
            cmd.Parameters.Add(new MySqlParameter("@MACHINENAME", MACHINENAME));
            cmd.Parameters.Add(new MySqlParameter("@PROTOCOL", PROTOCOL));
            cmd.Parameters.Add(new MySqlParameter("@COM_PORT", COM_PORT));
            cmd.Parameters.Add(new MySqlParameter("@BAUD_RATE", BAUD_RATE));
            cmd.Parameters.Add(new MySqlParameter("@PARITY", PARITY));
            cmd.Parameters.Add(new MySqlParameter("@DATA_BITS", DATA_BITS));
            cmd.Parameters.Add(new MySqlParameter("@STOP_BITS", STOP_BITS));
            cmd.Parameters.Add(new MySqlParameter("@IP_ADDRESS", IP_ADDRESS));
            cmd.Parameters.Add(new MySqlParameter("@PORT_NO", PORT_NO));


            cmd.ExecuteNonQuery();
            // Commit and close happen here only for a local transaction; with an outside one, the
            // row stays uncommitted until the caller commits.
            if (IsLocalConn)
            {
                objTrans.Commit();
                _objCon.Close();
                _objCon.Dispose();
            }
        }
        catch (Exception ex)
        {
            // A transaction supplied by the caller is not rolled back here; the rethrown error
            // leaves that to the caller.
            if (IsLocalConn)
            {
                if (_objTrans != null)
                    _objTrans.Rollback();
                if (_objCon.State == ConnectionState.Open) _objCon.Close();
            }
            throw (ex);
        }
    }
    #endregion
}
