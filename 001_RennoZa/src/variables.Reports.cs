/*
 * Turns database rows into text for report placeholders: a yes/no test on one-character line
 * flags, a meeting tally with per-answer percentages, a comma list of checklist due dates, and a
 * three-line balance block. Each query method builds its SQL by concatenation, passes it through
 * GenFunc.resolveTableNames, and reads the result through an ADODB recordset on loPubVar.oConn.
 * FacilityRights is spliced in raw inside IN (...), so callers must pass a ready SQL list.
 * CheckListDue stores its AppFilt filter in the class fields filter3 and gotfilter3, which other
 * members of the class also see.
 */
using System;
using System.Linq;
using System.Text;
using ADODB;

namespace RennoZa
{
    public partial class variables
    {
        #region PRIVATE FUNCTIONS

        /// <summary>
        /// Returns true at once for the PRIV_ITEMS, PRIV_ITENT, PRIVALL and PRIVANOLEV codes; every
        /// other code passes only if the matching flag is found in the yes set or the no set. For
        /// example, PRIV_1_Y with req_lne "Y" finds "Y" in "YTXytx" and returns true, while req_lne
        /// "N" returns false.
        /// </summary>
        bool privilegePrintThis(string cWhich, string req_lne, string gra_lne, string mon_lne, string UDFOverride)
        {
            string PriyTxt1 = "YTXytx";
            string PriNTxt1 = "NFnf";
            // A non-empty UDFOverride replaces both the yes set and the no set, so the _Y and _N
            // codes then test against the same characters.
            if (!UDFOverride.Equals(""))
            {
                PriyTxt1 = UDFOverride;
                PriNTxt1 = UDFOverride;
            }
            if (cWhich.Equals("PRIV_ITEMS")) { return true; }
            else if (cWhich.Equals("PRIV_ITENT")) { return true; }
            else if (cWhich.Equals("PRIVALL") || cWhich.Equals("PRIVANOLEV")) { return true; }
            else if ((cWhich.Equals("PRIV_1_Y") || cWhich.Equals("PRIV1YTXT")) && PriyTxt1.IndexOf(req_lne) > -1) { return true; }
            else if ((cWhich.Equals("PRIV_2_Y") || cWhich.Equals("PRIV2YTXT")) && PriyTxt1.IndexOf(gra_lne) > -1) { return true; }
            else if ((cWhich.Equals("PRIV_3_Y")) && mon_lne.Trim().Length == 1 && PriyTxt1.IndexOf(mon_lne.Substring(0, 1)) > -1) { return true; }
            else if ((cWhich.Equals("PRIV_2_Y_3") || cWhich.Equals("PRIV_2_Y3T")) && PriyTxt1.IndexOf(gra_lne) > -1) { return true; }
            else if (cWhich.Equals("PRIV_1_N") && PriNTxt1.IndexOf(req_lne) > -1) { return true; }
            else if (cWhich.Equals("PRIV_2_N") && PriNTxt1.IndexOf(gra_lne) > -1) { return true; }
            else if ((cWhich.Equals("PRIV_3_N")) && mon_lne.Trim().Length == 1 && PriNTxt1.IndexOf(mon_lne.Substring(0, 1)) > -1) { return true; }
            else { return false; }
        }
        /// <summary>
        /// Lists meeting answers for one dr_id, grouped by full_name + fac_cd + mtitle. Each group
        /// gives a name line (only when fac_cd is not blank), a title line with the group's TOTAL,
        /// and then one line per answer row. Returns "No Data" when no rows match.
        /// </summary>
        string Meetings(PublicVars loPubVar, string l_drname, string FacilityRights, string Options)
        {
            string ToReturn = "";
            ADODB.Recordset RsMtgs = new ADODB.Recordset();
            RsMtgs.CursorType = ADODB.CursorTypeEnum.adOpenForwardOnly;
            string SqlMtgs = "";

            SqlMtgs = " select * from hlsmecat where hlsmecat.dr_id = '" + (l_drname ?? "").Replace("'", "''") + "'";

            //Patch for AppFilt - start
            string lFilter = GetFilter(loPubVar, "DRMEET");

            // Only the text after the first "AND" in the DRMEET filter is used, as the WHERE
            // clause of a dr_id subquery. For example, " and x=1" gives pos 1 and " x=1". With no
            // AND, pos is -1 and no subquery is added.
            int pos = 0;
            if (loPubVar.AppFilt == 1)
            {
                //only use drmeet filters
                if (lFilter.Length > 0)
                {
                    pos = lFilter.ToUpper().IndexOf("AND");
                    lFilter = lFilter.Substring(pos + 3);

                    if (pos > -1)
                    {
                        SqlMtgs += " and hlsmecat.dr_id in (select dr_id from drmeet where " + lFilter + ") ";
                    }
                }
            }
            //Patch for AppFilt - end
            if (loPubVar.cType.Trim().ToUpper().Equals("OFORMS".ToUpper()) && FacilityRights.Length == 0) { }
            else
            {
                // Global mode also accepts rows with a blank fac_cd.
                if (loPubVar.UserInGlobalMode)
                {
                    SqlMtgs = SqlMtgs + " and (hlsmecat.fac_cd = '' or hlsmecat.fac_cd in (" + FacilityRights + "))";
                }
                else
                {
                    SqlMtgs = SqlMtgs + " and hlsmecat.fac_cd in (" + FacilityRights + ")";
                }
            }
            // The ORDER BY keeps each group's rows next to each other, which the grouping loop
            // below depends on.
            SqlMtgs = GenFunc.resolveTableNames(SqlMtgs, ref loPubVar) + " order by full_name, fac_cd, mtitle, txt";
            // The static cursor passed here is what lets the loop save a Bookmark and move back to
            // it. A forward-only cursor could not return to the start of a group.
            RsMtgs.Open(SqlMtgs, loPubVar.oConn, ADODB.CursorTypeEnum.adOpenStatic, ADODB.LockTypeEnum.adLockReadOnly, 0);
            object ByMarker = new object();
            int tot = 0;
            double pcnt = 0;
            string do2f;
            if (!RsMtgs.EOF)
            {
                // "\x01" never equals a real key, so the first row always opens a new group.
                string lcProType = "\x01";
                while (!RsMtgs.EOF)
                {
                    if (!lcProType.Equals(RsMtgs.Fields["full_name"].Value.ToString() + RsMtgs.Fields["fac_cd"].Value.ToString() + RsMtgs.Fields["mtitle"].Value.ToString()))
                    {
                        lcProType = RsMtgs.Fields["full_name"].Value.ToString() + RsMtgs.Fields["fac_cd"].Value.ToString() + RsMtgs.Fields["mtitle"].Value.ToString();
                        if (!RsMtgs.Fields["fac_cd"].Value.ToString().Trim().Equals(""))
                        {
                            ToReturn = ToReturn + RsMtgs.Fields["full_name"].Value.ToString().Trim() + "\r\n";
                        }
                        // Saves the group's first row, sums cnt over the group's BC = 'Y' rows,
                        // then restores the bookmark. The outer loop can then print every row of
                        // the group against the finished total.
                        ByMarker = RsMtgs.Bookmark;
                        tot = 0;
                        while (!RsMtgs.EOF && lcProType.Equals(RsMtgs.Fields["full_name"].Value.ToString() + RsMtgs.Fields["fac_cd"].Value.ToString() + RsMtgs.Fields["mtitle"].Value.ToString()))
                        {
                            if (RsMtgs.Fields["BC"].Value.ToString().Equals("Y"))
                            {
                                tot = tot + Convert.ToInt32(RsMtgs.Fields["cnt"].Value.ToString());
                            }
                            RsMtgs.MoveNext();
                        }
                        RsMtgs.Bookmark = ByMarker;
                        ToReturn = ToReturn + RsMtgs.Fields["mtitle"].Value.ToString().Trim() + "\t TOTAL = " + tot.ToString().Trim() + "\r\n";
                    }
                    if (RsMtgs.Fields["BC"].Value.ToString().Equals("Y"))
                    {
                        // Avoids dividing by zero. With BC = 'Y' counts of 3 and 1, tot is 4, and
                        // the rows show 75.00% and 25.00%.
                        if (tot == 0 || Convert.ToInt32(RsMtgs.Fields["cnt"].Value.ToString()) == 0) do2f = "0.00%";
                        else
                        {
                            pcnt = 100 * (Convert.ToDouble(RsMtgs.Fields["cnt"].Value.ToString()) / tot);
                            do2f = Str(pcnt, 2, true) + "%";
                        }
                        ToReturn = ToReturn + do2f + "\t" + RsMtgs.Fields["txt"].Value.ToString().Trim() + "\t" + RsMtgs.Fields["cnt"].Value.ToString().Trim() + "\r\n";
                    }
                    else
                    {
                        // Rows whose BC is not 'Y' are left out of the total and shown as N/A.
                        ToReturn = ToReturn + "\tN/A \t" + RsMtgs.Fields["txt"].Value.ToString().Trim() + "\t" + RsMtgs.Fields["cnt"].Value.ToString().Trim() + "\r\n";
                    }
                    RsMtgs.MoveNext();
                }
            }
            else
            {
                ToReturn = "No Data\r\n";
            }
            return ToReturn;
        }

