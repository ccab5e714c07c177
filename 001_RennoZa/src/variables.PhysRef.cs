/*
 * Builds report text fragments, mostly RTF with `\par` breaks, from ADODB recordsets, plus a SQL
 * filter clause and a few string helpers. Most queries go through LinkCommand, which binds each
 * value as a positional parameter and resolves table names via GenFunc.resolveTableNames.
 * GroupVarPhysRef assembles a provider description and getPopName a patient name. The Audit
 * methods turn one audit row into readable text and pass it through GenFunc.CleanUpText. r_move
 * reads and resets the shared column state `nLastCol` when `bOForms` is set, and the Audit text
 * methods check the instance's ReportType for "EXPORTS".
 */
using System;
using ADODB;
using System.Text;

namespace RennoZa
{
    public partial class variables
    {

        /// <summary>
        /// Reads `l_sf_ins`, `l_sf_docl` and `specialty` from the current row of refRS and runs one
        /// provider query keyed on provLink. From its first row it builds name, title, specialty,
        /// optional provider number, phone, address and appointment text, joined by ", " or `\par`.
        /// It returns an empty string when no provider row exists.
        /// </summary>
        private string GroupVarPhysRef(PublicVars loPubVar, Recordset refRS, string grpType, string varName, string provLink)
        {
            StringBuilder thisVal = new StringBuilder(1000);

            string lsql = "";

            string l_sf_ins = zeroIfNull(((refRS.Fields["l_sf_ins"].Value).ToString()));
            string l_sf_docl = zeroIfNull(((refRS.Fields["l_sf_docl"].Value).ToString()));
            string specialty = ((refRS.Fields["specialty"].Value).ToString()).Trim();



            // Parameters bind by position, so the `?` order must match the LinkCommand arguments:
            // specialty, `l_sf_ins`, `l_sf_docl`, provLink. The left joins keep the provider row
            // when the specialty, insurer number or address is missing.
            lsql = "select d.dr_fname, d.dr_lname, d.drtitle, s.txt specTxt, i.providerno, a.addr, a.addr2, a.city, a.state, a.zip, a.phone " +
                    " from drname d " +
                    " left join spec_tab s on s.cd = ? " +
                    " left join sf_doci i on d.dr_id = i.dr_id and i.l_sf_ins = ? " +
                    " left join address1 a on a.link = ? where d.link = ?";

            ADODB.Recordset loProvRS = new ADODB.Recordset();
            loProvRS.Open(LinkCommand(loPubVar, lsql, specialty, l_sf_ins, l_sf_docl, provLink), Type.Missing, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly);

            if (!loProvRS.EOF)//Only intersted in the first Row
            {
                string lphone, lcspec, lcProvNo, laddr, laddr2, lcity, lstate, lzip;
                thisVal.Append(((loProvRS.Fields["dr_fname"].Value).ToString()).Trim() + " " + ((loProvRS.Fields["dr_lname"].Value).ToString()).Trim());


                if ((((loProvRS.Fields["drtitle"].Value).ToString()).Trim()) != "")
                {
                    thisVal.Append(", " + ((loProvRS.Fields["drtitle"].Value).ToString()).Trim());
                }

                lcspec = (loProvRS.Fields["specTxt"].Value).ToString();
                if (lcspec != null && !(lcspec.Trim().Equals("")))
                {
                    thisVal.Append(", " + lcspec.Trim());
                }

                lcProvNo = (loProvRS.Fields["providerno"].Value).ToString();
                // The provider number is added only for the variable named "cgroup-1", compared
                // without regard to case.
                if (varName.ToUpper().Equals("cgroup-1".ToUpper()) && lcProvNo != null && !(lcProvNo.Trim().Equals("")))
                {
                    thisVal.Append(", " + lcProvNo.Trim());
                }

                lphone = (loProvRS.Fields["phone"].Value).ToString();
                // `"12345".IndexOf(grpType)` is a substring test. "1" to "5" pass, but so do "23"
                // and "" (IndexOf of an empty string is 0). For grpType "5" the phone stays on the
                // same line after ", ". For "1" to "4" it starts a new paragraph.
                if ("12345".IndexOf(grpType) > -1 && lphone != null && !(lphone.Trim().Equals("")))
                {
                    if (grpType.Equals("5"))
                    {

                        thisVal.Append(", ");
                    }
                    else if ("1234".IndexOf(grpType) > -1)
                    {
                        thisVal.Append(@"\par ");
                    }

                    thisVal.Append(lphone);
                }


                laddr = (loProvRS.Fields["addr"].Value).ToString();
                // The address block is written only when grpType falls within "135", for example
                // "3". It yields `\par addr`, an optional `\par addr2`, then `\par city, state
                // zip`.
                if (laddr != null && !(laddr.Trim().Equals("")) && "135".IndexOf(grpType) > -1)
                {
                    laddr2 = (loProvRS.Fields["addr2"].Value).ToString().Trim();
                    lcity = (loProvRS.Fields["city"].Value).ToString().Trim();
                    lstate = (loProvRS.Fields["state"].Value).ToString().Trim();
                    lzip = (loProvRS.Fields["zip"].Value).ToString().Trim();
                    thisVal.Append(@"\par ");
                    thisVal.Append(laddr.Trim());


                    if (!(laddr2.Equals("")))
                    {
                        thisVal.Append(@"\par " + laddr2);
                    }
                    thisVal.Append(@"\par " + lcity + ", " + lstate + " " + lzip);
                }

                // A database null converts to "", so only a filled `app_dtet` is parsed.
                // DateTime.Parse and the "d" format follow the current culture. The time is added
                // only when it is not midnight, so 14:30 yields " at 2:30 PM".
                if ((refRS.Fields["app_dtet"].Value).ToString() != null && ((refRS.Fields["app_dtet"].Value).ToString()) != "")
                {
                    DateTime ldApp;
                    ldApp = DateTime.Parse((refRS.Fields["app_dtet"].Value).ToString());
                    thisVal.Append(@"\par Appointment on " + ldApp.ToString("d"));
                    if (ldApp.Hour != 0 || ldApp.Minute != 0)
                    {
                        thisVal.Append(@" at " + ldApp.ToString("h:mm tt"));
                    }
                }
                else if (!grpType.Equals("6") && (((refRS.Fields["cr_ref"].Value).ToString()).Trim().ToUpper()).Equals("Y"))
                {
                    thisVal.Append(@"\par Appointment made.");

                }



            }
            // The recordset is closed on both the empty and the filled path before the text is
            // returned.
            loProvRS.Close();
            loProvRS = null;

            return thisVal.ToString();

        }

