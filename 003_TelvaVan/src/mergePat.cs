/*
 * Finds duplicate patient rows in a SQL Server database and folds each duplicate into a surviving
 * row. Child records are repointed, blank fields on the survivor are filled, and the duplicate is
 * then deleted. A caller runs initialise, then asyncMerge, which runs merge on a background thread
 * while the public properties report counts and error state. merge reads a log folder from sysmsl,
 * builds a temporary index, and repeatedly queries candidate pairs, handing each confirmed pair to
 * mergepatients. mergepatients collapses duplicate admits through subMerge and mergeData, then
 * moves patient-level references before deleting the discarded patient, and errorlog collects
 * failure text that merge writes to the log file.
 */
using System;
using System.Linq;
using System.Data;
using System.Threading;
using System.IO;


namespace TelvaVan
{
    /// <summary>
    /// The counters, flags and errorlog are written by the merge thread and read by whoever polls
    /// the properties, so their values change while a merge is running.
    /// </summary>
    public class mergePat
    {
        public string sServer;
        public string sDatabase;
        /// <summary>
        /// Accumulates one line per failed patient pair, failed admit pass or column that fell back
        /// to NULL. Merging continues past these failures, and the whole text is written to the log
        /// file near the end of merge.
        /// </summary>
        public string errorlog;
        /// <summary>
        /// Holds the patient table row count taken at the start of merge, not the number of
        /// duplicate pairs, so doneMerges normally stays well below it.
        /// </summary>
        private int _totalMerges = 0;
        /// <summary>
        /// Incremented once for each pair that mergepatients finished without throwing, and
        /// compared per pass to decide whether the loop made progress.
        /// </summary>
        private int _doneMerges = 0;
        /// <summary>
        /// Set only by merge failures that stop the run (log file, counts, index, candidate query,
        /// index drop); per-pair failures go to errorlog instead.
        /// </summary>
        private bool _hasError = false;
        private string _errorMessage;
        /// <summary>
        /// Set by asyncMerge right after the thread starts and cleared at the end of merge once the
        /// log file is closed.
        /// </summary>
        private bool _asyncMergeRunning = false;
        private string sConnection;

        //Connection Time out Variables
        private int iConnectTimeout = 43200;
        private int iCommandTimeout = 43200;

        /* Connecting to Quality Suite Table */
        public SqlSelect qeData = new SqlSelect();
        System.Threading.Thread updateThread;

        /// <summary>
        /// Zero until merge has read the patient count, so a poller sees 0 for the first moments of
        /// a run.
        /// </summary>
        public int totalMerges //# of total patients
        {
            get { return _totalMerges; }
        }

        public int doneMerges //# of completed merges
        {
            get { return _doneMerges; }
        }

        /// <summary>
        /// When true, errorMessage holds the reason, and merge has returned at that point without
        /// running the remaining steps.
        /// </summary>
        public bool hasError //has there been an exception?
        {
            get { return _hasError; }
        }

        public bool mergeRunning
        {
            get { return _asyncMergeRunning; }
        }

        public string errorMessage //the exception message, if any
        {
            get { return _errorMessage; }
        }

        public mergePat()
        {
        }

        /// <summary>
        /// Must run before asyncMerge, because merge reuses sServer and sDatabase and works through
        /// the qeData this method recreates.
        /// </summary>
        public void initialise(string server, string database)
        {
            qeData = new SqlSelect();

            //Set the SQL Server Authentication string or Integrated Login string
            this.sServer = SQLAuthHelper.GetServerString(database, server);
            this.sDatabase = SQLAuthHelper.GetDatabaseString(database, server);
            // The auth string is set up here for the new SqlSelect, while merge later calls
            // InitializeSqlAuth again with the server string instead.
            qeData.InitializeSqlAuth(SQLAuthHelper.GetSQLauthString(database, server), SQLAuthHelper.GetDatabaseString(database, server));
            this.sConnection = qeData.GetConnectString(server, database);
        }

