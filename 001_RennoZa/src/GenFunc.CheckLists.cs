using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlTypes;
using System.Data.SqlClient;
using ADODB;
using RennoZa;
using TelvaVan;
using System.IO.Compression;

namespace RennoZa
{
    public partial class GenFunc
    {

        /// <summary>
        /// Returns the rendered value of lcVar, whose join target is taken from
        /// loPubVar.varList[lnVar], for the current master record. ReportType "EXPORTS" (any case)
        /// switches both the option parsing and the output rules. FacilityRights is pasted into an
        /// SQL IN list. A non-empty cLetter turns on letter mode, in which the letter comes back
        /// with its tokens replaced. Outside letter mode the result is an empty string when the
        /// query returns no rows, or an "Error in Var:" message when the options are incomplete or
        /// a step fails.
        /// </summary>
        private static string ProcessCheckListVariable(PublicVars loPubVar, int lnVar, string lcVar, string lcOptions, string OtherData, string ReportType,
            string FacilityRights, string cLetter)
        {
            // Collects the output of every mode except letter mode; the finished text is
            // post-processed at the end of the method.
            StringBuilder query_text = new StringBuilder();

            string cParentFilter = "";
            string cFacWhere = "";
            string cFacLevel = "";
            string cMasterTable = loPubVar.cMaster.Trim();
            // The character at index 37 of levelaccss decides the facility rule. With "Y",
            // checklists whose fac_cd is empty are also accepted; with any other value only
            // checklists whose facility appears in the list pass. This runs before the try block,
            // so a levelaccss shorter than 38 characters throws straight to the caller.
            if (FacilityRights.Length > 0)
            {
                // A non-empty FacilityRights is used as an already formatted list of literals.
                cFacLevel = loPubVar.levelaccss;
                string cLevelAccss = cFacLevel.Substring(37, 1);
                if (cLevelAccss.CompareTo("Y") == 0)
                {
                    cFacWhere = " (dr_chk.fac_cd in (" + FacilityRights + ") or len(dr_chk.fac_cd) = 0) and ";
                }
                else
                {
                    cFacWhere = " (dr_chk.fac_cd in (" + FacilityRights + ") and len(dr_chk.fac_cd) > 0) and ";
                }
            }
            else
            {
                // With no rights list, FacilityRights is wrapped in single quotes so the IN clause
                // still holds one literal.
                cFacLevel = loPubVar.levelaccss;
                string cLevelAccss = cFacLevel.Substring(37, 1);
                if (cLevelAccss.CompareTo("Y") == 0)
                {
                    cFacWhere = " (dr_chk.fac_cd in ('" + FacilityRights + "') or len(dr_chk.fac_cd) = 0) and ";
                }
                else
                {
                    cFacWhere = " (dr_chk.fac_cd in ('" + FacilityRights + "') and len(dr_chk.fac_cd) > 0) and ";
                }
            }

            string cParentFilter2 = "";
            string cParentFilter3 = "";
            // The route taken from the options is handed to getOneJoin below and decides which
            // join path links the master table to the checklist tables.
            string route = getRoute(lcOptions);
            string cResult = "";

            // Preallocates room for long multi-row outputs so the builder grows less often.
            query_text.EnsureCapacity(8000);

            string answer = "";
            string callist = "";
            string cQuery = "";
            string estr = "";
            string eystr = "";
            string cwhere = "";
            // nCall and nAnd are scratch positions reused by every parsing step below; -1 means
            // "not found", as IndexOf returns.
            int nCall = -1;
            int nAnd = -1;
            string cUsrPass = "";
            // The options are normalised so they always start with ":", which lets every switch be
            // found by searching for ":X"; for example "Y3" becomes ":Y3".
            lcOptions = lcOptions.Trim();

            if (lcOptions.Length > 0 && !lcOptions.Substring(0, 1).Equals(":"))
            {
                lcOptions = ":" + lcOptions;
            }

            // Marks the peer-review family of names (any case). Substring(0, 2) throws when the
            // trimmed name is shorter than two characters, and this is outside the try block.
            bool bRespIsPR = false;
            if (lcVar.Trim().Substring(0, 2).ToUpper().Equals("PR".ToUpper()))
            {
                bRespIsPR = true;
            }

            // The column order defaults to "0" for the item filter when :Y does not carry a ",col"
            // part.
            string cColOrder = "0";
            // The listed names render whole checklists, notes, timeliness lists, names or
            // true/false lists, so they skip item selection and need neither :Y nor :FIL. Every
            // other name gets its item number parsed from the options here.
            if (!lcVar.ToUpper().Equals("PR_NOTE".ToUpper()) && !lcVar.ToUpper().Equals("CKLST_NOTE".ToUpper()) &&
                !lcVar.ToUpper().Equals("CKLSTNTOUT".ToUpper()) && !lcVar.ToUpper().Equals("WKLST_NOTE".ToUpper()) &&
                !lcVar.ToUpper().Equals("CPLST_NOTE".ToUpper()) && !lcVar.ToUpper().Equals("CKADR_NOTE".ToUpper()) &&
                !lcVar.ToUpper().Equals("CKLST_ALLT".ToUpper()) && !lcVar.ToUpper().Equals("WKLST_ALLT".ToUpper()) &&
                !lcVar.ToUpper().Equals("CPLST_ALLT".ToUpper()) &&
                !lcVar.ToUpper().Equals("CKONTIME".ToUpper()) && !lcVar.ToUpper().Equals("WKONTIME".ToUpper()) &&
                !lcVar.ToUpper().Equals("CPONTIME".ToUpper()) && !lcVar.ToUpper().Equals("CKADR_ONTM".ToUpper()) &&
                !lcVar.ToUpper().Equals("CKLATEITEM".ToUpper()) && !lcVar.ToUpper().Equals("WKLATEITEM".ToUpper()) &&
                !lcVar.ToUpper().Equals("CPLATEITEM".ToUpper()) && !lcVar.ToUpper().Equals("CKADRLATEI".ToUpper()) &&
                !lcVar.ToUpper().Equals("CKDAYSLATE".ToUpper()) && !lcVar.ToUpper().Equals("WKDAYSLATE".ToUpper()) &&
                !lcVar.ToUpper().Equals("CPDAYSLATE".ToUpper()) && !lcVar.ToUpper().Equals("CKADRDAYSL".ToUpper()) &&
                !lcVar.ToUpper().Equals("CKLSTEVERY".ToUpper()) && !lcVar.ToUpper().Equals("WKLSTEVERY".ToUpper()) &&
                !lcVar.ToUpper().Equals("CPLSTEVERY".ToUpper()) && !lcVar.ToUpper().Equals("PREVERY".ToUpper()) &&
                !lcVar.ToUpper().Equals("CKADREVERY".ToUpper()) && !lcVar.ToUpper().Equals("CKLSTNAMEX".ToUpper()) &&
                !lcVar.ToUpper().Equals("CKLSTNAME".ToUpper()) && !lcVar.ToUpper().Equals("CKLSTNMOUT".ToUpper()) &&
                !lcVar.ToUpper().Equals("WKLSTNAMEX".ToUpper()) && !lcVar.ToUpper().Equals("WKLSTNAME".ToUpper()) &&
                !lcVar.ToUpper().Equals("CPLSTNAMEX".ToUpper()) && !lcVar.ToUpper().Equals("CPLSTNAME".ToUpper()) &&
                !lcVar.ToUpper().Equals("CKADRNAMEX".ToUpper()) && !lcVar.ToUpper().Equals("CKLSTFALSX".ToUpper()) &&
                !lcVar.ToUpper().Equals("WKLSTFALSX".ToUpper()) && !lcVar.ToUpper().Equals("CPLSTFALSX".ToUpper()) &&
                !lcVar.ToUpper().Equals("CKADRFALSX".ToUpper()) && !lcVar.ToUpper().Equals("CKADRTRUEX".ToUpper()) &&
                !lcVar.ToUpper().Equals("CKLSTTRUEX".ToUpper()) && !lcVar.ToUpper().Equals("WKLSTTRUEX".ToUpper()) &&
                !lcVar.ToUpper().Equals("CPLSTTRUEX".ToUpper()) &&
                !lcVar.ToUpper().Equals("PR_FROMDT".ToUpper()) && !lcVar.ToUpper().Equals("PR_TODT".ToUpper()))
            {

                // For reports and letters, ":Yn[,c]" picks item order n and column c and is then
                // cut out of the options. Trace for ":'ABC':Y3,2:M": estr = ":'ABC'" and the next
                // ":" is at index 11, so callist = "3,2". The comma split then gives callist "3"
                // and cColOrder "2", and the options become ":'ABC':M".
                if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                {
                    nCall = lcOptions.IndexOf(":Y");
                    if (nCall > -1)
                    {
                        estr = lcOptions.Substring(0, nCall);
                        nAnd = lcOptions.IndexOf(":", nCall + 1);
                        // When :Y is the last switch, the whole remainder is taken as callist
                        // without the comma split; the split happens only when another switch
                        // follows.
                        if (nAnd == -1)
                        {
                            callist = lcOptions.Substring(nCall + 2);
                        }
                        else
                        {
                            callist = lcOptions.Substring(nCall + 2, (nAnd) - (nCall + 2));
                            int comma = callist.IndexOf(",");
                            if (comma > -1)
                            {
                                cColOrder = callist.Substring(comma + 1);
                                callist = callist.Substring(0, comma);
                            }
                            eystr = lcOptions.Substring(nAnd);
                        }
                        // Joins the text before and after the :Y switch; a lone ":" left over
                        // counts as no options.
                        lcOptions = estr.Trim() + eystr.Trim();
                        if (lcOptions.Equals(":"))
                        {
                            lcOptions = "";
                        }
                    }
                    else
                    {
                        // Without :Y, an ":A" switch supplies an extra WHERE condition: the text
                        // after ":A" up to the next ":" becomes cParentFilter2. It is taken only
                        // when at least two characters follow ":A" and a later ":" ends it.
                        // Without a usable :A, callist becomes "1", so item 1, column 0 is
                        // selected by default.
                        nAnd = lcOptions.ToUpper().IndexOf(":A");
                        if (nAnd > -1 && lcOptions.Length > nAnd + 3)
                        {
                            cParentFilter3 = lcOptions.Substring(nAnd + 2);
                            nAnd = cParentFilter3.IndexOf(":");
                            if (nAnd > 0)
                            {
                                cParentFilter2 = " " + cParentFilter3.Substring(0, nAnd);
                            }
                        }
                        else
                        {
                            callist = "1";
                        }

                        if (lcOptions.Equals(":"))
                        {
                            lcOptions = "";
                        }
                    }
                }
                else
                {
                    // Exports need ":FIL" instead of :Y. The text after it, up to the next ":", is
                    // the item condition, and each comma becomes " and item_col_order= ". For
                    // example "X,2" turns into "X and item_col_order= 2 and ". Without :FIL an
                    // error string is returned.
                    nAnd = 0;
                    nAnd = lcOptions.IndexOf(":FIL");
                    if (nAnd > -1)
                    {
                        cwhere = lcOptions.Substring(nAnd + 4);
                        nAnd = cwhere.IndexOf(":");
                        if (nAnd > -1) cwhere = cwhere.Substring(0, nAnd);
                        cwhere = cwhere.Replace(",", " and item_col_order= ");
                        cwhere += " and ";
                    }
                    else
                    {
                        return "Error in Var:" + loPubVar.varList[lnVar][0] + " no :Yx stipulated";
                    }
                }
            }

            // The two days-late names are in the exclusion list above, so in exports they get
            // their own :FIL parse here, without the comma rewrite. The checklist code is also
            // taken from a "cd ='...'" fragment of the options into answer, because the
            // getDateResponse columns need it. For example, "cd ='ABC'" gives answer "ABC".
            if (ReportType.ToUpper().Equals("EXPORTS".ToUpper()) && (lcVar.ToUpper().Equals("CKDAYSLATE".ToUpper()) ||
                lcVar.ToUpper().Equals("CKADRDAYSL".ToUpper())))
            {
                nAnd = 0;
                nAnd = lcOptions.IndexOf(":FIL");
                if (nAnd > -1)
                {
                    cwhere = lcOptions.Substring(nAnd + 4);
                    nAnd = cwhere.IndexOf(":");
                    if (nAnd > -1) cwhere = cwhere.Substring(0, nAnd);
                    cwhere += " and ";
                    int nCdPoint = lcOptions.IndexOf("cd ='");
                    if (nCdPoint > -1)
                    {
                        answer = lcOptions.Substring(nCdPoint + 5);
                        nCdPoint = answer.IndexOf("'");
                        if (nCdPoint > -1)
                            answer = answer.Substring(0, nCdPoint);
                    }
                }
                else
                {
                    return "Error in Var:" + loPubVar.varList[lnVar][0] + " no :Yx stipulated";
                }
            }
            // For reports and letters, ":'code'" names the checklist code. It is stored in answer
            // and removed from the options, and a missing closing quote returns an error.
            if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
            {
                nCall = lcOptions.IndexOf(":'");
                if (nCall > -1)
                {
                    estr = lcOptions.Substring(0, nCall);
                    nAnd = lcOptions.IndexOf("'", nCall + 2);
                    if (nAnd == -1)
                    {
                        return "Error in Var:" + loPubVar.varList[lnVar][0] + " no closing quote";
                    }
                    answer = lcOptions.Substring(nCall + 2, (nAnd) - (nCall + 2));

                    eystr = lcOptions.Substring(nAnd + 1);
                    lcOptions = estr.Trim() + eystr.Trim();

                    // :A is parsed again on the options left after removing the code, so this
                    // result replaces any earlier one. In global mode the whole filter is
                    // upper-cased and the ADDRESS. prefix becomes ADDRESS1., to match the renamed
                    // join below.
                    nAnd = lcOptions.ToUpper().IndexOf(":A");
                    if (nAnd > -1 && lcOptions.Length > nAnd + 3)
                    {
                        cParentFilter3 = lcOptions.Substring(nAnd + 2);
                        nAnd = cParentFilter3.IndexOf(":");
                        if (nAnd > 0)
                        {
                            cParentFilter2 = " " + cParentFilter3.Substring(0, nAnd);
                            if (loPubVar.UserInGlobalMode) cParentFilter2 = cParentFilter2.ToUpper().Replace("ADDRESS.", "ADDRESS1.");
                        }
                    }
                    if (lcOptions.Equals(":"))
                    {
                        lcOptions = "";
                    }
                }
                else
                {
                    nAnd = lcOptions.ToUpper().IndexOf(":A");
                    if (nAnd > -1 && lcOptions.Length > nAnd + 3)
                    {
                        cParentFilter3 = lcOptions.Substring(nAnd + 2);
                        nAnd = cParentFilter3.IndexOf(":");
                        if (nAnd > 0)
                        {
                            cParentFilter2 = " " + cParentFilter3.Substring(0, nAnd);
                            if (loPubVar.UserInGlobalMode) cParentFilter2 = cParentFilter2.ToUpper().Replace("ADDRESS.", "ADDRESS1.");
                        }
                    }
                }
            }

            // With ":M" (any case), cMultiLine becomes "Y", and the branches below then append
            // values without the chr13 separator they otherwise put between consecutive values.
            string cMultiLine = "N";
            if (lcOptions.ToUpper().IndexOf(":M") > -1)
            {
                cMultiLine = "Y";
            }

            int nRecNo = -1;
            bool bRecsMatch = false;
            // The options are upper-cased here and stay that way, so later switch searches and
            // cUsrPass see upper case. ":RSZ" is removed first so it is not read as the ":R"
            // record switch. ":Rn" followed by ":" or "#" selects the nth distinct checklist; for
            // example ":R2:" gives nRecNo 2. A missing terminator or a non-numeric n throws here,
            // outside the try block.
            lcOptions = lcOptions.ToUpper().Replace(":RSZ", "");
            if (lcOptions.ToUpper().IndexOf(":R") > -1)
            {
                string cAdrLink = lcOptions.Substring(lcOptions.ToUpper().IndexOf(":R") + 2);
                nRecNo = System.Convert.ToInt16(cAdrLink.Substring(0, cAdrLink.IndexOfAny(new char[] { ':', '#' })));
                bRecsMatch = true;
            }
            // Each flag below selects one branch of the row loop's if/else chain, and the first
            // true one wins. Several flags also control headers and separators. cField becomes the
            // select expression aliased col1 (when it lists several columns, only the last one is
            // col1), cExtraCols adds columns read by name later, and each WHERE fragment ends in
            // "and " so the fragments can be chained.
            bool bIsTransfer = false;
            bool bLines = false;
            bool bNetLane = false;
            bool bDueDate = false;
            bool bOnTime = false;
            bool bLateItems = false;
            bool bDaysLate = false;
            bool bCheckEvery = false;
            bool bLetterMode = false;
            bool bCheckList_Name_Multi = false;
            bool bFalse = false;
            bool bTrue = false;
            bool bIsNumberResp = false;
            bool bChkLevel = false;
            bool bIsItemResponse = false;
            bool bIsChkListItem_Text = false;
            bool bIsChklistCountOnly = false;
            bool bSurvey = false;
            bool bSurverSkipped = false;
            bool bResultedOnly = false;
            bool bSurveyConcat = false;
            bool bSurveyAnswer = false;
            bool bIsRtf = false;
            bool bIsOPPE_ThreshDesc = false;
            bool bIsOPPE_ThreshRange = false;
            bool bIsOPPE_ItemType_Umbrella = false;
            bool bSuppressChkLine = false;
            bool bMultiResp = false;
            string cField = "";
            string cChkCdWhere = "";
            string cRespWhere = "";
            string cExtraCols = "";
            string cItemWhere = "";
            string cCallVals = "";
            string cOrderBy = "";
            string cSchType = "";
            string cRespIs = "";

            // For the PR family, ":~xxx" sets the schedule type to filter on, with "PR" as the
            // default. Because the options are already upper case, the value "OPPE" is the one
            // that unlocks the threshold and decimal formatting further down. Single quotes are
            // doubled for the SQL literal.
            if (bRespIsPR)
            {
                cUsrPass = "";
                if (lcOptions.IndexOf(":~") > -1)
                {
                    cUsrPass = lcOptions.Substring(lcOptions.IndexOf(":~") + 2);
                    if (cUsrPass.IndexOf(":") > -1) cUsrPass = cUsrPass.Substring(0, cUsrPass.IndexOf(":"));
                }
                if (cUsrPass == "") cUsrPass = "PR";
                cSchType = " chklist.sch_type = '" + cUsrPass.Replace("'", "''") + "' and ";
            }

            //Now we've varified and know LIVE Pr, Wk, Cp, call our helper function to write the join statement based on charge table and response object passed in
            //Then depending on the exlict filter we fill the respective criteria
            string cFindResp = getOneJoin(loPubVar, cMasterTable, loPubVar.varList[lnVar][1].ToString().Trim(), route, "");

            // Global mode renames the ADDRESS table in the join to ADDRESS1, the same rename
            // applied to the :A filter.
            if (loPubVar.UserInGlobalMode) cFindResp = cFindResp.Replace(" ADDRESS", " ADDRESS1");

            // cCdSql is the checklist code with its quotes doubled, for embedding in SQL literals.
            // cVarName is the trimmed upper-case name used to pick the mode below.
            string cCdSql = answer.Replace("'", "''");
            string cVarName = lcVar.Trim().ToUpper();

            // Letter mode comes before any name test. It selects the checklist name as col1 plus
            // every response kind: date, bool, code, note, number, an RTF INCLUDEPICTURE field for
            // images, show flags, item and column order, and label. One query therefore feeds
            // every token kind. cRespIs is the token prefix for the name's family; CKADR is tested
            // before CK because CK also matches CKADR names.
            if (cLetter != "")
            {
                cField = "isnull(chklist.txt,'')";
                cExtraCols = ", isnull(convert(char(10), dr_chk_items.date_response, 101), '') as myDate,isnull(dr_chk_items.bool_response,'') myBool, isnull(dr_chk_items.code_response,'') as myCode, isnull(dr_chk_items.note_response,'') as myNote, dr_chk_items.number_response as myNum, case when len(dr_chk_items.image_response) = 0 or dr_chk_items.image_response is NULL then '' else '{\\field{\\*\\fldinst INCLUDEPICTURE ' + rtrim(ltrim(dr_chk_items.image_response)) + ' \\\\* MERGEFORMAT \\\\d }{\\fldrslt }}' end as myImg ,show_date, show_bool,show_code,show_note, show_number, item_order, item_col_order, chklist_items.label as myLbl ";
                bLetterMode = true;
                if (lcVar.ToUpper().StartsWith("PR")) cRespIs = "PR_";
                else if (lcVar.ToUpper().StartsWith("CKADR")) cRespIs = "CkAdr";
                else if (lcVar.ToUpper().StartsWith("CK")) cRespIs = "Ck_";
                else if (lcVar.ToUpper().StartsWith("WK")) cRespIs = "Wk_";
                else if (lcVar.ToUpper().StartsWith("CP")) cRespIs = "CP_";
                else if (lcVar.ToUpper().StartsWith("SA")) cRespIs = "SA_";
                else if (lcVar.ToUpper().StartsWith("SV")) cRespIs = "SV_";
            }
            else if (cVarName == "PR_CMT_XX" || cVarName == "WK_CMT_XX" || cVarName == "CP_CMT_XX" || cVarName == "CK_CMT_XX" || cVarName == "CKADRCT_XX")
            {
                // Comment variables read the coded response of the selected item.
                cField = "dr_chk_items.code_response ";
                bIsItemResponse = true;
            }
            else if (cVarName == "SA_CMT_XX" || cVarName == "SURV RCODE" || cVarName == "SV_CMT_XX")
            {
                // For these names col1 is the item row's own link. bMultiResp later uses that link
                // to look up each linked response in the multiresp table.
                cField = "dr_chk_items.link ";
                bIsItemResponse = true;
                bMultiResp = true;
            }
            else if (cVarName == "SURV RMEM" || cVarName == "PR_NT_XX" || cVarName == "WK_NT_XX" || cVarName == "CP_NT_XX" || cVarName == "CK_NT_XX" ||
                cVarName == "CKADRNT_XX" || cVarName == "SA_NT_XX" || cVarName == "SV_NT_XX")
            {
                cField = "dr_chk_items.note_response ";
                bIsItemResponse = true;
            }
            else if (cVarName == "CP_TIC_XX")
            {
                // Reads the RTF letter linked to the item. bIsRtf keeps CleanUpText off the result
                // and sends the value through the RTF header and footer handling in the default
                // branch.
                cField = "isnull((select isnull(lettercontents,'') from ticlet where link = dr_chk_items.l_ticlet),'') ";
                bIsItemResponse = true;
                bIsRtf = true;
            }
            else if (cVarName == "PR_IMG_XX" || cVarName == "CK_IMG_XX" || cVarName == "WK_IMG_XX" || cVarName == "CP_IMG_XX")
            {
                // An image response is turned into an RTF INCLUDEPICTURE field holding the stored
                // path; an empty or NULL image gives an empty string.
                cField = "case when len(dr_chk_items.image_response) = 0 or dr_chk_items.image_response is NULL then '' else '{\\field{\\*\\fldinst INCLUDEPICTURE ' + rtrim(ltrim(dr_chk_items.image_response)) + ' \\\\* MERGEFORMAT \\\\d }{\\fldrslt }}' end ";
                bIsItemResponse = true;
            }
            else if (cVarName == "PR_TX_XX" || cVarName == "WK_TX_XX" || cVarName == "CP_TX_XX" || cVarName == "CK_TX_XX" || cVarName == "CKADRTX_XX" ||
                cVarName == "SA_TX_XX" || cVarName == "SV_TX_XX")
            {
                // Shows the item's label text rather than a response.
                cField = "chklist_items.label ";
                bIsChkListItem_Text = true;
                bIsItemResponse = true;
            }
            else if (cVarName == "PR_GRP1_XX")
            {
                cField = "dr_chk_items.GrpCd ";
                bIsItemResponse = true;
            }
            else if (cVarName == "PR_GRP2_XX")
            {
                cField = "dr_chk_items.txt ";
                bIsItemResponse = true;
            }
            else if (cVarName == "SURV RNUM" || cVarName == "CKADRNM_XX" || lcVar.ToUpper().Equals("WK_NM_XX") || lcVar.ToUpper().Equals("CP_NM_XX") ||
                lcVar.ToUpper().Equals("CK_NM_XX") || lcVar.ToUpper().Equals("PR_NM_XX") || lcVar.ToUpper().Equals("SA_NM_XX") || lcVar.ToUpper().Equals("SV_NM_XX"))
            {
                // Number responses. With ":T" the query sums number_response per master record
                // through the GROUP BY added below, and only the total is output. The OPPE form of
                // PR_NM_XX also selects output_type, threshold and decnum so the row loop can
                // format and colour the number. In every variant number_response, the last column,
                // is col1.
                if (lcOptions.ToUpper().IndexOf(":T") > -1)
                {
                    bIsChklistCountOnly = true;
                    if (lcVar.ToUpper().Equals("PR_NM_XX") && cUsrPass == "OPPE")
                        cField = "chklist_items.output_type, chklist_items.threshold, chklist_items.decnum as decnum, sum(dr_chk_items.number_response) ";
                    else
                        cField = "sum(dr_chk_items.number_response) ";
                }
                else
                {
                    cField = "chklist_items.output_type, chklist_items.threshold, chklist_items.decnum as decnum, dr_chk_items.number_response ";
                }
                bIsNumberResp = true;
                bIsItemResponse = true;
            }
            else if (cVarName == "PR_TG1D_XX" || cVarName == "PR_TG2D_XX" || cVarName == "PR_TG3D_XX")
            {
                // Threshold description names read threshold as col1; applyThresholdDescription
                // turns it into text for OPPE schedules.
                cField = "chklist_items.output_type, chklist_items.threshold ";
                bIsOPPE_ThreshDesc = true;
                bIsItemResponse = true;
            }
            else if (cVarName == "PR_TG1T_XX" || cVarName == "PR_TG2T_XX" || cVarName == "PR_TG3T_XX")
            {
                cField = "chklist_items.output_type, chklist_items.threshold ";
                bIsOPPE_ThreshRange = true;
                bIsItemResponse = true;
            }
            else if (cVarName == "PR_ITTY_XX")
            {
                cField = "chklist_items.item_type ";
                bIsOPPE_ItemType_Umbrella = true;
                bIsItemResponse = true;
            }
            else if (cVarName == "PR_FROMDT" || cVarName == "PR_TODT")
            {
                // From and to dates are checklist-level values, output once per checklist at the
                // checklist boundary. For OPPE, ":FMY" or ":M" suppresses the extra blank line
                // added before each checklist.
                cField = "isnull(CONVERT(CHAR(10), DR_CHK.FDATE, 101),'')";
                if (cVarName == "PR_TODT") cField = "isnull(CONVERT(CHAR(10), DR_CHK.TDATE, 101),'')";
                bChkLevel = true;
                if (cUsrPass.ToUpper().Trim() == "OPPE" && lcOptions.Length > 3 && lcOptions.IndexOf(":FMY") > -1)
                {
                    bSuppressChkLine = true;
                }
                else if (cUsrPass.ToUpper().Trim() == "OPPE" && lcOptions.Length > 1 && lcOptions.IndexOf(":M") > -1)
                {
                    bSuppressChkLine = true;
                }
            }
            else if (cVarName == "PR_TRFA_XX" || cVarName == "WK_TRFA_XX" || cVarName == "CP_TRFA_XX" || cVarName == "CK_TRFA_XX" ||
                cVarName == "CKADRTF_XX" || cVarName == "SA_TRFA_XX" || cVarName == "SV_TRFA_XX")
            {
                // The bool response is shown as "Yes" or "No" through the transfer branch.
                cField = "dr_chk_items.bool_response ";
                bIsTransfer = true;
                bIsItemResponse = true;
            }
            else if (cVarName == "WKLSTFALSX" || cVarName == "CPLSTFALSX" || cVarName == "CKLSTFALSX" || cVarName == "CKADRFALSX")
            {
                // Only items answered false are fetched through cRespWhere. Rows come out as
                // label, date and code separated by tabs, under a checklist-name heading.
                cField = "isnull(chklist_items.label,'')";
                cExtraCols = ", dr_chk_items.bool_response as myAnswer , isnull(chklist_items.label,'') as label, isnull(convert(char(10), dr_chk_items.date_response, 101), '') as myDate,isnull(dr_chk_items.code_response,'') as myCode ";
                cRespWhere = "dr_chk_items.bool_response = 0 and ";
                bFalse = true;
                bIsItemResponse = true;
            }
            else if (cVarName == "WKLSTTRUEX" || cVarName == "CPLSTTRUEX" || cVarName == "CKLSTTRUEX" || cVarName == "CKADRTRUEX")
            {
                cField = "isnull(chklist_items.label,'')";
                cExtraCols = ", dr_chk_items.bool_response as myAnswer , isnull(chklist_items.label,'') as label, isnull(convert(char(10), dr_chk_items.date_response, 101), '') as myDate,isnull(dr_chk_items.code_response,'') as myCode ";
                cRespWhere = "dr_chk_items.bool_response = 1 and ";
                bTrue = true;
                bIsItemResponse = true;
            }
            else if (cVarName == "WKONTIME" || cVarName == "CPONTIME" || cVarName == "CKONTIME" || cVarName == "CKADR_ONTM")
            {
                // lastResponse comes from dbo.getDateResponse for this checklist link, code, item
                // and column as of getdate(). due and f_start are day offsets that the row loop
                // adds to it to get the deadline.
                cField = "isnull(chklist_items.label,'')";
                if (answer.Trim().Equals(""))
                {
                    cExtraCols = ", item_order, dbo.getDateResponse (dr_chk.link, '" + cCdSql + "', chklist_items.item_order,chklist_items.item_col_order, getdate())  as lastResponse, isnull(convert(char(10),date_response, 101), '') as date_response, isnull(date_response,'') as date_response2, chklist_items.due, chklist_items.f_start ";
                }
                else
                {
                    cExtraCols = ", item_order, dbo.getDateResponse (dr_chk.link, '" + cCdSql + "', chklist_items.item_order, chklist_items.item_col_order, getdate())  as lastResponse, isnull(convert(char(10),date_response, 101), '') as date_response, isnull(date_response,'') as date_response2, chklist_items.due, chklist_items.f_start ";
                }
                bOnTime = true;
            }
            else if (cVarName == "WKLATEITEM" || cVarName == "CPLATEITEM" || cVarName == "CKLATEITEM" || cVarName == "CKADRLATEI")
            {
                cField = "isnull(chklist_items.label,'')";
                // The late-items list uses the same date columns as the on-time list but applies
                // the opposite comparison in the row loop.
                cExtraCols = ", dbo.getDateResponse (dr_chk.link, '" + cCdSql + "', chklist_items.item_order, chklist_items.item_col_order, getdate())  as lastResponse, isnull(convert(char(10),date_response, 101), '') as date_response, isnull(date_response,'') as date_response2, chklist_items.due, chklist_items.f_start ";
                bLateItems = true;
            }
            else if (cVarName == "WKDAYSLATE" || cVarName == "CPDAYSLATE" || cVarName == "CKDAYSLATE" || cVarName == "CKADRDAYSL")
            {
                cField = "isnull(chklist_items.label,'')";
                // Days-late rows also need item_order, because items with no schedule are reported
                // only for item 1.
                if (answer.Trim().Equals(""))
                {
                    cExtraCols = ", item_order, dbo.getDateResponse (dr_chk.link, '" + cCdSql + "', chklist_items.item_order,chklist_items.item_col_order, getdate())  as lastResponse, isnull(convert(char(10),date_response, 101), '') as date_response, isnull(date_response,'') as date_response2, chklist_items.due, chklist_items.f_start ";
                }
                else
                {
                    cExtraCols = ", item_order, dbo.getDateResponse (dr_chk.link, '" + cCdSql + "', chklist_items.item_order, chklist_items.item_col_order, getdate())  as lastResponse, isnull(convert(char(10),date_response, 101), '') as date_response, isnull(date_response,'') as date_response2, chklist_items.due, chklist_items.f_start ";
                }
                bDaysLate = true;
            }
            else if (cVarName == "WKDUEDATE" || cVarName == "CPDUEDATE" || cVarName == "CKDUEDATE" || cVarName == "CKADRDUEDT")
            {
                // Due dates come from dbo.checkduedate. ":SD" gives the day count since the due
                // date and ":S" the year count; ":SD" is tested first because ":S" also matches
                // it. Without either, the due date itself is returned.
                cField = "isnull(chklist_items.label,'')";
                if (lcOptions.ToUpper().IndexOf(":SD") > -1)
                {
                    cExtraCols = ", case when isnull(dbo.checkduedate (dr_chk.link, '" + cCdSql +
                        "', chklist_items.item_order, chklist_items.item_col_order),'')    = '' then '' else rtrim(cast(datediff(day,dbo.checkduedate (dr_chk.link, '" + cCdSql +
                        "', chklist_items.item_order, chklist_items.item_col_order), getdate()) as char(12))) end as lastResponse, isnull(convert(char(10),date_response, 101), '') as date_response, isnull(date_response,'') as date_response2, chklist_items.due, chklist_items.f_start ";
                }
                else if (lcOptions.ToUpper().IndexOf(":S") > -1)
                {
                    cExtraCols = ", case when isnull(dbo.checkduedate (dr_chk.link, '" + cCdSql +
                        "', chklist_items.item_order,chklist_items.item_col_order),'')  = '' then '' else rtrim(cast(datediff(year,dbo.checkduedate (dr_chk.link, '" + cCdSql +
                        "', chklist_items.item_order, chklist_items.item_col_order), getdate()) as char(12))) end   as lastResponse, isnull(convert(char(10),date_response, 101), '') as date_response, isnull(date_response,'') as date_response2, chklist_items.due, chklist_items.f_start ";
                }
                else
                {
                    cExtraCols = ", isnull(dbo.checkduedate (dr_chk.link, '" + cCdSql + "', chklist_items.item_order, chklist_items.item_col_order),'')  as lastResponse, isnull(convert(char(10),date_response, 101), '') as date_response, isnull(date_response,'') as date_response2, chklist_items.due, chklist_items.f_start ";
                }
                bDueDate = true;
                bIsItemResponse = true;
            }
            else if (cVarName == "PREVERY" || cVarName == "WKLSTEVERY" || cVarName == "CPLSTEVERY" || cVarName == "CKLSTEVERY" || cVarName == "CKADREVERY")
            {
                // Lists every item of each checklist with label, date, Yes/No, code, note and
                // number, under the checklist name.
                cField = "isnull(chklist.txt,'')";
                cExtraCols = ", isnull(chklist_items.label,'') as label, isnull(convert(char(10), dr_chk_items.date_response, 101), '') as myDate,isnull(dr_chk_items.bool_response,'') myBool, isnull(dr_chk_items.code_response,'') as myCd, isnull(dr_chk_items.note_response,'') as myNote, dr_chk_items.number_response as myNum ";
                bCheckEvery = true;
                bIsItemResponse = true;
            }
            else if (cVarName == "WKLSTNAMEX" || cVarName == "CPLSTNAMEX" || cVarName == "CKLSTNAMEX" || cVarName == "CKADRNAMEX")
            {
                // Like the every-item list but without the note. The checklist name is printed as
                // a heading whenever it changes.
                cField = "isnull(chklist.txt,'')";
                cExtraCols = ", isnull(chklist_items.label,'') as label, isnull(convert(char(10), dr_chk_items.date_response, 101), '') as myDate,isnull(dr_chk_items.bool_response,'') myBool, isnull(dr_chk_items.code_response,'') as myCd, dr_chk_items.number_response as myNum ";
                bCheckList_Name_Multi = true;
            }
            else if (cVarName == "WKLSTNAME" || cVarName == "CPLSTNAME" || cVarName == "CKLSTNAME" || cVarName == "CKLSTNMOUT")
            {
                // The checklist name itself, output once per checklist.
                cField = "isnull(chklist.txt,'')";
                bChkLevel = true;
            }
            else if (cVarName == "PR_LINE" || cVarName == "WKLST_LINE" || cVarName == "CPLST_LINE" || cVarName == "CKLST_LINE" ||
                cVarName == "CKADR_LINE" || cVarName == "PSAF_LINE")
            {
                // One tab-separated line per item. Here myNote carries code_response, not
                // note_response.
                cField = "isnull(chklist_items.label,'')";
                cExtraCols = ", isnull(convert(char(10), dr_chk_items.date_response, 101), '') as myDate,dr_chk_items.bool_response myBool, dr_chk_items.code_response as myNote, dr_chk_items.number_response as myNum ";
                bLines = true;
                bIsItemResponse = true;
            }
            else if (cVarName == "WKLSTNETLN" || cVarName == "CPLSTNETLN" || cVarName == "CKLSTNETLN" || cVarName == "CKADRNETLN")
            {
                // Same columns as the line list, but each row is framed with fixed delimiter
                // characters in the row loop.
                cField = "isnull(chklist_items.label,'')";
                cExtraCols = ", isnull(convert(char(10), dr_chk_items.date_response, 101), '') as myDate,dr_chk_items.bool_response myBool, dr_chk_items.code_response as myNote, dr_chk_items.number_response as myNum ";
                bNetLane = true;
            }
            else if (cVarName == "PR_NOTE" || cVarName == "WKLST_NOTE" || cVarName == "CKLST_NOTE" || cVarName == "CKADR_NOTE" ||
                cVarName == "CPLST_NOTE" || cVarName == "CKLSTNTOUT")
            {
                // The checklist's own notes, output once per checklist.
                cField = "isnull(dr_chk.notes,'')";
                bChkLevel = true;
            }
            else if (cVarName == "SURV RDATE" || cVarName == "PR_DT_XX" || cVarName == "WK_DT_XX" || cVarName == "CP_DT_XX" || cVarName == "CK_DT_XX" ||
                cVarName == "CKADRDT_XX" || cVarName == "SA_DT_XX" || cVarName == "SV_DT_XX")
            {
                // Date responses use the same ":SD" (days) and ":S" (years) switches as due dates,
                // counted from the response date to now; otherwise the date is shown as mm/dd/yyyy
                // text.
                if (lcOptions.ToUpper().IndexOf(":SD") > -1)
                {
                    cField = "case when isnull(convert(char(10), dr_chk_items.date_response, 101), '') = '' then '' else rtrim(cast(datediff(day,dr_chk_items.date_response, getdate()) as char(12))) end";
                }
                else if (lcOptions.ToUpper().IndexOf(":S") > -1)
                {
                    cField = "case when isnull(convert(char(10), dr_chk_items.date_response, 101), '') = '' then '' else rtrim(cast(datediff(year,dr_chk_items.date_response, getdate()) as char(12))) end";
                }
                else
                {
                    cField = "isnull(convert(char(10), dr_chk_items.date_response, 101), '') ";
                }
                bIsItemResponse = true;
            }
            else if (cVarName == "CP_DTTM_XX")
            {
                // Style 120 gives date and time as yyyy-mm-dd hh:mi:ss.
                cField = "isnull(convert(char(30), dr_chk_items.date_response, 120), '') ";
                bIsItemResponse = true;
            }
            else if (cVarName == "SURVEY QST" || cVarName == "SA_TXT_XX" || cVarName == "SV_TXT_XX")
            {
                // The question text is cast to varchar so it can be trimmed and concatenated like
                // the other columns.
                cField = "cast(chklist_items.quest_txt as varchar(8000))";
                bIsItemResponse = true;
            }
            else if (cVarName == "SA_QNO_XX" || cVarName == "SURV QSTNO")
            {
                cField = "cast(chklist_items.item_order as varchar(8000))";
                bIsItemResponse = true;
            }
            else if (cVarName == "SURVEY RES")
            {
                // Survey names only set flags; bSurvey later replaces the selected columns. RES
                // keeps answered items only, SKP keeps items with timepresented set, names with CN
                // set bSurveyConcat so no blank line separates questions, and the RSP names print
                // only the answers.
                bSurvey = true;
                bResultedOnly = true;
            }
            else if (cVarName == "SRV.SKIPCN")
            {
                bSurvey = true;
                bSurverSkipped = true;
                bSurveyConcat = true;
            }
            else if (cVarName == "SURVEY SKP")
            {
                bSurvey = true;
                bSurverSkipped = true;
            }
            else if (cVarName == "SRV.RESCND")
            {
                bSurvey = true;
                bResultedOnly = true;
                bSurveyConcat = true;
            }
            else if (cVarName == "SURVEYFRES")
            {
                bSurvey = true;
            }
            else if (cVarName == "SRV.FRESCN")
            {
                bSurvey = true;
                bSurveyConcat = true;
            }
            else if (cVarName == "SURVEY RSP")
            {
                bSurvey = true;
                bIsItemResponse = true;
                bSurveyAnswer = true;
            }
            else if (cVarName == "SURV RSP")
            {
                bSurvey = true;
                bSurveyAnswer = true;
            }
            else if (cVarName == "PR_PT_NAME")
            {
                // Builds the patient's name (first, middle initial and last) through the admit row
                // linked to the checklist.
                cField = "isnull((select RTRIM(PATIENT.FIRST_NAME) + ' ' + case when PATIENT.i_name = space(1) then '' else UPPER(PATIENT.i_name) + '. '\tend +  RTRIM(PATIENT.LAST_NAME) from patient where patient.link=(select l_patient from admit where admit.link = dr_chk.l_Admit)  ),'')";
            }
            else if (cVarName == "PR_USER_XX")
            {
                // The name of the login linked to the item response.
                cField = " (select isnull(full_name,'') from syslogin where link = dr_chk_items.l_syslogin)";
                bIsItemResponse = true;
            }
            else if (cVarName == "PR_DR_XX")
            {
                // The doctor's name built from the name table row matching the item's dr_id.
                cField = " (select isnull(dr_lname + ', ' + dr_fname + ' ' + dr_iname + ' ' + drtitle,'') from drname where dr_id = dr_chk_items.dr_id) ";
                bIsItemResponse = true;
            }
            else
            {
                // An unknown name selects the checklist link and goes through the default output
                // branch.
                cField = "dr_chk.link ";
            }

            // Normal mode groups rows by master, then checklist, then item and column. Letter mode
            // sorts by item and column before checklist, so rows for the same item from several
            // checklists sit together and can be joined into one token value.
            if (!bLetterMode)
                cOrderBy = " order by masterlink, dr_chklink, checklistname, chklist_items.item_order, chklist_items.item_col_order ";
            else
                cOrderBy = " order by masterlink, chklist_items.item_order, chklist_items.item_col_order, dr_chklink ";

            // Surveys replace cField and cExtraCols with the full question layout. callist is
            // cleared unless the name is an item response, so every question is returned, and the
            // response filter is rebuilt. Skipped-item surveys are ordered by the time each item
            // was presented.
            if (bSurvey)
            {
                cField = "isnull(chklist.txt, '')";
                cExtraCols = ", isnull(chklist_items.label,'') as label, isnull(chklist_items.quest_txt, '') as quest_txt, isnull(convert(char(10), dr_chk_items.date_response, 101), '') as myDate, isnull(dr_chk_items.code_response,'') as myCd, isnull(dr_chk_items.note_response,'') as myNote, isnull(convert(char(10),dr_chk_items.number_response),0) as myNum, chklist_items.item_order, chklist_items.show_note, chklist_items.show_code, chklist_items.show_number, chklist_items.show_date, dr_chk_items.timepresented, isnull(convert(char(10), dr_chk.create_dt, 101), '') create_dt ";
                if (!bIsItemResponse)
                {
                    callist = "";
                }
                cRespWhere = "";
                if (bSurverSkipped)
                {
                    cRespWhere += "dr_chk_items.timepresented is not null and ";
                    cOrderBy = " order by masterlink, dr_chklink, checklistname, dr_chk_items.timepresented";
                }
                if (bResultedOnly)
                {
                    cRespWhere += "(dr_chk_items.note_response not like '' or dr_chk_items.date_response is not null or dr_chk_items.code_response <> '' or dr_chk_items.number_response > 0) and ";
                }
            }

            // In global mode with facility printing, and no "F:" switch, a FacilityName column is
            // prepended and facility is left-joined. The count-only form selects an empty literal
            // so its grouped query needs no facility column in the GROUP BY.
            if (loPubVar.PrintFacInGlobalMode && lcOptions.ToUpper().IndexOf("F:") == -1)
            {
                if (bIsChklistCountOnly)
                {
                    cField = " '' AS FacilityName, " + cField;
                }
                else
                {
                    cField = " isnull(facility.full_name,'') AS FacilityName, " + cField;
                }
                cFindResp += " LEFT JOIN facility ON dr_chk.fac_cd = facility.fac_cd ";
            }
            // masterlink is used for ordering, for Find, and to detect where the current master's
            // rows end.
            cField = cMasterTable + ".link AS masterlink, " + cField;

            // For reports and letters the WHERE chain gets the code, response, facility, item and
            // schedule fragments. The item fragment is left out in letter mode because a letter
            // needs all items.
            if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
            {
                if (answer.Trim().Length > 0)
                {
                    cChkCdWhere = " chklist.cd = '" + cCdSql.Trim() + "' and ";
                }
                if (callist.Trim().Length > 0 && !bLetterMode)
                {
                    cItemWhere = "chklist_items.item_order = " + callist.Trim() + " and chklist_items.item_col_order = " + cColOrder.Trim() + " and ";
                }
                // When AppFilt is 1, each FilterVars entry whose first element names one of the
                // checklist tables adds its condition from element [2], joined by the connector in
                // element [3]. All of them are wrapped as " and ( ... )".
                if (loPubVar.AppFilt == 1)
                {
                    for (int nFacs = 0; nFacs < loPubVar.FilterVars.Length; nFacs++)
                    {
                        if (loPubVar.FilterVars[nFacs][0] != null)
                        {
                            if (loPubVar.FilterVars[nFacs][0].ToString().ToUpper().Equals("DR_ITEMS_CHKLIST") || loPubVar.FilterVars[nFacs][0].ToString().ToUpper().Equals("DR_CHK") ||
                                loPubVar.FilterVars[nFacs][0].ToString().ToUpper().Equals("WORKFLOW") || loPubVar.FilterVars[nFacs][0].ToString().ToUpper().Equals("CHAIRPORTAL") ||
                                loPubVar.FilterVars[nFacs][0].ToString().ToUpper().Equals("DR_ADDR_CHKLIST") || loPubVar.FilterVars[nFacs][0].ToString().ToUpper().Equals("PEER_REVIEW") ||
                                loPubVar.FilterVars[nFacs][0].ToString().ToUpper().Equals("POP_SURVEY") || loPubVar.FilterVars[nFacs][0].ToString().ToUpper().Equals("OUTBOUND_TRACK") ||
                                loPubVar.FilterVars[nFacs][0].ToString().ToUpper().Equals("PAT_SAFETY"))
                            {
                                if (cParentFilter.Length == 0)
                                {
                                    cParentFilter = " and ( ";
                                    cParentFilter += "(" + loPubVar.FilterVars[nFacs][2] + ") ";
                                }
                                else
                                {
                                    cParentFilter = cParentFilter + loPubVar.FilterVars[nFacs][3] + "(" + loPubVar.FilterVars[nFacs][2] + ") ";
                                }
                                // After each entry, the checklist table names other than DR_CHK
                                // are removed from the whole accumulated filter text.
                                cParentFilter = cParentFilter.Replace("DR_ITEMS_CHKLIST", "");
                                cParentFilter = cParentFilter.Replace("WORKFLOW", "");
                                cParentFilter = cParentFilter.Replace("CHAIRPORTAL", "");
                                cParentFilter = cParentFilter.Replace("DR_ADDR_CHKLIST", "");
                                cParentFilter = cParentFilter.Replace("PEER_REVIEW", "");
                                cParentFilter = cParentFilter.Replace("POP_SURVEY", "");
                                cParentFilter = cParentFilter.Replace("OUTBOUND_TRACK", "");
                                cParentFilter = cParentFilter.Replace("PAT_SAFETY", "");
                            }
                        }
                    }
                    if (cParentFilter.Length > 0)
                    {
                        cParentFilter += ")";
                    }
                }

                if (bIsChklistCountOnly)
                {
                    // The count-only query takes MAX of the checklist link and an empty checklist
                    // name so the grouped result still has the columns the row loop reads.
                    cQuery = "select MAX(isnull(dr_chk.link, '')) AS dr_chklink, '' AS checklistname, " + cField + " col1 ";
                }
                else
                {
                    cQuery = "select  isnull(dr_chk.link, '') AS dr_chklink, isnull(chklist.txt,'') AS checklistname, " + cField + " col1 " + cExtraCols;
                }
                cQuery = cQuery + " from " + cMasterTable + cFindResp + " where " + cChkCdWhere + cRespWhere + cFacWhere + cItemWhere + cSchType;
            }
            else
            {
                // Exports filter only by the :FIL condition and the facility rule.
                cQuery = "select isnull(dr_chk.link, '') as dr_chklink, isnull(chklist.txt,'') as checklistname, " + cField + " col1 " + cExtraCols +
                    " from " + cMasterTable + cFindResp + " where " + cwhere + cFacWhere;
            }

            // The :A filter comes before the master restriction, which closes the "and" chain.
            // Letter mode limits the query to the current record's LINK; otherwise it uses the
            // links in the temp table named by cTableName, or the nFilter list when no table name
            // is set.
            if (cParentFilter2.Length > 0)
            {
                cQuery = cQuery + cParentFilter2 + " and ";
            }
            if (bLetterMode)
                cQuery = cQuery + cMasterTable + ".link=" + loPubVar.oRS.Fields["LINK"].Value.ToString().Trim();
            else if (loPubVar.cTableName != "")
                cQuery = cQuery + cMasterTable + ".link IN (SELECT link FROM " + loPubVar.cTableName + ") ";
            else
                cQuery = cQuery + cMasterTable + ".link IN (" + loPubVar.nFilter + ") ";

            if (cParentFilter.Length > 0)
            {
                cQuery += cParentFilter;
            }

            // Count-only queries group per master link. The OPPE form also groups by the threshold
            // columns it selects.
            if (bIsChklistCountOnly)
            {
                if (lcVar.ToUpper().Equals("PR_NM_XX".ToUpper()) && cUsrPass == "OPPE")
                    cQuery = cQuery + " GROUP BY " + cMasterTable + ".link, chklist_items.output_type, chklist_items.threshold, chklist_items.decnum  ORDER BY masterlink";
                else
                    cQuery = cQuery + " GROUP BY " + cMasterTable + ".link  ORDER BY masterlink";
            }
            else
            {
                cQuery += cOrderBy;
            }

            try
            {
                // A static, read-only cursor lets Find position inside the result and MoveNext
                // walk it; CacheSize sets how many rows ADO fetches at a time.
                ADODB.Recordset oTempRs = new Recordset();

                oTempRs.CacheSize = 100;
                oTempRs.Open(cQuery, loPubVar.oConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);

                // if no checklist data - get right out of here
                if (!bLetterMode && (oTempRs.EOF || oTempRs.BOF))
                {
                    return "";
                }

                string cTopCnt = "";
                int nTopCnt = 0;
                // "LTM<n>:" caps output at n rows and pads with blank values when fewer rows
                // exist; 0 is treated as 1. For example "LTM3:" gives 3. The number must be
                // followed by ":", otherwise Substring throws and the catch below returns an
                // error.
                if (lcOptions.ToUpper().IndexOf("LTM") > -1)
                {
                    cTopCnt = lcOptions.Substring(lcOptions.ToUpper().IndexOf("LTM") + 3);
                    cTopCnt = cTopCnt.Substring(0, cTopCnt.IndexOf(":"));

                    if (cTopCnt.Equals("0"))
                    {
                        cTopCnt = "1";
                    }
                    nTopCnt = int.Parse(cTopCnt);
                }
                int nProcRecs = 0;
                bool bReccn = true;

                // Positions the recordset on the current master's first row. With isSortChklist
                // set, it positions on the current record's checklist link instead, and a failed
                // Find clears bReccn so no rows are output.
                if (!loPubVar.isSortChklist)
                {
                    try
                    { oTempRs.Find("masterlink = " + loPubVar.oRS.Fields["LINK"].Value.ToString().Trim(), 0, SearchDirectionEnum.adSearchForward, BookmarkEnum.adBookmarkCurrent); }
                    catch (Exception)
                    {
                        /* No action to take here, if record not found do NOTHING */
                    }
                }
                else
                {
                    try
                    { oTempRs.Find("DR_CHKLINK = " + loPubVar.oRS.Fields["DRCHKLINK"].Value.ToString().Trim(), 0, SearchDirectionEnum.adSearchForward, BookmarkEnum.adBookmarkCurrent); }
                    catch (Exception)
                    {
                        /* No action to take here, if record not found do NOTHING */
                        bReccn = false;
                    }
                }
                // nLastChk holds the previous row's checklist link to detect checklist boundaries.
                // nCurChkLink and nRecCtr count distinct checklists for the :R switch.
                int nLastChk = 0;
                bool bGetChkName = true;
                int nCurChkLink = 0;
                int nRecCtr = 0;

                // Letter mode collects each response kind for one (item, column) pair across
                // consecutive rows. When the pair or the master changes, the tokens for the
                // finished pair are replaced and the collectors are cleared.
                if (bLetterMode)
                {
                    try
                    {
                        string cCcCallVals = "";
                        string cDtCallVals = "";
                        string cNmCallVals = "";
                        string cTrfaCallVals = "";
                        string cNtCallVals = "";
                        string cImgCallVals = "";
                        string cTxCallVals = "";
                        string cLastItemOrder = "";
                        string cLastColOrder = "";
                        string cItemOrder = "";
                        string cItemColOrder = "";
                        // Repositions by masterlink; in isSortChklist mode this replaces the
                        // checklist-link position found above.
                        try
                        { oTempRs.Find("masterlink = " + loPubVar.oRS.Fields["LINK"].Value.ToString().Trim(), 0, SearchDirectionEnum.adSearchForward, BookmarkEnum.adBookmarkCurrent); }
                        catch (Exception)
                        {
                            /* No action to take here, if record not found do NOTHING */
                        }
                        while (!oTempRs.EOF && bReccn)
                        {
                            cItemOrder = oTempRs.Fields["item_order"].Value.ToString().Trim();
                            cItemColOrder = oTempRs.Fields["item_col_order"].Value.ToString().Trim();
                            // The first row has no previous pair, so nothing is replaced before
                            // its values are collected.
                            if (!cLastItemOrder.Equals(""))
                            {
                                if (!cItemColOrder.ToUpper().Equals(cLastColOrder.ToUpper()) ||
                                    !cItemOrder.ToUpper().Equals(cLastItemOrder.ToUpper()) ||
                                    !loPubVar.oRS.Fields["LINK"].Value.ToString().Trim().Equals(oTempRs.Fields["masterlink"].Value.ToString().Trim()))
                                {
                                    // Tokens are replaced only if the letter contains a token for
                                    // this code and item; the test ignores the column.
                                    if (cLetter.IndexOf("_XX:'" + answer + "':Y" + cLastItemOrder) > 0)
                                    {
                                        cLetter = ReplaceLetterTokens(cLetter, cRespIs, answer, cLastItemOrder, cLastColOrder, cCcCallVals, cDtCallVals,
                                            cTrfaCallVals, cNtCallVals, cNmCallVals, cTxCallVals, cImgCallVals, loPubVar);
                                    }

                                    cCcCallVals = "";
                                    cDtCallVals = "";
                                    cTrfaCallVals = "";
                                    cNtCallVals = "";
                                    cNmCallVals = "";
                                    cTxCallVals = "";
                                    cImgCallVals = "";
                                    //if master changed break
                                    if (!loPubVar.oRS.Fields["LINK"].Value.ToString().Trim().Equals(oTempRs.Fields["masterlink"].Value.ToString().Trim()))
                                    {
                                        break;
                                    }
                                }
                                else
                                {
                                    // Another row for the same pair adds an RTF \par line break to
                                    // every collector before the next values are appended.
                                    cCcCallVals += " \\par ";
                                    cDtCallVals += " \\par ";
                                    cTrfaCallVals += " \\par ";
                                    cNtCallVals += " \\par ";
                                    cNmCallVals += " \\par ";
                                    cTxCallVals += " \\par ";
                                    cImgCallVals += " \\par ";
                                }
                            }
                            cLastItemOrder = cItemOrder;
                            cLastColOrder = cItemColOrder;

                            // In global mode each value is prefixed with "Facility:"; an empty
                            // facility name would leave only ":", which is dropped.
                            string cFacPrefix = "";
                            if (loPubVar.PrintFacInGlobalMode)
                                cFacPrefix = oTempRs.Fields["FacilityName"].Value.ToString().Trim() + ":";
                            if (cFacPrefix == ":") cFacPrefix = "";

                            // Rows whose checklist name is empty add nothing.
                            if (!oTempRs.Fields["col1"].Value.ToString().Trim().Equals(""))
                            {
                                cCcCallVals = cCcCallVals + cFacPrefix + oTempRs.Fields["myCode"].Value.ToString().Trim();
                                cDtCallVals = cDtCallVals + cFacPrefix + oTempRs.Fields["myDate"].Value.ToString().Trim();
                                // myBool's text must parse as a Boolean. A failure throws, and the
                                // catch returns "Error" followed by the letter.
                                if (bool.Parse(oTempRs.Fields["myBool"].Value.ToString()))
                                {
                                    cTrfaCallVals = cTrfaCallVals + cFacPrefix + "Yes";
                                }
                                else
                                {
                                    cTrfaCallVals = cTrfaCallVals + cFacPrefix + "No";
                                }
                                cNtCallVals = cNtCallVals + cFacPrefix + CleanUpText(oTempRs.Fields["myNote"].Value.ToString().Trim(), loPubVar);
                                cNmCallVals = cNmCallVals + cFacPrefix + TrimZeroDecimals(oTempRs.Fields["myNum"].Value.ToString());
                                cTxCallVals = cTxCallVals + cFacPrefix + oTempRs.Fields["myLbl"].Value.ToString().Trim();
                                cImgCallVals = cImgCallVals + cFacPrefix + oTempRs.Fields["myImg"].Value.ToString().Trim();
                                // A collected image field that points at a .TIF file is passed to
                                // includeTiff.
                                if (cImgCallVals.ToUpper().IndexOf("INCLUDEPICTURE") > -1)
                                {
                                    if (cImgCallVals.ToUpper().IndexOf(".TIF") > -1)
                                    {
                                        cImgCallVals = includeTiff(loPubVar, cImgCallVals);
                                    }
                                }
                            }
                            oTempRs.MoveNext();
                        }
                        // Reaching EOF means the last pair has not been replaced yet, so it is
                        // replaced here.
                        if (oTempRs.EOF)
                        {
                            cLetter = ReplaceLetterTokens(cLetter, cRespIs, answer, cLastItemOrder, cLastColOrder, cCcCallVals, cDtCallVals,
                                cTrfaCallVals, cNtCallVals, cNmCallVals, cTxCallVals, cImgCallVals, loPubVar);
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure returns the letter as processed so far, prefixed with
                        // "Error".
                        return "Error" + cLetter;
                    }
                    return cLetter;
                }
                // The row loop runs until EOF, or until bReccn is cleared by a master change, a
                // failed checklist Find or the top count.
                while (!oTempRs.EOF && bReccn)
                {
                    // nRecCtr goes up each time the checklist link changes. With :R, rows of every
                    // other checklist are skipped; for example ":R2" outputs only the second
                    // checklist met for this master.
                    if (nCurChkLink != int.Parse(oTempRs.Fields["dr_chklink"].Value.ToString()))
                    {
                        nRecCtr = nRecCtr + 1;
                        nCurChkLink = int.Parse(oTempRs.Fields["dr_chklink"].Value.ToString());
                        if (bRecsMatch && nRecCtr != nRecNo)
                        {
                            oTempRs.MoveNext();
                            continue;
                        }
                    }
                    else
                    {
                        if (bRecsMatch && nRecCtr != nRecNo)
                        {
                            oTempRs.MoveNext();
                            continue;
                        }
                    }

                    // At a checklist boundary: checklist-level values are output once via
                    // ChkOptions, the every-item and true/false lists print the checklist name as
                    // a heading, and the NETLN mode opens a row with its delimiter characters.
                    if (nLastChk != int.Parse(oTempRs.Fields["dr_chklink"].Value.ToString()))
                    {
                        if (bChkLevel) query_text.Append(ChkOptions(oTempRs.Fields["col1"].Value.ToString().Trim(), lcOptions, loPubVar, ReportType));

                        nLastChk = int.Parse(oTempRs.Fields["dr_chklink"].Value.ToString());
                        bGetChkName = true;

                        if (bCheckEvery || bTrue || bFalse)
                        {
                            query_text.Append(oTempRs.Fields["checklistname"].Value.ToString().Trim() + ":");
                            query_text.Append(loPubVar.chr13.ToString());
                        }
                        // && binds tighter than ||, so the blank line is added for modes that are
                        // not item response, line list, survey or checklist level, and also for
                        // checklist-level names unless bSuppressChkLine is set.
                        if (!bIsItemResponse && !bLines && !bSurvey && !bChkLevel || (bChkLevel && !bSuppressChkLine))
                        {
                            query_text.Append(loPubVar.chr13.ToString());
                        }
                        if (bNetLane)
                        {
                            query_text.Append(((char)219));
                            query_text.Append(((char)221));
                            query_text.Append(" ");
                            query_text.Append(((char)222));
                            query_text.Append(((char)220));
                        }
                    }
                    else
                    {
                        bGetChkName = false;
                    }

                    // From the second row on, reports (not exports) put chr13 between rows for
                    // modes that are not item response, survey or checklist level.
                    if (nProcRecs > 0)
                    {
                        if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                        {
                            if (!bIsItemResponse && !bSurvey && !bChkLevel)
                            {
                                query_text.Append(loPubVar.chr13.ToString());
                            }
                        }
                    }
                    // With a top count and ExportTargetType "2", consecutive values are separated
                    // by a quote, comma, quote sequence.
                    if ((nProcRecs > 0) && (nTopCnt > 0) && (loPubVar.ExportTargetType.ToUpper().Equals("2".ToUpper())))
                    {
                        query_text.Append('"' + "," + '"');
                    }
                    nProcRecs = nProcRecs + 1;
                    // In global mode with facility printing, a line break goes before each value
                    // in single-line mode (except for true/false and checklist-level names), and a
                    // "Facility: " prefix is added unless the name is checklist-level or RTF.
                    if (loPubVar.PrintFacInGlobalMode && lcOptions.ToUpper().IndexOf("F:") == -1)
                    {
                        if (!query_text.ToString().Equals("") && cMultiLine.Equals("N") && !bTrue && !bFalse && !bChkLevel)
                            query_text.Append(loPubVar.chr13.ToString());
                        if ((oTempRs.Fields["FacilityName"].Value.ToString().Trim().Length > 0) && !bChkLevel && !bIsRtf)
                        {
                            query_text.Append(oTempRs.Fields["FacilityName"].Value.ToString().Trim() + ": ");
                        }
                    }
                    if (bMultiResp)
                    {
                        // col1 is the item row's link here. Each multiresp row gives a response
                        // link and, through responseTables, the table that holds it.
                        string cMultiSql = "select l_respTable, responseTables.[table] as _table from multiresp  join responseTables on responseTables.cd = multiresp.resptable  where l_dr_chk_items = " + oTempRs.Fields["col1"].Value.ToString().Trim();
                        DataTable dtMulti = loPubVar.oSQL.SimpleSelect(resolveTableNames(cMultiSql, ref loPubVar));
                        string cMultiText = "";
                        foreach (DataRow drMulti in dtMulti.Rows)
                        {
                            string cRespLink = drMulti["l_respTable"].ToString().Trim();
                            string cRespTable = drMulti["_table"].ToString().Trim();
                            string cRespSql;
                            DataTable dtResp;
                            // Every linked response after the first starts on a new line.
                            if (cMultiText != "") cMultiText += loPubVar.chr13.ToString();
                            if (cRespTable.ToLower() != "drname" && cRespTable != "patient")
                            {
                                // Most tables supply a txt column. Patient and doctor rows are
                                // shown as "last, first", and a missing row adds nothing.
                                cRespSql = "select txt from " + cRespTable + " where link = " + cRespLink;
                                dtResp = loPubVar.oSQL.SimpleSelect(resolveTableNames(cRespSql, ref loPubVar));
                                if (dtResp.Rows.Count > 0) cMultiText += dtResp.Rows[0]["txt"].ToString().Trim();
                            }
                            else if (cRespTable.ToLower() == "patient")
                            {
                                cRespSql = "select ltrim(rtrim(last_name)) + ', ' + ltrim(rtrim(first_name)) as txt from " + cRespTable + " where link = " + cRespLink;
                                dtResp = loPubVar.oSQL.SimpleSelect(resolveTableNames(cRespSql, ref loPubVar));
                                if (dtResp.Rows.Count > 0) cMultiText += dtResp.Rows[0]["txt"].ToString().Trim();
                            }
                            else if (cRespTable.ToLower() == "drname")
                            {
                                cRespSql = "select ltrim(rtrim(dr_lname)) + ', ' + ltrim(rtrim(dr_fname)) as txt from " + cRespTable + " where link = " + cRespLink;
                                dtResp = loPubVar.oSQL.SimpleSelect(resolveTableNames(cRespSql, ref loPubVar));
                                if (dtResp.Rows.Count > 0) cMultiText += dtResp.Rows[0]["txt"].ToString().Trim();
                            }
                        }
                        // The joined text of all linked responses goes through ChkOptions as one
                        // value.
                        query_text.Append(ChkOptions(cMultiText, lcOptions, loPubVar, ReportType));
                    }
                    else if (bIsTransfer)
                    {
                        if (bool.Parse(oTempRs.Fields["col1"].Value.ToString()))
                        {
                            // A separator goes in only when output already exists and multi-line
                            // mode is off. It is also skipped in facility-printing mode, where the
                            // block above already added it.
                            if (!query_text.ToString().Equals("") && cMultiLine.Equals("N"))
                                if (!loPubVar.PrintFacInGlobalMode || lcOptions.ToUpper().IndexOf("F:") != -1)
                                    query_text.Append(loPubVar.chr13.ToString());
                            query_text.Append(ChkOptions("Yes", lcOptions, loPubVar, ReportType));
                        }
                        else
                        {
                            if (!query_text.ToString().Equals("") && cMultiLine.Equals("N"))
                                if (!loPubVar.PrintFacInGlobalMode || lcOptions.ToUpper().IndexOf("F:") != -1)
                                    query_text.Append(loPubVar.chr13.ToString());
                            query_text.Append(ChkOptions("No", lcOptions, loPubVar, ReportType));
                        }
                    }
                    else if (bIsChkListItem_Text)
                    {
                        if (!query_text.ToString().Equals("") && cMultiLine.Equals("N"))
                            if (!loPubVar.PrintFacInGlobalMode || lcOptions.ToUpper().IndexOf("F:") != -1)
                                query_text.Append(loPubVar.chr13.ToString());
                        query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                    }
                    else if (bFalse)
                    {
                        // The query already keeps only false answers; the check repeats it before
                        // the label, date and code are written.
                        if (!bool.Parse(oTempRs.Fields["myAnswer"].Value.ToString()))
                        {
                            query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            query_text.Append(oTempRs.Fields["myDate"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            query_text.Append(oTempRs.Fields["myCode"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr13.ToString());
                        }
                    }
                    else if (bTrue)
                    {
                        if (bool.Parse(oTempRs.Fields["myAnswer"].Value.ToString()))
                        {
                            query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            query_text.Append(oTempRs.Fields["myDate"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            query_text.Append(oTempRs.Fields["myCode"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr13.ToString());
                        }
                    }
                    else if (bCheckEvery)
                    {
                        // Rows with an empty checklist name add nothing. The number is shown only
                        // when it parses above zero, with an all-zero fraction removed, and each
                        // row ends in chr13.
                        if (!oTempRs.Fields["col1"].Value.ToString().Trim().Equals(""))
                        {
                            cCallVals = oTempRs.Fields["col1"].Value.ToString().Trim();
                            query_text.Append(" " + oTempRs.Fields["label"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            query_text.Append(oTempRs.Fields["myDate"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            if (bool.Parse(oTempRs.Fields["myBool"].Value.ToString()))
                            {
                                query_text.Append("Yes");
                            }
                            else
                            {
                                query_text.Append("No");
                            }
                            query_text.Append(loPubVar.chr9.ToString());
                            query_text.Append(oTempRs.Fields["myCd"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            query_text.Append(oTempRs.Fields["myNote"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            if (oTempRs.Fields["myNum"].Value.ToString().Length > 0 && double.Parse(oTempRs.Fields["myNum"].Value.ToString()) > 0)
                            {
                                query_text.Append(TrimZeroDecimals(oTempRs.Fields["myNum"].Value.ToString()));
                            }
                            query_text.Append(loPubVar.chr13.ToString());
                        }
                    }
                    else if (bCheckList_Name_Multi)
                    {
                        if (!oTempRs.Fields["col1"].Value.ToString().Trim().Equals(""))
                        {
                            // The checklist name is printed as a heading when it differs, ignoring
                            // case, from the previous row's name held in cCallVals. Rows here have
                            // no trailing line break; the chr13 added between rows above separates
                            // them.
                            if (!oTempRs.Fields["col1"].Value.ToString().Trim().ToUpper().Equals(cCallVals.ToUpper()))
                            {
                                query_text.Append(loPubVar.chr13.ToString());
                                query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                                query_text.Append(loPubVar.chr13.ToString());
                            }

                            cCallVals = oTempRs.Fields["col1"].Value.ToString().Trim();
                            query_text.Append(" " + oTempRs.Fields["label"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            query_text.Append(oTempRs.Fields["myDate"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            if (bool.Parse(oTempRs.Fields["myBool"].Value.ToString()))
                            {
                                query_text.Append("Yes");
                            }
                            else
                            {
                                query_text.Append("No");
                            }
                            query_text.Append(loPubVar.chr9.ToString());
                            query_text.Append(oTempRs.Fields["myCd"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            if (oTempRs.Fields["myNum"].Value.ToString().Length > 0 && double.Parse(oTempRs.Fields["myNum"].Value.ToString()) > 0)
                            {
                                query_text.Append(oTempRs.Fields["myNum"].Value.ToString());
                            }
                        }
                    }
                    else if (bLines)
                    {
                        // Writes one tab-separated line: label, date, Yes/No, code (in myNote) and
                        // the number when it is above zero.
                        if (!oTempRs.Fields["col1"].Value.ToString().Trim().Equals(""))
                        {
                            if (!query_text.ToString().Equals("") && cMultiLine.Equals("N"))
                                if (!loPubVar.PrintFacInGlobalMode || lcOptions.ToUpper().IndexOf("F:") != -1)
                                    query_text.Append(loPubVar.chr13.ToString());
                            query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            query_text.Append(oTempRs.Fields["myDate"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            if (bool.Parse(oTempRs.Fields["myBool"].Value.ToString()))
                            {
                                query_text.Append("Yes");
                            }
                            else
                            {
                                query_text.Append("No");
                            }
                            query_text.Append(loPubVar.chr9.ToString());
                            query_text.Append(oTempRs.Fields["myNote"].Value.ToString().Trim());
                            query_text.Append(loPubVar.chr9.ToString());
                            if (oTempRs.Fields["myNum"].Value.ToString().Length > 0 && double.Parse(oTempRs.Fields["myNum"].Value.ToString()) > 0)
                            {
                                query_text.Append(TrimZeroDecimals(oTempRs.Fields["myNum"].Value.ToString()));
                            }
                        }
                    }
                    else if (bNetLane)
                    {
                        // Each cell sits between (char)221 and (char)222, and the row closes with
                        // (char)222 then (char)220 after opening with (char)219. An empty date,
                        // note or number is written as a single space.
                        if (!oTempRs.Fields["col1"].Value.ToString().Trim().Equals(""))
                        {
                            string cLabel = oTempRs.Fields["col1"].Value.ToString().Trim();
                            query_text.Append(((char)219));
                            query_text.Append(((char)221));
                            if (cLabel.Length > 0)
                            {
                                query_text.Append(cLabel);
                            }
                            else
                            {
                                query_text.Append(" ");
                            }
                            query_text.Append(((char)222));
                            query_text.Append(((char)221));
                            if (oTempRs.Fields["myDate"].Value.ToString().Trim().Length > 0)
                            {
                                query_text.Append(oTempRs.Fields["myDate"].Value.ToString().Trim());
                            }
                            else
                            {
                                query_text.Append(" ");
                            }
                            query_text.Append(((char)222));
                            query_text.Append(((char)221));
                            if (bool.Parse(oTempRs.Fields["myBool"].Value.ToString()))
                            {
                                query_text.Append("Yes");
                            }
                            else
                            {
                                query_text.Append("No");
                            }
                            query_text.Append(((char)222));
                            query_text.Append(((char)221));
                            query_text.Append(oTempRs.Fields["myNote"].Value.ToString().Trim());
                            query_text.Append(((char)222));
                            query_text.Append(((char)221));
                            if (oTempRs.Fields["myNum"].Value.ToString().Length > 0 && double.Parse(oTempRs.Fields["myNum"].Value.ToString()) > 0)
                            {
                                query_text.Append(oTempRs.Fields["myNum"].Value.ToString().Trim());
                            }
                            else
                            {
                                query_text.Append(" ");
                            }
                            query_text.Append(((char)222));
                            query_text.Append(((char)220));
                        }
                    }
                    else if (bDueDate)
                    {
                        if (!oTempRs.Fields["col1"].Value.ToString().Trim().Equals(""))
                        {
                            // Items are skipped when due and f_start are both zero or there is no
                            // due-date text.
                            if (!((int.Parse(oTempRs.Fields["due"].Value.ToString()) == 0 && int.Parse(oTempRs.Fields["f_start"].Value.ToString()) == 0) ||
                                oTempRs.Fields["lastresponse"].Value.ToString().Trim().Equals("")))
                            {
                                if (!query_text.ToString().Equals("") && cMultiLine.Equals("N"))
                                    if (!loPubVar.PrintFacInGlobalMode || lcOptions.ToUpper().IndexOf("F:") != -1)
                                        query_text.Append(loPubVar.chr13.ToString());
                                // With :S (and so also :SD) lastresponse already holds the elapsed
                                // count as text.
                                if (lcOptions.ToUpper().IndexOf(":S") > -1)
                                {
                                    query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                                    query_text.Append(loPubVar.chr9.ToString());
                                    query_text.Append(oTempRs.Fields["lastresponse"].Value.ToString());
                                }
                                else
                                {
                                    // Otherwise lastresponse is parsed as a date and written
                                    // through padDate; values falling in year 1900 are not shown.
                                    DateTime dueDate = DateTime.Parse(oTempRs.Fields["lastresponse"].Value.ToString());
                                    if (dueDate.Year != 1900)
                                    {
                                        query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                                        query_text.Append(loPubVar.chr9.ToString());
                                        query_text.Append(padDate(dueDate));
                                    }
                                }
                            }
                        }
                    }
                    else if (bOnTime)
                    {
                        if (!oTempRs.Fields["col1"].Value.ToString().Trim().Equals(""))
                        {
                            // When due or f_start is zero, or there is no last response, the item
                            // has no schedule. Only item 1 is then reported, and only if it has a
                            // response date, as the label, four tabs and that date.
                            if (int.Parse(oTempRs.Fields["due"].Value.ToString()) == 0 || int.Parse(oTempRs.Fields["f_start"].Value.ToString()) == 0 ||
                                oTempRs.Fields["lastresponse"].Value.ToString().Trim().Equals(""))
                            {
                                string cDateResp = oTempRs.Fields["date_response"].Value.ToString().Trim();
                                if (int.Parse(oTempRs.Fields["item_order"].Value.ToString()) == 1 && cDateResp.Trim().Length > 0)
                                {
                                    query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                                    query_text.Append(loPubVar.chr9.ToString());
                                    query_text.Append(loPubVar.chr9.ToString());
                                    query_text.Append(loPubVar.chr9.ToString());
                                    query_text.Append(loPubVar.chr9.ToString());
                                    query_text.Append(cDateResp);
                                }
                            }
                            else
                            {
                                // lastresponse's text must parse as a double, which FromOADate
                                // reads as an OLE Automation date. The deadline adds due days, or
                                // f_start days when due is below 1. For example, due 30 with a
                                // response 10 days after that base is on time and listed.
                                DateTime today = DateTime.Today;
                                DateTime dueDate = DateTime.FromOADate(double.Parse(oTempRs.Fields["lastresponse"].Value.ToString()));
                                DateTime respDate = System.Convert.ToDateTime(oTempRs.Fields["date_response2"].Value);
                                string cDateResp = oTempRs.Fields["date_response"].Value.ToString().Trim();
                                if (dueDate.Year != 1900)
                                {
                                    if (int.Parse(oTempRs.Fields["due"].Value.ToString()) >= 1)
                                    {
                                        dueDate = dueDate.AddDays(double.Parse(oTempRs.Fields["due"].Value.ToString()));
                                    }
                                    else
                                    {
                                        dueDate = dueDate.AddDays(double.Parse(oTempRs.Fields["f_start"].Value.ToString()));
                                    }
                                    if (cDateResp.Trim().Length > 0)
                                    {
                                        // Compare > -1 means the deadline is not before the
                                        // response date, so answers on the deadline day itself
                                        // count as on time.
                                        if (DateTime.Compare(dueDate, respDate) > -1)
                                        {
                                            query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                                            query_text.Append(loPubVar.chr9.ToString());
                                            query_text.Append(padDate(dueDate));
                                            query_text.Append(loPubVar.chr9.ToString());
                                            query_text.Append(loPubVar.chr9.ToString());
                                            query_text.Append(cDateResp);
                                        }
                                    }
                                    else if (cDateResp.Trim().Length == 0)
                                    {
                                        // An unanswered item is listed while its deadline is today
                                        // or later.
                                        if (DateTime.Compare(dueDate, today) > -1)
                                        {
                                            query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                                            query_text.Append(loPubVar.chr9.ToString());
                                            query_text.Append(padDate(dueDate));
                                            query_text.Append(loPubVar.chr9.ToString());
                                            query_text.Append(loPubVar.chr9.ToString());
                                            query_text.Append(cDateResp);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (bLateItems)
                    {
                        if (!oTempRs.Fields["col1"].Value.ToString().Trim().Equals(""))
                        {
                            // Unlike the due-date list, an item is skipped when either due or
                            // f_start is zero, or when there is no last response.
                            if (!(int.Parse(oTempRs.Fields["due"].Value.ToString()) == 0 || int.Parse(oTempRs.Fields["f_start"].Value.ToString()) == 0 ||
                                oTempRs.Fields["lastresponse"].Value.ToString().Trim().Equals("")))
                            {
                                DateTime today = DateTime.Today;
                                DateTime dueDate = DateTime.FromOADate(double.Parse(oTempRs.Fields["lastresponse"].Value.ToString()));
                                DateTime respDate = System.Convert.ToDateTime(oTempRs.Fields["date_response2"].Value);
                                string cDateResp = oTempRs.Fields["date_response"].Value.ToString().Trim();
                                if (dueDate.Year != 1900)
                                {
                                    if (int.Parse(oTempRs.Fields["due"].Value.ToString()) >= 1)
                                    {
                                        dueDate = dueDate.AddDays(double.Parse(oTempRs.Fields["due"].Value.ToString()));
                                    }
                                    else
                                    {
                                        dueDate = dueDate.AddDays(double.Parse(oTempRs.Fields["f_start"].Value.ToString()));
                                    }
                                    if (cDateResp.Trim().Length > 0)
                                    {
                                        // The strict < 0 comparison lists only items answered
                                        // after the deadline, or still unanswered once the
                                        // deadline has passed.
                                        if (DateTime.Compare(dueDate, respDate) < 0)
                                        {
                                            query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                                            query_text.Append(loPubVar.chr9.ToString());
                                            query_text.Append(padDate(dueDate));
                                            query_text.Append(loPubVar.chr9.ToString());
                                            query_text.Append(loPubVar.chr9.ToString());
                                            query_text.Append(cDateResp);
                                        }
                                    }
                                    else if (cDateResp.Trim().Length == 0)
                                    {
                                        if (DateTime.Compare(dueDate, today) < 0)
                                        {
                                            query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                                            query_text.Append(loPubVar.chr9.ToString());
                                            query_text.Append(padDate(dueDate));
                                            query_text.Append(loPubVar.chr9.ToString());
                                            query_text.Append(loPubVar.chr9.ToString());
                                            query_text.Append(cDateResp);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (bDaysLate)
                    {
                        if (!oTempRs.Fields["col1"].Value.ToString().Trim().Equals(""))
                        {
                            // Every reported row is the label, a tab and a day count. Items
                            // without a schedule report 0, and only for item 1 when it has a
                            // response.
                            int nDaysLate = 0;
                            if (int.Parse(oTempRs.Fields["due"].Value.ToString()) == 0 || int.Parse(oTempRs.Fields["f_start"].Value.ToString()) == 0 ||
                                oTempRs.Fields["lastresponse"].Value.ToString().Trim().Equals(""))
                            {
                                string cDateResp = oTempRs.Fields["date_response"].Value.ToString();
                                if (int.Parse(oTempRs.Fields["item_order"].Value.ToString()) == 1 && cDateResp.Trim().Length > 0)
                                {
                                    query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                                    query_text.Append(loPubVar.chr9.ToString());
                                    query_text.Append(nDaysLate);
                                }
                            }
                            else
                            {
                                DateTime today = DateTime.Today;
                                DateTime dueDate = DateTime.FromOADate(double.Parse(oTempRs.Fields["lastresponse"].Value.ToString()));
                                DateTime respDate = System.Convert.ToDateTime(oTempRs.Fields["date_response2"].Value);
                                string cDateResp = oTempRs.Fields["date_response"].Value.ToString();
                                if (dueDate.Year != 1900)
                                {
                                    if (int.Parse(oTempRs.Fields["due"].Value.ToString()) >= 1)
                                    {
                                        dueDate = dueDate.AddDays(double.Parse(oTempRs.Fields["due"].Value.ToString()));
                                    }
                                    else
                                    {
                                        dueDate = dueDate.AddDays(double.Parse(oTempRs.Fields["f_start"].Value.ToString()));
                                    }
                                    if (cDateResp.Trim().Length > 0)
                                    {
                                        // The count is DateDiff in days between the response date
                                        // (or today, when unanswered) and the deadline. Positive
                                        // counts are printed and anything else prints as 0.
                                        nDaysLate = System.Convert.ToInt32(DateDiff('d', respDate, dueDate));
                                    }
                                    else
                                    {
                                        nDaysLate = System.Convert.ToInt32(DateDiff('d', today, dueDate));
                                    }
                                    if (nDaysLate > 0)
                                    {
                                        query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                                        query_text.Append(loPubVar.chr9.ToString());
                                        query_text.Append(nDaysLate);
                                    }
                                    else
                                    {
                                        nDaysLate = 0;
                                        query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                                        query_text.Append(loPubVar.chr9.ToString());
                                        query_text.Append(nDaysLate);
                                    }
                                }
                            }
                        }
                    }
                    else if (bSurvey)
                    {
                        // The first row of each checklist writes "Survey:" with the checklist name
                        // and "Date:" with the creation date, unless only answers are wanted.
                        if (bGetChkName && !bSurveyAnswer)
                        {
                            query_text.Append("Survey: " + oTempRs.Fields["col1"].Value.ToString().Trim() + loPubVar.chr13);
                            query_text.Append("Date: " + oTempRs.Fields["create_dt"].Value.ToString().Trim() + loPubVar.chr13);
                        }
                        if (!bSurveyConcat && !bSurveyAnswer)
                        {
                            query_text.Append(loPubVar.chr13);
                        }
                        if (!bSurveyAnswer)
                        {
                            query_text.Append(oTempRs.Fields["item_order"].Value.ToString().Trim() + ". ");
                            query_text.Append(oTempRs.Fields["quest_txt"].Value.ToString().Trim() + " ");
                        }
                        // Only the first response kind whose show flag is set is written, tried in
                        // the order note, code, number, date.
                        if (bool.Parse(oTempRs.Fields["show_note"].Value.ToString()))
                        {
                            query_text.Append(oTempRs.Fields["myNote"].Value.ToString().Trim());
                        }
                        else if (bool.Parse(oTempRs.Fields["show_code"].Value.ToString()))
                        {
                            query_text.Append(oTempRs.Fields["myCd"].Value.ToString().Trim());
                        }
                        else if (bool.Parse(oTempRs.Fields["show_number"].Value.ToString()))
                        {
                            query_text.Append(oTempRs.Fields["myNum"].Value.ToString().Trim());
                        }
                        else if (bool.Parse(oTempRs.Fields["show_date"].Value.ToString()))
                        {
                            query_text.Append(oTempRs.Fields["myDate"].Value.ToString().Trim());
                        }
                    }
                    else if (bIsNumberResp)
                    {
                        if (cUsrPass == "OPPE" && lcVar.ToUpper().Equals("PR_NM_XX".ToUpper()))
                        {
                            // decnum sets the number of decimals. applyThreshold gives a colour
                            // code for the value and threshold, and the matching RTFTEXT from
                            // color_code becomes a \highlight prefix; finding one also sets bIsRtf
                            // so CleanUpText is skipped at the end.
                            int nSetting = int.Parse(oTempRs.Fields["decnum"].Value.ToString());
                            string cNumber = oTempRs.Fields["col1"].Value.ToString();
                            string cColoring = "";

                            string fCode = applyThreshold(cNumber, oTempRs.Fields["threshold"].Value.ToString());
                            ADODB.Recordset colorRS = new Recordset();
                            string queryText = "SELECT RTFTEXT from color_code WHERE CD = '" + fCode.Trim().Replace("'", "''") + "'";
                            colorRS.Open(queryText, loPubVar.oConn, CursorTypeEnum.adOpenStatic, LockTypeEnum.adLockReadOnly, 0);
                            string color_header = "";
                            string color_footer = "";
                            int color_threeSpace = 9;

                            if (!colorRS.EOF)
                            {
                                color_header = "\\highlight" + colorRS.Fields["RTFTEXT"].Value.ToString().Trim() + " ";
                                color_footer = "}{";
                                bIsRtf = true;
                            }

                            // A whole number is padded with decnum zeros; for example decnum 2
                            // turns "5" into "5.00".
                            if (cNumber.IndexOf(".") == -1)
                            {
                                if (nSetting > 0)
                                {
                                    cNumber = cNumber + ".";
                                    for (int nbIndx = 0; nbIndx < nSetting; nbIndx++)
                                        cNumber = cNumber + "0";

                                    cColoring = ChkOptions(cNumber, lcOptions, loPubVar, ReportType);
                                }
                                else
                                {
                                    cColoring = ChkOptions(cNumber, lcOptions, loPubVar, ReportType);
                                }
                            }
                            if ((cNumber.Length - (cNumber.IndexOf(".") + 1)) == nSetting)
                            {
                                cColoring = ChkOptions(cNumber, lcOptions, loPubVar, ReportType);
                            }
                            // Extra decimals are cut, not rounded: decnum 2 turns "3.14159" into
                            // "3.14". With decnum 0, "7.5" becomes "7.", and the trailing dot is
                            // then dropped to give "7".
                            if (cNumber.IndexOf(".") > -1 && (cNumber.Length - (cNumber.IndexOf(".") + 1)) > nSetting)
                            {
                                cColoring = ChkOptions(cNumber.Substring(0, (cNumber.IndexOf(".") + nSetting + 1)), lcOptions, loPubVar, ReportType);
                            }
                            if (nSetting == 0 && cColoring.EndsWith("."))
                            {
                                cColoring = cColoring.Substring(0, (cColoring.Length - 1));
                            }
                            // The formatted value is left-padded with spaces to width 9, so "3.14"
                            // gets five spaces.
                            for (int nbb = cColoring.Length; nbb < color_threeSpace; nbb++)
                            {
                                cColoring = " " + cColoring;
                            }
                            query_text.Append(color_header + cColoring + color_footer);
                        }
                        else
                        {
                            if (!query_text.ToString().Equals("") && cMultiLine.Equals("N"))
                                if (!loPubVar.PrintFacInGlobalMode || lcOptions.ToUpper().IndexOf("F:") != -1)
                                    query_text.Append(loPubVar.chr13.ToString());
                            // Other number names get a separator under the usual rules and an
                            // all-zero fraction removed before ChkOptions.
                            query_text.Append(ChkOptions(TrimZeroDecimals(oTempRs.Fields["col1"].Value.ToString()), lcOptions, loPubVar, ReportType));
                        }
                    }
                    else if (bIsOPPE_ThreshDesc)
                    {
                        // The threshold and item-type names print only for OPPE schedules; other
                        // schedules output nothing for these rows.
                        if (cUsrPass == "OPPE" && (lcVar.ToUpper().Equals("PR_TG1D_XX".ToUpper()) || lcVar.ToUpper().Equals("PR_TG2D_XX".ToUpper()) || lcVar.ToUpper().Equals("PR_TG3D_XX".ToUpper())))
                        {
                            string cThreshDesc = applyThresholdDescription(lcVar.ToUpper(), oTempRs.Fields["col1"].Value.ToString());
                            query_text.Append(cThreshDesc);
                        }
                    }
                    else if (bIsOPPE_ThreshRange)
                    {
                        if (cUsrPass == "OPPE" && (lcVar.ToUpper().Equals("PR_TG1T_XX".ToUpper()) || lcVar.ToUpper().Equals("PR_TG2T_XX".ToUpper()) || lcVar.ToUpper().Equals("PR_TG3T_XX".ToUpper())))
                        {
                            string cThreshRange = applyThresholdRange(lcVar.ToUpper(), oTempRs.Fields["col1"].Value.ToString());
                            query_text.Append(cThreshRange);
                        }
                    }
                    else if (bIsOPPE_ItemType_Umbrella)
                    {
                        if (cUsrPass == "OPPE" && (lcVar.ToUpper().Equals("PR_ITTY_XX".ToUpper())))
                        {
                            string cItemType = applyItemType(lcVar.ToUpper(), oTempRs.Fields["col1"].Value.ToString());
                            query_text.Append(cItemType);
                        }
                    }
                    else
                    {
                        // Default branch. Checklist-level names were already written at the
                        // checklist boundary, so rows add nothing for them here.
                        if (!query_text.ToString().Equals("") && cMultiLine.Equals("N") && !bChkLevel)
                            if (!loPubVar.PrintFacInGlobalMode || lcOptions.ToUpper().IndexOf("F:") != -1)
                                query_text.Append(loPubVar.chr13.ToString());
                        if (!bChkLevel && !bIsRtf)
                            query_text.Append(ChkOptions(oTempRs.Fields["col1"].Value.ToString().Trim(), lcOptions, loPubVar, ReportType));
                        else if (!bChkLevel && bIsRtf)
                        {
                            string addHighLightdCKs = ChkOptions(oTempRs.Fields["col1"].Value.ToString().Trim(), lcOptions, loPubVar, ReportType);

                            // A full RTF document is stripped of its outer header and footer by
                            // stripRTFHeaderFooter before its text is appended.
                            if (addHighLightdCKs.StartsWith("{\\rtf"))
                            {
                                addHighLightdCKs = stripRTFHeaderFooter(addHighLightdCKs);
                                // When a {\header group follows some body text, the text before
                                // the first header is kept in HolderStringHeaderTo. The header and
                                // footer groups are then scanned out by brace counting, and the
                                // remaining text is appended to the kept part.
                                if (addHighLightdCKs.IndexOf("{\\header") > 0)
                                {
                                    string HolderStringHeaderTo = addHighLightdCKs.Substring(0, addHighLightdCKs.IndexOf("{\\header"));

                                    while (addHighLightdCKs.IndexOf("{\\header") > -1)
                                    {
                                        addHighLightdCKs = addHighLightdCKs.Substring(addHighLightdCKs.IndexOf("{\\header") + 8, addHighLightdCKs.Length - (addHighLightdCKs.IndexOf("{\\header") + 8));
                                        int innerRTFSectionCounter = 1; //We have an RTF SECTION ({\header           - is the START, we look for the matching END byte for every '{' we find in the inner RTF
                                        while (innerRTFSectionCounter > 0)
                                        {
                                            int openIndxofAdd = addHighLightdCKs.IndexOf("{");
                                            int closeIndxofAdd = addHighLightdCKs.IndexOf("}");
                                            if (closeIndxofAdd < openIndxofAdd)
                                            {
                                                addHighLightdCKs = addHighLightdCKs.Substring(closeIndxofAdd + 1, addHighLightdCKs.Length - (closeIndxofAdd + 1));
                                                innerRTFSectionCounter--;
                                            }
                                            else
                                            {
                                                addHighLightdCKs = addHighLightdCKs.Substring(openIndxofAdd + 1, addHighLightdCKs.Length - (openIndxofAdd + 1));
                                                innerRTFSectionCounter++;
                                            }
                                        }
                                    }
                                    while (addHighLightdCKs.IndexOf("{\\footer") > -1)
                                    {
                                        addHighLightdCKs = addHighLightdCKs.Substring(addHighLightdCKs.IndexOf("{\\footer") + 8, addHighLightdCKs.Length - (addHighLightdCKs.IndexOf("{\\footer") + 8));
                                        int innerRTFSectionCounter = 1; //We have an RTF SECTION ({\header  - is the START, we look for the matching END byte for every '{' we find in the inner RTF
                                        while (innerRTFSectionCounter > 0)
                                        {
                                            int openIndxofAdd = addHighLightdCKs.IndexOf("{");
                                            int closeIndxofAdd = addHighLightdCKs.IndexOf("}");
                                            if (closeIndxofAdd < openIndxofAdd)
                                            {
                                                addHighLightdCKs = addHighLightdCKs.Substring(closeIndxofAdd + 1, addHighLightdCKs.Length - (closeIndxofAdd + 1));
                                                innerRTFSectionCounter--;
                                            }
                                            else
                                            {
                                                addHighLightdCKs = addHighLightdCKs.Substring(openIndxofAdd + 1, addHighLightdCKs.Length - (openIndxofAdd + 1));
                                                innerRTFSectionCounter++;
                                            }
                                        }
                                    }
                                    addHighLightdCKs = HolderStringHeaderTo + addHighLightdCKs;
                                }
                                query_text.Append(addHighLightdCKs);
                            }
                            else
                                query_text.Append(addHighLightdCKs);
                        }
                    }

                    // After each row the loop moves on and stops once the next row belongs to a
                    // different master.
                    oTempRs.MoveNext();
                    if (!oTempRs.EOF)
                    {
                        if (!loPubVar.oRS.Fields["LINK"].Value.ToString().Trim().Equals(oTempRs.Fields["masterlink"].Value.ToString().Trim()))
                        {
                            bReccn = false;
                        }
                    }
                    // Once nTopCnt rows have been written the loop ends; reports (not exports)
                    // also get a closing chr13.
                    if (nTopCnt > 0)
                    {
                        if (nTopCnt <= nProcRecs)
                        {
                            bReccn = false;
                            if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                            {
                                if (!oTempRs.EOF) query_text.Append(oTempRs.Fields["col1"].Value.ToString().Trim());
                                query_text.Append(loPubVar.chr13.ToString());
                            }
                        }
                    }
                }
                // Padding runs only when the loop ended at EOF with bReccn still set. It then adds
                // blank ChkOptions values up to nTopCnt; for example "LTM3:" with one row adds two
                // blanks, separated by quote-comma-quote for ExportTargetType "2" once output
                // exists.
                if (bReccn && nTopCnt > 0)
                {
                    if (nTopCnt > nProcRecs)
                    {
                        for (int nProcId = nProcRecs; nProcId < nTopCnt; nProcId++)
                        {
                            if (loPubVar.ExportTargetType.ToUpper().Equals("2".ToUpper()))
                            {
                                if (!query_text.ToString().Equals(""))
                                {
                                    query_text.Append('\u0022' + "," + '\u0022' + ChkOptions(" ", lcOptions, loPubVar, ReportType));
                                }
                            }
                            else
                            {
                                query_text.Append(ChkOptions(" ", lcOptions, loPubVar, ReportType));
                            }
                        }
                    }
                }
                // Reports end with chr10. Exports return the raw text, CKLSTNETLN keeps its
                // delimiter characters untouched, and everything else gets a second chr10 and
                // CleanUpText unless it is RTF.
                if (!ReportType.ToUpper().Equals("exports".ToUpper()))
                {
                    query_text.Append(loPubVar.chr10.ToString());
                }
                if (ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                {
                    cResult = query_text.ToString();
                }
                else if (lcVar.ToUpper().Equals("CKLSTNETLN".ToUpper()))
                {
                    cResult = query_text.ToString();
                }
                else
                {
                    query_text.Append(loPubVar.chr10.ToString());
                    cResult = query_text.ToString();
                    if (!bIsRtf)
                        cResult = CleanUpText(cResult, loPubVar);
                }
                return cResult;
            }
            catch (Exception ex)
            {
                // Any failure while reading or formatting rows becomes an error string naming the
                // variable.
                return "Error in Var:" + loPubVar.varList[lnVar][0] + " - " + ex.Message;
            }
        }

        /// <summary>
        /// Replaces every token for one (item, column) pair. The full form is
        /// "#&lt;prefix&gt;&lt;kind&gt;_XX:'&lt;code&gt;':Y&lt;item&gt;,&lt;col&gt;#" and the short
        /// form leaves out ",&lt;col&gt;"; for example cRespIs "Ck_", code "ABC", item 3, column 2
        /// matches "#Ck_dt_XX:'ABC':Y3,2#". The short form carries no column, so the first column
        /// replaced for an item fills it.
        /// </summary>
        private static string ReplaceLetterTokens(string cLetter, string cRespIs, string answer, string cItemOrder, string cColOrder,
            string cCcCallVals, string cDtCallVals, string cTrfaCallVals, string cNtCallVals, string cNmCallVals, string cTxCallVals,
            string cImgCallVals, PublicVars loPubVar)
        {
            string cFull = "_XX:'" + answer + "':Y" + cItemOrder + "," + cColOrder + "#";
            string cShort = "_XX:'" + answer + "':Y" + cItemOrder + "#";

            // Comment tokens are not replaced for the SA_ and SV_ prefixes.
            if (cRespIs.ToUpper() != "SA_" && cRespIs.ToUpper() != "SV_")
            {
                // String.Replace is case-sensitive, so each accepted spelling of a kind is
                // replaced separately.
                cLetter = cLetter.Replace("#" + cRespIs + "cmt" + cFull, cCcCallVals);
                cLetter = cLetter.Replace("#" + cRespIs + "cmt" + cShort, cCcCallVals);
                cLetter = cLetter.Replace("#" + cRespIs + "Cmt" + cFull, cCcCallVals);
                cLetter = cLetter.Replace("#" + cRespIs + "Cmt" + cShort, cCcCallVals);
            }

            cLetter = cLetter.Replace("#" + cRespIs + "dt" + cFull, cDtCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "dt" + cShort, cDtCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "Dt" + cFull, cDtCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "Dt" + cShort, cDtCallVals);

            cLetter = cLetter.Replace("#" + cRespIs + "trFa" + cFull, cTrfaCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "trFa" + cShort, cTrfaCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "TrFa" + cFull, cTrfaCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "TrFa" + cShort, cTrfaCallVals);

            cLetter = cLetter.Replace("#" + cRespIs + "nt" + cFull, cNtCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "nt" + cShort, cNtCallVals);
            // Notes also accept an upper-cased prefix; images accept only the upper-cased prefix
            // with "IMG".
            cLetter = cLetter.Replace("#" + cRespIs.ToUpper() + "nt" + cFull, cNtCallVals);
            cLetter = cLetter.Replace("#" + cRespIs.ToUpper() + "nt" + cShort, cNtCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "Nt" + cFull, cNtCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "Nt" + cShort, cNtCallVals);

            cLetter = cLetter.Replace("#" + cRespIs + "nm" + cFull, cNmCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "nm" + cShort, cNmCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "Nm" + cFull, cNmCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "Nm" + cShort, cNmCallVals);

            cLetter = cLetter.Replace("#" + cRespIs + "Tx" + cFull, cTxCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "Tx" + cShort, cTxCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "tx" + cFull, cTxCallVals);
            cLetter = cLetter.Replace("#" + cRespIs + "tx" + cShort, cTxCallVals);

            cLetter = cLetter.Replace("#" + cRespIs.ToUpper() + "IMG" + cFull, cImgCallVals);
            cLetter = cLetter.Replace("#" + cRespIs.ToUpper() + "IMG" + cShort, cImgCallVals);

            // Tokens ending in ":c<n>" are passed through convertCode. The first match supplies n,
            // and each kind carrying that same n is then replaced. convertCode takes ccsetting by
            // ref, so a change it makes carries into the patterns of the later kinds.
            string cKey = "_XX:'" + answer + "':Y" + cItemOrder + "," + cColOrder;
            // The inline (?i) comes after "#", so everything after it, including the prefix, code
            // and kind, matches without regard to case.
            var rxCollection = new System.Text.RegularExpressions.Regex("#(?i)" + cRespIs + "(cmt|dt|nm|nt|img|trfa)" + cKey + ":c(?<ccd>[0-9]+)#");
            var rxMatch = rxCollection.Match(cLetter);
            if (rxMatch.Success)
            {
                int ccsetting = Convert.ToInt32(rxMatch.Groups["ccd"].ToString().Trim());
                string[] tokens = new string[] { "cmt", "dt", "trfa", "nt", "nm", "tx", "img" };
                string[] values = new string[] { cCcCallVals, cDtCallVals, cTrfaCallVals, cNtCallVals, cNmCallVals, cTxCallVals, cImgCallVals };
                for (int nToken = 0; nToken < tokens.Length; nToken++)
                {
                    rxCollection = new System.Text.RegularExpressions.Regex("#(?i)" + cRespIs + tokens[nToken] + cKey + ":c" + ccsetting + "#");
                    if (rxCollection.IsMatch(cLetter))
                    {
                        string convertedText = convertCode(values[nToken], ref ccsetting, loPubVar);
                        cLetter = rxCollection.Replace(cLetter, convertedText);
                    }
                }
            }
            return cLetter;
        }

        /// <summary>
        /// Removes the fraction only when every digit after the point is "0": "12.000" and "12."
        /// become "12", "12.50" stays as it is, and text without a point, including an empty
        /// string, is returned unchanged.
        /// </summary>
        private static string TrimZeroDecimals(string cNumber)
        {
            bool bHasDecimals = false;
            if (cNumber.IndexOf(".") > -1)
            {
                for (int nPos = (cNumber.IndexOf(".") + 1); nPos < cNumber.Length; nPos++)
                {
                    if (!cNumber.Substring(nPos, 1).Equals("0")) bHasDecimals = true;
                }
                if (!bHasDecimals) cNumber = cNumber.Substring(0, cNumber.IndexOf("."));
            }
            return cNumber;
        }

    }
}
