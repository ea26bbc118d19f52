/*
 * Runs the MES database work behind the web service over one SqlConnection, which the constructor
 * opens and Dispose closes, so every query method assumes it is still open. Lookups run
 * parameterized SELECTs and return the first column, or "0" when no row comes back. The upload and
 * send methods call stored procedures, passing this host's first DNS address as @IP, and return
 * the @TRES output. Each method catches exceptions inside its try block and returns the exception
 * message as its result, so callers get a string either way.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Web;
using System.Net;
namespace DALRORIA.pubop
{
    /// <summary>
    /// 数据库操作文件
    /// </summary>
    public class DBOperation
    {
        /// <summary>
        /// Opened once per instance and shared by all commands; if the open fails, the exception
        /// comes out of the constructor.
        /// </summary>
        public SqlConnection sqlCon;
        string ConServerStr = System.Configuration.ConfigurationManager.ConnectionStrings["mes_db"].ConnectionString;
        /// <summary>
        /// Field initializers run first, so ConServerStr has already been read when the connection
        /// is opened here.
        /// </summary>
        public DBOperation()
        {
            if (sqlCon == null)
            {
                sqlCon = new SqlConnection();
                sqlCon.ConnectionString = ConServerStr;
                sqlCon.Open();
            }
        }
        /// <summary>
        /// Setting sqlCon to null makes a second call do nothing.
        /// </summary>
        public void Dispose()
        {
            if (sqlCon != null)
            {
                sqlCon.Close();
                sqlCon = null;
            }
        }
        #region//判断Mes工单是否存在
        /// <summary>
        /// Returns "PART_NO;MODEL_NAME" for the first matching work order, with either part "0"
        /// when its left join finds nothing, e.g. "0;0" when neither joins; returns "0" alone when
        /// the work order has no row.
        /// </summary>
        public string CheckMESWOExist(string swo)
        {
            string sres = "0";
            try
            {
                string smes = @"select  ISNULL(B.PART_NO,'0') AS PART_NO , ISNULL(C.MODEL_NAME,'0') AS MODEL_NAME From G_WO_BASE A left join SYS_PART B on A.MODEL_ID=B.ID  left join SYS_MODEL c on a.MODEL_NAMEID=c.MODEL_ID where   WORK_ORDER=@WO";
                SqlCommand myCmd = new SqlCommand(smes, sqlCon);
                myCmd.Parameters.Add("@WO", SqlDbType.VarChar, 20).Value = swo;
                SqlDataReader dr = myCmd.ExecuteReader();
                if (dr.Read())
                {
                    sres = dr[0].ToString()+";"+dr[1].ToString();
                }
                dr.Close();
                myCmd.Dispose();
            }
            catch (Exception exp)
            {
                sres = exp.Message;
            }
            return sres;
        }
        #endregion
        #region//判断镭雕机获取sn是否否在MES系统重复
        /// <summary>
        /// Returns the serial number itself when it exists as a BYPIECE row with null StationTag,
        /// otherwise "0".
        /// </summary>
        public string GetMESWOSNPrintStatus(string sSN)
        {
            string sres = "0";
            try
            {
                string smes = @"select top 1 SERIAL_NUMBER From G_SN_STATUS  where LOTPIECEFLAG='BYPIECE' and   (StationTag is  null)    and SERIAL_NUMBER=@SN";
                SqlCommand myCmd = new SqlCommand(smes, sqlCon);
                myCmd.Parameters.Add("@SN", SqlDbType.VarChar, 80).Value = sSN;
                SqlDataReader dr = myCmd.ExecuteReader();
                if (dr.Read())
                {
                    sres = dr[0].ToString();
                }
                dr.Close();
                myCmd.Dispose();
            }
            catch (Exception exp)
            {
                sres = exp.Message;
            }
            return sres;
        }
        #endregion
        #region//取得工单还没的印的sn个数（工单没有号，为空sn个数）
        public string GetMESWONotPrintSN(string swo)
        {
            string sres = "0";
            try
            {
                // COUNT(*) always yields one row, so an unknown work order also gives "0", the
                // same as a work order with nothing left to send.
                string smes = @"select  count(*) as isncount From G_SN_STATUS  where LOTPIECEFLAG='BYPIECE' and   (StationTag is null) and (SMTSendTime is Null)  and WORK_ORDER=@WO";
                SqlCommand myCmd = new SqlCommand(smes, sqlCon);
                myCmd.Parameters.Add("@WO", SqlDbType.VarChar, 20).Value = swo;
                SqlDataReader dr = myCmd.ExecuteReader();
                if (dr.Read())
                {
                    sres = dr[0].ToString();
                }
                dr.Close();
                myCmd.Dispose();
            }
            catch (Exception exp)
            {
                sres = exp.Message;
            }
            return sres;
        }
        /// <summary>
        /// Resolves this machine's host name and returns the first address DNS lists for it.
        /// </summary>
        private string GetIpAddress()
        {
            string AddressIP = Dns.GetHostName();
            IPHostEntry ipHost = Dns.GetHostByName(AddressIP);
            IPAddress ipAddress = ipHost.AddressList[0];
            return ipAddress.ToString();
        }
        #endregion
        #region//上传镭雕完成的SN
        public string UploadMESSN(string sSNList, string sTerminalID)
        {
            string sSN = "";
            string sSN2 = "";
            string sreturn = "Result=";
            // The address lookup sits outside the try block, so a DNS failure throws to the caller
            // instead of becoming the returned message.
            string AddressIP = Dns.GetHostName();
            IPHostEntry ipHost = Dns.GetHostByName(AddressIP);
            IPAddress ipAddress = ipHost.AddressList[0];
            string strIp = ipAddress.ToString();
            // Each entry goes into sSN in single quotes with any quote doubled, and into sSN2
            // unchanged; e.g. "A;B'C" gives 'A','B''C', and A,B'C, before trimming. Empty entries
            // from doubled or trailing semicolons stay as '' and as empty slots.
            string[] s = sSNList.Split(';');
            foreach (string v in s)
            {
                sSN = sSN + "'" + v.Replace("'", "''") + "',";
                sSN2 = sSN2 + v + ",";
            }
            // Split always returns at least one element, so both strings end in a comma here and
            // exactly one is trimmed; an empty sSNList ends as '' in sSN and an empty sSN2.
            if (sSN.Substring(sSN.Length - 1, 1) == ",")
            {
                sSN = sSN.Substring(0, sSN.Length - 1);
                sSN.Replace(sSN.Substring(sSN.Length - 1, 1), "");
            }
            if (sSN2.Substring(sSN2.Length - 1, 1) == ",")
            {
                sSN2 = sSN2.Substring(0, sSN2.Length - 1);
                sSN2.Replace(sSN2.Substring(sSN2.Length - 1, 1), "");
            }
            try
            {
                string cmdText = "sp_UpLoadSMTPrintSN";
                SqlCommand myCmd = new SqlCommand();
                myCmd.Connection = sqlCon;
                myCmd.CommandText = cmdText;
                myCmd.CommandType = CommandType.StoredProcedure;
                // Size -1 makes these varchar(max), so the client side puts no cap on the list
                // length.
                myCmd.Parameters.Add(new SqlParameter("@sSNList", SqlDbType.VarChar, -1)).Direction = ParameterDirection.Input;
                myCmd.Parameters["@sSNList"].Value = sSN;

                myCmd.Parameters.Add(new SqlParameter("@sSNList2", SqlDbType.VarChar, -1)).Direction = ParameterDirection.Input;
                myCmd.Parameters["@sSNList2"].Value = sSN2;
                myCmd.Parameters.Add(new SqlParameter("@IP", SqlDbType.VarChar, 20)).Direction = ParameterDirection.Input;
                myCmd.Parameters["@IP"].Value = strIp;
                myCmd.Parameters.Add(new SqlParameter("@PinNO", SqlDbType.VarChar, 4000)).Direction = ParameterDirection.Input;
                myCmd.Parameters["@PinNO"].Value = sTerminalID;
                // The procedure's status text comes back through @TRES, limited to 20 characters
                // here; a NULL output becomes an empty string through DBNull.ToString.
                myCmd.Parameters.Add(new SqlParameter("@TRES", SqlDbType.VarChar, 20)).Direction = ParameterDirection.Output;
                myCmd.Parameters["@TRES"].Direction = ParameterDirection.Output;
                myCmd.ExecuteNonQuery();
                sreturn = myCmd.Parameters["@TRES"].Value.ToString();
                myCmd.Dispose();
            }
            catch (Exception exp)
            {
                sreturn = exp.Message;
            }
           
            return sreturn;
        }

        #endregion
        #region //发送序号到指定的未发送列印的SN中
        public string SendSMTSN(string swo, string sTerminalID, int icount)
        {
            string sres = "0";

            // As in UploadMESSN, the address is resolved before the try block, so DNS errors reach
            // the caller.
            string AddressIP = Dns.GetHostName();
            IPHostEntry ipHost = Dns.GetHostByName(AddressIP);
            IPAddress ipAddress = ipHost.AddressList[0];
            string strIp = ipAddress.ToString();
            try
            {
                string cmdText = "sp_G_SendSMTSN";
                SqlCommand myCmd = new SqlCommand();
                myCmd.Connection = sqlCon;
                myCmd.CommandText = cmdText;
                myCmd.CommandType = CommandType.StoredProcedure;
                myCmd.Parameters.Add(new SqlParameter("@PinNO", SqlDbType.VarChar, 50)).Direction = ParameterDirection.Input;
                myCmd.Parameters["@PinNO"].Value = sTerminalID;
                myCmd.Parameters.Add(new SqlParameter("@IP", SqlDbType.VarChar, 4000)).Direction = ParameterDirection.Input;
                myCmd.Parameters["@IP"].Value = strIp;

                myCmd.Parameters.Add(new SqlParameter("@WO", SqlDbType.VarChar, 50)).Direction = ParameterDirection.Input;
                myCmd.Parameters["@WO"].Value = swo;
                myCmd.Parameters.Add(new SqlParameter("@iCount", SqlDbType.Int)).Direction = ParameterDirection.Input;
                myCmd.Parameters["@iCount"].Value = icount;
                myCmd.Parameters.Add(new SqlParameter("@TRES", SqlDbType.VarChar, 4000)).Direction = ParameterDirection.Output;
                myCmd.Parameters["@TRES"].Direction = ParameterDirection.Output;
                myCmd.ExecuteNonQuery();
                sres = myCmd.Parameters["@TRES"].Value.ToString();
                myCmd.Dispose();
            }
            catch (Exception exp)
            {
                sres = exp.Message;
            }
            finally
            {

            }
            return sres;
        }
        #endregion


    }
}
