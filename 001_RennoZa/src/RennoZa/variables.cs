using System;
using System.Linq;
using System.Globalization;
using ADODB;

namespace RennoZa
{
    public partial class variables
    {
        /// <summary>
        /// Return a list of appropriate values for the Interactive Control
        /// </summary>
        /// <param name="cVar">The name of the variable for which we're seeking choices</param>
        /// <param name="loPubVar">The public variables</param>
        /// <param name="l_pvlege">The point value file that we're dealing with</param>
        /// <param name="lcOptions">The Options.xml string</param>
        /// <returns>A set of options, separated by Chr(13)</returns>
        private string GetPrivVars(string cVar, PublicVars loPubVar, string l_pvlege, string lcOptions)
        {
            string lcValue = "";
            string lcDBF_name;
            string lcSQL_cmd;
            string lcCursorCmd = "";
            string lcPrivCond;
            string lcOptFilter = "";
            ADODB.Recordset rsFields = new ADODB.Recordset();

            rsFields.Open("select dbf_name, command from rs_field where full_name = '" + (cVar ?? "").Replace("'", "''") + "'", loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
            if (!rsFields.EOF)
            {
                string fac_filter = "";
                lcPrivCond = " and exists (select * from facaccess where l_syslogin = " + loPubVar.l_syslogin + " or facaccess.l_syslogin in (select l_groups from group_users where l_syslogin = " + loPubVar.l_syslogin + ") and fac_cd = pvfile.fac_cd) ";
                if (loPubVar.fac_cd.Trim().Length > 0)
                {
                    fac_filter = " AND pvfile.fac_cd = '" + loPubVar.fac_cd.Replace("'", "''") + "' ";
                }
                lcDBF_name = rsFields.Fields["dbf_name"].Value.ToString().Trim();
                long lnPvlege;
                bool llPvlegeOk = long.TryParse((l_pvlege ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out lnPvlege);
                string lcPvlege = lnPvlege.ToString(CultureInfo.InvariantCulture);
                if (lcDBF_name.ToUpper().Equals("DRNAME".ToUpper()))
                {
                    lcCursorCmd = "from drname join pvlege on drname.dr_id = pvlege.dr_id join pvfile on pvlege.l_pvfile = pvfile.link " + fac_filter + "where pvlege.link = " + lcPvlege + lcPrivCond;
                }
                else if (lcDBF_name.ToUpper().Equals("STFSTATU".ToUpper()))
                {
                    lcCursorCmd = "from stfstatu join pvfile on stfstatu.fac_cd = pvfile.fac_cd join pvlege on pvlege.dr_id=stfstatu.dr_id and pvfile.link = pvlege.l_pvfile " + fac_filter + "where pvlege.link = " + lcPvlege + lcPrivCond;
                }
                else if (lcDBF_name.ToUpper().Equals("DR_SPEC".ToUpper()))
                {
                    lcCursorCmd = "from dr_spec join pvfile on dr_spec.fac_cd = pvfile.fac_cd join pvlege on pvlege.dr_id=dr_spec.dr_id and pvfile.link = pvlege.l_pvfile " + fac_filter + "where pvlege.link = " + lcPvlege + lcPrivCond;
                }
                else if (lcDBF_name.ToUpper().Equals("PVFILE".ToUpper()))
                {
                    lcCursorCmd = "from pvfile join pvlege on pvfile.link = pvlege.l_pvfile " + fac_filter + "where pvlege.link = " + lcPvlege + lcPrivCond;
                }
                else if (lcDBF_name.ToUpper().Equals("PVITEM".ToUpper()))
                {
                    lcCursorCmd = "from pvitem join pvgrant on pvitem.link = pvgrant.l_pvitem join pvfile on pvlege.l_pvfile = pvfile.link " + fac_filter + "where pvlege.link = " + lcPvlege + lcPrivCond;
                }
                else if (lcDBF_name.ToUpper().Equals("ADDRESS".ToUpper()))
                {
                    lcCursorCmd = "from address join pvlege on address.dr_id = pvlege.dr_id join pvfile on pvlege.l_pvfile = pvfile.link " + fac_filter + "where pvlege.link = " + lcPvlege + lcPrivCond;
                }
                if ((lcCursorCmd.Length > 0) && !llPvlegeOk)
                {
                    rsFields.Close();
                    return "{ \\b Error in Var:" + cVar + " - invalid privilege link }";
                }
                if (!lcDBF_name.ToUpper().Equals("@".ToUpper()))
                {
                    lcOptFilter = GenFunc.GetOptionsFilter(cVar, lcOptions, lcDBF_name, "", "RS_LET");
                }
                if ((lcCursorCmd.Length > 0) || (lcDBF_name.ToUpper().Equals("@".ToUpper())))
                {
                    lcSQL_cmd = "select " + rsFields.Fields["command"].Value.ToString() + " value " + lcCursorCmd + " " + lcOptFilter;
                    rsFields.Close();
                    try
                    {
                        rsFields.Open(GenFunc.resolveTableNames(lcSQL_cmd, ref loPubVar), loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                    }
                    catch (System.Runtime.InteropServices.COMException e)
                    {
                        return "{ \\b Error in Var:" + cVar + " - " + e.Message.ToString() + " }";
                    }
                    catch (System.Exception er)
                    {
                        return "{ \\b Error in Var:" + cVar + " - " + er.Message.ToString() + " }";
                    }

                    int i = 1;
                    while (!rsFields.EOF)
                    {
                        if (i > 1)
                        {
                            lcValue = lcValue + loPubVar.chr13.ToString();
                        }
                        lcValue = lcValue + rsFields.Fields["value"].Value.ToString();
                        i++;
                        rsFields.MoveNext();
                    }

                }

            }

            return lcValue;
        }

    }
}