        /// <summary>
        /// Returns immediately; completion is seen through mergeRunning, doneMerges and hasError
        /// rather than by waiting on the thread.
        /// </summary>
        public void asyncMerge() //start the asynchronous merge
        {
            updateThread = new Thread(merge);
            updateThread.Start();
            _asyncMergeRunning = true;
        }

        /// <summary>
        /// Runs in fixed order: log file, patient count, temporary index, repeated duplicate
        /// passes, a final pass over all admits and procedures, index drop, then the log is
        /// written. An early failure returns before any later step, and the first three steps
        /// change no patient data.
        /// </summary>
        private void merge()
        {
            int iTotalcount = 0;

            //Need to connect to the sysms for the reportout path
            qeData.InitializeSqlAuth(this.sServer, this.sDatabase);
            string strSysmsReport = "select rptoutfolder from sysmsl";
            DataTable dtSysmsReport = new DataTable();
            string strReportPath = "";
            string strLogfile = "Population_Merge_Log.txt";
            StreamWriter strLogWrite;

            //Get the reportout path
            try
            {
                dtSysmsReport = qeData.SimpleSelect(strSysmsReport);
                // Takes the first row of sysmsl; an empty result makes Rows[0] throw, and the
                // catch below turns that into hasError.
                strReportPath = dtSysmsReport.Rows[0]["rptoutfolder"].ToString().Trim();
                // Adds a separator only when the folder lacks one, so "C:\Reports" and
                // "C:\Reports\" both give "C:\Reports\Population_Merge_Log.txt". An empty folder
                // value makes Substring(-1, 1) throw, which is caught below.
                if (strReportPath.Substring(strReportPath.Length - 1, 1) == Path.DirectorySeparatorChar.ToString())
                    strLogfile = strReportPath + strLogfile;
                else
                    strLogfile = strReportPath + Path.DirectorySeparatorChar + strLogfile;
                // The StreamWriter constructor creates the file or overwrites an earlier log at
                // the same path.
                strLogWrite = new StreamWriter(strLogfile);
            }
            catch (Exception eL)
            {
                _hasError = true;
                _errorMessage = "Failed to get to Log file :" + eL.Message.ToString().Trim();
                return;
            }

            //Get the total patient counts
            string strPatCountsQuery = "select count(*) as TotCount from patient";
            DataTable dtTotCounts = new DataTable();
            try
            {
                dtTotCounts = qeData.SimpleSelect(strPatCountsQuery);
                // The count is only used for progress reporting; the loop below does not depend on
                // it.
                _totalMerges = Convert.ToInt32(dtTotCounts.Rows[0]["TotCount"].ToString().Trim());
            }
            catch (Exception e)
            {
                _hasError = true;
                _errorMessage = "Failed to get total number of records:" + e.Message.ToString().Trim();
                return;
            }

            string strPopSclQuery = "";
            DataTable dtPopSub = new DataTable();
            // Indexes last name, first name, birthdate and link to support the self-join in the
            // pair query. An existing MergePurge index is dropped first so the CREATE does not
            // fail when the merge is rerun.
            string strTempIndex = "if exists (select * from sysindexes where name ='MergePurge') " +
                                "drop index patient.mergepurge " +
                                "CREATE NONCLUSTERED INDEX [MergePurge] ON [dbo].[patient] " +
                                "(	[last_name] ASC," +
                                "[first_name] ASC," +
                                "[birthdate] ASC," +
                                "[link] ASC" +
                                ") ON [PRIMARY]";

            //Added temp index for better performance
            try
            {
                // The DDL goes through SimpleSelect; only its exception matters here, not any
                // returned table.
                qeData.SimpleSelect(strTempIndex);
            }
            catch (Exception eIdx)
            {
                _hasError = true;
                _errorMessage = "Failed to create temporary index:" + eIdx.Message.ToString().Trim();
                return;
            }

            //Loop to go thru the entire patient table
            Boolean bIsEndOfPat = false;
            // Each pass reruns the full pair query, because merged patients have been deleted and
            // the surviving rows may form new pairs.
            while (!bIsEndOfPat)
            {
                // Pairs two patient rows that have the same non-empty last and first name and the
                // same non-null birthdate, or the same non-empty ss_no and gender. Both rows must
                // have a null l_drname. p1.link < p2.link yields each pair once and never a row
                // with itself, and the UNION drops a pair that both rules match.
                strPopSclQuery = "select distinct p1.link pop_l, p2.link pop_r, " +
                                    "p1.lst_md_dt as dt_l, p2.lst_md_dt as dt_r " +
                                    "from patient p1, patient p2 " +
                                    "where (p1.last_name = p2.last_name and p1.first_name = p2.first_name " +
                                    "and p1.birthdate = p2.birthdate and len(p1.last_name) > 0 and len(p1.first_name) > 0 " +
                                    "and p1.birthdate is not null and p1.link < p2.link) and p1.l_drname is null and p2.l_drname is null " +
                                    "union " +
                                    "select distinct p1.link pop_l, p2.link pop_r, " +
                                    "p1.lst_md_dt as dt_l, p2.lst_md_dt as dt_r " +
                                    "from patient p1, patient p2 " +
                                    "where (p1.ss_no = p2.ss_no and p1.gender = p2.gender and len(p1.ss_no) > 0 and " +
                                    "len(p1.gender) > 0 " +
                                    "and p1.ss_no <> '   -  -    ' and p1.link < p2.link) and p1.l_drname is null and p2.l_drname is null ";

                try
                {
                    dtPopSub = qeData.SimpleSelect(strPopSclQuery);
                }
                catch (Exception e)
                {
                    _hasError = true;
                    _errorMessage = "Failed to get the first 1000 records" + e.Message.ToString().Trim();
                    return;
                }
                iTotalcount = dtPopSub.Rows.Count;
                // Snapshot used after the pass to detect that nothing was merged.
                int iMergedBefore = _doneMerges;
                // A pass with fewer than 500 candidate rows is treated as the last one; for
                // example, 480 rows are all processed and then the loop ends.
                if (iTotalcount < 500)
                    bIsEndOfPat = true; //To stop the cycle

                string strDominantpop = "";
                string strSubpop = "";
                for (int iCount = 0; iCount < dtPopSub.Rows.Count; iCount++)
                {
                    //Getting the right patient link
                    try
                    {
                        // A null modified date stays at DateTime.MinValue, so a row with any date
                        // beats a row without one.
                        DateTime dtLeft = new DateTime();
                        DateTime dtRight = new DateTime();

                        if (dtPopSub.Rows[iCount]["dt_l"] != DBNull.Value)
                            dtLeft = (DateTime)dtPopSub.Rows[iCount]["dt_l"];
                        if (dtPopSub.Rows[iCount]["dt_r"] != DBNull.Value)
                            dtRight = (DateTime)dtPopSub.Rows[iCount]["dt_r"];

                        // On equal dates the higher link (pop_r) is kept. Otherwise the row with
                        // the later lst_md_dt wins: if dt_l is later, pop_l is kept and pop_r is
                        // removed.
                        if (dtLeft == dtRight)
                        {
                            strDominantpop = dtPopSub.Rows[iCount]["pop_r"].ToString().Trim();
                            strSubpop = dtPopSub.Rows[iCount]["pop_l"].ToString().Trim();
                        }
                        else if (dtLeft > dtRight)
                        {
                            strDominantpop = dtPopSub.Rows[iCount]["pop_l"].ToString().Trim();
                            strSubpop = dtPopSub.Rows[iCount]["pop_r"].ToString().Trim();
                        }
                        else if (dtRight > dtLeft)
                        {
                            strDominantpop = dtPopSub.Rows[iCount]["pop_r"].ToString().Trim();
                            strSubpop = dtPopSub.Rows[iCount]["pop_l"].ToString().Trim();
                        }

                        //Getting counts
                        string strPopCount = "select * from patient where link in (" + strDominantpop +
                                         "," + strSubpop + ")";
                        DataTable dtPopCount = new DataTable();
                        dtPopCount = qeData.SimpleSelect(strPopCount);
                        int iPopCount = dtPopCount.Rows.Count;
                        if (iPopCount == 2)
                        {
                            mergepatients(strSubpop, strDominantpop);
                            _doneMerges++;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failing pair is logged and the loop moves on to the next row, so one
                        // bad pair does not stop the pass.
                        errorlog = errorlog + "Failed merging patient" + strSubpop + "," + strDominantpop + ":" + e.Message.ToString().Trim() + "\n";
                    }
                }
                // Ends the loop when a full pass merged nothing, so pairs that keep failing or
                // being skipped cannot repeat forever.
                if (_doneMerges == iMergedBefore)
                    bIsEndOfPat = true; //No progress in this pass
            }

            // With both links set to -1, the admit query in mergepatients has no patient filter
            // and collapses duplicate admits across all patients. This includes admits that became
            // duplicates only after being moved to a kept patient. Its patient-level updates then
            // match link -1.
            try
            {
                //Merge the remaining duplicate admits
                mergepatients("-1", "-1");

                //Merging Procpat sub-tables.
                string strProcMatch = "c1.proc_code=c2.proc_code and len(c1.proc_code)>0 and ";
                strProcMatch += "c1.dr_id=c2.dr_id and len(c1.dr_id)>0 and ";
                // Passing -1 for both admits leaves proc_pat l_admit values unchanged and searches
                // duplicate procedures under every admit.
                subMerge("-1", "-1", "proc_pat", "proc_dtet", strProcMatch);
            }
            catch (Exception e)
            {
                //ignore and keep going
                this.errorlog = this.errorlog + "Failed merging Admits:" + e.Message.ToString().Trim() + "\n";
            }

            //Drop the temporary index created previously
            try
            {
                string strDropIndex = "IF  EXISTS (SELECT * FROM dbo.sysindexes WHERE id = OBJECT_ID(N'[dbo].[patient]') " +
                                      "AND name = N'Test') " +
                                      "DROP INDEX [dbo].[patient].[Test] ";
                qeData.SimpleSelect(strDropIndex);
            }
            catch (Exception eInd)
            {

                // Reaching here means all merging has finished; the failure is still reported
                // through hasError and the method returns.
                _hasError = true;
                _errorMessage = "Merge Completed; Failed to drop temporary index:" + eInd.Message.ToString().Trim();
                return;
            }
            // Writes the accumulated failure text in one call; a null errorlog writes nothing.
            strLogWrite.Write(errorlog);

            strLogWrite.Close();
            _asyncMergeRunning = false;
            // After a normal finish, doneMerges reports the candidate row count from the final
            // pass rather than the running merge count.
            _doneMerges = iTotalcount;

        }

        /// <summary>
        /// Folds patient throwPat into keepPat. It first collapses duplicate admits, then moves
        /// that patient's admits and references in many tables to keepPat. Finally it fills blank
        /// patient fields from throwPat and deletes the throwPat row. Calling it with "-1" for both
        /// links runs the admit step over every patient.
        /// </summary>
        public void mergepatients(string throwPat, string keepPat)
        {
            string strPatQuery = "";
            //Query to get all the similar patients
            if (throwPat == "-1" && keepPat == "-1")
                strPatQuery = "select distinct A1.link as admit_l, A2.link as admit_r from admit A1, admit A2 " +
                              "where A1.fac_cd=A2.fac_cd and A1.l_patient=A2.l_patient " +
                              "and ( " +
                              "(" +
                              "(convert(varchar(28),A1.adm_dtet,101)=convert(varchar(28),A2.adm_dtet,101))" +
                              "and(A1.adm_dtet is not null) " +
                              "and(len(A1.pat_id2)=0) " +
                              "and (len(A2.pat_id2)=0)" +
                              ") OR " +
                              "(" +
                              "(A1.pat_id2=A2.pat_id2)" +
                              "and (len(A1.pat_id2)>0) " +
                              "and (A1.adm_dtet is null)" +
                              "and (A2.adm_dtet is null)" +
                              ") OR " +
                              "(" +
                              "(A1.pat_id2=A2.pat_id2)" +
                              "and(convert(varchar(28),A1.adm_dtet,101)=convert(varchar(28),A2.adm_dtet,101))" +
                              "and(A1.adm_dtet is not null)" +
                              "and (len(A1.pat_id2)>0)" +
                              ") " +
                              ") " +
                              "and A2.link<A1.link " +
                              " order by admit_r,admit_l";
            else
                strPatQuery = "select distinct A1.link as admit_l, A2.link as admit_r from admit A1, admit A2 " +
                              "where A1.fac_cd=A2.fac_cd and A1.l_patient=A2.l_patient " +
                              "and ( " +
                              "(" +
                              "(convert(varchar(28),A1.adm_dtet,101)=convert(varchar(28),A2.adm_dtet,101))" +
                              "and(A1.adm_dtet is not null) " +
                              "and(len(A1.pat_id2)=0) " +
                              "and (len(A2.pat_id2)=0)" +
                              ") OR " +
                              "(" +
                              "(A1.pat_id2=A2.pat_id2)" +
                              "and (len(A1.pat_id2)>0) " +
                              "and (A1.adm_dtet is null) " +
                              "and (A2.adm_dtet is null)" +
                              ") OR " +
                              "(" +
                              "(A1.pat_id2=A2.pat_id2)" +
                              "and(convert(varchar(28),A1.adm_dtet,101)=convert(varchar(28),A2.adm_dtet,101))" +
                              "and(A1.adm_dtet is not null)" +
                              "and (len(A1.pat_id2)>0)" +
                              ") " +
                              ") " +
                              "and A2.link<A1.link " +
                              "and (A1.l_patient='" + keepPat +
                              "' or A1.l_patient='" + throwPat + "')" +
                              "order by admit_r,admit_l";

            DataTable dtPat = new DataTable();
            dtPat = qeData.SimpleSelect(strPatQuery);
            int iPatNo = dtPat.Rows.Count;
            // For admits 3, 7 and 9 on one day, the rows come as (7,3), (9,3) and (9,7). After 3
            // is merged into 7 and deleted, (9,3) finds no row for 3: the updates match nothing,
            // and mergeData copies nothing. Then (9,7) moves everything onto 9.
            for (int iPat = 0; iPat < iPatNo; iPat++)
            {
                string strKeepAdmit = dtPat.Rows[iPat]["admit_l"].ToString().Trim();
                string strThrowAdmit = dtPat.Rows[iPat]["admit_r"].ToString().Trim();

                //Updating sub-tables retaining it's links
                string strAdmitLinkUpdate = "update caserev set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update claims set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update incident set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update infesurv set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update constay set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update consult set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update monitor set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update pat_tran set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update utlzmgt set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update PATTICK set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update dr_chk set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update druguse set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update blooduse set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);
                strAdmitLinkUpdate = "update patins set l_admit =" + strKeepAdmit + " where l_admit =" + strThrowAdmit;
                qeData.ExecCommand2(strAdmitLinkUpdate);

                //Merging Procpat sub-tables.
                string strProcMatch = "c1.proc_code=c2.proc_code and len(c1.proc_code)>0 and ";
                strProcMatch += "c1.dr_id=c2.dr_id and len(c1.dr_id)>0 and ";
                // After moving proc_pat rows to the kept admit, procedures under it with the same
                // day, procedure code and dr_id are merged.
                subMerge(strKeepAdmit, strThrowAdmit, "proc_pat", "proc_dtet", strProcMatch);

                //Merging Utiladm sub-tables.
                subMerge(strKeepAdmit, strThrowAdmit, "utiladm", "", "");

                //merge admit into eachother
                mergeData("admit", strKeepAdmit, strThrowAdmit);

                //Updating admit table
                string strAdmitDelQuery = "delete from admit where link='" + strThrowAdmit + "'";
                qeData.ExecCommand2(strAdmitDelQuery);
            }

            // Moves every remaining admit of throwPat, including ones that had no duplicate, to
            // keepPat.
            string strAdmitUpdate = "update admit set l_patient='" + keepPat + "' where l_patient='" +
                                    throwPat + "'"; ;
            qeData.ExecCommand2(strAdmitUpdate);

            #region AuditMerge

            // Audit table update
            string strAuditUpdate = "update audit set l_patient = '" + keepPat + "', m_digest = dbo.Sha1ExtendedHash(REPLACE((CAST(a.link as varchar(max))" +
                                     "+ a.dbf_name " +
                                     "+ ISNULL(CAST(a.dte as varchar(max)), '') " +
                                     "+ ISNULL(CAST(a.L_FromTableLink as varchar(max)), '') " +
                                     "+ ISNULL(a.field_name, '') " +
                                     "+ a.[type] " +
                                     "+ ISNULL(a.change, '') " +
                                     "+ ISNULL(CAST('" + keepPat + "' as varchar(max)), '') " +
                                     "+ a.dr_id " +
                                     "+ a.initials " +
                                     "+ ISNULL(CAST(a.InstitutionLink as varchar(max)), '') " +
                                     "+ ISNULL(CAST(a.l_syslogin as varchar(max)), '') " +
                                     "+ a.act " +
                                     "+ a.trueid), ' ', ''" +
                                     ")) " +
                                     "from audit a where l_patient = '" + throwPat + "'";

            qeData.ExecCommand2(strAuditUpdate);
            #endregion


            // Updates complaints where throwPat filed about itself, and must run before the next
            // update changes the l_patient value this filter relies on.
            strAdmitUpdate = "update COMPLAINT set l_complainant = " + keepPat + " where l_patient=" +
                              throwPat + " and l_complainant=" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update COMPLAINT set l_patient =" + keepPat + " where l_patient =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update DR_CHK set l_patient =" + keepPat + " where l_patient =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update MB_MEMAF set l_sf_pop =" + keepPat + " where l_sf_pop =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update MB_MEMCT set l_sf_pop =" + keepPat + " where l_sf_pop =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update MB_MEMDR set l_sf_pop =" + keepPat + " where l_sf_pop =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update MB_MEMIN set l_sf_pop =" + keepPat + " where l_sf_pop =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update MB_MEMPG set l_patient =" + keepPat + " where l_patient =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update MB_SERV set l_sf_pop =" + keepPat + " where l_sf_pop =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update PATMEDREC set l_patient =" + keepPat + " where l_patient =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update PATTICK set l_patient =" + keepPat + " where l_patient =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update RF_SESS set l_sf_pop =" + keepPat + " where l_sf_pop =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update RF_SSLOT set l_sf_pop =" + keepPat + " where l_sf_pop =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update SF_HIST set l_patient =" + keepPat + " where l_patient =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update SF_RELA set l_patient =" + keepPat + " where l_patient =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update SF_RELA set l_patient_2 =" + keepPat + " where l_patient_2 =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update VISITOR set l_patient =" + keepPat + " where l_patient =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update RF_CBHST set l_pop_pat =" + keepPat + " where l_pop_pat =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update RF_CBHST set l_pop_call =" + keepPat + " where l_pop_call =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update RF_CBHST set l_pop_pat =" + keepPat + " where l_pop_pat =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update RF_TICK set l_pop_pat =" + keepPat + " where l_pop_pat =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update RF_TICK set l_sf_pop =" + keepPat + " where l_sf_pop =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update RF_SESS set l_sf_pop =" + keepPat + " where l_sf_pop =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update RF_REF set l_pop_call =" + keepPat + " where l_pop_call =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            strAdmitUpdate = "update RF_REF set l_pop_pat =" + keepPat + " where l_pop_pat =" + throwPat;
            qeData.ExecCommand2(strAdmitUpdate);

            //Merging patient into each other
            mergeData("patient", keepPat, throwPat);

            strAdmitUpdate = "delete from patient where link='" + throwPat + "'";
            qeData.ExecCommand2(strAdmitUpdate);
        }

        /// <summary>
        /// Moves rows of tablename from throwAdmit to keepAdmit, then merges duplicate rows under
        /// keepAdmit. Unlike mergepatients, the kept link comes first here. extramatch must end in
        /// "and " because it is spliced directly before the l_admit comparison; an empty string
        /// adds no condition.
        /// </summary>
        private void subMerge(string keepAdmit, string throwAdmit, string tablename, string fieldname, string extramatch)
        {
            string strSubQuery = "update " + tablename + " set l_admit='" + keepAdmit + "' where l_admit='" + throwAdmit + "'";
            qeData.ExecCommand2(strSubQuery);

            // For utiladm with keep admit K, the built query is: select distinct c1.link as
            // case_l, c2.link as case_r from utiladm c1, utiladm c2 where c2.link<c1.link and
            // c1.l_admit=c2.l_admit and c1.l_admit='K' order by case_r, case_l.
            strSubQuery = "select distinct c1.link as case_l, c2.link as case_r from " + tablename + " c1, " + tablename + " c2 where";

            // Every table other than utiladm also needs the same non-null calendar day in
            // fieldname, compared with the time removed by style 101.
            if (tablename != "utiladm")
            {
                strSubQuery = strSubQuery + " convert(varchar(28),c1." + fieldname + ",101)=convert(varchar(28),c2." + fieldname + ",101) and ";
                strSubQuery = strSubQuery + " c1." + fieldname + " is not null and ";
            }

            // The -1 case drops the admit filter, so duplicates are searched under every admit.
            if (keepAdmit == "-1" && throwAdmit == "-1")
                strSubQuery = strSubQuery + " c2.link<c1.link and " + extramatch + " c1.l_admit=c2.l_admit  order by case_r, case_l";
            else
                strSubQuery = strSubQuery + " c2.link<c1.link and " + extramatch + " c1.l_admit=c2.l_admit  and c1.l_admit='" + keepAdmit + "' order by case_r, case_l";

            DataTable dtCase = new DataTable();
            dtCase = qeData.SimpleSelect(strSubQuery);
            int iCase = dtCase.Rows.Count;
            for (int icaseno = 0; icaseno < iCase; icaseno++)
            {
                string strKeepLink = dtCase.Rows[icaseno]["case_l"].ToString().Trim();
                string strThrowLink = dtCase.Rows[icaseno]["case_r"].ToString().Trim();

                //Merging the sub-patients into eachother
                mergeData(tablename, strKeepLink, strThrowLink);

                switch (tablename)
                {

                    // Only procedure rows have dependents repointed here; the rows pointing at a
                    // discarded utiladm row are left as they are.
                    case "proc_pat":
                        string strBloodUpdate = "update blooduse set l_proc_pat='" + strKeepLink + "' where l_proc_pat='" + strThrowLink + "'";
                        qeData.ExecCommand2(strBloodUpdate);

                        string strCaserevUpdate = "update caserev set l_proc_pat='" + strKeepLink + "' where l_proc_pat='" + strThrowLink + "'";
                        qeData.ExecCommand2(strCaserevUpdate);

                        string strClaimsUpdate = "update claims set l_proc_pat='" + strKeepLink + "' where l_proc_pat='" + strThrowLink + "'";
                        qeData.ExecCommand2(strClaimsUpdate);

                        string strConsultUpdate = "update consult set l_proc_pat='" + strKeepLink + "' where l_proc_pat='" + strThrowLink + "'";
                        qeData.ExecCommand2(strConsultUpdate);

                        string strDruguseUpdate = "update druguse set l_proc_pat='" + strKeepLink + "' where l_proc_pat='" + strThrowLink + "'";
                        qeData.ExecCommand2(strDruguseUpdate);

                        string strIncidentUpdate = "update incident set l_proc_pat='" + strKeepLink + "' where l_proc_pat='" + strThrowLink + "'";
                        qeData.ExecCommand2(strIncidentUpdate);

                        string strInfesurvUpdate = "update infesurv set l_proc_pat='" + strKeepLink + "' where l_proc_pat='" + strThrowLink + "'";
                        qeData.ExecCommand2(strInfesurvUpdate);

                        string strMonitorUpdate = "update monitor set l_proc_pat='" + strKeepLink + "' where l_proc_pat='" + strThrowLink + "'";
                        qeData.ExecCommand2(strMonitorUpdate);

                        string strUtlzmgtUpdate = "update utlzmgt set l_proc_pat='" + strKeepLink + "' where l_proc_pat='" + strThrowLink + "'";
                        qeData.ExecCommand2(strUtlzmgtUpdate);
                        break;
                }
                //After that deleting the sub-patients
                string strDelSubQuery = "delete from " + tablename + " where link='" + strThrowLink + "'";
                qeData.ExecCommand2(strDelSubQuery);
            }
        }

        /// <summary>
        /// Copies values from the throwLink row into the keepLink row of tablename, column by
        /// column, only where the kept value is empty or zero. If either row is missing, nothing is
        /// done.
        /// </summary>
        private void mergeData(string tablename, string keepLink, string throwLink)
        {
            // merge throwLink into keepLink
            string strSublink = "select * from " + tablename + " where link='" + keepLink + "'";
            DataTable dtLink = new DataTable();
            DataTable dtNullLink = new DataTable();
            dtLink = qeData.SimpleSelect(strSublink);
            strSublink = "select * from " + tablename + " where link='" + throwLink + "'";
            dtNullLink = qeData.SimpleSelect(strSublink);

            if (dtLink.Rows.Count > 0 && dtNullLink.Rows.Count > 0)
            {
                int iColumns = dtLink.Columns.Count;
                for (int iCol = 0; iCol < iColumns; iCol++)
                {
                    string strColumn = dtLink.Columns[iCol].ColumnName.ToString().Trim();
                    if (tablename == "ADMIT" && strColumn.ToUpper() == "L_PATIENT") continue;   // the variable iCol will need to point to the next member in our array if we hit a continue so we need for-loop, not a foreach
                    // Looks up the column's SQL type name through the system catalog tables; a
                    // column that matches nothing makes Rows[0] throw to the caller.
                    strSublink = "select name from systypes where xtype = (select xtype from syscolumns where id=(select id from sysobjects where name='" + tablename + "') and name='" + strColumn + "')";
                    DataTable dt = new DataTable();
                    dt = qeData.SimpleSelect(strSublink);
                    string strType = dt.Rows[0]["name"].ToString().Trim().ToLower();
                    bool bCheck = false;
                    // IndexOf("int") also catches bigint, smallint and tinyint, so a kept 0 is
                    // replaced by a non-zero value: kept 0 with thrown 42 writes 42.
                    if (strType.IndexOf("int") >= 0 || strType.IndexOf("numeric") >= 0)
                        if (dtLink.Rows[0][iCol].ToString().Trim() == "0" && dtNullLink.Rows[0][iCol].ToString().Trim() != "0")
                            bCheck = true;
                    if (strType.IndexOf("decimal") >= 0)
                        if (dtLink.Rows[0][iCol].ToString().Trim() == "0" && dtNullLink.Rows[0][iCol].ToString().Trim() != "0")
                            bCheck = true;
                    // DBNull converts to "", so a NULL kept value counts as empty: a kept NULL
                    // with thrown "ABC" writes "ABC" into the kept row.
                    if (dtLink.Rows[0][iCol].ToString().Trim() == "" && dtNullLink.Rows[0][iCol].ToString().Trim() != "")
                        bCheck = true;
                    if (bCheck == true)
                    {
                        // Every value is written as a quoted string with single quotes doubled,
                        // and the server must convert that text back to the column type.
                        string strUpdateDr = "update " + tablename + " set " + strColumn + " ='" + dtNullLink.Rows[0][iCol].ToString().Trim().Replace("'", "''") + "' where link='" + keepLink + "'";
                        try
                        {
                            qeData.ExecCommand2(strUpdateDr);
                        }
                        catch (Exception)
                        {
                            // If writing the copied value fails, the kept column is set to NULL
                            // instead and the value that could not be written is logged.
                            strUpdateDr = "update " + tablename + " set " + strColumn + " =null where link='" + keepLink + "'";
                            qeData.ExecCommand2(strUpdateDr);
                            this.errorlog = this.errorlog + "\n In " + tablename + " column-" + strColumn + " was changed from " + dtNullLink.Rows[0][iCol].ToString().Trim().Replace("'", "''") + " to NULL";
                        }

                    }
                }
            }

        }

    }
}