        /// <summary>
        /// Returns the due dates of one checklist item for a person, comma-separated. Returns
        /// "missing checklist code" when no quoted code is given, and an empty string when the code
        /// is not found in chklist.
        /// </summary>
        string CheckListDue(PublicVars loPubVar, string l_drname, string FacilityRights, string Options,
string lcVar)
        {
            string ToReturn = "";
            string o_cDate = "";
            ADODB.Recordset oRstemp = new ADODB.Recordset();
            var Opts = "";
            // The leading ":" lets ":'" and ":A" match at the very start. For example, Options
            // "'CPR':Aactive=1" gives lcCheckCode "CPR" and Opts " and active=1". Opts is added to
            // the WHERE clause exactly as written.
            Options = ":" + Options;

            string lcOptions = Options + ":";
            string lcCheckCode = "";

            //Get options: look for Opt#'code:A'
            int loc = Options.IndexOf(":'");

            if (loc > -1 && Options.Length > loc)
            {
                Options = Options.Substring(loc + 2);
                loc = Options.IndexOf("'");
                if (loc > 0)
                {
                    lcCheckCode = Options.Substring(0, loc);
                }
            }

            loc = lcOptions.ToUpper().IndexOf(":A");

            if (loc > -1 && lcOptions.Length > loc + 3)
            {
                lcOptions = lcOptions.Substring(loc + 2);
                loc = lcOptions.IndexOf(":");
                if (loc > 0)
                {
                    Opts = " and " + lcOptions.Substring(0, loc).ToString();
                }
            }
            //Here is the option string thingy.  This is how to get specific
            //checklist entries for that person.
            //
            //Also, since you are allowed to go to any facility, I put this in.
            //Notice the Opts part at the end of the where statement.
            //
            //Usage of reporting function:
            //#CheckListDue#'checkcode:A' 
            //
            //NOTES: 
            //you need both apostrophes around checkcode
            //
            // In global mode the full facility name is printed in front of each
            // date, so a checklist done at differing facilities shows where
            // each date came from.
            //
            if (lcCheckCode.Length == 0)
            {
                return "missing checklist code";
            }
            else
            {
                // Everything after the first seven characters of lcVar is used as a column number.
                // For example, a suffix of "3" selects due3 and f_start3.
                string lcNumCount = lcVar.Substring(7);
                string tstmp = "";
                tstmp = "Select due" + lcNumCount + " due, f_start" + lcNumCount + " f_start from chklist where cd = '" + lcCheckCode.Replace("'", "''") + "' ";

                oRstemp.Open(GenFunc.resolveTableNames(tstmp, ref loPubVar), loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);

                if (oRstemp.EOF)
                {
                    oRstemp.Close();
                    return ""; //if no checklist item: return empty string
                }

                // Both columns must hold integers; an empty or null value makes int.Parse throw.
                var checkdue = int.Parse(oRstemp.Fields["due"].Value.ToString());
                var checkfstart = int.Parse(oRstemp.Fields["f_start"].Value.ToString());
                oRstemp.Close();

                //the magic calculation to get the date, yo
                string lcCalcer = "dr_chk.CL1 + " + checkfstart.ToString();
                // A nonzero f_start counts its days from CL1. When f_start is zero, the date is
                // the previous column plus due days. For example, suffix "3" with due 30 gives
                // "dr_chk.CL2 + 30".
                if (checkfstart == 0)
                {
                    var iT = int.Parse(lcNumCount);
                    iT--;
                    lcCalcer = "dr_chk.CL" + iT.ToString().Trim() + " + " + checkdue.ToString();
                }
                //Patch for AppFilt - start
                string lFilt = "";
                // Builds the filter when AppFilt is on and gotfilter1 is false; otherwise it
                // reuses whatever is already in filter3.
                if (loPubVar.AppFilt == 1 && !gotfilter1)
                {
                    lFilt = GetFilter(loPubVar, "DR_CHK,FACILITY");
                    filter3 = lFilt;
                    gotfilter3 = true;
                }
                else
                {
                    lFilt = filter3;
                }
                //Patch for AppFilt - end
                tstmp = "Select isnull(convert(char(10)," + lcCalcer + ",101), '') cDate, isnull(facility.full_name, '') full_name from dr_chk "
                    + "left outer join facility on dr_chk.fac_cd = facility.fac_cd "
                    + "where dr_id = '" + (l_drname ?? "").Replace("'", "''") + "' and chk_cd = '" + lcCheckCode.Replace("'", "''") + "' ";
                // A facility set on the session narrows the results to that one facility.
                if (loPubVar.fac_cd.Length > 0)
                {
                    tstmp = tstmp + "and dr_chk.fac_cd = '" + loPubVar.fac_cd.Replace("'", "''") + "' ";
                }
                tstmp = tstmp + "and (len(dr_chk.fac_cd) = 0 or dr_chk.fac_cd in (" + FacilityRights + ")) " + lFilt + Opts;
                oRstemp.Open(GenFunc.resolveTableNames(tstmp, ref loPubVar), loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
                // When both due and f_start are zero and at least one row exists, the text "No Due
                // Days" is returned instead of any dates.
                if ((!oRstemp.EOF) && checkdue == 0 && checkfstart == 0)
                {
                    o_cDate = "No Due Days";
                }
                else
                {
                    while (!oRstemp.EOF)
                    {
                        if (oRstemp.Fields["cDate"].Value.ToString().Length > 0)
                        {
                            if (o_cDate.Length > 0) o_cDate = o_cDate + ",";
                            // With PrintFacInGlobalMode on, each date is prefixed with its
                            // facility name, giving for example "Name:mm/dd/yyyy,mm/dd/yyyy".
                            if (loPubVar.PrintFacInGlobalMode)
                            {
                                if (oRstemp.Fields["full_name"].Value.ToString().Trim().Length > 0)
                                    o_cDate = o_cDate + oRstemp.Fields["full_name"].Value.ToString().Trim() + ":";
                            }


                            o_cDate = o_cDate + oRstemp.Fields["cDate"].Value.ToString();
                        }
                        oRstemp.MoveNext();
                    }
                }
                oRstemp.Close();
                return o_cDate;
            }
        }

        /// <summary>
        /// Builds the balance, minimum payment and due date for a patient's account. Money is held
        /// as whole cents in long values. Returns an empty string for statement calls that carry an
        /// insurance link list longer than two characters.
        /// </summary>
        string BooksPatientAccount(PublicVars loPubVar, string l_patient, string FacilityRights, string Options)
        {
            if (loPubVar.fromStmt != null && loPubVar.fromStmt.Equals("Y"))
            {
                if (loPubVar.insLinkList != null && !loPubVar.insLinkList.Equals("undefined") && loPubVar.insLinkList.Length > 2) return "";
            }

            ADODB.Recordset oRstemp = new ADODB.Recordset();
            string genUnits = " ";
            System.Text.StringBuilder rtfString = new System.Text.StringBuilder();
            rtfString.EnsureCapacity(6000);
            string TableStr = "";
            int i = 0;


            string[] Titles = new string[] {
                "|*<align-right>*|Patient Balance|*</align-right>*|",
                "|*<align-right>*|Minimum Payment|*</align-right>*|",
                "|*<align-right>*|Due Date       |*</align-right>*|" };

            string[] Colum = new string[] { "", "", "" };

            string ColTxt = "";
            long thisAmt = 0;
            long thisPer = 0;
            long newMinAmt = 0;
            long newMinPer = 0;
            long newPatAmtDue = 0;
            bool newCreType = false;
            int cycle_days = 0;
            long lThis00 = 0;
            long lThis30 = 0;
            long lThis60 = 0;
            long lThis90 = 0;
            long amount_due = 0;
            long minimum_payment = 0;
            long old_00 = 0;

            string cMsl = "";
            string cPat = "";
            int guarantor = -1;
            DateTime dueDate = default(DateTime);
            dueDate = System.DateTime.Now;

            // l_patient must be numeric, or Convert throws. Because it is parsed to an int first,
            // only a number ends up in the SQL.
            int patientId = Convert.ToInt32(l_patient);
            string SQLStmt = "select isnull(guarantor,'') as guarantor from patient2 where l_patient = " + patientId;
            oRstemp.Open(GenFunc.resolveTableNames(SQLStmt, ref loPubVar), loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);

            if (!oRstemp.EOF)
            {
                // A blank or zero guarantor means the patient pays for themselves. The later books
                // sums use the guarantor's id.
                if (oRstemp.Fields["guarantor"].Value.ToString().Trim() == "" || (int.Parse(oRstemp.Fields["guarantor"].Value.ToString()) == 0))
                {
                    guarantor = Convert.ToInt32(l_patient);
                }
                else
                {
                    guarantor = int.Parse(oRstemp.Fields["guarantor"].Value.ToString());
                }
            }
            else
            {
                guarantor = Convert.ToInt32(l_patient);
            }

            oRstemp.Close();
            // Aging buckets: old_00 covers bills from the last 30 days plus unbilled rows, and
            // old_30, old_60 and old_90 cover older bills. pat_amtdue sums every books row
            // whatever its billed date. If sysmsl3 has no row, all values stay zero and the due
            // date stays today.
            SQLStmt = "SELECT isnull(bb_acc,'') as bb_acc, isnull(bb_min,'') as bb_min, " +
            "(select isnull(min_amt,cast('0.00' as numeric)) from sysmsl2) as min_amt, " +
            "(select isnull(min_per,cast('0.00' as numeric)) from sysmsl2) as min_per, " +
            "(select isnull(cycle,0) from sysmsl2) as cycle, " +
            "(select isnull(credit_type,'0') from patient2 where l_patient = " + patientId + ") as credit_type, " +
            "(select isnull(min_amt,cast('0.00' as numeric)) from patient2 where l_patient = " + patientId + ") as pat_min_amt, " +
            "(select isnull(min_per,cast('0.00' as numeric)) from patient2 where l_patient = " + patientId + ") as pat_min_per, " +
            "(select isnull(SUM(isnull(due,cast('0.00' as numeric))),cast('0.00' as numeric)) from books where l_patient = " + guarantor + ") as pat_amtdue, " +
            " (select isnull(SUM(isnull(due,cast('0.00' as numeric))),cast('0.00' as numeric)) from books where l_patient = " + guarantor + " and (isnull(billed,getdate()) <= getdate() and billed >= getdate() - 30 or billed = '' or billed is null)) as old_00, " +
            "(select isnull(SUM(isnull(due,cast('0.00' as numeric))),cast('0.00' as numeric)) from books where l_patient = " + guarantor + "  and billed < getdate() - 30 and billed >= getdate() - 60 and billed is not null and billed <> '') as old_30, " +
            "(select isnull(SUM(isnull(due,cast('0.00' as numeric))),cast('0.00' as numeric)) from books where l_patient = " + guarantor + "  and billed < getdate() - 60 and billed >= getdate() - 90  and billed is not null and billed <> '') as old_60, " +
            "(select isnull(SUM(isnull(due,cast('0.00' as numeric))),cast('0.00' as numeric)) from books where l_patient = " + guarantor + "  and billed < getdate() - 90 and billed is not null and billed <> '') as old_90 " +
            "FROM sysmsl3";
            oRstemp.Open(GenFunc.resolveTableNames(SQLStmt, ref loPubVar), loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
            if (!oRstemp.EOF)
            {
                cMsl = oRstemp.Fields["bb_acc"].Value.ToString().Trim();
                cPat = oRstemp.Fields["bb_min"].Value.ToString().Trim();
                //will use nearest whole number
                thisAmt = Convert.ToInt64(100 * (double.Parse(oRstemp.Fields["min_amt"].Value.ToString())));
                thisPer = Convert.ToInt64(100 * (double.Parse(oRstemp.Fields["min_per"].Value.ToString())));
                // bool.Parse accepts only "True" or "False" text, so credit_type must render as
                // one of those.
                newCreType = bool.Parse(oRstemp.Fields["credit_type"].Value.ToString());
                newMinAmt = Convert.ToInt64(100 * (double.Parse(oRstemp.Fields["pat_min_amt"].Value.ToString())));
                newMinPer = Convert.ToInt64(100 * (double.Parse(oRstemp.Fields["pat_min_per"].Value.ToString())));
                newPatAmtDue = Convert.ToInt64(100 * (double.Parse(oRstemp.Fields["pat_amtdue"].Value.ToString())));
                cycle_days = Convert.ToInt32(oRstemp.Fields["cycle"].Value.ToString());
                lThis00 = Convert.ToInt64(100 * (double.Parse(oRstemp.Fields["old_00"].Value.ToString())));
                lThis30 = Convert.ToInt64(100 * (double.Parse(oRstemp.Fields["old_30"].Value.ToString())));
                lThis60 = Convert.ToInt64(100 * (double.Parse(oRstemp.Fields["old_60"].Value.ToString())));
                lThis90 = Convert.ToInt64(100 * (double.Parse(oRstemp.Fields["old_90"].Value.ToString())));
                // The due date is today plus the configured cycle days.
                dueDate = dueDate.AddDays(cycle_days);
            }

            // A patient with credit_type set uses their own minimums instead of the system ones.
            if (newCreType)
            {
                amount_due = newMinAmt;
                minimum_payment = newMinPer;
            }
            else
            {
                amount_due = thisAmt;
                minimum_payment = thisPer;
            }
            // Picks the minimum payment from the amount floor and the percent. For example, a
            // balance of 50000 cents with amount 2500 and percent 1000 gives min(2500, 50000) =
            // 2500 and 50000 × 1000 / 10000 = 5000, so the larger, 5000, is used.
            if (amount_due == 0 && minimum_payment == 0)
                //              just total everything 
                old_00 = lThis00 + lThis30 + lThis60 + lThis90;
            else if (amount_due > 0 && minimum_payment == 0)
                //              use amount due amount
                old_00 = Math.Min(amount_due, (lThis00 + lThis30 + lThis60 + lThis90));
            else if (amount_due == 0 & minimum_payment > 0)
                //              use total due percent
                old_00 = ((lThis00 + lThis30 + lThis60 + lThis90) * minimum_payment) / 10000;
            else if (amount_due > 0 & minimum_payment > 0)
                //             take less of either, or the total amount
                old_00 = Math.Max(Math.Min(amount_due, (lThis00 + lThis30 + lThis60 + lThis90)), ((lThis00 + lThis30 + lThis60 + lThis90) * minimum_payment) / 10000);

            // A negative overall total shows that credit. Otherwise the balance shown is the sum
            // of the four buckets. A non-empty bb_acc text replaces the number in both cases.
            if (newPatAmtDue < 0)
            {
                if (cMsl.Length > 0)
                    Colum[0] = GenFunc.CleanUpText(cMsl, loPubVar);
                else
                    Colum[0] = GenFunc.CleanUpText(FormatDecString((double.Parse(Convert.ToString(newPatAmtDue)) / 100).ToString()), loPubVar);
            }
            else
            {
                if (cMsl.Length > 0)
                    Colum[0] = GenFunc.CleanUpText(cMsl, loPubVar);
                else
                    Colum[0] = GenFunc.CleanUpText(FormatDecString((Convert.ToDouble(lThis00 + lThis30 + lThis60 + lThis90) / 100).ToString()), loPubVar);
            }
            // A non-empty bb_min text replaces the computed minimum payment.
            if (cPat.Length < 1)
                Colum[1] = GenFunc.CleanUpText(FormatDecString((Convert.ToDouble(old_00) / 100).ToString()), loPubVar);
            else
                Colum[1] = GenFunc.CleanUpText(cPat, loPubVar);

            // The date uses the current culture's short date format.
            Colum[2] = GenFunc.CleanUpText(dueDate.ToString("d").ToString(), loPubVar).Trim();


            // Writes title, value, \par for each of the three columns. The value is right-aligned
            // to 12 characters: "500.00" gets six spaces in front. A value of 12 or more
            // characters still gets one space, because " ".PadLeft(0) returns " ".
            i = 0;
            for (; i < 3; i++)
            {

                ColTxt = GenFunc.CleanUpText(Titles[i], loPubVar);
                TableStr += ColTxt;
                ColTxt = GenFunc.CleanUpText(Colum[i], loPubVar);
                TableStr = TableStr + genUnits.PadLeft(Math.Max(0, 12 - ColTxt.Length)) + ColTxt + "\\par";

            }

            oRstemp.Close();
            oRstemp = null;
            rtfString.Append(TableStr);
            // A trailing paragraph mark ends the block.
            rtfString.Append("\\par ");

            return rtfString.ToString();
        }
        #endregion

    }
}
