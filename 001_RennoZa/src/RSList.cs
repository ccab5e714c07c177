/*
 * Gives RSList a shorter RunList overload that forwards its twelve arguments to the longer
 * overload, filling in the remaining parameters.
 */
#region Using Directives



using ADODB;

using System.Data.SqlClient;
using System.Data.Odbc;



using System.EnterpriseServices;





using System.Security.Cryptography.X509Certificates;


#endregion

namespace RennoZa
{
    public partial class RSList
    {
        private string RunList(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, int nReport, string cHeaderString, string cBuffer,
          string cFooter, string VerSetTable, string OtherData, int l_vstatus)
        {
            string cBuf;
            // Passes empty strings for the two extra string parameters; the out value lands in
            // cBuf and goes no further, so callers receive only the returned string.
            return RunList(cServer, cDatabase, nFilter, filtType, ReportType, nReport, cHeaderString, cBuffer,
                 cFooter, VerSetTable, OtherData, l_vstatus, "", out cBuf, "");
        }
    }
}