        /// <summary>
        /// Returns "first last" from the patient row with link popLink, each part trimmed. Returns
        /// an empty string when no row matches.
        /// </summary>
        private string getPopName(PublicVars loPubVar, string popLink)
        {
            ADODB.Recordset loPopRS = new ADODB.Recordset();
            loPopRS.Open(LinkCommand(loPubVar, "select first_name, last_name from patient where link = ?", popLink), Type.Missing, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly);
            string popName = "";
            if (!loPopRS.EOF)
            {
                popName = (loPopRS.Fields["first_name"].Value).ToString().Trim() + " " + (loPopRS.Fields["last_name"].Value).ToString().Trim();
            }
            loPopRS.Close();
            loPopRS = null;
            return popName;
        }

        /// <summary>
        /// The SQL returns the text between the first and second carriage return of `audit.change`,
        /// strips CR and LF, then turns `&lt;br&gt;` into CR. For "A\rB\rC" the CRs are at 2 and 4,
        /// so the length is 4-(2+1)=1 and the result is "B". With no second CR, charindex returns
        /// 0, the length goes negative, and the result is ''. isnull turns a null change into ''.
        /// Non-export reports get a trailing "\r\n".
        /// </summary>
        private string AuditOld(PublicVars loPubVar, string l_audit, string FacilityRights, string Options)
        {

            string thisText = "";
            string ltext = "";
            Recordset loTextRS = new Recordset();
            string lcsql = "";
            lcsql = "select " +
                    " isnull(case when (charindex(char(13),audit.change,charindex(char(13),audit.change)+1)-(charindex(char(13),audit.change,1)+1))<1 " +
                    " then '' " +
                        " else " +
                    " Replace(Replace(Replace(substring( audit.change, charindex(char(13),audit.change)+1, " +
                    " (charindex(char(13),audit.change,charindex(char(13),audit.change)+1)-(charindex(char(13),audit.change,1)+1)) ),char(13),''),char(10),''),'<br>',char(13))" +
                    " end,'') " +
                    " as change from audit where link = ?";

            loTextRS.Open(LinkCommand(loPubVar, lcsql, l_audit), Type.Missing, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly);
            if (!loTextRS.EOF)
            {

                ltext = (loTextRS.Fields["change"].Value).ToString();
                // The EXPORTS test ignores case. Exports get the text without a line break, so
                // each value stays on one line.
                if (!ltext.Equals("") && !ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                    thisText = ltext + "\r\n";
                else if (!ltext.Equals(""))
                    thisText = ltext;

            }
            else
            {
                // A missing audit row still yields "No Data", so the caller always gets visible
                // text.
                if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                    thisText = "No Data\r\n";
                else
                    thisText = "No Data";
            }

            return GenFunc.CleanUpText(thisText, loPubVar);

        }

        /// <summary>
        /// The SQL starts at the second carriage return of `audit.change` and takes len minus the
        /// first CR position in characters. It strips CR and LF and turns `&lt;br&gt;` into CR. The
        /// C# then drops everything up to the first such CR.
        /// </summary>
        private string AuditNew(PublicVars loPubVar, string l_audit, string FacilityRights, string Options)
        {

            string thisText = "";
            string ltext = "";
            Recordset loTextRS = new Recordset();
            string lcsql = "";
            lcsql = "select " +
                    " case when " +
                        " (len(convert(varchar(8000),audit.change)))-(charindex(char(13),audit.change,charindex(char(13),audit.change)))<1 " +
                    " then '' " +
                        " else " +

                    " Replace(Replace(Replace(substring( audit.change, charindex(char(13),audit.change,charindex(char(13),audit.change)+1), " +
                    " (len(convert(varchar(8000),audit.change)))-(charindex(char(13),audit.change,charindex(char(13),audit.change))) ),char(13),''),char(10),''),'<br>',char(13))" +
                    " end " +
                    " as change from audit where link = ?";



            loTextRS.Open(LinkCommand(loPubVar, lcsql, l_audit), Type.Missing, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly);
            if (!loTextRS.EOF)
            {

                // Worked example: for "A\rB\rC<br>D" the CRs are at 2 and 4, so SQL returns
                // "C\rD". The appended space gives "C\rD ", and Substring after the first "\r"
                // leaves "D ". When there is no "\r", IndexOf gives -1 and the whole string is
                // kept.
                ltext = (loTextRS.Fields["change"].Value).ToString() + " ";
                if (!ltext.Equals("") && !ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                    thisText = ltext.Substring(ltext.IndexOf("\r")+1) + "\r\n";
                else if (!ltext.Equals(""))
                    thisText = ltext.Substring(ltext.IndexOf("\r") + 1);

            }
            else
            {
                if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                    thisText = "No Data\r\n";
                else
                    thisText = "No Data";
            }

            return GenFunc.CleanUpText(thisText, loPubVar);

        }


        /// <summary>
        /// Looks up the audited table name and source row link, with a null link read as '-1'. It
        /// then picks a per-table query that joins the row's `sch_type` to its code table and
        /// returns the code text. An unlisted table leaves the result empty. A missing source row
        /// gives "No\tRecord". A missing audit row gives "No Data".
        /// </summary>
        private string AuditTyTxt(PublicVars loPubVar, string l_audit, string FacilityRights, string Options)
        {

            string thisText = "";
            string ltable = "";
            string presLink;
            Recordset loTextRS = new Recordset();
            string lcsql = "";
            lcsql = "Select dbf_name, isnull(l_fromTableLink,'-1') as l_fromTableLink from audit where link  = ?";
            loTextRS.Open(LinkCommand(loPubVar, lcsql, l_audit), Type.Missing, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly);
            if (!loTextRS.EOF)
            {

                ltable = (loTextRS.Fields["dbf_name"].Value).ToString().Trim();
                presLink = (loTextRS.Fields["l_fromTableLink"].Value).ToString().Trim();

                if (ltable.ToUpper().Equals("TRAIN".ToUpper()))
                {
                    // 'xxxxe' is a marker for "no matching code"; below it is replaced by the
                    // column name, such as "TRAIN.SCH_TYPE".
                    lcsql = "select ISNULL(affi_arr.txt, 'xxxxe') txt from train LEFT OUTER JOIN affi_arr ON train.sch_type = affi_arr.cd where train.link = ?";
                }
                //Educate
                else if (ltable.ToUpper().Equals("EDUCATE".ToUpper()))
                {
                    lcsql = "select ISNULL(educ_arr.txt, 'xxxxe') txt  from educate LEFT OUTER JOIN educ_arr ON educate.sch_type = educ_arr.cd where educate.link = ?";
                }
                //Proref
                else if (ltable.ToUpper().Equals("PROREF".ToUpper()))
                {
                    lcsql = "select ISNULL(pro_arr.txt, 'xxxxe') txt  from proref left outer join pro_arr on proref.sch_type = pro_arr.cd where proref.link = ?";
                }
                //Workhist
                else if (ltable.ToUpper().Equals("WORKHIST".ToUpper()))
                {
                    lcsql = "select ISNULL(whs_arr.txt, 'xxxxe') txt  from workhist left outer join whs_arr on workhist.sch_type = whs_arr.cd where workhist.link = ?";
                }
                //Credent
                else if (ltable.ToUpper().Equals("CREDENT".ToUpper()))
                {
                    lcsql = "select ISNULL(lic_arr.txt, 'xxxxe') txt  from credent LEFT OUTER JOIN lic_arr ON credent.sch_type = lic_arr.cd where credent.link = ?";
                }
                //Insuranc
                else if (ltable.ToUpper().Equals("CARRY".ToUpper()))
                {
                    lcsql = "select ISNULL(mal_arr.txt, 'xxxxe') txt  from carry LEFT OUTER JOIN mal_arr ON carry.sch_type = mal_arr.cd where carry.link = ?";
                }
                else
                {
                    lcsql = "";
                }


                // The same Recordset is reused, so it must be closed before it is opened on the
                // second query.
                if (lcsql.Length > 0)
                {
                    loTextRS.Close();
                    loTextRS.Open(LinkCommand(loPubVar, lcsql, presLink), Type.Missing, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly);
                    if (!loTextRS.EOF)
                    {
                        thisText = (loTextRS.Fields["txt"].Value).ToString();
                        if (thisText.Trim().ToUpper().Equals("xxxxe".ToUpper()))
                        {
                            thisText = ltable.ToUpper() + ".SCH_TYPE";
                        }
                    }
                    else
                    {
                        thisText = "No\tRecord\r\n";
                    }
                }
            }
            else
            {
                thisText = "No Data\r\n";
            }
            return GenFunc.CleanUpText(thisText, loPubVar);

        }

        /// <summary>
        /// Same flow as AuditTyTxt, but it joins each table's `cd` column to its institution or
        /// licence table and falls back to names like "CREDENT.CD". PROREF and WORKHIST are not
        /// listed here, so they yield an empty string.
        /// </summary>
        private string AuditInst(PublicVars loPubVar, string l_audit, string FacilityRights, string Options)
        {

            string thisText = "";
            string ltable = "";
            string presLink;
            Recordset loTextRS = new Recordset();
            string lcsql = "";
            lcsql = "Select dbf_name, isnull(l_fromTableLink,'-1') l_fromTableLink from audit where link  = ?";
            loTextRS.Open(LinkCommand(loPubVar, lcsql, l_audit), Type.Missing, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly);
            if (!loTextRS.EOF)
            {

                ltable = (loTextRS.Fields["dbf_name"].Value).ToString().Trim();
                presLink = (loTextRS.Fields["l_fromTableLink"].Value).ToString().Trim();

                if (ltable.ToUpper().Equals("TRAIN".ToUpper()))
                {
                    lcsql = "select ISNULL(hospital.txt, 'xxxxe') txt from train LEFT OUTER JOIN hospital ON train.cd = hospital.cd  where train.link = ?";
                }
                //Educate
                else if (ltable.ToUpper().Equals("EDUCATE".ToUpper()))
                {
                    lcsql = "select ISNULL(school.txt, 'xxxxe') txt  from educate LEFT OUTER JOIN school ON educate.cd = school.cd where educate.link = ?";
                }

                //Credent
                else if (ltable.ToUpper().Equals("CREDENT".ToUpper()))
                {
                    lcsql = "select ISNULL(statelic.txt, 'xxxxe') txt from credent LEFT OUTER JOIN statelic ON credent.cd = statelic.cd where credent.link = ?";
                }
                //Insuranc
                else if (ltable.ToUpper().Equals("CARRY".ToUpper()))
                {
                    lcsql = "select ISNULL(insur.txt, 'xxxxe') txt  from carry LEFT OUTER JOIN insur ON carry.cd = insur.cd where carry.link = ?";
                }
                else
                {
                    lcsql = "";
                }


                if (lcsql.Length > 0)
                {
                    loTextRS.Close();
                    loTextRS.Open(LinkCommand(loPubVar, lcsql, presLink), Type.Missing, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly);
                    if (!loTextRS.EOF)
                    {
                        thisText = (loTextRS.Fields["txt"].Value).ToString();
                        if (thisText.Trim().ToUpper().Equals("xxxxe".ToUpper()))
                        {
                            thisText = ltable.ToUpper() + ".CD";
                        }
                    }
                    else
                    {
                        thisText = "No\tRecord\r\n";
                    }
                }
            }
            else
            {
                thisText = "No Data\r\n";
            }
            return GenFunc.CleanUpText(thisText, loPubVar);

        }


        /// <summary>
        /// Reads `pict1` from the audited source row and wraps it in an RTF INCLUDEPICTURE field,
        /// so the viewer loads the image from that value. An empty `pict1` gives an empty string.
        /// Missing rows give the same "No\tRecord" and "No Data" texts as the other Audit methods.
        /// </summary>
        private string AuditPic(PublicVars loPubVar, string l_audit, string FacilityRights, string Options)
        {

            string thisText = "";
            string ltable = "";
            string presLink;
            Recordset loTextRS = new Recordset();
            string lcsql = "";
            lcsql = "Select dbf_name, l_fromTableLink from audit where link  = ?";
            loTextRS.Open(LinkCommand(loPubVar, lcsql, l_audit), Type.Missing, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly);
            if (!loTextRS.EOF)
            {

                ltable = (loTextRS.Fields["dbf_name"].Value).ToString().Trim();
                presLink = (loTextRS.Fields["l_fromTableLink"].Value).ToString().Trim();

                if (ltable.ToUpper().Equals("TRAIN".ToUpper()))
                {
                    lcsql = "select pict1 from train where train.link = ?";
                }
                //Educate
                else if (ltable.ToUpper().Equals("EDUCATE".ToUpper()))
                {
                    lcsql = "select pict1 from educate  where educate.link = ?";
                }

                //Credent
                else if (ltable.ToUpper().Equals("CREDENT".ToUpper()))
                {
                    lcsql = "select pict1 from credent where credent.link = ?";
                }
                //Insuranc
                else if (ltable.ToUpper().Equals("CARRY".ToUpper()))
                {

                    lcsql = "select pict1 from carry where carry.link = ?";
                }
                else
                {
                    lcsql = "";
                }


                if (lcsql.Length > 0)
                {
                    loTextRS.Close();
                    loTextRS.Open(LinkCommand(loPubVar, lcsql, presLink), Type.Missing, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly);
                    if (!loTextRS.EOF)
                    {
                        if ((loTextRS.Fields["pict1"].Value).ToString().Length>0)
                        {
            // The trimmed `pict1` value is placed directly after INCLUDEPICTURE, followed by
            // `\par` so the next text starts on a new line.
            thisText = @"{\field{\*\fldinst INCLUDEPICTURE "+(loTextRS.Fields["pict1"].Value).ToString().Trim()+ @" \\* MERGEFORMAT \\d }{\fldrslt }} \par ";
                        }
                    }
                    else
                    {
                        thisText = "No\tRecord\r\n";
                    }
                }
            }
            else
            {
                thisText = "No Data\r\n";
            }
            return GenFunc.CleanUpText(thisText, loPubVar);

        }


        /// <summary>
        /// Ends an output row. A non-blank row, or an in_str of "[", gets one row end; otherwise an
        /// extra empty row is added. In `bOForms` mode the end is the fill text for `nLastCol`, and
        /// `nLastCol` is reset to 0. Otherwise it is RTF, so a blank row yields in_str + `"\par
        /// \par "`.
        /// </summary>
        private string r_move(string in_str, string lcType, bool lbBlankRow)
        {

            string thisVal = "";
            if (!lbBlankRow || in_str.Trim().ToUpper().Equals("[".ToUpper()))
            {
                if (bOForms)
                {
                    thisVal = in_str + cColFillAfter[nLastCol];
                    nLastCol = 0;
                }
                else
                {
                    thisVal = in_str + @"\par ";
                }
            }
            else
            {
                if (bOForms)
                {
                    thisVal = in_str + cColFillAfter[nLastCol] + cColFillAfter[0];
                    nLastCol = 0;
                }
                else
                {
                    thisVal = in_str + @"\par \par ";
                }
            }
            return thisVal;
        }



        /// <summary>
        /// Reads the filter rows of `loPubVar.l_rs_real` in ord order and keeps only those whose
        /// `dbf_name` is in the comma list tables. It joins their criteria with each row's operator
        /// into one clause.
        /// </summary>
        private string GetFilter(PublicVars loPubVar, string tables)
        {
            ADODB.Recordset filtRS = new ADODB.Recordset();

            string lcsql = "";
            string tmpCri = "";
            string pFilt = "";
            bool bFirst = true;
            bool bAnd = true;
            int lnCount = 0;
            int matchCount = 0;
            string thisCri = "";


            // The commas let a lookup of ",NAME," match whole table names only. For
            // "PATIENT,VISIT" the list becomes ",PATIENT,VISIT,", so "VIS" does not match.
            tables = "," + tables.Trim() + ",";

            lcsql = "select rs_field.dbf_name, rs_field.f_name, rs_field.rec_type, " +
                "rs_field.hard_filt, rs_filt.full_name, rs_filt.operator, rs_filt.c_action, rs_filt.descript, rs_filt.p1, rs_filt.p2, rs_filt.operator2, " +
                "rs_filt.Filt_Value, rs_filt.Filt_Value2 from rs_filt " +
                "join rs_field on rs_filt.l_rs_field = rs_field.link where rs_filt.l_rs_real = " + loPubVar.l_rs_real + " order by rs_filt.ord ";
            filtRS.Open(GenFunc.resolveTableNames(lcsql, ref loPubVar), loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly);

            string tmpOpr = "";
            string tmpP1 = "";
            while (!filtRS.EOF)
            {
                tmpOpr = (filtRS.Fields["operator"].Value).ToString();
                tmpP1 = (filtRS.Fields["p1"].Value).ToString().Trim();
                if (tables.ToUpper().IndexOf("," + ((filtRS.Fields["dbf_name"].Value).ToString()).ToUpper().Trim() + ",") > -1)
                {
                    matchCount++;
                    // `bAnd` is false only after a skipped row that follows a kept one. The next
                    // kept row is then joined with " and " instead of its stored operator. The
                    // first kept row gets no operator at all.
                    if (!bAnd && !bFirst)
                    {
                        tmpOpr = " and ";
                        bAnd = true;
                    }
                    if (bFirst)
                    {
                        tmpOpr = "";
                        bFirst = false;
                    }
                    else
                    {
                        tmpOpr = " " + tmpOpr + " ";
                    }

                    // A non-empty `c_action` is used as the criterion text as it stands. Otherwise
                    // RSFilt.MakeFilter builds it. bool.Parse throws unless `Hard_Filt` reads
                    // "True" or "False".
                    if (((filtRS.Fields["C_ACTION"].Value).ToString().Trim()).Length > 0)
                    {
                        thisCri = (filtRS.Fields["c_action"].Value).ToString().Trim();
                    }
                    else
                    {
                        thisCri = RSFilt.MakeFilter((filtRS.Fields["Full_Name"].Value).ToString().Trim(), (filtRS.Fields["f_name"].Value).ToString(), (filtRS.Fields["rec_type"].Value).ToString(),
                        (filtRS.Fields["operator2"].Value).ToString().Trim(), (filtRS.Fields["Filt_Value"].Value).ToString().Trim(),
                        (filtRS.Fields["Filt_Value2"].Value).ToString().Trim(), bool.Parse((filtRS.Fields["Hard_Filt"].Value).ToString()), (filtRS.Fields["dbf_name"].Value).ToString().Trim(),
                        (filtRS.Fields["descript"].Value).ToString().Trim(), loPubVar);
                    }

                    tmpCri = tmpCri + tmpOpr + thisCri;
                    lnCount++;
                    bAnd = true;
                    // The whole clause built so far is wrapped in parentheses only when both p1
                    // and p2 of the same row are ")".
                    if (((filtRS.Fields["P2"].Value).ToString().Trim()).ToUpper().Equals(")"))
                    {
                        if (tmpP1.ToUpper().Equals(")".ToUpper()))
                        {
                            tmpCri = "(" + tmpCri + ")";
                            tmpP1 = "";
                        }
                    }
                }
                else
                {
                    if (!bFirst)
                    {
                        bAnd = false;
                    }
                }
                filtRS.MoveNext();
            }
            // With any match the clause is returned as " and (…)", ready to append to an existing
            // WHERE. Rows A and B joined by "or" give " and (A or B)". With no match it returns
            // "".
            if (matchCount > 0)
            {
                tmpCri = " and (" + tmpCri + ")";
            }
            return tmpCri;
        }

        /// <summary>
        /// Formats lnNum to lnDec decimals by cutting the string, padding with zeros first. With
        /// lbRnd it adds 5 one place past the last kept digit (".005" for lnDec 2) before cutting.
        /// So 1.236 becomes 1.241 and then "1.24", while 1.234 gives "1.23". With lnDec 0, 5 gives
        /// "5.".
        /// </summary>
        private string Str(double lnNum, int lnDec, bool lbRnd)
        {
            if (lbRnd)
            {
                int i;
                string binadjust = ".";
                for (i = 1; i <= lnDec; i++)
                    binadjust = binadjust + "0";
                binadjust = binadjust + "5";
                lnNum = lnNum + double.Parse(binadjust);

            }

            string lcRet = new System.Text.StringBuilder().ToString();
            lcRet = System.Convert.ToString(lnNum).Trim();
            if (lcRet.IndexOf(".") == -1)
                lcRet = lcRet + ".";
            lcRet = lcRet + "000000000000000000000000000";
            return lcRet.Substring(0, (lcRet.IndexOf(".")) + (lnDec + 1));
        }


        /// <summary>
        /// Pads or truncates to two decimals, without rounding. "3" gives "3.00", "3.5" gives
        /// "3.50", "3.456" gives "3.45", and an empty input gives "0.00".
        /// </summary>
        private string FormatDecString(string input)
        {
            string rValue = input;
            if (input.Length > 0)
            {
                if (input.IndexOf(".") == -1)
                    input = input + ".";
                if (input.Substring(input.LastIndexOf(".")).Length == 1)
                    rValue = input + "00";
                else if (input.Substring(input.LastIndexOf(".")).Length == 2)
                    rValue = input + "0";
                else if (input.Substring(input.LastIndexOf(".")).Length > 2)
                    rValue = input.Substring(0, input.LastIndexOf(".") + 3);
            }
            else
            {
                rValue = "0.00";
            }
            return rValue;
        }
        /// <summary>
        /// Substring test, not equality: "123" is found in "41235". An empty link matches any
        /// entry, because IndexOf("") is 0.
        /// </summary>
        private bool linkExists(string[] linkList, string link)
        {
            for (int i = 0; i < linkList.Length; i++)
            {
                if ((linkList[i].IndexOf(link)) > -1)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns a comma separator once x already holds text, otherwise a space.
        /// </summary>
        private string getConcat(string x)
        {
            if (x.Length > 0)
                return ",";
            else
                return " ";
        }

        /// <summary>
        /// Builds a command on `loPubVar.oConn`, with table names resolved by
        /// GenFunc.resolveTableNames. Each value is appended as an unnamed adVarWChar input
        /// parameter, in argument order, to fill the `?` markers in turn.
        /// </summary>
        private ADODB.Command LinkCommand(PublicVars loPubVar, string sql, params string[] values)
        {
            ADODB.Command cmd = new ADODB.Command();
            cmd.ActiveConnection = loPubVar.oConn;
            cmd.CommandText = GenFunc.resolveTableNames(sql, ref loPubVar);
            foreach (string value in values)
            {
                // A null value is sent as an empty string. The size is kept at least 1, so an
                // empty value still has a positive declared size.
                string v = value ?? "";
                cmd.Parameters.Append(cmd.CreateParameter("", ADODB.DataTypeEnum.adVarWChar, ADODB.ParameterDirectionEnum.adParamInput, Math.Max(v.Length, 1), v));
            }
            return cmd;
        }

    }
}
