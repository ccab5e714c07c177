/*
 * Builds an RTF statement for one account. It reads billing settings, and in mass runs it posts
 * finance-charge and late-fee rows first. It then totals the books rows into balances and
 * current/30/60/90 aging buckets, and renders a line-item table, a summary block, an aging table
 * and a closing dunning or appointment line. Money is carried as long counts of hundredths, and
 * the rows read belong to the guarantor when one is set, otherwise to the patient. The order of
 * steps matters: settings and the cutoff date come first, and fee inserts run before the balance
 * queries, so new fee rows show on this statement. Billed dates and the patient2 due/statement
 * dates are written last; they feed the next run's late-fee and finance-charge checks. Exceptions
 * raised after the local setup come back as a returned error string rather than being thrown.
 */
using System;
using System.Text;
using ADODB;

namespace RennoZa
{
    public partial class variables
    {

        /// <summary>
        /// Gets Books Statement for given l_patient
        /// </summary>
        private string BooksStatement(PublicVars loPubVar, string l_patient, string FacilityRights, string Options)
        {

            // Each recordset serves one query below. Every one is opened forward-only and
            // read-only, then closed and nulled once its values are copied out.
            ADODB.Recordset oRS = new ADODB.Recordset();
            ADODB.Recordset xRS = new ADODB.Recordset();
            ADODB.Recordset mRS = new ADODB.Recordset();
            ADODB.Recordset qRS = new ADODB.Recordset();
            ADODB.Recordset xrRS2 = new ADODB.Recordset();
            ADODB.Recordset sRS = new ADODB.Recordset();
            ADODB.Recordset xrRS = new ADODB.Recordset();
            ADODB.Recordset xrRS3 = new ADODB.Recordset();
            System.Text.StringBuilder lcBooksTemp = new StringBuilder();
            // Reserves room up front because the statement grows through many appends of table
            // rows and paragraphs.
            lcBooksTemp.EnsureCapacity(6000);
            string lcStatement = "";
            string[] arrInsLinks = new string[0];
            string lcStatementType = "";
            string lcOptions = "";
            // Captured once, so the transaction-number prefix, the grace check and the dunning
            // window all share the same "today".
            DateTime ldToday = DateTime.Now;
            DateTime lcfinChargeDate;
            DateTime ldLastServDate;
            DateTime lcTmpBooksServDate;
            DateTime lcTmpBookBillDate;
            DateTime ldBilledDate;
            DateTime ldNextDue;
            ldNextDue = DateTime.Now;
            string lcStatementDate = "";
            string lcBilledDate = "";
            // All money amounts here are hundredths held in longs, so 12.50 is 1250. Percent rates
            // are scaled the same way, so 18.00 becomes 1800 and is divided by 10000 when applied.
            long lnAmount_due = 0;
            long lnCurrent = 0;
            long lcOPR = 0;
            long lnOver30 = 0;
            long lnOver60 = 0;
            long lnOver90 = 0;
            long lnIns_Due = 0;
            long lnSingleSum = 0;
            long lnAmount = 0;
            long lnDueAmt = 0;
            long lnIDueAmt = 0;
            long lnDDueAmt = 0;
            long lnDiff = 0;
            long lnForwardAmt = 0;
            long lcIDue = 0;
            long lnIDue = 0;
            long lnIDueSum = 0;
            string lcInsDue = "";
            string lcAccountNo = "";
            // Five dunning-message slots. Slots 0 to 3 are filled from bb_dunn1..bb_dunn4, and
            // slot 4 is never assigned, so it stays empty for the final fallback message.
            String[] lcNoteFlds =
            {
	            "","","","",""
            };
            string lcCycle = "";
            long ldMinAmt = 0;
            long lnMinAmt = 0;
            long lnMinPer = 0;
            long ldMinRealAmt = 0;
            int lpCycle = 0;
            int lnBillCycle = 0;
            bool lbHcfa = false;
            bool lbPrintStub = false;
            bool lbUseVendor = false;
            bool lbDiag = false;
            bool lbInsAmt = false;
            long lnFc_amt = 0;
            int lnGrace = 0;
            long lnFc_per = 0;
            long lnLimit = 0;
            // Holds the account number whose books rows are read and updated. It is replaced by
            // either the guarantor or the patient number before any books query runs.
            int lcLimit = -1;
            bool lbSepLateFee = false;
            long lnCredit_Min_Amt = 0;
            long lnCredit_Min_Per = 0;
            long lnCredit_Fc_amt = 0;
            long lnCredit_Fc_per = 0;
            long lCreditMinAmt = 0;
            long lCreditMinPer = 0;
            string lcNextAppt = "";
            long lcForDue = 0;
            int lpLmcount = 0;
            string lcOpen = "";
            string lcPatDue = "";
            // nColumnCnt is class state, not a local. Every seven-slot row array below relies on
            // it being 7 at this point.
            nColumnCnt = 7;
            // Count of label/value pairs in the summary block and of columns in the aging table.
            int n_header_columns = 4;
            string lcBookBillDate = "";
            string lcBooksServDate = "";
            string lcBooksType = "";
            string lcBooksDescription = "";
            string lcBooksInits = "";
            string lcProcCode = "";
            string lctbProc_type = "";
            string lcMfr = "";
            string lcVolTsn = "";
            long lnPaymt = 0;
            long lnidue = 0;
            string lcDiagLst = "";
            string lcDiag1Code = "";
            string lcDiag2Code = "";
            string lcDiag3Code = "";
            string lcDiag4Code = "";
            string lcTmpDesc = "";
            long lcTmpDue1 = 0;
            string lcsStmt_due = "";
            bool lmInsChecked = false;
            // A single space used only as the seed for padding summary values to a fixed width.
            string lcDebug = " ";
            // Receives the affected-record count from each command Execute call; the value is
            // never read.
            object oAffected = new object();

            // Every exception inside this block, including the numbered wrappers below, lands in
            // the final catch and becomes the returned string.
            try
            {
                // Round-tripping through long strips whitespace and leading zeros, so " 00123 "
                // becomes "123" before being spliced into SQL. Non-numeric input throws here and
                // yields the error string.
                l_patient = long.Parse(l_patient.Trim()).ToString();

                try
                {

                    // 1900-01-01 acts as the "not set" sentinel. The dunning choice later compares
                    // ldLastServDate against it to tell whether any qualifying payment was seen.
                    ldLastServDate = DateTime.Parse("01/01/1900 00:00:00");
                    lcTmpBooksServDate = DateTime.Parse("01/01/1900 00:00:00");
                    lcTmpBookBillDate = DateTime.Parse("01/01/1900 00:00:00");

                }
                catch ( System.Exception envEx)
                {
                    // The numbered tags (1) to (11) in these wrapped messages identify which
                    // parsing step failed; each message carries the offending value and the inner
                    // stack trace.
                    throw new System.Exception( "\t(1) l_patient: " + l_patient + ",\t01/01/1900 00:00:00\r\n" + envEx.Message + "\r\n" + envEx.StackTrace);
                }


                // One row of settings: statement options come from sysmsl3, and the practice-wide
                // charge settings from sysmsl2 and the per-patient overrides from patient2 arrive
                // as scalar subqueries. Also fetched are the next future appointment from
                // schedule_eye and the patient's last due and statement dates.
                string cTmpSql = "SELECT isnull(bb_acc,'') as bb_acc, isnull(bb_min,'') as bb_min, isnull(bb_ins,'') as bb_ins,"
                +"  isnull(bb_amt,cast('0.00' as numeric)) as bb_amt, isnull(bb_stub,'') as bb_stub, isnull(bb_days,cast('0.00' as numeric)) as bb_days, "
                +"isnull(bb_dunn1,'') as bb_dunn1, "
                +"isnull(bb_dunn2,'') as bb_dunn2, "
                +"isnull(bb_dunn3,'') as bb_dunn3, "
                +"isnull(bb_dunn4,'') as bb_dunn4, "
                +"isnull(bb_hcfa,'0') as bb_hcfa, "
                +"isnull(bb_mfrname,'0') as bb_mfrname, "
                +"isnull(bb_diag,'0') as bb_diag, "
                +"isnull(bb_insamt,'0') as bb_insamt, "
                +"(select isnull(min_amt,cast('0.00' as numeric)) from sysmsl2) as min_amt, "
                +"(select isnull(min_per,cast('0.00' as numeric)) from sysmsl2) as min_per, "
                +"(select isnull(fc_amt,cast('0.00' as numeric)) from sysmsl2) as fc_amt, "
                +"(select isnull(fc_grace,'0') from sysmsl2) as fc_grace, "
                +"(select isnull(fc_per,cast('0.00' as numeric)) from sysmsl2) as fc_per, "
                +"(select isnull(limit,cast('0.00' as numeric)) from sysmsl2) as limit, "
                +"(select isnull(cycle,0) from sysmsl2) as cycle, "
                +"(select isnull(credit_type,'0') from patient2 where l_patient = " + l_patient + ") as credit_type, "
                +"(select isnull(min_amt,cast('0.00' as numeric)) from patient2 where l_patient = " + l_patient + ") as pat_min_amt, "
                +"(select isnull(min_per,cast('0.00' as numeric)) from patient2 where l_patient = " + l_patient + ") as pat_min_per, "
                +"(select isnull(fc_amt,cast('0.00' as numeric)) from patient2 where l_patient = " + l_patient + ") as pat_fc_amt, "
                +"(select isnull(fc_grace,'0') from patient2 where l_patient = " + l_patient + ") as pat_grace, "
                +"(select isnull(fc_per,cast('0.00' as numeric)) from patient2 where l_patient = " + l_patient + ") as pat_fc_per, "
                +"(select isnull(collection,'0') from patient2 where l_patient = " + l_patient + ") as collection, "
                +"(select isnull(guarantor,'') from patient2 where l_patient = " + l_patient + ") as guarantor, "
                +"isnull((select top 1 convert(char(10),schedule_eye.date,101) from schedule_eye where schedule_eye.l_patient = " + l_patient + " AND schedule_eye.date > getDate() order by schedule_eye.date asc), '') as nextappt, "
                +"(select isnull(convert(char(10),due,101),'') from patient2 where l_patient = " + l_patient + ") as pat_due, "
                +"(select isnull(convert(char(10),statement,101),'') from patient2 where l_patient = " + l_patient + ") as pat_statement "
                +"FROM sysmsl3";

                // GenFunc.resolveTableNames receives the pooled variables by ref and returns the
                // SQL text that is actually executed.
                xrRS.Open(GenFunc.resolveTableNames(cTmpSql,ref loPubVar), loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);

                // If sysmsl3 has no row, every setting keeps its zero/empty default and the
                // account falls back to the patient's own number.
                if (!xrRS.EOF)
                {
                    lcAccountNo = xrRS.Fields["bb_acc"].Value.ToString().Trim();
                    lcCycle = xrRS.Fields["bb_min"].Value.ToString().Trim();
                    lcInsDue = xrRS.Fields["bb_ins"].Value.ToString().Trim();
                    // Decimal text becomes hundredths: "25.00" gives 2500. Convert.ToInt64 rounds
                    // the double to the nearest whole value, which absorbs binary fractions such
                    // as 12.5*100.
                    ldMinAmt = Convert.ToInt64(double.Parse(xrRS.Fields["bb_amt"].Value.ToString().Trim()) * 100);

                    // bb_days is the look-back window in days used by the dunning choice at the
                    // end.
                    lpCycle = (int)int.Parse(xrRS.Fields["bb_days"].Value.ToString());
                    lbHcfa = bool.Parse(xrRS.Fields["bb_hcfa"].Value.ToString());
                    lbPrintStub = bool.Parse(xrRS.Fields["bb_stub"].Value.ToString());
                    lbUseVendor = bool.Parse(xrRS.Fields["bb_mfrname"].Value.ToString());
                    lbDiag = bool.Parse(xrRS.Fields["bb_diag"].Value.ToString());
                    lbInsAmt = bool.Parse(xrRS.Fields["bb_insamt"].Value.ToString());

                    lnMinAmt = Convert.ToInt64(double.Parse(xrRS.Fields["min_amt"].Value.ToString()) * 100);
                    lnMinPer = Convert.ToInt64(double.Parse(xrRS.Fields["min_per"].Value.ToString()) * 100);
                    lnFc_amt = Convert.ToInt64(double.Parse(xrRS.Fields["fc_amt"].Value.ToString()) * 100);
                    // Grace days stay whole days, not hundredths.
                    lnGrace = Convert.ToInt32(double.Parse(xrRS.Fields["fc_grace"].Value.ToString()));
                    lnFc_per = Convert.ToInt64(double.Parse(xrRS.Fields["fc_per"].Value.ToString()) * 100);
                    lnLimit = Convert.ToInt64(double.Parse(xrRS.Fields["limit"].Value.ToString()) * 100);

                    // credit_type switches every charge and minimum-payment setting from the
                    // practice values to the patient's own values.
                    lbSepLateFee = bool.Parse(xrRS.Fields["credit_type"].Value.ToString());
                    lnCredit_Min_Amt = Convert.ToInt64(double.Parse(xrRS.Fields["pat_min_amt"].Value.ToString()) * 100);
                    lnCredit_Min_Per = Convert.ToInt64(double.Parse(xrRS.Fields["pat_min_per"].Value.ToString()) * 100);
                    lnCredit_Fc_amt = Convert.ToInt64(double.Parse(xrRS.Fields["pat_fc_amt"].Value.ToString()) * 100);
                    // The patient's own grace days, used instead of fc_grace when credit_type is
                    // set.
                    lpLmcount = Convert.ToInt32(xrRS.Fields["pat_grace"].Value.ToString());
                    lnCredit_Fc_per = Convert.ToInt64(double.Parse(xrRS.Fields["pat_fc_per"].Value.ToString()) * 100);

                    lcNextAppt = xrRS.Fields["nextappt"].Value.ToString().Trim();
                    lcPatDue = xrRS.Fields["pat_due"].Value.ToString().Trim();
                    lcsStmt_due = xrRS.Fields["pat_statement"].Value.ToString().Trim();
                    lnBillCycle = int.Parse(xrRS.Fields["cycle"].Value.ToString());

                    // Copies the four dunning texts into slots 0 to 3; the loop runs 1..4 to match
                    // the column suffixes.
                    for ( int xcnt = 1; xcnt <= 4; xcnt++)
                    {
                        lcNoteFlds[xcnt-1] = xrRS.Fields["bb_dunn"+xcnt].Value.ToString().Trim();

                    }

                    // An empty or zero guarantor means the patient pays for themselves. Otherwise
                    // the guarantor's number selects the books rows, so a guarantor's statement
                    // covers their whole account.
                    if (xrRS.Fields["guarantor"].Value.ToString().Trim()=="" || 
                            int.Parse(xrRS.Fields["guarantor"].Value.ToString())==0){
                        lcLimit = Convert.ToInt32(l_patient);
                    } else {
                        lcLimit = int.Parse(xrRS.Fields["guarantor"].Value.ToString());
                    }

                    // The printed due date is today plus the billing-cycle days; with cycle 0 it
                    // is today.
                    ldNextDue = ldNextDue.AddDays(lnBillCycle);
                }	
                else
                {
                    lcLimit = Convert.ToInt32(l_patient);
                }

                xrRS.Close();
                xrRS = null;
                // Only fromStmt equal to "Y" leaves lcOptions empty. Any other value, including
                // "undefined", makes this a mass run.
                if (loPubVar.fromStmt.Equals("undefined") || !loPubVar.fromStmt.Equals("Y"))
                {
                    lcOptions = "MASS";
                }

                if ( lcOptions == "MASS" )
                {
                    // An unset statement date is replaced with today's short date and written back
                    // into loPubVar, so later users of the same object see it.
                    if (loPubVar.stmtdate.Length <=1 || loPubVar.stmtdate.ToLower().Equals("undefined"))
                    {
                        loPubVar.stmtdate = DateTime.Today.ToShortDateString();
                    }

                    // The statement date is the requested date when the account has no billed rows
                    // or was already billed on or after it. Otherwise it is the day after the
                    // latest billed date, so earlier unbilled activity falls after the cutoff.
                    cTmpSql = "select case when isnull(convert(char(10),max(billed),101),'') = '' then '"+loPubVar.stmtdate
                    +"' when max(billed) >= '"+DateTime.Parse(loPubVar.stmtdate)
                    +"' then '"+loPubVar.stmtdate
                    +"' else isnull(convert(char(10),max(billed)+1,101),'') end"
                    +" as maxbilled "
                    +" from books where l_patient = " + l_patient;

                    xrRS3.Open(GenFunc.resolveTableNames(cTmpSql,ref loPubVar), loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);

                    if (!xrRS3.EOF)
                    {
                        // The expression always has a value, so this takes the first branch
                        // whenever a row came back.
                        if (xrRS3.Fields["maxbilled"] != null)
                        {
                            lcStatementDate = xrRS3.Fields["maxbilled"].Value.ToString();
                        }
                        else
                        {
                            lcStatementDate = loPubVar.stmtdate;
                        }
                        xrRS3.Close();
                        xrRS3 = null;
                    }
                }
                else
                {
                    // For a single-account statement the caller's date is used as given.
                    lcStatementDate = loPubVar.stmtdate;
                }

                // An empty, "N" or "undefined" date means no cutoff. The 1900 sentinel then puts
                // every billed row after the cutoff.
                if (lcStatementDate.Length <= 1 || 
                    lcStatementDate.ToUpper().Equals("N".ToUpper()) || 
                    lcStatementDate.ToUpper().Equals("undefined".ToUpper()))
                {
                    lcStatementDate = "";
                    lcfinChargeDate = DateTime.Parse("01/01/1900 00:00:00");
                }
                else
                {
                    try
                    {
                    lcfinChargeDate = DateTime.Parse(lcStatementDate);
                    }
                    catch ( System.Exception envEx)
                    {
                        throw new System.Exception( "\t(2) l_patient: " + l_patient + ",\tcStmt_date: " + lcStatementDate + "\r\n" + envEx.Message + "\r\n" + envEx.StackTrace);
                    }
                }

                // Only mass runs post finance charges and late fees.
                if (lcOptions.ToUpper().Equals("MASS".ToUpper()))
                {
                    // Today's date as yyyyMMdd. It prefixes new transaction numbers and is used to
                    // find today's highest number.
                    string lcSTsn = ldToday.ToString("yyyy") + ldToday.ToString("MM") + ldToday.ToString("dd");
                    long lnSummaryCharge = 0;
                    int lcGraceUsed = 0;
                    bool lbApplyLateFee = false;
                    bool lbDontApplyLateFee = false;
                    double lcFc_per = 0;
                    string lpInit = "";
                    int lnsNext = 0;
                    string lcDrId = "";
                    long l_Amount = 0;


                    // The patient-level grace applies when credit_type is set, otherwise the
                    // practice grace.
                    if (lbSepLateFee)
                    {
                        lcGraceUsed = lpLmcount;
                    }
                    else
                    {
                        lcGraceUsed = lnGrace;
                    }

                    try
                    {
                        // Starts with no late fee when there is no previous statement date or when
                        // GetDateDiff from the due date to today is positive. Otherwise it starts
                        // with a late fee. The query below can still cancel it.
                        if ( lcsStmt_due.Length < 1 || lcPatDue.Length < 0 || 
                                (lcPatDue.Length > 0 && GenFunc.GetDateDiff('d',DateTime.Parse(lcPatDue),ldToday) > 0))
                        {
                            lbApplyLateFee = false;
                        }
                        else{
                            lbApplyLateFee = true;
                        }
                    }
                    catch ( System.Exception envEx)
                    {
                        throw new System.Exception( "\t(3) l_patient: " + l_patient + ",\tpat_due: " + lcPatDue + "\r\n" + envEx.Message + "\r\n" + envEx.StackTrace);
                    }

                    // Being an aggregate with no GROUP BY, this query returns exactly one row even
                    // when no recent late fees exist, so every scalar column is always read.
                    // late_already_count counts late-fee rows dated within 30 days. t_over sums
                    // positive due on rows billed 30 or more days ago with no insurance or
                    // disputed amount. apply_late_count counts payments dated from under 30 days
                    // before the due date to grace days after it. pat_init is the three initials,
                    // and next is one past the last sequence number in today's transaction
                    // numbers, or 1.
                    cTmpSql = "select count(b.link) as late_already_count, " 
                    +" (select isnull(sum(isnull(due,cast('0.00' as numeric))),cast ('0.00' as numeric)) as t_over " 
                    +" from books where l_patient = " + lcLimit + " and isnull(idue,0) = 0 and isnull(ddue,0) = 0 and isnull(due,cast('0.00' as numeric)) > 0 and " 
                    +" datediff(day,billed,getdate()) >= 30 and Len(isnull(convert(char(10),billed,101),'')) > 0 ) as t_over, "
                    +"\t(select count(b.link) as num from books b " 
                    +" left outer join patient2 p2 on p2.l_patient = b.l_patient where b.l_patient = " + lcLimit+ " and ltrim(rtrim(type)) in ('Payment:','Payment') "
                    +" and datediff(day,b.serv_date,p2.due) < 30 " 
                    +" and datediff(day,p2.due,b.serv_date) <= " + lcGraceUsed + ") " 
                    +"\tas apply_late_count, " 
                    +" (select substring(first_name,1,1) + substring(i_name,1,1) + substring(last_name,1,1) "
                    +" from patient where link = " + l_patient+ ") as pat_init, "
                    +" (select isnull((select top 1 (substring(tsn,10,5)+1) as mynext from books where tsn like '"+lcSTsn+"%' order by tsn desc), 1)) as next, "
                    +" (select isnull(doctor_eye,'') from patient2 where l_patient = " + l_patient +") as doctor_eye " 
                    +" from books b "
                    +" where b.l_patient = " + lcLimit+ " and ltrim(rtrim(type)) in ('Late Fee:','Late Fee') "
                    +" and datediff(day,b.serv_date,getdate()) < 30";

                    qRS.Open(GenFunc.resolveTableNames(cTmpSql,ref loPubVar), loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);

                    if (!qRS.EOF)
                    {
                        // The overdue total that the finance-charge rate is applied to.
                        lnSummaryCharge = Convert.ToInt64(double.Parse(qRS.Fields["t_over"].Value.ToString()) * 100);
                        // Any payment inside the due window cancels the late fee.
                        if (int.Parse(qRS.Fields["apply_late_count"].Value.ToString()) > 0)
                        {
                            lbApplyLateFee = false;
                        }
                        // A late fee already posted within 30 days blocks a second one.
                        if (int.Parse(qRS.Fields["late_already_count"].Value.ToString()) > 0)
                        {
                            lbDontApplyLateFee = true;
                        }
                        lpInit = qRS.Fields["pat_init"].Value.ToString().Trim();
                        // Taken from characters 10 to 14 of today's highest transaction number,
                        // that is, the part after the "yyyyMMdd-" prefix, plus one.
                        lnsNext = (int)int.Parse(qRS.Fields["next"].Value.ToString());

                    }

                    if (lbSepLateFee)
                    {
                        try
                        {
                            if (lcsStmt_due.Length > 0)
                            {
                                // Daily interest on the overdue total times the days GetDateDiff
                                // reports between today and the last statement date. For example,
                                // a 500.00 overdue total (50000) at 18.00% (1800) over 30 days
                                // gives 30 × 50000 × 1800/10000/365 ≈ 739.7 hundredths.
                                lcFc_per = ((double)(long)GenFunc.GetDateDiff('d',ldToday,DateTime.Parse(lcsStmt_due))) * ((double) ( lnSummaryCharge * ((double)((double)lnCredit_Fc_per / 10000 / 365))));
                            }
                            // The flat late-fee amount, taken from the patient's own setting in
                            // this branch.
                            l_Amount = lnCredit_Fc_amt;
                        }
                        catch ( System.Exception envEx)
                        {
                            throw new System.Exception( "\t(4) l_patient: " + l_patient + ",\tpat_statement: " + lcsStmt_due + "\r\n" + envEx.Message + "\r\n" + envEx.StackTrace);
                        }

                    }
                    else
                    {
                        try
                        {
                            if (lcsStmt_due.Length > 0)
                            {
                                lcFc_per = ((double)(long)GenFunc.GetDateDiff('d',ldToday, DateTime.Parse(lcsStmt_due))) * 
                                        ( (double)(((double)(lnSummaryCharge * ((double)((double)lnFc_per / 10000 / 365))))));
                            }
                            l_Amount = lnFc_amt;
                        }
                        catch ( System.Exception envEx)
                        {
                            throw new System.Exception( "\t(5) l_patient: " + l_patient + ",\tpat_statement: " + lcsStmt_due + "\r\n" + envEx.Message + "\r\n" + envEx.StackTrace);
                        }

                    }

                    // A finance-charge row is posted only if the computed charge is positive, a
                    // previous statement date exists, and the rate in force is above zero.
                    if (lcFc_per > 0 && lcsStmt_due.Length > 0 && (lbSepLateFee && lnCredit_Fc_per > 0 || !lbSepLateFee && lnFc_per > 0) )
                    {
                        // In ADO a CommandTimeout of 0 means the insert waits without a time
                        // limit.
                        loPubVar.oCmd.CommandTimeout = 0;
                        loPubVar.oCmd.CommandType = CommandTypeEnum.adCmdText;
                        // The row goes to the paying account with a transaction number of today's
                        // prefix plus the next sequence number. Amount and due are both set to the
                        // charge in currency units, for example 7.397 for 739.7 hundredths.
                        cTmpSql =	"INSERT into books(l_patient,tsn,[init_],type,[desc_],amount,due,serv_date,dr_id) values( "+lcLimit+", '"
                        +lcSTsn+"-"+GenFunc.GetNextTSN(lnsNext).ToString()
                        +"','"+lpInit.Replace("'", "''")+"', 'Fin.Chrg:','Finance Charge',"
                        +lcFc_per/100+","+lcFc_per/100
                        +", getdate(), '"+lcDrId+"')";
                        loPubVar.oCmd.CommandText = GenFunc.resolveTableNames(cTmpSql,ref loPubVar);
                        loPubVar.oCmd.Execute(out oAffected, ref oAffected, 0);

                        // Advances the sequence so a late fee posted in the same run gets the
                        // following number.
                        lnsNext = lnsNext + 1;

                    }

                    // A late fee needs the apply flag still set, no late fee in the last 30 days,
                    // and a positive flat amount for whichever setting is in force.
                    if (lbApplyLateFee && !lbDontApplyLateFee && 
                            (!lbSepLateFee && lnFc_amt > 0 || lbSepLateFee && lnCredit_Fc_amt > 0))
                    {
                        // l_Amount in hundredths is divided back to currency, so 2500 is inserted
                        // as 25.
                        cTmpSql =	"INSERT into books(l_patient,tsn,[init_],type,[desc_],amount,due,serv_date,dr_id) values( "+lcLimit+", '"
                        +lcSTsn+"-"+GenFunc.GetNextTSN(lnsNext).ToString()
                        +"','"+lpInit.Replace("'", "''")+"', 'Late Fee:','Late Payment Charge',"+Convert.ToDouble(l_Amount) / 100 
                        +","+Convert.ToDouble(l_Amount) / 100 
                        +", getdate(), '"+lcDrId+"')";

                        loPubVar.oCmd.CommandText = GenFunc.resolveTableNames(cTmpSql,ref loPubVar);
                        loPubVar.oCmd.Execute(out oAffected, ref oAffected, 0);
                    }
                    qRS.Close();
                    qRS = null;
                }


                // insLinkList names the specific books rows chosen for an insurance statement.
                // When present, it narrows the rows shown and later marked billed.
                if (loPubVar.insLinkList != null && !loPubVar.insLinkList.Equals("undefined"))
                {
                    lcOpen = loPubVar.insLinkList;
                    // A list shaped "(12,15)" becomes "12,15" and then the array {"12","15"}. A
                    // list without ")" makes Substring throw, and that exception reaches the outer
                    // catch.
                    if (lcOpen.Length > 2)
                    { 
                        lcOpen = lcOpen.Substring(1);
                        lcOpen = lcOpen.Substring(0,lcOpen.IndexOf(")"));
                        arrInsLinks = lcOpen.Split(',');
                        lmInsChecked = true;
                    }

                }

                // A first pass over every books row of the account to build the opening balances;
                // no ordering is needed because only sums are kept.
                cTmpSql = "Select link, isnull(amount,cast('0.00' as numeric)) as amount, isnull(due,cast('0.00' as numeric)) as pat_amtdue,"
                +" isnull(convert(char(10),billed,101),'') as billed, isnull(due,cast('0.00' as numeric)) as due, isnull(ddue,cast('0.00' as numeric)) as ddue,"
                +" isnull(idue,cast('0.00' as numeric)) as idue from books where l_patient = "+lcLimit;
                xRS.Open(GenFunc.resolveTableNames(cTmpSql,ref loPubVar), loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);

                while (!xRS.EOF)
                {
                    lcBilledDate = xRS.Fields["billed"].Value.ToString().Trim();
                    // Per-row due, disputed (ddue) and insurance (idue) amounts, plus the full
                    // amount, all in hundredths.
                    lnDueAmt = Convert.ToInt64(double.Parse(xRS.Fields["due"].Value.ToString()) * 100);
                    lnDDueAmt = Convert.ToInt64(double.Parse(xRS.Fields["ddue"].Value.ToString()) * 100);
                    lnIDueAmt = Convert.ToInt64(double.Parse(xRS.Fields["idue"].Value.ToString()) * 100);                    
                    lcTmpDue1 = Convert.ToInt64(double.Parse(xRS.Fields["amount"].Value.ToString()) * 100);


                    // lnSingleSum totals every amount, and lnAmount_due totals every due, across
                    // all rows.
                    lnSingleSum = lnSingleSum + (lcTmpDue1);
                    lnAmount_due = lnAmount_due + Convert.ToInt64(double.Parse(xRS.Fields["pat_amtdue"].Value.ToString()) * 100);

                    try
                    {
                        // Reset on every row so that a row with no billed date never reuses the
                        // previous row's date.
                        ldBilledDate = DateTime.Parse("01/01/1900 00:00:00");
                    }
                    catch ( System.Exception envEx)
                    {
                        throw new System.Exception( "\t(6) l_patient: " + l_patient + ",\t01/01/1900 00:00:00\r\n" + envEx.Message + "\r\n" + envEx.StackTrace);
                    }

                    if (lcBilledDate.Length > 0 )
                    {
                        try
                        {
                        ldBilledDate = DateTime.Parse(lcBilledDate);
                        }
                        catch (System.Exception envEx)
                        {
                            throw new System.Exception("\t(7) l_patient: " + l_patient + ",\tbilled: " + lcBilledDate + "\r\n" + envEx.Message + "\r\n" + envEx.StackTrace);
                        }
                    }

                    // Rows billed after the cutoff add their patient share (due minus disputed) to
                    // the current balance and their insurance part to lnIDue.
                    if (lcBilledDate.Length > 0 && GenFunc.GetDateDiff('d',lcfinChargeDate, ldBilledDate) > 0)
                    {
                        lnCurrent = lnCurrent + lnDueAmt - lnDDueAmt;
                        lnIDue = lnIDue + lnIDueAmt;
                    }
                    // For disputed rows whose amount differs from due, the gap is gathered into
                    // lcForDue. It is shown as the "Insurance/Disp Hold" line when bb_insamt is
                    // set.
                    if (lnDDueAmt != 0 && lcTmpDue1 != lnDueAmt)
                    {
                       lcForDue = lcForDue + (lcTmpDue1) - (lnDueAmt);
                    }
                    xRS.MoveNext();
                }	
                xRS.Close();
                xRS = null;

                // forward sums amount minus due over rows billed before the cutoff with no
                // insurance or disputed part. idues sums insurance amounts over all rows billed
                // before the cutoff.
                cTmpSql = "SELECT isnull(sum( isnull(amount,cast('0.00' as numeric)) - isnull(due,cast('0.00' as numeric)) ),cast('0.00' as numeric)) as forward, (select isnull(sum(isnull(idue,cast('0.00' as numeric))),cast('0.00' as numeric)) from books where  books.l_patient = "+lcLimit+" AND len(isnull(convert(char(10),billed,101),'')) > 0 AND billed < '"+lcfinChargeDate+"') as idues from books where books.l_patient = "+lcLimit+" AND len(isnull(convert(char(10),billed,101),'')) > 0 AND billed < '"+lcfinChargeDate+"' AND isnull(idue,0) = 0 AND isnull(ddue,0) = 0";
                mRS.Open(GenFunc.resolveTableNames(cTmpSql,ref loPubVar), loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);

                if (!mRS.EOF)
                {
                    lnForwardAmt = Convert.ToInt64(double.Parse(mRS.Fields["forward"].Value.ToString()) * 100);
                    lcIDue = Convert.ToInt64(double.Parse(mRS.Fields["idues"].Value.ToString()) * 100);
                    // Only a positive carried-forward amount is added, with the earlier insurance
                    // amounts taken off it.
                    if (lnForwardAmt > 0)
                    {
                        lnCurrent = lnCurrent + lnForwardAmt - lcIDue;
                    }
                }
                mRS.Close();
                mRS = null;

                // Insurance payments and acceptances with a service date on or after the cutoff
                // are subtracted from the insurance balance. Their allocation amounts come from
                // alocpaym, joined on the payment transaction number.
                if (lnIDue > 0)
                {
                    cTmpSql = "SELECT isnull(sum(isnull(aloc_amt,cast('0.00' as numeric))),cast('0.00' as numeric)) as idue_sum FROM alocpaym a JOIN books b on b.tsn = a.paymtsn WHERE ltrim(rtrim(b.type)) in ('Ins Paid:', 'Accept:', 'Ins Paid' , 'Accept') AND a.ins = 1 AND b.serv_date is not null AND b.serv_date >= '"+lcfinChargeDate+"' AND b.l_patient = "+lcLimit;
                    xrRS2.Open(GenFunc.resolveTableNames(cTmpSql,ref loPubVar), loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);

                    // The query is a single aggregate row, so this loop subtracts one sum once.
                    while (!xrRS2.EOF  )
                    {
                        lnIDueSum = Convert.ToInt64(double.Parse(xrRS2.Fields["idue_sum"].Value.ToString()) * 100);
                        lnIDue = lnIDue - lnIDueSum;
                        xrRS2.MoveNext();
                    }
                    xrRS2.Close();
                    xrRS2 = null;
                }
                // Starting point of the balance-forward figure before the adjustment below.
                lnDiff = lnCurrent;    	

                // Sums unbilled amounts with a service date on or after the cutoff and no
                // insurance or disputed part.
                cTmpSql = "SELECT isnull(SUM(isnull(amount,cast('0.00' as numeric))),cast('0.00' as numeric)) as baladj from books where serv_date is not null AND serv_date >= '"+lcfinChargeDate+"' AND isnull(idue,0) = 0 AND isnull(ddue,0) = 0 AND isnull(convert(char(10),billed,101),'') = '' AND books.l_patient = "+lcLimit;
                sRS.Open(GenFunc.resolveTableNames(cTmpSql,ref loPubVar), loPubVar.oConn , CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);

                if (!sRS.EOF)
                {
                    lnPaymt = Convert.ToInt64(double.Parse(sRS.Fields["baladj"].Value.ToString()))*100;

                }
                sRS.Close();
                sRS = null;

                // When all amounts on the account net to zero, the balance forward becomes the
                // negated unbilled sum instead.
                if (lnSingleSum == 0)
                {
                    lnDiff = lnSingleSum - lnPaymt;
                }

                // Header labels for the seven columns: date, initials, code, description, charges,
                // credits and running balance. The |*...*| markers wrap layout tags.
                string[] aFieldZero = new string[7];
                aFieldZero[0] = "|*<center>*||*<b>*|Date|*</b>*||*</center>*|";
                aFieldZero[1] = "|*<center>*||*<b>*|Pat.|*</b>*||*</center>*|";
                aFieldZero[2] = "|*<center>*||*<b>*|Code|*</b>*||*</center>*|";
                aFieldZero[3] = "|*<center>*||*<b>*|   Description   |*</b>*||*</center>*|";
                aFieldZero[4] = "|*<center>*||*<b>*| Charges |*</b>*||*</center>*|";
                aFieldZero[5] = "|*<center>*||*<b>*| Credits |*</b>*||*</center>*|";
                aFieldZero[6] = "|*<center>*||*<b>*| Balance |*</b>*||*</center>*|";

                string[] car;
                // car and aFieldZero are the same array, so blanking or filling car also changes
                // what the later RTFRow(aFieldZero) calls print.
                car = aFieldZero;
                for ( int cnr = 0; cnr < nColumnCnt ; cnr ++ )
                {
                    // Every header cell passes through GenFunc.CleanUpText before the header row
                    // is appended.
                    car[cnr] = GenFunc.CleanUpText(car[cnr], loPubVar);
                }

                // Opens the seven-column table; each later row is preceded by RTFBetweenRows.
                lcBooksTemp.Append(RTFTable.RTFHeader(nColumnCnt));
                lcBooksTemp.Append(RTFTable.RTFRow(nColumnCnt,aFieldZero));


                for ( int cnr = 0; cnr < nColumnCnt ; cnr ++ )
                {
                    car[cnr] = "";
                }
                // The balance-forward line is printed for mass runs and for statements without an
                // insurance selection. Its balance includes the remaining insurance amount, for
                // example 15000 plus 2500 prints 175.00.
                if (!lmInsChecked || lcOptions.ToUpper()=="MASS")
                {
                    car[3] = GenFunc.CleanUpText("Balance Forward", loPubVar);
                    car[6] = GenFunc.CleanUpText("|*<align-right>*|" + 
                                    FormatDecString((Convert.ToDouble(lnDiff + lnIDue) / 100).ToString()) 
                                    + "|*</align-right>*|", loPubVar);

                    lcBooksTemp.Append(RTFTable.RTFBetweenRows(nColumnCnt));
                    lcBooksTemp.Append(RTFTable.RTFRow(nColumnCnt,aFieldZero));

                    // From here the running balance includes the insurance amount that was just
                    // printed.
                    lnCurrent = lnCurrent + lnIDue;
                }

                if (lbInsAmt && lcForDue != 0)
                {
                    for ( int cnr = 0; cnr < nColumnCnt ; cnr ++ )
                    {
                        car[cnr] = "";
                    }
                    // The held insurance/disputed gap is added to the running balance and shown as
                    // a credit together with the new balance.
                    lnCurrent = lnCurrent + lcForDue;
                    car[3] = GenFunc.CleanUpText("Insurance/Disp Hold:", loPubVar);
                    car[5] = GenFunc.CleanUpText("|*<align-right>*|" + FormatDecString((double.Parse(Convert.ToString(lcForDue))/100 ).ToString()) +"|*</align-right>*|", loPubVar);
                    car[6] = GenFunc.CleanUpText("|*<align-right>*|" + FormatDecString((double.Parse(Convert.ToString(lnCurrent))/100).ToString()) + "|*</align-right>*|", loPubVar);

                    lcBooksTemp.Append(RTFTable.RTFBetweenRows(nColumnCnt));
                    lcBooksTemp.Append(RTFTable.RTFRow(nColumnCnt,aFieldZero));
                }

                // Seeds the per-row running balance with everything accumulated so far.
                lnDiff = lnCurrent;
                lcBookBillDate = "";
                lnAmount = 0;
                lnDDueAmt = 0;
                lnidue = 0;
                lnDueAmt = 0;
                string lcLinkTmp = "";

                // The detail query for the printed lines. The tb_proc subqueries fetch the code's
                // procedure type, manufacturer and HCFA code, with empty text when the code has no
                // tb_proc entry.
                string lcBooksQuery = "SELECT BOOKS.link, isnull(convert(char(10),BOOKS.billed,101),'') as billed, "
                +" isnull(BOOKS.init_,'') as inits, isnull(BOOKS.amount,cast('0.00' as numeric)) as amount, isnull(BOOKS.desc_,'') as descript, "
                +" isnull(BOOKS.proc_code,'') as proc_code, isnull(BOOKS.hold,'') as hold, ltrim(rtrim(isnull(BOOKS.type,''))) as type, "
                +" isnull(convert(char(10),BOOKS.serv_date,101),'') as serv_date, isnull(BOOKS.tsn,'') as tsn, case when (select top 1 isnull(tb_proc.cd,'') "
                +" from tb_proc where tb_proc.cd = books.proc_code) is null then '' else (select top 1 isnull(tb_proc.cd,'') from tb_proc where "
                +" tb_proc.cd = books.proc_code) end as tb_code, case when (select top 1 isnull(tb_proc.proc_type,'') from tb_proc where tb_proc.cd = "
                +" books.proc_code) is null then '' else (select top 1 isnull(tb_proc.proc_type,'') from tb_proc where tb_proc.cd = "
                +" books.proc_code) end as tb_proc_type, case when (select top 1 isnull(tb_proc.mfr,'') from tb_proc where tb_proc.cd = books.proc_code) "
                +" is null then '' else (select top 1 isnull(tb_proc.mfr,'') from tb_proc where tb_proc.cd = books.proc_code) end as mfr, case "
                +" when (select top 1 isnull(tb_proc.hcfa_code,'') from tb_proc where tb_proc.cd = books.proc_code) is null then '' else "
                +" (select top 1 isnull(tb_proc.hcfa_code,'') from tb_proc where tb_proc.cd = books.proc_code) end as hcfa_code, isnull(BOOKS.ddue,cast('0.00' as numeric))"
                +" as ddue, isnull(BOOKS.idue,cast('0.00' as numeric)) as idue, isnull(BOOKS.due,cast('0.00' as numeric)) as due, isnull(BOOKS.payment,cast('0.00' as numeric)) as payment, "
                +" isnull(BOOKS.diag_lst,'') as diag_lst, isnull(BOOKS.diag1_code,'') as diag1_code, isnull(BOOKS.diag2_code,'') as diag2_code, "
                +" isnull(BOOKS.diag3_code,'') as diag3_code, isnull(BOOKS.diag4_code,'') as diag4_code, isnull(BOOKS.serv_date,'') as ord_date "
                +" FROM books BOOKS WHERE BOOKS.l_patient = " + lcLimit;
                // Rows print in transaction-number order, which for generated numbers follows date
                // then sequence.
                lcBooksQuery = lcBooksQuery + " ORDER BY tsn";


                oRS.Open(GenFunc.resolveTableNames(lcBooksQuery,ref loPubVar), loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);


                while (!oRS.EOF)
                {
                    for (int cnr = 0; cnr < nColumnCnt; cnr ++)
                    {
                        car[cnr] = "";
                    }
                    lcLinkTmp = oRS.Fields["link"].Value.ToString();

                    lcBookBillDate = oRS.Fields["billed"].Value.ToString().Trim();
                    lcBooksInits = oRS.Fields["inits"].Value.ToString().Trim();
                    lnAmount = Convert.ToInt64(double.Parse(oRS.Fields["amount"].Value.ToString()) * 100);
                    lcBooksDescription = oRS.Fields["descript"].Value.ToString().Trim();
                    lcProcCode = oRS.Fields["proc_code"].Value.ToString().Trim();
                    lcBooksType = oRS.Fields["type"].Value.ToString().Trim();
                    lcBooksServDate = oRS.Fields["serv_date"].Value.ToString().Trim();
                    lcVolTsn = oRS.Fields["tsn"].Value.ToString().Trim();
                    lctbProc_type = oRS.Fields["tb_proc_type"].Value.ToString().Trim();
                    lcMfr = oRS.Fields["mfr"].Value.ToString().Trim();

                    lnDDueAmt = Convert.ToInt64(double.Parse(oRS.Fields["ddue"].Value.ToString()) * 100);
                    lnidue = Convert.ToInt64(double.Parse(oRS.Fields["idue"].Value.ToString()) * 100);
                    lnDueAmt = Convert.ToInt64(double.Parse(oRS.Fields["due"].Value.ToString()) * 100);
                    lnPaymt = Convert.ToInt64(double.Parse(oRS.Fields["payment"].Value.ToString()) * 100);
                    lcDiagLst = oRS.Fields["diag_lst"].Value.ToString().Trim();
                    lcDiag1Code = oRS.Fields["diag1_code"].Value.ToString().Trim();
                    lcDiag2Code = oRS.Fields["diag2_code"].Value.ToString().Trim();
                    lcDiag3Code = oRS.Fields["diag3_code"].Value.ToString().Trim();
                    lcDiag4Code = oRS.Fields["diag4_code"].Value.ToString().Trim();

                    // The parsed service and billed dates are not reset between rows. Each later
                    // use checks the string length first, or, for the row filter, falls back to
                    // the empty-billed test.
                    if (lcBooksServDate.Length > 0)
                    {
                        try
                        {
                        lcTmpBooksServDate = DateTime.Parse(oRS.Fields["serv_date"].Value.ToString());
                        }
                        catch (System.Exception envEx)
                        {
                            throw new System.Exception("\t(8) l_patient: " + l_patient + ",\tBooks: " + 
                                lcLinkTmp +",\tRS SERV_DATE: " + oRS.Fields["serv_date"].Value.ToString() + 
                                "\r\n" + envEx.Message + "\r\n" + envEx.StackTrace);
                        }
                    }

                    if (lcBookBillDate.Length > 0)
                    {
                        try
                        {
                        lcTmpBookBillDate = DateTime.Parse( oRS.Fields["billed"].Value.ToString());
                        }
                        catch ( System.Exception envEx)
                        {

                             throw new System.Exception( "\t(9) l_patient: " + l_patient + 
                                ",\tBooks: " + lcLinkTmp + ",\tRS BILLED: " + oRS.Fields["billed"].Value.ToString() + 
                                "\r\n" + envEx.Message + "\r\n" + envEx.StackTrace);

                         }
                    }
                    // Tracks payment service dates. ldLastServDate moves to this payment's service
                    // date when GetDateDiff from this date to the current value is positive, and
                    // it keeps the 1900 sentinel if no payment qualifies.
                    if ((lcBooksType.ToUpper().Equals("Payment:".ToUpper()) || lcBooksType.ToUpper().Equals("Payment".ToUpper())) && 
                            lcBooksServDate.Length > 0 && GenFunc.GetDateDiff('d',lcTmpBooksServDate, ldLastServDate) > 0)
                    {
                        try
                        {
                        ldLastServDate = DateTime.Parse(lcBooksServDate);
                        }
                        catch (System.Exception envEx)
                        {

                            throw new System.Exception( "\t(10) l_patient: " + l_patient + 
                                ",\tBooks: " + lcLinkTmp + ",\tcServ_date: " + lcBooksServDate + 
                                "\r\n" + envEx.Message + "\r\n" + envEx.StackTrace);

                        }
                    }

                    // Aging counts every row in mass runs or without an insurance selection, but
                    // only the listed rows otherwise. Unbilled rows count as current. Billed rows
                    // go to the first bucket whose GetDateDiff from now exceeds 90, 60 or 30, or
                    // into current when it is at least 0.
                    if (!lmInsChecked || linkExists(arrInsLinks , lcLinkTmp) || lcOptions == "MASS")
                    {
                        if (lcBookBillDate.Length < 1)
                        {
                            lcOPR = lcOPR + lnDueAmt;
                        }
                        else if (lcBookBillDate.Length > 0 && GenFunc.GetDateDiff('d',System.DateTime.Now,lcTmpBookBillDate) > 90)
                        {
                            lnOver90 = lnOver90 + lnDueAmt;
                        }
                        else if (lcBookBillDate.Length > 0 && GenFunc.GetDateDiff('d',System.DateTime.Now,lcTmpBookBillDate) > 60)
                        {
                            lnOver60 = lnOver60 + lnDueAmt;
                        }
                        else if (lcBookBillDate.Length > 0 && GenFunc.GetDateDiff('d',System.DateTime.Now,lcTmpBookBillDate) > 30)     
                        {
                            lnOver30 = lnOver30 + lnDueAmt;
                        }
                        else if (lcBookBillDate.Length > 0 && GenFunc.GetDateDiff('d',System.DateTime.Now,lcTmpBookBillDate) >= 0)
                        {
                            lcOPR = lcOPR + lnDueAmt;
                        }    

                    }

                    // The insurance total includes every row of the account, whether or not it is
                    // printed.
                    lnIns_Due = lnIns_Due + lnidue;

                    // A row prints when it has no disputed amount and is not a memo. It must also
                    // either be billed on or before the cutoff (or be unbilled) with no insurance
                    // selection, or be one of the listed links. The && binds tighter than ||, so a
                    // listed link prints regardless of its billed date.
                    if (lnDDueAmt == 0 && !lcBooksType.ToUpper().Equals("Memo:".ToUpper()) &&
                         !lcBooksType.ToUpper().Equals("Memo".ToUpper()) &&
                         (!lmInsChecked && (GenFunc.GetDateDiff('d',lcTmpBookBillDate,lcfinChargeDate) >= 0 || lcBookBillDate.Length < 1) 
                         || linkExists(arrInsLinks,lcLinkTmp)) )
                    {
                        if ((lcBooksType.ToUpper().Equals("Note:".ToUpper()) 
                        || lcBooksType.ToUpper().Equals("Note".ToUpper())) 
                        && lcBooksServDate.Length < 1 && lcVolTsn.Length >=8)
                        {
                            // A note with no service date takes its date from a transaction number
                            // that starts with yyyyMMdd, so "YYYYMMDD-…" prints as "MM/DD/YYYY".
                            car[0] = GenFunc.CleanUpText( lcVolTsn.Substring(4,2)  + "/" + lcVolTsn.Substring(6,2) + "/" + lcVolTsn.Substring(0,4) , loPubVar);
                        }
                        else
                        {
                            car[0] = GenFunc.CleanUpText( lcBooksServDate , loPubVar);
                        }

                        car[1] = GenFunc.CleanUpText( lcBooksInits , loPubVar);

                        // With bb_hcfa set, practice/material charges show their procedure code in
                        // the code column; every other row shows its type there.
                        if ( (lcBooksType.ToUpper().Equals("P/M Chrg:".ToUpper()) 
                                || lcBooksType.ToUpper().Equals("P/M Chrg".ToUpper())) && lbHcfa)
                        {
                            car[2] = GenFunc.CleanUpText( lcProcCode , loPubVar);                    
                        }
                        else
                        {
                            car[2] = GenFunc.CleanUpText(lcBooksType , loPubVar);
                        }

                        // With vendor names enabled, frame and contact-lens charges print the
                        // manufacturer plus "Frame" or "Contacts" instead of the stored
                        // description.
                        if (lctbProc_type.ToUpper().Equals("FRAME".ToUpper()) && lbUseVendor)
                        {
                            if ( lcBooksType.ToUpper().Equals("P/M Chrg:".ToUpper()) 
                                || lcBooksType.ToUpper().Equals("P/M Chrg".ToUpper())) 
                            { 
                                car[3] = GenFunc.CleanUpText(lcMfr + " Frame", loPubVar);
                            }
                            else
                            { 
                                car[3] = GenFunc.CleanUpText(lcBooksDescription.Replace("  ","") , loPubVar);
                            }
                        }
                        else if (lctbProc_type.ToUpper().Equals("CONTA".ToUpper()) && lbUseVendor)
                        {
                            if ( lcBooksType.ToUpper().Equals("P/M Chrg:".ToUpper()) 
                                || lcBooksType.ToUpper().Equals("P/M Chrg".ToUpper()) )
                            {
                                car[3] = GenFunc.CleanUpText(lcMfr + " Contacts", loPubVar);

                            }
                            else
                            {         
                                car[3] = GenFunc.CleanUpText(lcBooksDescription.Replace("  ","") , loPubVar);
                            }
                        }
                        else
                        {
                            if (lcBooksType.ToUpper().Equals("P/M Chrg:".ToUpper()) || lcBooksType.ToUpper().Equals("P/M Chrg".ToUpper()))
                            {
                                // Substring(0) is the whole description. A description that begins
                                // with the procedure code drops the code and one following
                                // character, so "92004 Exam" with code "92004" prints "Exam".
                                if (lcBooksDescription.Substring(0).StartsWith(lcProcCode))
                                {
                                    if (lcBooksDescription.Length > lcProcCode.Length)
                                    {
                                        // A description exactly equal to the code would make this
                                        // Substring run past the end; the length test above routes
                                        // that case to the full description.
                                        car[3] = GenFunc.CleanUpText(lcBooksDescription.Substring(lcProcCode.Length + 1).Trim(), loPubVar);

                                    }
                                    else
                                    {
                                        car[3] = GenFunc.CleanUpText(lcBooksDescription.Replace("  ","") , loPubVar);
                                    }
                                }
                                else
                                {
                                    car[3] = GenFunc.CleanUpText(lcBooksDescription.Replace("  ","") , loPubVar);
                                }
                            }
                            else{
                                car[3] = GenFunc.CleanUpText(lcBooksDescription.Replace("  ","") , loPubVar);
                            }
                        }     
                        // Notes and memos print no amount. Charges, tax, finance charges and late
                        // fees go in the charges column, and every other type goes in the credits
                        // column.
                        if (!lcBooksType.ToUpper().Equals("Note:".ToUpper()) 
                                && !lcBooksType.ToUpper().Equals("Note".ToUpper()) 
                                && !lcBooksType.ToUpper().Equals("Memo:".ToUpper()) 
                                && !lcBooksType.ToUpper().Equals("Memo".ToUpper())) {
                            if ( lcBooksType.ToUpper().Equals("P/M Chrg:".ToUpper()) 
                                || lcBooksType.ToUpper().Equals("P/M Chrg".ToUpper()) 
                                || lcBooksType.ToUpper().Equals("Tax:".ToUpper()) 
                                || lcBooksType.ToUpper().Equals("Tax".ToUpper())
                                || lcBooksType.ToUpper().Equals("Fin.Chrg:".ToUpper()) 
                                || lcBooksType.ToUpper().Equals("Fin.Chrg".ToUpper()) 
                                || lcBooksType.ToUpper().Equals("Late Fee:".ToUpper()) 
                                || lcBooksType.ToUpper().Equals("Late Fee".ToUpper()) )
                            {
                                 car[4] = GenFunc.CleanUpText("|*<align-right>*|" + FormatDecString((Convert.ToDouble(lnAmount)/100).ToString()) 
                                        + "|*</align-right>*|" , loPubVar);
                            }
                            else
                            {
                                car[5] = GenFunc.CleanUpText("|*<align-right>*|" + FormatDecString((Convert.ToDouble(lnAmount)/100).ToString()) 
                                        + "|*</align-right>*|" , loPubVar);
                            }
                        }

                        // Insurance payments, acceptances and disputes always add their amount to
                        // the running balance. For every other type, both branches below add the
                        // amount only when the row's insurance amount is zero.
                        if (!lcBooksType.ToUpper().Equals("Ins Paid:".ToUpper()) 
                            && !lcBooksType.ToUpper().Equals("Ins Paid".ToUpper()) 
                            && !lcBooksType.ToUpper().Equals("Accept:".ToUpper()) 
                            && !lcBooksType.ToUpper().Equals("Accept".ToUpper()) 
                            && !lcBooksType.ToUpper().Equals("DISP:".ToUpper()) 
                            && !lcBooksType.ToUpper().Equals("DISP".ToUpper()) ) 

                        {
                            long lnadd = 0;
                            if (lnPaymt == 0 && lnDueAmt == 0 ) 
                            {
                                if (lnidue == 0)
                                {
                                    lnDiff = lnDiff + lnAmount;
                                }
                            }
                            else
                            {

                                if (lnidue != 0)
                                {
                                    lnadd = 0;
                                }
                                else
                                {
                                    lnadd = lnAmount;
                                }
                                lnDiff = lnDiff + lnadd;
                            }
                        }
                        else
                        {
                            lnDiff = lnDiff + lnAmount;
                        }
                        // The running balance after this row, in currency with two decimals via
                        // FormatDecString.
                        car[6] = GenFunc.CleanUpText( "|*<align-right>*|"+ FormatDecString((Convert.ToDouble(lnDiff) / 100).ToString()) 
                            + "|*</align-right>*|" , loPubVar);

                        lcBooksTemp.Append(RTFTable.RTFBetweenRows(nColumnCnt));
                        lcBooksTemp.Append(RTFTable.RTFRow(nColumnCnt,car));

                        lcTmpDesc = "";

                        // With bb_diag set, a second line lists the diagnosis codes whose digit 1
                        // to 4 appears in diag_lst. getConcat is given the text built so far and
                        // returns what goes before the next code.
                        if (lbDiag && lcDiagLst.Length > 0)
                        {
                            for (int xcnt = 0; xcnt < nColumnCnt; xcnt++)
                            {
                                car[xcnt] = "";
                            }

                            car[2] = GenFunc.CleanUpText( "Diag:" , loPubVar);

                            if (lcDiagLst.IndexOf('1') > -1)
                            {
                                lcTmpDesc = lcTmpDesc + getConcat(lcTmpDesc) + lcDiag1Code;
                            }
                            if (lcDiagLst.IndexOf('2')>-1)
                            {
                                lcTmpDesc = lcTmpDesc + getConcat(lcTmpDesc) + lcDiag2Code;
                            }
                            if (lcDiagLst.IndexOf('3')>-1)
                            {
                                lcTmpDesc = lcTmpDesc + getConcat(lcTmpDesc) + lcDiag3Code;
                            }
                            if (lcDiagLst.IndexOf('4')>-1)
                            {
                                lcTmpDesc = lcTmpDesc + getConcat(lcTmpDesc) + lcDiag4Code;
                            }

                            car[3] = GenFunc.CleanUpText(lcTmpDesc , loPubVar);

                            lcBooksTemp.Append(RTFTable.RTFBetweenRows(nColumnCnt));
                            lcBooksTemp.Append(RTFTable.RTFRow(nColumnCnt,car));

                        }
                    }
                    // Advances the detail cursor; every branch above reaches this line.
                    oRS.MoveNext();
                }
                oRS.Close();
                oRS = null;

                // Mass runs and statements without an insurance selection mark every unbilled row
                // of the account as billed today. That mark moves those rows before the next run's
                // cutoff date.
                if (!lmInsChecked || lcOptions.ToUpper()=="MASS")
                {
                    loPubVar.oCmd.CommandType = CommandTypeEnum.adCmdText;
                    loPubVar.oCmd.CommandText = GenFunc.resolveTableNames("Update BOOKS set BILLED=getdate() WHERE (len(billed) < 1 OR billed is null) AND l_patient = " + lcLimit,ref loPubVar);

                    loPubVar.oCmd.Execute(out oAffected, ref oAffected, 0);
                }
                else
                {
                    // With an insurance selection, only the listed links are marked billed, and
                    // only if the list is shaped like "(12, 15)". A list such as "(12;15)" fails
                    // the pattern and nothing is marked.
                    if (loPubVar.insLinkList != null && !loPubVar.insLinkList.Equals("undefined")
                        && System.Text.RegularExpressions.Regex.IsMatch(loPubVar.insLinkList, @"^\(\s*\d+(\s*,\s*\d+)*\s*\)$"))
                    {
                        loPubVar.oCmd.CommandType = CommandTypeEnum.adCmdText;
                        loPubVar.oCmd.CommandText = GenFunc.resolveTableNames("Update BOOKS set BILLED=getdate() WHERE (len(billed) < 1 OR billed is null) AND LINK in " + loPubVar.insLinkList,ref loPubVar);

                        loPubVar.oCmd.Execute(out oAffected, ref oAffected, 0);

                    }
                }

                // Closes the line-item table, and the extra brace closes a group that RTFHeader
                // opens.
                lcBooksTemp.Append(RTFTable.RTFFooter(nColumnCnt) + "}");
                lcBooksTemp.Append(@"\par ");
                string lcTab = @"\tab ";

                // Four bold labels pair with aFieldList by index: balance, minimum payment, due
                // date and insurance balance.
                string[] aFieldTwo = 
                    { 
                        "|*<b>*|Patient Balance     |*</b>*|", 
                        "|*<b>*|Minimum Payment     |*</b>*|",
                        "|*<b>*|Due Date            |*</b>*|", 
                        "|*<b>*|Insurance Balance   |*</b>*|" 
                    };
                string[] aFieldList = 
                    { 
                        "", 
                        "",
                        "", 
                        "" 
                    };

                // The minimum-payment amount and percent come from the patient's settings when
                // credit_type is set, otherwise from the practice.
                if (lbSepLateFee)
                {
                    lCreditMinAmt = lnCredit_Min_Amt;
                    lCreditMinPer = lnCredit_Min_Per;
                }
                else
                {
                    lCreditMinAmt = lnMinAmt;
                    lCreditMinPer = lnMinPer;
                }

                // No minimum set means the whole aged balance is due. An amount alone caps it at
                // that balance, and a percent alone takes that share. With both set, the larger of
                // the two is used: amount 3500, percent 1000 and a balance of 25000 give
                // max(min(3500, 25000), 25000×1000/10000 = 2500) = 3500.
                if (lCreditMinAmt == 0 && lCreditMinPer == 0)
                {
                    ldMinRealAmt = lcOPR + lnOver30 + lnOver60 + lnOver90;
                }
                else if (lCreditMinAmt > 0 && lCreditMinPer == 0)
                {

                    ldMinRealAmt = Math.Min(lCreditMinAmt, (lcOPR + lnOver30 + lnOver60 + lnOver90));
                }
                else if (lCreditMinAmt == 0 & lCreditMinPer > 0)
                {
                    ldMinRealAmt = ((lcOPR + lnOver30 + lnOver60 + lnOver90) * lCreditMinPer) / 10000;
                }
                else if (lCreditMinAmt > 0 & lCreditMinPer > 0)
                {
                    ldMinRealAmt = Math.Max(Math.Min(lCreditMinAmt, (lcOPR + lnOver30 + lnOver60 + lnOver90)), ((lcOPR + lnOver30 + lnOver60 + lnOver90) * lCreditMinPer) / 10000);
                }

                // The balance label shows bb_acc text when one is set. Otherwise it shows the
                // summed due when that is negative, or else the total of the four aging buckets.
                if (lnAmount_due < 0)
                {
                    if (lcAccountNo.Length > 0)
                        aFieldList[0] = GenFunc.CleanUpText(lcAccountNo, loPubVar);
                    else
                        aFieldList[0] = GenFunc.CleanUpText(FormatDecString((double.Parse(Convert.ToString(lnAmount_due)) / 100).ToString()) , loPubVar);

                }
                else
                {
                    if (lcAccountNo.Length > 0)
                        aFieldList[0] = GenFunc.CleanUpText(lcAccountNo , loPubVar);
                    else
                        aFieldList[0] = GenFunc.CleanUpText( FormatDecString((double.Parse( Convert.ToString(lcOPR + lnOver30 + lnOver60 + lnOver90)) / 100).ToString())
                             , loPubVar);
                }

                // The computed minimum shows only when bb_min is empty and this is a mass run or a
                // statement without an insurance selection. Otherwise the bb_min text is printed
                // as-is.
                if (lcCycle.Length < 1 && (!lmInsChecked || lcOptions == "MASS"))
                    aFieldList[1] = GenFunc.CleanUpText(FormatDecString((double.Parse(Convert.ToString(ldMinRealAmt)) / 100).ToString()) , loPubVar);
                else
                    aFieldList[1] = GenFunc.CleanUpText(lcCycle , loPubVar);

                aFieldList[2] = GenFunc.CleanUpText(Convert.ToString(ldNextDue.ToString("d")) , loPubVar).Trim();

                // The insurance label shows bb_ins text when set, otherwise the summed insurance
                // amount of all rows.
                if (lcInsDue.Length > 0)
                    aFieldList[3] = GenFunc.CleanUpText(lcInsDue , loPubVar);
                else
                    aFieldList[3] = GenFunc.CleanUpText(FormatDecString((double.Parse(Convert.ToString(lnIns_Due)) / 100).ToString()) , loPubVar);


                // Each summary line is four tabs, a label and a value padded to at least eleven
                // characters.
                lcStatement = @"\par \par";
                int xxcount = 0;
                for ( xxcount = 0; xxcount < n_header_columns; xxcount ++ )
                {
                    string lcTemp2 = GenFunc.CleanUpText(aFieldTwo[xxcount] , loPubVar);
                    lcStatement = lcStatement + lcTab + lcTab + lcTab + lcTab + lcTemp2;

                    lcTemp2 = GenFunc.CleanUpText(aFieldList[xxcount] , loPubVar);
                    // " ".PadLeft(n) gives n spaces, but never fewer than one. A six-character
                    // value such as "125.00" gets five spaces, and a value of eleven or more
                    // characters still gets one.
                    lcStatement = lcStatement + lcDebug.PadLeft(Math.Max(0, 11 - lcTemp2.Length)) + lcTemp2 +  @"\par";
                }

                lcBooksTemp.Append(lcStatement);
                lcBooksTemp.Append(@"\par \par");

                string[] tFieldList = 
                    {"|*<center>*||*<b>*|Patient Account Status|*</b>*||*</center>*|"};

                tFieldList[0] = GenFunc.CleanUpText(tFieldList[0] , loPubVar);

                string[] bFieldList = 
                    { 
                        "|*<center>*||*<b>*|    Current    |*</b>*||*</center>*|", 
                        "|*<center>*||*<b>*|  Over 30 Days  |*</b>*||*</center>*|",
                        "|*<center>*||*<b>*|  Over 60 Days  |*</b>*||*</center>*|", 
                        "|*<center>*||*<b>*|  Over 90 Days  |*</b>*||*</center>*|" 
                    };

                string[] b1FieldList = 
                    { 
                        "", 
                        "", 
                        "", 
                        "" 
                    };

                //Patient account status: 

                //Current
                //Over 30 Days
                //Over 60 Days
                //Over 90 Days

                lcBooksTemp.Append(RTFTable.RTFHeader(1));
                // A one-column title row, followed by the four-column aging header and aging
                // values.
                lcBooksTemp.Append(RTFTable.RTFRow(1, tFieldList));

                for (int xcnt = 0; xcnt < n_header_columns; xcnt++)
                {
                    bFieldList[xcnt] = GenFunc.CleanUpText(bFieldList[xcnt] , loPubVar);
                }

                lcBooksTemp.Append(RTFTable.RTFBetweenRows(1));
                lcBooksTemp.Append(RTFTable.RTFRow(n_header_columns, bFieldList));

                // The aging values in currency: current, over 30, over 60 and over 90 days.
                b1FieldList[0] = GenFunc.CleanUpText("|*<center>*|" + FormatDecString((double.Parse(Convert.ToString(lcOPR)) / 100).ToString()) + "|*</center>*|" , loPubVar);
                b1FieldList[1] = GenFunc.CleanUpText("|*<center>*|" + FormatDecString((double.Parse(Convert.ToString(lnOver30)) / 100).ToString()) + "|*</center>*|" , loPubVar);
                b1FieldList[2] = GenFunc.CleanUpText("|*<center>*|" + FormatDecString((double.Parse(Convert.ToString(lnOver60)) / 100).ToString()) + "|*</center>*|" , loPubVar);
                b1FieldList[3] = GenFunc.CleanUpText("|*<center>*|" + FormatDecString((double.Parse(Convert.ToString(lnOver90)) / 100).ToString()) + "|*</center>*|" , loPubVar);

                lcBooksTemp.Append(RTFTable.RTFBetweenRows(n_header_columns));
                lcBooksTemp.Append(RTFTable.RTFRow(n_header_columns, b1FieldList));
                // Closes the aging table along with its extra group brace.
                lcBooksTemp.Append(RTFTable.RTFFooter(n_header_columns) + "}");

                try{

                    // The first dunning text is used when nothing is over 30 days or no qualifying
                    // payment date was seen. Otherwise the oldest bucket whose running total
                    // reaches bb_amt picks the text, provided GetDateDiff from today minus bb_days
                    // to the last payment date is non-negative. When no bucket qualifies, the
                    // empty fifth slot is used.
                    if ((lnOver90 == 0 && lnOver60 == 0 && lnOver30 == 0) || ldLastServDate.Equals(DateTime.Parse("01/01/1900")))
                    {
                        lcStatementType = GenFunc.CleanUpText(lcNoteFlds[0] , loPubVar);
                    }
                    else if (lnOver90 >= ldMinAmt && !ldLastServDate.Equals(DateTime.Parse("01/01/1900")) && GenFunc.GetDateDiff('d', ldToday.AddDays(-lpCycle), ldLastServDate) >= 0)
                    {
                        lcStatementType = GenFunc.CleanUpText(lcNoteFlds[3] , loPubVar);
                    }
                    else if (lnOver60 + lnOver90 >= ldMinAmt && !ldLastServDate.Equals(DateTime.Parse("01/01/1900")) && GenFunc.GetDateDiff('d', ldToday.AddDays(-lpCycle), ldLastServDate) >= 0)
                    {
                        lcStatementType = GenFunc.CleanUpText(lcNoteFlds[2] , loPubVar);
                    }
                    else if (lnOver30 + lnOver60 + lnOver90 >= ldMinAmt && !ldLastServDate.Equals(DateTime.Parse("01/01/1900")) && GenFunc.GetDateDiff('d', ldToday.AddDays(-lpCycle), ldLastServDate) >= 0)
                    {
                        lcStatementType = GenFunc.CleanUpText(lcNoteFlds[1] , loPubVar);
                    }
                    else if (lcOPR + lnOver30 + lnOver60 + lnOver90 >= ldMinAmt && !ldLastServDate.Equals(DateTime.Parse("01/01/1900")) && GenFunc.GetDateDiff('d', ldToday.AddDays(-lpCycle), ldLastServDate) >= 0 )
                    {
                        lcStatementType = GenFunc.CleanUpText(lcNoteFlds[0] , loPubVar);
                    }
                    else
                    {
                        lcStatementType = GenFunc.CleanUpText(lcNoteFlds[4] , loPubVar);
                    }
                }
                catch ( System.Exception envEx)
                {

                    throw new System.Exception( "\t(11) l_patient: " + l_patient + 
                        ",\t01/01/1900\r\n" + envEx.Message + "\r\n" + envEx.StackTrace);
                }


                // When a future appointment exists, this line holds only the appointment notice.
                lcStatement = lcStatementType + @"\par";
                if (lcNextAppt.Length > 0)
                {
                    lcStatement = "Next scheduled appointment is " + lcNextAppt + @"\par";
                }

                loPubVar.oCmd.CommandType = CommandTypeEnum.adCmdText;
                // Both run types set the next due date to today plus 30 days and the statement
                // date to today. The next run reads these back as pat_due and pat_statement.
                loPubVar.oCmd.CommandText = GenFunc.resolveTableNames("Update patient2 set due=getdate() + 30, statement = getdate() where l_patient = " + l_patient,ref loPubVar);

                loPubVar.oCmd.Execute(out oAffected, ref oAffected, 0);

                lcBooksTemp.Append(lcStatement);
                lcBooksTemp.Append(@"\par ");

                // The caller receives RTF fragments without an outer document wrapper.
                string lcBooksStatement = lcBooksTemp.ToString();

                return lcBooksStatement;

            }
            catch ( System.Exception envEx)
            {
                // Failures are returned as text in place of the statement; the numbered tags from
                // inner steps are included in Message.
                string cErrStr = "\n Error in BooksStatement = " + envEx.Message.ToString();
                return cErrStr;
            }
        }
    }

}
