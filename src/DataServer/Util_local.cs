/*
 * Static helpers that run plain-text SQL against MySQL, using the connection string stored under
 * the app setting "ConnectionString_local". exeQuery and exeScalar open their own connection
 * before entering the try block, then close and dispose it in finally only while its state is
 * still Open. getDS and getDT leave opening and closing to the adapter's Fill. exeTnx and
 * exeScalarTnx run on the connection of a caller-owned transaction. exeScalarTnx also writes each
 * query to a DataLog before executing it.
 */
using System;
using System.Data;
using System.Configuration;
using MySql.Data.MySqlClient;

namespace DataServer
{
	public sealed class Util_local
	{
		/// <summary>
		///  Database Connection String 가져오기 
		/// </summary>
		public static String getConString()
		{
			return getApp( "ConnectionString_local" );
			
		}

		public static String getApp( string str ) 
		{
			return System.Configuration.ConfigurationManager.AppSettings[ str ];
		}

		public static void setApp( string strKey, string strValue )
		{
			System.Configuration.ConfigurationManager.AppSettings.Set( strKey, strValue );
		}

		public static string getHash()
		{						
			return Util.GetString( System.Guid.NewGuid() ).Replace("-", "");
		}

		public static MySqlConnection GetMySqlCon()
		{
			return new MySqlConnection(getConString());
		}

		public static void exeQuery( string qstr )
		{
			MySqlConnection con = new MySqlConnection( getConString() );
			MySqlCommand com = new MySqlCommand();
			com.CommandText = qstr;
			com.CommandType = CommandType.Text;
			com.Connection = con;
			// Open sits outside the try, so a failed Open throws straight to the caller and the
			// finally block never runs.
			con.Open();
			try
			{
				com.ExecuteNonQuery();
			}
			finally
			{
				// Both Close and Dispose are skipped when the connection is no longer in the Open
				// state.
				if (con.State == ConnectionState.Open)
				{
					con.Close();
					con.Dispose();
				}
			}
		}

		public static DataSet getDS( string qstr )
		{
			DataSet dsSource = new DataSet();
		    // Fill opens and closes the connection on its own, producing one table for each result
		    // set.
		    MySqlDataAdapter a = new MySqlDataAdapter( qstr, getConString() );
			a.Fill( dsSource );			
			return dsSource;
		}

		public static DataTable getDT( string qstr )
		{
			DataSet dsSource = new DataSet();
		    MySqlDataAdapter a = new MySqlDataAdapter( qstr, getConString() );
			a.Fill( dsSource );
			// Only the first table is returned; a statement with no result set leaves Tables empty
			// and [0] throws.
			if( dsSource != null )
				return dsSource.Tables[0];
			else
				return null;			
		}
		
		/// <summary>
		/// 트랜잭션 실행
		/// </summary>
		public static void exeTnx( MySqlTransaction tnx, string qstr )
		{			
			MySqlCommand com = new MySqlCommand();
			com.CommandText = qstr;
			// The transaction's connection must be open, and the command is tied to the
			// transaction so it commits or rolls back with it.
			com.Connection = tnx.Connection;
			com.Transaction = tnx;
			com.CommandType = CommandType.Text;
			com.ExecuteNonQuery();						
		}
		
		public static string exeScalar( string qstr )
		{
			MySqlConnection con = new MySqlConnection( getConString() );
			MySqlCommand com = new MySqlCommand();
			com.CommandText = qstr;
			com.CommandType = CommandType.Text;
			com.Connection = con;
			con.Open();
			// An exception from ExecuteScalar propagates, so this empty value is replaced by the
			// query result before it is ever returned.
			string sResult = "";
			try
			{
				sResult = Util.GetString( com.ExecuteScalar() );
			}
			finally
			{
				if (con.State == ConnectionState.Open)
				{
					con.Close();
					con.Dispose();
				}
			}
			return sResult;
		}
		
		public static string exeScalarTnx( MySqlTransaction tnx, string qstr )
		{

			DataLog log = new DataLog();
		    log.strPrefix = "sql";
			// The query is logged with ";" appended before execution, so it is recorded even when
			// ExecuteScalar then fails.
			log.GeneralLog(qstr + ";");
			MySqlCommand com = new MySqlCommand();
			com.CommandText = qstr;			
			com.Connection = tnx.Connection;
			com.Transaction = tnx;
			com.CommandType = CommandType.Text;
			return Util.GetString( com.ExecuteScalar() );
		}

	}
}
