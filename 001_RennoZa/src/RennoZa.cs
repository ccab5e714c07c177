/*
 * Turns a merge variable name into the text that is placed in a merged letter, list, label, form
 * or export. mergeVarData finds the variable in loPubVar.varList and checks field rights. It then
 * parses the options that follow the first colon and either hands the work to a dedicated
 * processor, reads one value from the master recordset, or loops over the rows of a per-variable
 * recordset from oMergeData. Results pass through ChkOptions, text cleanup, mergeImages and, for
 * OFORMS output, HTML cleanup, and are then wrapped in the entry's columns 12 and 14. Totals for
 * "++" numeric variables build up in loPubVar.groupSum1 to groupSum3 on normal calls, and a later
 * call with sumRow set reads each total back and resets it. The RTF helpers remove headers,
 * footers and nested groups from RTF field content before it is merged.
 */
using System;
using System.Text;
using System.Data.Odbc;
using ADODB;
using System.Text.RegularExpressions;

namespace RennoZa
{
    public partial class GenFunc
    {
        /// <summary>
        /// Returns the merged text for one variable. The only other method here that calls it is
        /// the short overload below. sumRow, whichGroup and varCnt only matter for "++" subtotals,
        /// whose dictionary key is the variable text plus "-" plus varCnt (for example "AMT-2").
        /// The method writes to shared state in loPubVar (ReVar.ReportType, ignoreGrouping, the
        /// group sums), so the order of calls affects later results.
        /// </summary>
        public static string mergeVarData(String lcVar, PublicVars loPubVar, String VerTableLink, String VerSetTable, String OtherData, String lcLetRefNo, String ReportType, String FacilityRights, Boolean sumRow, int whichGroup, int varCnt)
        {
            string MaskText;
            int x;
            string MaskData = "";
            string lcMaskPrefix = "";
            string lcToPrint = "";
            int lnToPrint = 0;
            int loop;
            string lcFilter = "";
            // -1 means no ":R" option was given. flgSingleRow becomes true only when the number
            // after ":R" parses.
            int SingleRow = -1;
            bool flgSingleRow = false;
            bool isRtfRow = false;

            StringBuilder print_row = new StringBuilder();
            print_row.EnsureCapacity(4000);

            // Set before any ReVar.getValue call further down, so value lookups see the current
            // report type.
            loPubVar.ReVar.ReportType = ReportType;

            // AFind searches column 10 of varList for the name. 999999 is the value this code
            // treats as "not found".
            int rec_cnt = AFind(loPubVar.varList, lcVar, 10);

            if (rec_cnt == 999999)
            {
                return "Error: " + lcVar;
            }
            else
            {
                // An entry whose column 0 already holds an "Error: " message is returned as that
                // message, wrapped in columns 12 and 14. The length check keeps Substring(0, 7)
                // from throwing on short values.
                if (loPubVar.varList[rec_cnt][0].Length >= 7 && loPubVar.varList[rec_cnt][0].Substring(0, 7).Equals("Error: "))
                {
                    return loPubVar.varList[rec_cnt][12] + loPubVar.varList[rec_cnt][0] + loPubVar.varList[rec_cnt][14];
                }

                // If the rights check fails, the value is hidden behind asterisks. When column 3
                // is between 1 and 5, that many stars are used; otherwise six are used. For
                // example, "3" gives "***" and "0" or "8" gives "******". Convert.ToInt32 throws
                // if column 3 is not numeric.
                if (checkFieldTableRights(loPubVar, loPubVar.varList[rec_cnt]) == false)
                {
                    MaskText = "******";
                    int mask = Convert.ToInt32(loPubVar.varList[rec_cnt][3]);
                    if (mask > 0 && mask < 6)
                    {
                        MaskText = "";
                        for (x = 0; x < mask; x++)
                        {
                            MaskText = MaskText + "*";
                        }
                    }
                    return MaskText;
                }

            }
            // From here on, lcVar is column 13 of the entry (variable plus options), not the name
            // the caller passed in. Because ignoreGrouping sits on the shared loPubVar, every call
            // sets it again.
            lcVar = loPubVar.varList[rec_cnt][13];
            if (lcVar.IndexOf(":*") > -1)
                loPubVar.ignoreGrouping = true;
            else
                loPubVar.ignoreGrouping = false;

            // Splits at the first colon. For example, "AMT:LTM3" becomes lcVar "AMT" and
            // lcMaskPrefix "LTM3: ". The added ": " makes sure every option ends with a colon,
            // which the LTM parsing below depends on.
            if (lcVar.IndexOf(":") > -1)
            {
                lcMaskPrefix = lcVar.Substring(lcVar.IndexOf(":") + 1); //'get options
                lcVar = lcVar.Substring(0, lcVar.IndexOf(":")); //'strip option out of variable
                lcMaskPrefix = lcMaskPrefix + ": ";
            }

            // In RS_LET reports where lcLetRefNo is "Compute", the reference number comes from the
            // oPostMasterRS row whose Dr_ID matches the current PMLook field of oRS. The Find call
            // searches forward from the first record. In all other cases the passed lcLetRefNo is
            // used as is.
            if (lcVar.Trim().ToUpper().Equals("Postmaster".ToUpper()))
            {
                string joAfterDr = "";
                if (ReportType.ToUpper().Equals("RS_LET".ToUpper()) && lcLetRefNo.Equals("Compute"))
                {
                    ((ADODB._Recordset)loPubVar.oPostMasterRS).Find("Dr_ID = '" + ((ADODB._Recordset)loPubVar.oRS).Fields["PMLook"].Value.ToString() + "'", 0, ADODB.SearchDirectionEnum.adSearchForward, ADODB.BookmarkEnum.adBookmarkFirst);
                    joAfterDr = ((ADODB._Recordset)loPubVar.oPostMasterRS).Fields["letrefno"].Value.ToString();
                }
                else
                {
                    joAfterDr = lcLetRefNo;
                }
                return loPubVar.varList[rec_cnt][12] + joAfterDr + loPubVar.varList[rec_cnt][14];
            }
            else
            {
                // On a sum row, a numeric ("N" in column 4) "++" variable returns its stored total
                // for the requested group, preceded by the RTF bold control word, and that total
                // is set back to 0 so the next group starts from zero. If the key is missing, the
                // flow falls through to normal processing. Every other sum-row call returns an
                // empty string.
                if (sumRow == true && lcMaskPrefix.IndexOf("++") > -1 && loPubVar.varList[rec_cnt][4] == "N")
                {
                    if (whichGroup == 1 && loPubVar.groupSum1.ContainsKey(lcVar+"-"+varCnt))
                    {
                        string gs = loPubVar.groupSum1[lcVar+"-"+varCnt].ToString();
                        loPubVar.groupSum1[lcVar + "-" + varCnt] = 0;
                        return @"\b " + gs;
                    }
                    else if (whichGroup == 2 && loPubVar.groupSum2.ContainsKey(lcVar+"-"+varCnt))
                    {
                        string gs = loPubVar.groupSum2[lcVar + "-" + varCnt].ToString();
                        loPubVar.groupSum2[lcVar + "-" + varCnt] = 0;
                        return @"\b " + gs;
                    }
                    else if (whichGroup == 3 && loPubVar.groupSum3.ContainsKey(lcVar+"-"+varCnt))
                    {
                        string gs = loPubVar.groupSum3[lcVar + "-" + varCnt].ToString();
                        loPubVar.groupSum3[lcVar + "-" + varCnt] = 0;
                        return @"\b " + gs;
                    }
                }
                else if (sumRow == true)
                {
                    return "";
                }

                // Variables with their own processors return here. OFORMS output gets HTML cleanup
                // without columns 12 and 14. Other output gets mergeImages plus the wrapping.
                if (IsChecklistVariable(lcVar))
                {
                    if (loPubVar.cType.Trim().ToUpper().Equals("OFORMS".ToUpper()))
                        return CleanUpHTMLText(ProcessCheckListVariable(loPubVar, rec_cnt, lcVar, lcMaskPrefix, OtherData, ReportType, FacilityRights, ""), loPubVar);
                    else
                        return loPubVar.varList[rec_cnt][12] + mergeImages(ProcessCheckListVariable(loPubVar, rec_cnt, lcVar, lcMaskPrefix, OtherData, ReportType, FacilityRights, ""), lcMaskPrefix, ref loPubVar) + loPubVar.varList[rec_cnt][14];
                }
                else if (lcVar.ToUpper().Equals("PR_LINE".ToUpper()))
                {
                    if (loPubVar.cType.Trim().ToUpper().Equals("OFORMS".ToUpper()))
                        return CleanUpHTMLText(ProcessPeerVariable(loPubVar, rec_cnt, lcVar, lcMaskPrefix, OtherData, ReportType, FacilityRights), loPubVar);
                    else
                        return loPubVar.varList[rec_cnt][12] + mergeImages(ProcessPeerVariable(loPubVar, rec_cnt, lcVar, lcMaskPrefix, OtherData, ReportType, FacilityRights), lcMaskPrefix, ref loPubVar) + loPubVar.varList[rec_cnt][14];
                }
                else if (lcVar.ToUpper().Equals("ORG/SAPHFX".ToUpper()) ||
                         lcVar.ToUpper().Equals("ORG/SADRF".ToUpper()) ||
                         lcVar.ToUpper().Equals("ORG/SNETNM".ToUpper()) ||
                         lcVar.ToUpper().Equals("ORG/SADPH1".ToUpper()) ||
                         lcVar.ToUpper().Equals("ORG/SADFAX".ToUpper()) ||
                         lcVar.ToUpper().Equals("ORG/SADHRS".ToUpper()))
                {
                    // These ORG variables are wrapped but, unlike the checklist and PR_LINE
                    // branches, do not go through mergeImages.
                    return loPubVar.varList[rec_cnt][12] + ProcessOrgVariable(loPubVar, rec_cnt, lcVar, lcMaskPrefix, OtherData, ReportType) + loPubVar.varList[rec_cnt][14];
                }
                else if (lcVar.ToUpper().Equals("PM_INDALL".ToUpper()) ||
                         lcVar.ToUpper().Equals("PM_INDMET".ToUpper()) ||
                         lcVar.ToUpper().Equals("PM_INDNOT".ToUpper()) ||
                         lcVar.ToUpper().Equals("PM_ALLINFO".ToUpper()) ||
                         lcVar.ToUpper().Equals("PM_ANSWER".ToUpper()) ||
                         lcVar.ToUpper().Equals("PM_INDICAT".ToUpper()))
                {
                    return loPubVar.varList[rec_cnt][12] + ProcessPMVariable(loPubVar, rec_cnt, lcVar, lcMaskPrefix, OtherData, ReportType, FacilityRights) + loPubVar.varList[rec_cnt][14];
                }
                else if (loPubVar.ignoreGrouping)
                {
                    // A ":*" option sends the variable to getDataIgnored, so none of the option,
                    // recordset or subtotal handling below applies to it.
                    return loPubVar.varList[rec_cnt][12] + mergeImages(getDataIgnored(loPubVar, rec_cnt, lcVar, lcMaskPrefix, OtherData, ReportType), lcMaskPrefix, ref loPubVar);
                }

                if (lcMaskPrefix.Length > 0)
                {
                    // Replaces each RTF "\rquote " (eight characters including the trailing space)
                    // with a plain apostrophe, matching case-insensitively, until none remain. For
                    // example, "x\rquote y" becomes "x'y". The \lquote loop below works the same
                    // way.
                    for (; lcMaskPrefix.ToLower().IndexOf("\\rquote ") > -1; )
                    {
                        lcMaskPrefix = lcMaskPrefix.Substring(0, lcMaskPrefix.ToLower().IndexOf("\\rquote ")) + "'" + lcMaskPrefix.Substring(lcMaskPrefix.ToLower().IndexOf("\\rquote ") + 8);
                        //'Trick the options masker into keeping the quote
                    }
                    for (; lcMaskPrefix.ToLower().IndexOf("\\lquote ") > -1; )
                    {
                        lcMaskPrefix = lcMaskPrefix.Substring(0, lcMaskPrefix.ToLower().IndexOf("\\lquote ")) + "'" + lcMaskPrefix.Substring(lcMaskPrefix.ToLower().IndexOf("\\lquote ") + 8);
                        //'Trick the options masker into keeping the quote
                    }

                    lcFilter = GetOptionsFilter(lcVar, lcMaskPrefix, loPubVar.varList[rec_cnt][1], VerSetTable, ReportType);

                    // The temporary leading colon lets the searches for ":LTM" and ":R" also match
                    // the first option. It is removed again at the end of this block.
                    lcMaskPrefix = ":" + lcMaskPrefix;

                    // LTM count is the text between ":LTM" and the next colon, and "0" is treated
                    // as 1. For example, ":LTM3:" gives lnToPrint 3. int.Parse throws if the text
                    // is not a number.
                    if (lcMaskPrefix.IndexOf(":LTM") > -1)
                    {
                        lcToPrint = lcMaskPrefix.Substring(lcMaskPrefix.IndexOf(":LTM") + 4);
                        lcToPrint = lcToPrint.Substring(0, lcToPrint.IndexOf(":"));
                        if (lcToPrint.Equals("0"))
                        {
                            lcToPrint = "1";
                        }
                        lnToPrint = int.Parse(lcToPrint);
                    }

                    if (!IsHardCodedVariable(lcVar))
                    {
                        // ":R" needs at least one character after it. That text is cut at the next
                        // colon and parsed. For example, ":X:R2: " yields "2", so SingleRow is 2.
                        // A value that does not parse is silently ignored and all rows are
                        // printed. Any option that starts with R matches this search.
                        if (lcMaskPrefix.IndexOf(":R") > -1 && lcMaskPrefix.IndexOf(":R") < lcMaskPrefix.Length - 2)
                        {
                            string rw = lcMaskPrefix.Substring(lcMaskPrefix.IndexOf(":R") + 2).Trim();
                            //'could have this option in middle of masking, we must take care
                            if (rw.IndexOf(':') > -1)
                            {
                                rw = rw.Substring(0, rw.IndexOf(':'));
                            }
                            try
                            {
                                SingleRow = Int32.Parse(rw);
                                flgSingleRow = true;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    // Removes the colon added above, so later ChkOptions and mergeImages calls get
                    // the options without it.
                    lcMaskPrefix = lcMaskPrefix.Substring(1, lcMaskPrefix.Length - 1);
                }

                string optStr = "";
                // Starts with one parameter row of six empty strings. Slots 0 to 4 hold up to five
                // parameter expressions, and slot 5 receives the per-row value read from a
                // recordset.
                string[][] stored_array = new string[1][];
                for (x = 0; x < 1; x++)
                    stored_array[x] = new string[6] {"", "", "", "", "", ""};
   
                bool IsStoredProc = false;
                // Column 2 may hold a stored-procedure definition of the form name(params). The
                // +13 skips the 12-character marker plus one more character. Case is kept as is
                // for the procedure name and parameters.
                if(loPubVar.varList[rec_cnt][2].ToUpper().IndexOf("STORED_PROC:") > -1)
                {
                    IsStoredProc = true; //'don't alter case as server SQL may be sensitive to case
                    optStr = loPubVar.varList[rec_cnt][2].Substring(loPubVar.varList[rec_cnt][2].ToUpper().IndexOf("STORED_PROC:") + 13);
                    string passed = optStr; //'store value off for second parsing
                    optStr = optStr.Substring(0, optStr.IndexOf("(")).Trim(); //'strip down to name of searched program
                    passed = passed.Substring(passed.IndexOf("(")+1);                     //'store value off for array passing

                    // Splits the text after "(" at commas. The last parameter ends at ")". For
                    // example, "a, b)" fills slots 0 and 1 with "a" and "b". If there are more
                    // than five parameters, the while loop runs again, sees slot 0 of the last row
                    // filled, and calls ASize before filling the next row.
                    while (passed.Length > 0 && passed.IndexOf(")") > -1)
                    {
                        if (stored_array[stored_array.Length - 1][0].Length > 0)  //'only true for the first parameter
                        {
                            stored_array = ASize(stored_array); //'else do nothing
                        }
                        for (int stored_array_cnt = 0; stored_array_cnt < 5; stored_array_cnt++)  //'Maximum 5 params for stored procedures
                        {
                            //'Search for Parameter endings- i.e. Comma or closing parenthese
                            if (passed.IndexOf(",") < 0) //'Nothing found in segment, is last one
                            {
                                stored_array[stored_array.Length-1][stored_array_cnt] = passed.Substring(0, passed.IndexOf(")")).Trim();
                                passed = "";
                                stored_array_cnt = 5;
                            }
                            else
                            {
                                stored_array[stored_array.Length-1][stored_array_cnt] = passed.Substring(0, passed.IndexOf(",")).Trim();
                                passed = passed.Substring(passed.IndexOf(",") + 1);
                            }
                        }
                    }
                }
                // Variables whose table (column 1) is the master table take one value from the
                // current oRS row. For example, with rec_cnt 7 the plain field is "c7", and
                // stored-procedure rows 0 and 1 read "p70" and "p71".
                if(loPubVar.varList[rec_cnt][1].ToUpper().Equals(loPubVar.cMaster.ToUpper()))
                {
                    if(IsStoredProc)
                    {
                        string fname = "p" + Convert.ToString(rec_cnt);
                        for (x = 0; x < stored_array.Length; x++)
                        {
                            stored_array[x][5] = ((ADODB._Recordset)loPubVar.oRS).Fields[fname + Convert.ToString(x).Trim()].Value.ToString().Trim();
                        }
                        // ExecStored runs the named procedure with the parameter rows, and its
                        // result is formatted by the options.
                        print_row.Append(ChkOptions(ExecStored(optStr, stored_array, loPubVar), lcMaskPrefix, loPubVar, ReportType));
                    }
                    else if (IsHardCodedVariable(lcVar))
                    {
                        // Hard-coded variables get their value from ReVar.getValue using the raw
                        // field. In exports only, SSN variables are also passed through
                        // ChkOptions.
                        if(ReportType.ToUpper().Equals("EXPORTS".ToUpper()))                     
                        {                  
                            if(IsSSN(lcVar))
                            {
                                string val = loPubVar.ReVar.getValue(lcVar, loPubVar, ((ADODB._Recordset)loPubVar.oRS).Fields["c" + Convert.ToString(rec_cnt).Trim()].Value.ToString().Trim(), FacilityRights, lcMaskPrefix);
                                print_row.Append(ChkOptions(val.Trim(),lcMaskPrefix,loPubVar,ReportType));
                            }
                            else
                            {
                                print_row.Append(loPubVar.ReVar.getValue(lcVar, loPubVar, ((ADODB._Recordset)loPubVar.oRS).Fields["c" + Convert.ToString(rec_cnt).Trim()].Value.ToString().Trim(), FacilityRights, lcMaskPrefix));
                            }
                        }
                        else
                        {
                            print_row.Append(loPubVar.ReVar.getValue(lcVar, loPubVar, ((ADODB._Recordset)loPubVar.oRS).Fields["c" + Convert.ToString(rec_cnt).Trim()].Value.ToString().Trim(), FacilityRights, lcMaskPrefix));
                        }
                    }
                    else
                    {
                        // A plain field value is trimmed and formatted. If the result is a whole
                        // RTF document, it is cut down so it can be placed inside the surrounding
                        // document.
                        string text = ChkOptions(((ADODB._Recordset)loPubVar.oRS).Fields["c" + Convert.ToString(rec_cnt).Trim()].Value.ToString().Trim(), lcMaskPrefix, loPubVar, ReportType);
                        // Besides removing the header and footer, the "\row ", "\cell " and
                        // four-digit "\cellx" control words are removed, so table rows run
                        // together as text. For example, "\cellx1440" is removed, but a
                        // three-digit "\cellx720" does not match the pattern and stays.
                        if (text.StartsWith("{\\rtf"))
                        {
                            isRtfRow = true;
                            text = stripRTFHeaderFooter(text);
                            text = text.Replace("\\row ", "");
                            text = text.Replace("\\cell ", "");
                            Regex cellWidth = new Regex(@"\\cellx[0-9]{4}");
                            text = cellWidth.Replace(text, "");
                            string beforeHeader = "";
                            // When a header group is not at position 0, the text before the first
                            // one is kept. Each loop moves past the eight-character "{\header" or
                            // "{\footer" opener and lets skipRtfGroup drop the rest of that group,
                            // keeping only what follows it.
                            if (text.IndexOf("{\\header") > 0)
                            {
                                beforeHeader = text.Substring(0, text.IndexOf("{\\header"));
                                while (text.IndexOf("{\\header") > -1)
                                {
                                    text = skipRtfGroup(text.Substring(text.IndexOf("{\\header") + 8));
                                }
                            }
                            while (text.IndexOf("{\\footer") > -1)
                            {
                                text = skipRtfGroup(text.Substring(text.IndexOf("{\\footer") + 8));
                            }
                            text = beforeHeader + text;
                        }
                        print_row.Append(text);
                    }

                    // A master value is a single item, so LTM adds lnToPrint - 1 empty padding
                    // entries to fill the requested slots. For example, LTM3 adds two. Export type
                    // "2" puts the delimiter before each padding entry, while non-exports of type
                    // "2" put quote-comma-quote before it. Non-exports format a space instead of
                    // an empty string.
                    if (lnToPrint > 0)
                    {
                        for (loop = 1; loop < lnToPrint; loop++)
                        {
                            if (ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                            {
                                //'if Tagged ascii target type, printout include segment numbers
                                if (loPubVar.ExportTargetType.ToUpper().Equals("2".ToUpper()))
                                {
                                    print_row.Append(loPubVar.delimiter + ChkOptions("", lcMaskPrefix, loPubVar, ReportType));
                                }
                                else
                                {
                                    print_row.Append(ChkOptions("", lcMaskPrefix, loPubVar, ReportType));
                                }
                            }
                            else
                            {
                                if (loPubVar.ExportTargetType.ToUpper().Equals("2".ToUpper()))
                                {
                                    print_row.Append('\"' + "," + '\"' + ChkOptions(" ", lcMaskPrefix, loPubVar, ReportType));
                                }
                                else
                                {
                                    print_row.Append(ChkOptions(" ", lcMaskPrefix, loPubVar, ReportType));
                                }
                            }
                        }
                    }

                    MaskData = print_row.ToString();

                    // Plain-text cleanup applies only to list, letter and label reports, only to
                    // non-RTF values, and not to the listed variables. Any uppercase M in the
                    // options also skips it, so an option such as "LTM3" does too.
                    if (!isRtfRow &&
                        (ReportType.ToUpper().Equals("RS_LIST".ToUpper()) || ReportType.ToUpper().Equals("RS_LET".ToUpper()) || ReportType.ToUpper().Equals("RS_LAB".ToUpper()))                  
                        )
                    {                        
                        if(!lcVar.ToUpper().Equals("MEETRPTTBL".ToUpper()) && 
                            !lcVar.ToUpper().Equals("MEETRPT".ToUpper()) &&
                            !lcVar.ToUpper().Equals("MEETTBLGRP".ToUpper()) && 
                            !lcVar.ToUpper().Equals("MEETRPTGRP".ToUpper()) && 
                            !lcVar.ToUpper().Equals("ADMITHIST".ToUpper()) &&
                            !lcVar.ToUpper().Equals("ORG/SAPHFX".ToUpper()) &&
                            !lcVar.ToUpper().Equals("ORG/SADRF".ToUpper()) &&
                            !lcVar.ToUpper().Equals("ORG/SNETNM".ToUpper()) &&
                            !lcVar.ToUpper().Equals("ORG/SADPH1".ToUpper()) &&
                            !lcVar.ToUpper().Equals("ORG/SADFAX".ToUpper()) &&
                            !lcVar.ToUpper().Equals("ORG/SADHRS".ToUpper()) &&
                            !lcVar.ToUpper().Equals("BOOKSSTMT".ToUpper()) &&
                            !lcVar.ToUpper().Equals("CLS DOCMRG".ToUpper()) &&
                            !lcVar.ToUpper().Equals("CLS DOCLNK".ToUpper()) &&
                            !lcVar.ToUpper().Equals("OUTBNDSTAT".ToUpper()) &&
                            !lcVar.ToUpper().Equals("OUTTELSUM".ToUpper()) &&
                            !lcVar.ToUpper().Equals("BOOKSPTACT".ToUpper()) &&
                            !lcVar.ToUpper().Equals("EXACTMAT-1".ToUpper()) &&
                            lcMaskPrefix.IndexOf("M") <= -1 )
                        {
                            MaskData = CleanUpText(MaskData, loPubVar);
                        }
                    }

                    MaskData = mergeImages(MaskData, lcMaskPrefix, ref loPubVar);

                    // A trailing "\par" gets a space added so that the RTF control word ends
                    // before the column 14 suffix is attached.
                    if (MaskData.Length >= 4 && (MaskData.Substring(MaskData.Length - 4)).Equals("\\par"))
                    {
                        MaskData = MaskData + " ";
                    }
                    // OFORMS output is run through HTML cleanup unless IgnoreCheckHTML is set.
                    if (loPubVar.cType.Trim().ToUpper().Equals("OFORMS".ToUpper()) && loPubVar.IgnoreCheckHTML == false)
                    {
                        MaskData = CleanUpHTMLText(MaskData, loPubVar);
                        //fix for restoring embedded characters
                    }

                    // While Group_Subtotal is 1, the formatted value of a numeric "++" variable is
                    // added to all three group totals under the same key. Spaces and "$" are
                    // removed first, and text that does not parse adds 0. For example, "$ 12.50"
                    // adds 12.5. The sum-row branch near the top reads and resets these totals.
                    if (loPubVar.Group_Subtotal == 1 && lcMaskPrefix.IndexOf("++") >= 0 && loPubVar.varList[rec_cnt][4] == "N")
                    {
                        float val_num = 0;
                        string val_num_repl = MaskData.Replace(" ", "").Replace("$", "");
                        float.TryParse(val_num_repl, out val_num);
                        if (loPubVar.groupSum1.ContainsKey(lcVar + "-" + varCnt))
                            loPubVar.groupSum1[lcVar + "-" + varCnt] = loPubVar.groupSum1[lcVar + "-" + varCnt] + val_num;
                        else
                            loPubVar.groupSum1.Add(lcVar + "-" + varCnt, val_num);
                        if (loPubVar.groupSum2.ContainsKey(lcVar + "-" + varCnt))
                            loPubVar.groupSum2[lcVar + "-" + varCnt] = loPubVar.groupSum2[lcVar + "-" + varCnt] + val_num;
                        else
                            loPubVar.groupSum2.Add(lcVar + "-" + varCnt, val_num);
                        if (loPubVar.groupSum3.ContainsKey(lcVar + "-" + varCnt))
                            loPubVar.groupSum3[lcVar + "-" + varCnt] = loPubVar.groupSum3[lcVar + "-" + varCnt] + val_num;
                        else
                            loPubVar.groupSum3.Add(lcVar + "-" + varCnt, val_num);
                    }

                    return loPubVar.varList[rec_cnt][12]+ MaskData + loPubVar.varList[rec_cnt][14];
                }

                // Non-master variables take their rows from the recordset that oMergeData returns
                // for the index in column 9.
                Recordset loopRS = loPubVar.oMergeData.GetRS(Int32.Parse(loPubVar.varList[rec_cnt][9]));

                // An empty result in an export with LTM above 1 returns only padding, without
                // columns 12 and 14. For type "2" with LTM3, the result is the literal ",","" — a
                // quote and comma, then one empty quoted pair with a comma, then a closing quote.
                // Other types get lnToPrint copies of the formatted empty string.
                if ((loopRS.RecordCount == 0 || (loopRS.EOF && loopRS.BOF)) && (ReportType.ToUpper().Equals("EXPORTS".ToUpper()) && lnToPrint > 1) )
                {
                    string add_pipe = "";
                    if (loPubVar.ExportTargetType.ToUpper().Equals("2".ToUpper()))
                    {
                        char x22 = '\"';
                        add_pipe += x22 + ",";
                        for (int count = 1; count < lnToPrint - 1; count++)
                        {
                            if (loPubVar.ExportTargetType.ToUpper().Equals("2".ToUpper()))
                            {
                                add_pipe += x22.ToString() + x22 + ",";
                            }
                            else
                            {
                                print_row.Append(ChkOptions("", lcMaskPrefix, loPubVar, ReportType));
                            }
                        }
                        add_pipe += x22;
                    }
                    else
                    {
                        for (int count = 1; count <= lnToPrint; count++)
                        {
                            add_pipe += ChkOptions("", lcMaskPrefix, loPubVar, ReportType);
                        }
                    }
                    return add_pipe;
                }
                // Any other empty recordset yields either just the wrapping columns (type "2") or
                // the formatted empty string with no wrapping.
                if (loopRS.RecordCount == 0 || (loopRS.EOF && loopRS.BOF))
                {
                    if (loPubVar.ExportTargetType.ToUpper().Equals("2".ToUpper()))
                    {
                        return loPubVar.varList[rec_cnt][12] + loPubVar.varList[rec_cnt][14];
                    }
                    return ChkOptions("", lcMaskPrefix, loPubVar, ReportType);
                }
                else
                {
                    int loopLength = 0;

                    // loopLength counts the rows that pass the filters and drives the separators,
                    // the ":R" row choice and the LTM limit.
                    loopRS.MoveFirst();
                    bool shouldLoop = true;
                    while (!loopRS.EOF && shouldLoop)
                    {
                        // When a VerSetTable is given and this variable belongs to that table,
                        // rows whose Link_Sub differs from VerTableLink are skipped without being
                        // counted. Both values go through Int32.Parse, which throws on non-numeric
                        // text.
                        if (VerSetTable.Length > 0 && loPubVar.varList[rec_cnt][1].ToUpper().Equals(VerSetTable.ToUpper()) && (Int32.Parse(loopRS.Fields["Link_Sub"].Value.ToString()) != Int32.Parse(VerTableLink)))
                        {
                            loopRS.MoveNext();
                            continue;
                        }
                        else
                        {
                            // Between counted rows, non-export output adds loPubVar.chr13, but
                            // only once something has already been printed. VerLetsLft rows with a
                            // blank col1 are skipped here before being counted, so they add
                            // neither a separator nor a slot.
                            if (loopLength > 0 && flgSingleRow == false)
                            {
                                if (!ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                                {
                                    //We do not want to output a new line character if the question data is null
                                    if (lcVar.ToUpper().Equals("VerLetsLft".ToUpper()) && loopRS.Fields["col1"].Value.ToString().Trim().Equals(""))
                                    {
                                        loopRS.MoveNext();
                                        continue;
                                    }
                                    if (print_row.Length > 0)
                                        print_row.Append(loPubVar.chr13.ToString());
                                }
                            }
                            //'if Tagged ascii target type, printout include segment numbers
                            if (ReportType.ToUpper().Equals("EXPORTS".ToUpper()) && loPubVar.ExportTargetType.ToUpper().Equals("2".ToUpper()) && flgSingleRow == false)
                            {
                                if (print_row.Length > 0 || (loopLength > 0 && lnToPrint > 0))
                                {
                                    print_row.Append(loPubVar.delimiter);
                                }
                            }
                            loopLength++;

                            // With ":R2", the first counted row falls to the else branch and is
                            // only skipped. The second is printed, and then the loop stops.
                            if (flgSingleRow == false || loopLength == SingleRow)
                            {
                                // If column 11 is "Y" and the output is not OFORMS, each row's
                                // non-blank FacilityName is printed before its value, followed by
                                // ": ".
                                if (!loPubVar.cType.Trim().ToUpper().Equals("OFORMS".ToUpper()) && loPubVar.varList[rec_cnt][11].Equals("Y"))
                                {
                                    if (loopRS.Fields["FacilityName"].Value.ToString().Trim().Length > 0)
                                    {
                                        print_row.Append(loopRS.Fields["FacilityName"].Value.ToString().Trim() + ": ");
                                    }
                                }
                                //'Check for stored procedure
                                if (IsStoredProc)
                                {
                                    // Inside the loop, the parameter values come from fields "p0",
                                    // "p1" and so on of the loop recordset, not from the "p" +
                                    // rec_cnt fields used for master variables.
                                    for (x = 0; x < stored_array.Length; x++)
                                    {
                                        stored_array[x][5] = ((ADODB._Recordset)loopRS).Fields["p" + Convert.ToString(x)].Value.ToString().Trim();
                                    }
                                    print_row.Append(ChkOptions(ExecStored(optStr, stored_array, loPubVar), lcMaskPrefix, loPubVar, ReportType));
                                }
                                else if (IsHardCodedVariable(lcVar))
                                {
                                    // The audit variables look up their value from the "link"
                                    // field, the others from "col1". ADMITHIST, BOOKSSTMT, INSSTMT
                                    // and BOOKSPTACT print one row and then leave the loop.
                                    // Because shouldLoop stays true, the LTM padding after the
                                    // loop can still apply.
                                    if (lcVar.ToUpper().Equals("AUDITOLD".ToUpper()) || lcVar.ToUpper().Equals("AUDITNEW".ToUpper())
                                       || lcVar.ToUpper().Equals("AUDITTYTXT".ToUpper()) || lcVar.ToUpper().Equals("AUDITPIC".ToUpper()) || lcVar.ToUpper().Equals("AUDITINST".ToUpper()))
                                    {
                                        print_row.Append(loPubVar.ReVar.getValue(lcVar, loPubVar, ((ADODB._Recordset)loopRS).Fields["link"].Value.ToString().Trim(), FacilityRights, lcMaskPrefix));
                                    }
                                    else if(lcVar.ToUpper().Equals("ADMITHIST".ToUpper()))
                                    {
                                        print_row.Append(loPubVar.ReVar.getValue(lcVar, loPubVar, ((ADODB._Recordset)loopRS).Fields["col1"].Value.ToString().Trim(), FacilityRights, lcMaskPrefix));
                                        break;
                                    }
                                    else if (lcVar.ToUpper().Equals("BOOKSSTMT".ToUpper()))
                                    {
                                        print_row.Append(loPubVar.ReVar.getValue(lcVar, loPubVar, ((ADODB._Recordset)loopRS).Fields["col1"].Value.ToString().Trim(), FacilityRights, lcMaskPrefix));
                                        break;
                                    }
                                    else if (lcVar.ToUpper().Equals("INSSTMT".ToUpper()))
                                    {
                                        print_row.Append(loPubVar.ReVar.getValue(lcVar, loPubVar, ((ADODB._Recordset)loopRS).Fields["col1"].Value.ToString().Trim(), FacilityRights, lcMaskPrefix));
                                        break;
                                    }
                                    else if (lcVar.ToUpper().Equals("BOOKSPTACT".ToUpper()))
                                    {
                                        print_row.Append(loPubVar.ReVar.getValue(lcVar, loPubVar, ((ADODB._Recordset)loopRS).Fields["col1"].Value.ToString().Trim(), FacilityRights, lcMaskPrefix));
                                        break;
                                    }
                                    else
                                    {
                                        print_row.Append(loPubVar.ReVar.getValue(lcVar, loPubVar, ((ADODB._Recordset)loopRS).Fields["col1"].Value.ToString().Trim(), FacilityRights, lcMaskPrefix));
                                    }
                                }
                                else
                                {
                                    // Type "1" exports keep col1 untrimmed. All other output trims
                                    // it and may strip RTF headers and footers, but does not
                                    // remove the table control words.
                                    if (ReportType.ToUpper().Equals("EXPORTS".ToUpper()) && loPubVar.ExportTargetType.ToUpper().Equals("1".ToUpper()))
                                    {
                                        print_row.Append(ChkOptions(((ADODB._Recordset)loopRS).Fields["col1"].Value.ToString(), lcMaskPrefix, loPubVar, ReportType));
                                    }
                                    else
                                    {
                                        string text = ChkOptions(((ADODB._Recordset)loopRS).Fields["col1"].Value.ToString().Trim(), lcMaskPrefix, loPubVar, ReportType);
                                        if(text.StartsWith("{\\rtf"))
                                        {
                                            isRtfRow = true;
                                            text = stripRTFHeaderFooter(text);
                                        }

                                        // For these AllInfo variables, the text after the last
                                        // "Notes: " is resolved again through getValue. The part
                                        // up to and including "Notes: " gets plain-text cleanup,
                                        // and "\par" is appended. For example, "Id: 4 Notes: abc"
                                        // sends "abc" to getValue.
                                        if (lcVar.ToUpper().Equals("Cr_AllInfo".ToUpper()) ||
                                            lcVar.ToUpper().Equals("Bl_AllInfo".ToUpper()) ||
                                            lcVar.ToUpper().Equals("Cl_AllInfo".ToUpper()) ||
                                            lcVar.ToUpper().Equals("Ps_AllInfo".ToUpper()) ||
                                            lcVar.ToUpper().Equals("Op_AllInfo".ToUpper()) ||
                                            lcVar.ToUpper().Equals("Dr_AllInfo".ToUpper()) ||
                                            lcVar.ToUpper().Equals("Ic_AllInfo".ToUpper()) ||
                                            lcVar.ToUpper().Equals("If_AllInfo".ToUpper()) ||
                                            lcVar.ToUpper().Equals("Pm_AllInfo".ToUpper()) ||
                                            lcVar.ToUpper().Equals("Pr_AllInfo".ToUpper()) ||
                                            lcVar.ToUpper().Equals("Ud_AllInfo".ToUpper()))
                                        {
                                            if (text.LastIndexOf("Notes: ") > -1)
                                            {
                                                string notes = text.Substring(text.LastIndexOf("Notes: ") + 7);
                                                string notesValue = loPubVar.ReVar.getValue(lcVar, loPubVar, notes, FacilityRights, lcMaskPrefix);
                                                if (notesValue.StartsWith("{\\rtf"))
                                                {
                                                    isRtfRow = true;
                                                    notesValue = stripRTFHeaderFooter(notesValue);
                                                }
                                                text = CleanUpText(text.Substring(0, text.LastIndexOf("Notes: ") + 7), loPubVar);
                                                text += notesValue;
                                                text += "\\par";
                                            }
                                        }

                                        print_row.Append(text);
                                    }
                                }
                                loopRS.MoveNext();
                                // The loop ends once the LTM count is reached or after the one row
                                // chosen by ":R".
                                if (lnToPrint > 0 && lnToPrint <= loopLength)
                                {
                                    shouldLoop = false;
                                }
                                if (flgSingleRow == true)
                                {
                                    shouldLoop = false;
                                }
                            }
                            else
                            {
                                // Rows before the ":R" row are stepped over. They still count
                                // toward loopLength, which is how the target row is located.
                                loopRS.MoveNext();
                            }
                        }
                    }//'end while loop

                    // If the rows ran out before the LTM count and the loop did not end early, the
                    // missing slots are padded the same way as in the master branch. For example,
                    // LTM4 with one row adds three entries.
                    if (shouldLoop && lnToPrint > 0 && lnToPrint > loopLength)
                    {
                        for (loop = loopLength; loop < lnToPrint; loop++)
                        {
                            if (ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                            {
                                if (loPubVar.ExportTargetType.ToUpper().Equals("2".ToUpper()))
                                {
                                    print_row.Append(loPubVar.delimiter + ChkOptions("", lcMaskPrefix, loPubVar, ReportType));
                                }
                                else
                                {
                                    print_row.Append(ChkOptions("", lcMaskPrefix, loPubVar, ReportType));
                                }
                            }
                            else
                            {
                                if (loPubVar.ExportTargetType.ToUpper().Equals("2".ToUpper()))
                                {
                                    print_row.Append('\"' + "," + '\"' + ChkOptions(" ", lcMaskPrefix, loPubVar, ReportType));
                                }
                                else
                                {
                                    print_row.Append(ChkOptions(" ", lcMaskPrefix, loPubVar, ReportType));
                                }
                            }
                        }
                    }

                    // The options are wrapped in colons so that ":M:" matches only a whole M
                    // option. For example, "X:M" becomes ":X:M:", while "LTM3" does not match.
                    // Variables on the DR_SPEC table always get the M formatting, which is applied
                    // to the joined text of all rows.
                    string optionsMask1 = ":" + lcMaskPrefix.Trim() + ":";
                    MaskData = print_row.ToString();
                    if (optionsMask1.ToUpper().IndexOf(":M:") > -1 || loPubVar.varList[rec_cnt][1].ToUpper().Equals("DR_SPEC".ToUpper()))
                    {
                        MaskData = ChkOptions(MaskData.ToString(), "M:", loPubVar, ReportType);
                    }

                    //'perform data cleanup
                    if (ReportType.ToUpper().Equals("RS_LIST".ToUpper()) || ReportType.ToUpper().Equals("RS_LET".ToUpper()) || ReportType.ToUpper().Equals("RS_LAB".ToUpper()))
                    {
                        // Cleanup here skips hard-coded variables and RTF content. Outside OFORMS,
                        // the uppercased name is compared with "VERLETRSLT", and a match uses
                        // ECHONETRESULTCleanUpText instead of CleanUpText.
                        if(loPubVar.cType.Trim().ToUpper().Equals("OForms".ToUpper()))
                        {
                            if(!IsHardCodedVariable(lcVar) && !isRtfRow)
                            {
                               MaskData = CleanUpText(MaskData, loPubVar);
                            }
                        }
                        else
                        {
                            if(!IsHardCodedVariable(lcVar) && !isRtfRow)
                            {
                               if (!lcVar.ToUpper().Equals("VERLETRSLT")) 
                                   MaskData = CleanUpText(MaskData, loPubVar);
                               else
                                   MaskData = ECHONETRESULTCleanUpText(MaskData, loPubVar);
                            }
                        }
                    }

                    // Images are merged after cleanup. The trailing "\par" spacing and the OFORMS
                    // HTML step then follow, in the same order as in the master branch.
                    MaskData = mergeImages(MaskData, lcMaskPrefix, ref loPubVar);

                    if (MaskData.Length >= 4 && (MaskData.Substring(MaskData.Length - 4)).Equals("\\par"))
                    {
                        MaskData = MaskData + " ";
                    }
                    if (loPubVar.cType.Trim().ToUpper().Equals("OFORMS".ToUpper()) && loPubVar.IgnoreCheckHTML == false)
                    {
                        MaskData = CleanUpHTMLText(MaskData, loPubVar);
                        //fix for restoring embedded characters
                    }
                    return loPubVar.varList[rec_cnt][12] + MaskData + loPubVar.varList[rec_cnt][14];
                }
            }
        }
        
        /// <summary>
        /// Used for ordinary merges: sumRow is false, so no stored totals are returned. Any "++"
        /// values are still added to the group sums under the key variable + "-0".
        /// </summary>
        public static string mergeVarData(String lcVar, PublicVars loPubVar, String VerTableLink, String VerSetTable, String OtherData, String lcLetRefNo, String ReportType, String FacilityRights)
        {
            return mergeVarData(lcVar, loPubVar, VerTableLink, VerSetTable, OtherData, lcLetRefNo, ReportType, FacilityRights, false, 0, 0);
        }

        /// <summary>
        /// Builds a SQL fragment that starts with " + ", so it can be appended to an existing
        /// expression. It joins the alias's first name, a middle initial followed by "." when
        /// present, last name, suffix, and ", " plus title. rtrim(' ' + x) drops the leading space
        /// when x is blank. For example, "A", "B", "C", "", "" becomes " A B. C".
        /// </summary>
        private static string drname_format(string drname_alias)
        {
            return " + rtrim(' ' +" + drname_alias + ".dr_fname)" +
                                      "+ case  " +
                                     "when len(rtrim(" + drname_alias + ".dr_iname)) > 0     " +
                                   "then ' ' + rtrim(" + drname_alias + ".dr_iname) + '.'     " +
                                   "else " +
                                        "rtrim(' ' + " + drname_alias + ".dr_iname)  " +
                                        "end" +
                                      "+ rtrim(' ' +" + drname_alias + ".dr_lname)" +
                                      "+ rtrim(' ' +" + drname_alias + ".drsuffix)" +
                                      "+ rtrim(', '+" + drname_alias + ".drtitle)";
        }

        private static string stripRTFHeaderFooter(string rtf) {
          // The RTFDoc class does the parsing, and its getDocBody result replaces the whole
          // document text.
          return new RTFDoc(rtf).getDocBody();
        }

        //returns the text following the closing brace of the group that is already open
        private static string skipRtfGroup(string rtf)
        {
            // Depth starts at 1 because the caller has already moved past the opening brace. Each
            // loop step cuts the text just after the nearer brace and adjusts the depth. For
            // example, "a{b}c}d" goes to "b}c}d" (depth 2), then "c}d" (depth 1), then "d" (depth
            // 0), and "d" is returned.
            int depth = 1;
            while (depth > 0)
            {
                int openPos = rtf.IndexOf("{");
                int closePos = rtf.IndexOf("}");
                // If no brace is left before the depth reaches 0, the loop stops and whatever text
                // remains is returned.
                if (openPos < 0 && closePos < 0)
                {
                    depth = 0;
                }
                else if (openPos < 0 || closePos < openPos)
                {
                    rtf = rtf.Substring(closePos + 1);
                    depth--;
                }
                else
                {
                    rtf = rtf.Substring(openPos + 1);
                    depth++;
                }
            }
            return rtf;
        }
    }
}
