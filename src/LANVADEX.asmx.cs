/*
 * Exposes five ASMX web methods, each passing its arguments to one DBOperation created with the
 * service object. Each method returns that string unchanged, including any exception message
 * DBOperation returns in place of a result. The SQL connection DBOperation opens on construction
 * stays open until this service is disposed.
 */
using System.Web;
using System.Web.Services;
using System.Data.SqlClient;
using DALRORIA.pubop;
namespace DALRORIA
{
    /// <summary>
    /// MES数据交换
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    public class LANVADEX : System.Web.Services.WebService
    {
        #region<声明对象>
        private DBOperation dbOperation = new DBOperation();
        /// <summary>
        /// Closes the shared connection before base disposal, because every web method on this
        /// instance needs it open until then.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            dbOperation.Dispose();
            base.Dispose(disposing);
        }
        #endregion
        #region
        [WebMethod(Description = "发送序号给镭雕机")]
        public string SendSMTSN(string swo, string sTerminalID, int icount)
        {
          return  dbOperation.SendSMTSN(swo, sTerminalID, icount);
        }
        #region
        [WebMethod(Description = "已经镭雕获取的SN，查询是否可以再次获取")]
        public string GetMESWOSNPrintStatus(string sSN)
        {
          // A null sSN throws here, before DBOperation's try block can turn the error into a
          // message.
          return dbOperation.GetMESWOSNPrintStatus(sSN.ToString());
        }
        #endregion
        #region
        [WebMethod(Description = "查询工单没有列印的 SN总个数")]
        public string GetMESWONotPrintSN(string swo)
        {
            return dbOperation.GetMESWONotPrintSN(swo);
        }
        #endregion
        #region
        [WebMethod(Description = "查询MES工单是否存在")]
        public string CheckMESWOExist(string swo)
        {
            return dbOperation.CheckMESWOExist(swo);
        }
        #endregion
        #region
        [WebMethod(Description = "上传已经打印的SN到MES")]
        public string UploadMESSN(string sSNList, string sTerminalID)
        {
            return dbOperation.UploadMESSN(sSNList, sTerminalID);
        }
        #endregion
        #endregion
    }
}
