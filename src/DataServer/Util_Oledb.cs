/*
 * Static helpers that run plain-text SQL through OLE DB, using the connection string stored under
 * the app setting "Oledb_ConStr". exeQuery and exeScalar each build their own connection, open it
 * around a single command and close it in a finally block. getDS and getDT let the data adapter
 * open and close the connection during Fill. exeTnx and exeScalarTnx instead borrow the connection
 * of a transaction the caller supplies, so the caller must open it, begin the transaction and
 * commit or roll back afterwards.
 */
using System;
using System.Data;
using System.Configuration;
using System.Data.OleDb;
using MySql.Data.MySqlClient;
using System.Text;

namespace DataServer
{
	public sealed class Util_Oledb
	{
		/// <summary>
		///  Database Connection String 가져오기 
		/// </summary>
		public static String getConString()
		{
			// AppSettings returns null when this key is absent from the configuration.
			return getApp( "Oledb_ConStr" );
		}

		public static String getApp( string str ) 
		{
			return System.Configuration.ConfigurationManager.AppSettings[ str ];
		}

		public static void setApp(string strKey, string strValue)
		{
			System.Configuration.ConfigurationManager.AppSettings.Set( strKey, strValue );
		}

		public static string getHash()
		{						
			return Util.GetString( System.Guid.NewGuid() ).Replace("-", "");
		}

		public static OleDbConnection GetOleDbCon()
		{
			// The connection comes back unopened; the caller owns opening and closing it, for
			// example before starting a transaction for exeTnx.
			return new OleDbConnection(getConString());
		}

		public static void exeQuery(string qstr)
		{
			OleDbConnection con = new OleDbConnection(getConString());
			OleDbCommand com = new OleDbCommand();
			com.CommandText = qstr;
			com.CommandType = CommandType.Text;
			com.Connection = con;
			try
			{
				con.Open();
				// The Close in finally runs even if ExecuteNonQuery throws.
				com.ExecuteNonQuery();
			}
			finally
			{
				con.Close();
			}
		}

		public static DataSet getDS( string qstr )
		{
			DataSet dsSource = new DataSet();
			// Fill opens the closed connection itself and closes it again afterwards, adding one
			// DataTable for each result set the query returns.
			OleDbDataAdapter a = new OleDbDataAdapter(qstr, getConString());
			a.Fill(dsSource);			
			return dsSource;
		}

		public static DataTable getDT( string qstr )
		{
			DataSet dsSource = new DataSet();
			OleDbDataAdapter a = new OleDbDataAdapter(qstr, getConString());
			a.Fill(dsSource);
			// Only the first table is returned; a query producing no result set leaves Tables
			// empty, so indexing [0] throws.
			if( dsSource != null )
				return dsSource.Tables[0];
			else
				return null;			
		}
		
		/// <summary>
		/// 트랜잭션 실행
		/// </summary>
		public static void exeTnx( OleDbTransaction tnx, string qstr )
		{			
			OleDbCommand com = new OleDbCommand();
			com.CommandText = qstr;
			// The command runs on the transaction's own connection, which must already be open,
			// and setting Transaction enlists it in that pending transaction.
			com.Connection = tnx.Connection;
			com.Transaction = tnx;
			com.CommandType = CommandType.Text;
			// Nothing is closed or committed here; the transaction and its connection stay with
			// the caller.
			com.ExecuteNonQuery();						
		}
		
		public static string exeScalar( string qstr )
		{
			OleDbConnection con = new OleDbConnection(getConString());
			OleDbCommand com = new OleDbCommand();
			com.CommandText = qstr;
			com.CommandType = CommandType.Text;
			com.Connection = con;
			string sResult;
			try
			{
				con.Open();
				// The Close and Dispose calls in finally run even if ExecuteScalar throws.
				sResult = Util.GetString( com.ExecuteScalar() );
			}
			finally
			{
				con.Close();
				con.Dispose();
			}
			return sResult;
		}
		
		public static string exeScalarTnx( OleDbTransaction tnx, string qstr )
		{						
			OleDbCommand com = new OleDbCommand();
			com.CommandText = qstr;			
			com.Connection = tnx.Connection;
			com.Transaction = tnx;
			com.CommandType = CommandType.Text;
			return Util.GetString( com.ExecuteScalar() );
		}

	}
}
