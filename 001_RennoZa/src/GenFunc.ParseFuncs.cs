/*
 * Applies colon-separated option codes to field values for merged output, looks up value mappings
 * in the map_fiel table, grows and searches arrays, strips block comments from text and queues fax
 * jobs in fax_pool. ChkOptions is the main entry point. It calls convertCode for the C and CMP
 * codes, FormatIt for FMT and USPS for US, and hands picture fields to includeTiff. The methods
 * that touch the database share the connection, command and recordset held in PublicVars, so that
 * object must already be open before they are called.
 */
namespace RennoZa
{
    using System;
    using System.Text;
    using ADODB;

    public partial class GenFunc
    {
        /// <summary>
        /// Runs the value through three stages in order: the first ":C" mapping, then each
        /// colon-terminated token in the order it appears, then the U and P flags and the TIFF
        /// picture check. Each stage works on the previous stage's output, so "LSZ5:CMP2:" pads or
        /// cuts the value before it is mapped.
        /// </summary>
        public static string ChkOptions(string cVal, string tcOptions, PublicVars loPubVar, string ReportType)
        {
            int mappingFile;
            try
            {
                // The -9999 sentinel means no C mapping was found; convertCode is skipped unless a
                // number replaces it.
                mappingFile = -9999;
                // The leading colon lets a C code at the very start match ":C". For example,
                // "C12:U" becomes ":C12:U", the text between "C" and the next colon is "12", and
                // the value is mapped through map 12.
                string options = ":" + tcOptions.Trim();
                if (options.ToUpper().IndexOf(":C") > -1 && options.Length > 2)
                {
                    string temp = options.Substring(options.ToUpper().IndexOf(":C") + 2);
                    if (temp.IndexOf(":") > -1)
                        temp = temp.Substring(0, temp.IndexOf(":"));
                    // Only the first ":C" is looked at, and a CMP token also matches it: ":CMP5"
                    // yields "MP5". In that case Convert throws, the catch swallows it and the
                    // value passes through unmapped.
                    mappingFile = Convert.ToInt32(temp.Trim());
                }

                if (mappingFile != -9999)
                    cVal = convertCode(cVal, ref mappingFile, loPubVar);
            }
            catch
            {
                // Do Nothing
            }

            // A token is only handled when a colon follows it. For "LSZ10:U" only "LSZ10" is
            // handled here, and "U" is caught by the ":U:" check after the loop.
            var opt = tcOptions;
            var token = "";
            while (opt.IndexOf(":") > -1)
            {
                token = opt.Substring(0, opt.IndexOf(":"));
                opt = opt.Substring(opt.IndexOf(":") + 1);
                // The order of the branches matters. LSZ and LCH must be tested before the
                // single-letter L, and DA before D, or the shorter prefix would take those tokens.
                // Most branches are skipped when ReportType is EXPORTS, and such a token then
                // falls through to the later branches.
                if (token.Length > 2 && token.Substring(0, 3).ToUpper().Equals("LSZ".ToUpper()))
                {
                    token = token.Substring(3);
                    // This parse sits outside any try, so a non-numeric LSZ length throws out of
                    // ChkOptions.
                    var nLen = Convert.ToInt32(token.Trim());
                    // The value is trimmed, then cut or right-padded with spaces to exactly nLen.
                    // For example, LSZ5 turns "abc" into "abc  ".
                    cVal = cVal.Trim();
                    if (cVal.Length > nLen)
                    {
                        cVal = cVal.Substring(0, nLen);
                    }
                    else
                    {
                        if (cVal.Length < nLen)
                        {
                            for (; cVal.Length < nLen; )
                                cVal = cVal + " ";
                        }
                    }
                }
                else if (token.Length > 1 && token.Substring(0, 2).ToUpper().Equals("DA".ToUpper()))
                {
                    // A bare "DA" token matches this branch and changes nothing.
                    if (token.Length > 2)
                    {
                        var nDays = 0.0;
                        try
                        {
                            // An unparseable day count stays 0, so the date is still parsed and
                            // rewritten in the default format.
                            nDays = System.Convert.ToDouble(token.Substring(2));
                        }
                        catch (Exception e)
                        {
                            // ignored
                        }

                        try
                        {
                            // Parsing uses the current culture. A value that is not a date stays
                            // as it was, while DA-1 moves a valid date back one day.
                            var dDate = System.DateTime.Parse(cVal);
                            dDate = dDate.AddDays(nDays);
                            cVal = dDate.ToString();
                        }
                        catch (Exception e2)
                        {
                            // ignored
                        }
                    }
                }
                else if (token.Length > 2 && token.Substring(0, 3).ToUpper().Equals("CMP".ToUpper()))
                {
                    token = token.Substring(3);
                    try
                    {
                        var nMap = Convert.ToInt32(token);
                        cVal = convertCode(cVal, ref nMap, loPubVar);
                    }
                    catch (Exception)
                    {
                        // Ignored
                    }
                }
                else if (token.Length > 2 && token.Substring(0, 3).ToUpper().Equals("LCH".ToUpper()))
                {
                    token = token.Substring(3);
                    for (var i = 0; i < token.Length; i++)
                    {
                        // Every occurrence of each listed character is removed. LCH-/ turns
                        // "12-34/5" into "12345". Spaces in the list are skipped, so this code
                        // cannot remove spaces.
                        var cReplace = token[i];
                        if (cReplace == ' ')
                            continue;
                        while (cVal.IndexOf(cReplace) > -1)
                            cVal = cVal.Substring(0, cVal.IndexOf(cReplace)) + cVal.Substring(cVal.IndexOf(cReplace) + 1);
                    }
                }
                else if (token.Length > 1 && token.Substring(0, 1).ToUpper().Equals("L".ToUpper()) &&
                         !ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                {
                    var cLen = token.Substring(1);
                    try
                    {
                        // L only truncates: "L3" makes "abcdef" into "abc" and leaves shorter
                        // values unpadded and untrimmed.
                        var nLen = Convert.ToInt32(cLen);
                        if (nLen < cVal.Length)
                            cVal = cVal.Substring(0, nLen);
                    }
                    catch (Exception)
                    {
                        // Ignored
                    }
                }
                else if (token.Length > 2 &&
                         (token.Substring(0, 2).ToUpper().Equals("PL".ToUpper()) ||
                          token.Substring(0, 2).ToUpper().Equals("PR".ToUpper())) &&
                         !ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                {
                    var cLen = token.Substring(2);
                    try
                    {
                        // Values already nLen or longer pass unchanged. PL6 turns "42" into four
                        // spaces followed by "42", and PR6 puts the spaces after it.
                        var nLen = Convert.ToInt32(cLen);
                        if (nLen > cVal.Length)
                        {
                            var n = nLen - cVal.Length;
                            var cAdd = "";
                            while (n > 0)
                            {
                                cAdd += " ";
                                n--;
                            }

                            if (token.Substring(0, 2).ToUpper().Equals("PL".ToUpper()))
                                cVal = cAdd + cVal;
                            else
                                cVal += cAdd;
                        }
                    }
                    catch (Exception)
                    {
                        // Ignored
                    }
                }
                else if (token.Length > 2 && token.Substring(0, 3).ToUpper().Equals("FMD".ToUpper()) &&
                         !ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                {
                    try
                    {
                        // Unlike DA, the date codes FMD, FMY and D blank the value when it does
                        // not parse as a date.
                        var dDate = System.DateTime.Parse(cVal);
                        cVal = dDate.ToString("MMMM d, yyyy");
                    }
                    catch (Exception)
                    {
                        cVal = "";
                    }
                }
                else if (token.Length > 2 && token.Substring(0, 3).ToUpper().Equals("FMY".ToUpper()) &&
                         !ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                {
                    try
                    {
                        var dDate = System.DateTime.Parse(cVal);
                        cVal = dDate.ToString("MMM yy");
                    }
                    catch (Exception)
                    {
                        cVal = "";
                    }
                }
                else if (token.Length > 0 && token.Substring(0, 1).ToUpper().Equals("D".ToUpper()) && !ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                {
                    // Any token starting with D that is not a DA token lands here, so "D" and "DX"
                    // both give the short month, day and year form.
                    try
                    {
                        var dDate = System.DateTime.Parse(cVal);
                        cVal = dDate.ToString("MMM d, yyyy");
                    }
                    catch (Exception)
                    {
                        cVal = "";
                    }
                }
                else if (token.Length > 1 && token.Substring(0, 2).ToUpper().Equals("UU".ToUpper()) && !ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                {
                    cVal = cVal.ToUpper();
                }
                else if (token.Length > 1 && token.Substring(0, 2).ToUpper().Equals("US".ToUpper()) && !ReportType.ToUpper().Equals("EXPORTS".ToUpper()))
                {
                    // The US code strips punctuation and uppercases the value through USPS.
                    cVal = USPS(cVal);
                }
                else if (token.Length > 2 && token.Substring(0, 3).ToUpper().Equals("FMT".ToUpper()))
                {
                    token = token.Substring(3);
                    // The text after FMT is passed as the format code, so FMTCAPW selects word
                    // capitalisation.
                    cVal = FormatIt(cVal, token);
                }
                else if (token.Length > 0 && token.Substring(0, 1).ToUpper().Equals("M".ToUpper()))
                {
                    // The M code joins lines: each CR pass keeps the trimmed text before the CR,
                    // adds ", " and then the trimmed rest, whose Trim also drops the LF.
                    // "A\r\nB\r\nC" becomes "A, B" plus the rest on the first pass and "A, B, C"
                    // on the second.
                    var cData = "";
                    // The marker sequence is turned into a space before the lines are joined.
                    cVal = cVal.Replace("--%$-^", " ");
                    var i = 0;
                    for (i = cVal.IndexOf("\r"); i > -1; i = cVal.IndexOf("\r"))
                    {
                        cData = cVal.Substring(0, i).Trim();
                        if (cVal.Length > i)
                        {
                            // This compares the whole remainder with "\n", so it holds only when
                            // CRLF ends the value. "A\r\n" then becomes "A, ".
                            if (cVal.Substring(i + 1) == "\n")
                            {
                                if (cVal.Length > (i + 1))
                                {
                                    cData = cData + ", " + cVal.Substring(i + 2).Trim();
                                }
                            }
                            else
                            {
                                cData = cData + ", " + cVal.Substring(i + 1).Trim();
                            }
                        }

                        cVal = cData;
                    }
                }
                else if (token.Length > 2 && token.Substring(0, 3).ToUpper().Equals("ENC".ToUpper()))
                {
                    // The value is replaced with the output of encryptToHex on a new AES instance.
                    var aes = new AlneVia.AES();
                    cVal = aes.encryptToHex(cVal);
                }
            }

            // Wrapping tcOptions in colons makes U and P match as whole tokens in any position,
            // including the first and last.
            var cUpper = string.Concat(string.Concat(":", tcOptions), ":");
            if (cUpper.ToUpper().IndexOf(":U:") > -1)
                cVal = cVal.ToUpper();
            if (cUpper.ToUpper().IndexOf(":P:") > -1)
            {
                // P keeps only the text after the last backslash or forward slash, whichever comes
                // later. "C:\dir/a.doc" gives "a.doc", and a value ending in a separator becomes
                // empty.
                var nF = cVal.LastIndexOf("\\");
                var nS = cVal.LastIndexOf("/");
                int nMax;
                if (nF > -1 || nS > -1)
                {
                    if (nF > nS) nMax = nF;
                    else nMax = nS;
                    if (cVal.Length - 1 == nMax)
                        cVal = "";
                    else
                        cVal = cVal.Substring(nMax + 1);
                }
            }

            // Both tests ignore case, so only field text naming INCLUDEPICTURE together with a
            // .TIF file is passed to includeTiff.
            if (cVal.ToUpper().IndexOf("INCLUDEPICTURE") > -1)
                if (cVal.ToUpper().IndexOf(".TIF") > -1)
                    cVal = includeTiff(loPubVar, cVal);

            return cVal;
        }

        /// <summary>
        /// Builds one text block from column col1 of the query stored in column 8 of the chosen
        /// varList row. Errors come back as message text in the result, not as exceptions.
        /// </summary>
        private static string getDataIgnored(PublicVars loPubVar, int _lnVar, string _lcVar, string _lcOptions, string OtherData,
            string ReportType)
        {
            var SB = new StringBuilder();
            var CData = "";
            SB.EnsureCapacity(8000);
            var sql = loPubVar.varList[_lnVar][8].ToString();
            // The cut is case-sensitive, so only the exact text "Order by" and anything after it
            // is dropped.
            var nOrderBy = sql.IndexOf("Order by");
            if (nOrderBy > -1)
                sql = sql.Substring(0, nOrderBy);
            // Outside OFORMS the query is narrowed to the LINK of the current row of loPubVar.oRS.
            if (!loPubVar.cType.Trim().ToUpper().Equals("OFORMS".ToUpper()))
            {
                sql = sql + " where drname.link=" + loPubVar.oRS.Fields["LINK"].Value.ToString().Trim();
            }
            try
            {
                var oRS2 = new Recordset();
                oRS2.CacheSize = 100;
                oRS2.Open(sql, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                // An empty result closes the recordset and returns an empty string.
                if (oRS2.EOF || oRS2.BOF)
                {
                    oRS2.Close();
                    oRS2 = null;
                    return "";
                }

                oRS2.MoveFirst();
                var rowCount = 0;
                while (!oRS2.EOF)
                {
                    rowCount++;
                    if (oRS2.Fields["col1"].Value.ToString().Trim() != "")
                    {
                        // The separator is written before each non-blank value after the first
                        // row. If row one is blank, the first value written still gets a leading
                        // separator.
                        if (rowCount > 1)
                        {
                            SB.Append(loPubVar.chr13);
                        }

                        SB.Append(oRS2.Fields["col1"].Value.ToString().Trim());
                    }

                    oRS2.MoveNext();
                }

                CData = SB.ToString();
                // The joined text goes through CleanUpText before it is returned.
                CData = CleanUpText(CData, loPubVar);
                oRS2.Close();
                oRS2 = null;
                return CData;
            }
            catch (Exception e)
            {
                return "Error in GetOtherData: " + e.Message;
            }
        }

        /// <summary>
        /// Drops every comma, period and '#' and uppercases all other characters. "a.b, c#1"
        /// becomes "AB C1".
        /// </summary>
        private static string USPS(string cTemp)
        {
            var endStr = "";
            var USStr = ",.#";
            for (int i = cTemp.Length, nc = 0; nc < i; nc++)
            {
                var ok = true;
                var xChar = cTemp[nc].ToString();
                // Backslashes and CRs are appended unchanged through the else branch.
                if (xChar.IndexOf('\\') > -1)
                    ok = false;
                else if (xChar.IndexOf('\r') > -1)
                    ok = false;
                if (ok)
                {
                    if (USStr.IndexOf(xChar) == -1)
                        endStr += xChar.ToUpper();
                }
                else
                {
                    endStr += xChar;
                }
            }

            return endStr;
        }

        /// <summary>
        /// Translates a value through a map_fiel table. A positive map number looks up frm and
        /// returns too. A negative one uses its absolute value and looks up too to return frm. Zero
        /// takes the reverse path with l_maps = 0. The ref argument itself is never changed.
        /// </summary>
        public static string convertCode(string cVal, ref int map_number, PublicVars loPubVar)
        {
            var returnValue = "";
            Recordset oRS3 = new Recordset();
            oRS3.CacheSize = 100;
            var cSQL = "";
            var oldMap = map_number;
            if (map_number > 0)
            {
                // Single quotes in the value are doubled so they stay inside the SQL string
                // literal.
                cSQL = "select too Whereto from map_fiel where l_maps = " + map_number + " and frm = '" + cVal.Trim().Replace("'", "''") + "'";
            }
            else
            {
                // A value of -3 becomes 3, so the reverse lookup reads rows of map 3.
                oldMap *= -1;
                cSQL = "select frm Whereto from map_fiel where l_maps = " + Convert.ToString(oldMap) + " and too = '" +
                       cVal.Trim().Replace("'", "''") + "'";
            }

            try
            {
                oRS3.Open(cSQL, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
                // With no matching row the input comes back untrimmed. A match returns the first
                // row's target, trimmed.
                if (oRS3.EOF || oRS3.BOF)
                    returnValue = cVal;
                else
                    returnValue = oRS3.Fields["Whereto"].Value.ToString().Trim();
                oRS3.Close();
            }
            catch (Exception)
            {
                // An error opening or reading the query also returns the input unchanged.
                returnValue = cVal;
            }

            oRS3 = null;
            return returnValue;
        }

        public static string FormatIt(string cVal, string cFormatCode)
        {
            // Every call writes the value and code to the console before formatting.
            Console.Out.WriteLine("cVal " + cVal + "  fmt code " + cFormatCode);
            // The UPPER, LOWER and CAPW codes ignore case and apply at any length. The DATE codes
            // need a value longer than eight characters.
            if (cFormatCode.ToUpper().Equals("UPPER".ToUpper()))
                cVal = cVal.ToUpper();
            else if (cFormatCode.ToUpper().Equals("LOWER".ToUpper()))
                cVal = cVal.ToLower();
            else if (cFormatCode.ToUpper().Equals("CAPW".ToUpper()))
            {
                // CAPW uppercases the first ASCII letter at the start and after each space, comma,
                // period or colon. "o'neil, ann" becomes "O'neil, Ann".
                var chars = new char[cVal.Length];
                cVal.CopyTo(0, chars, 0, cVal.Length);
                var result = new StringBuilder(cVal.Length);

                // Indicate that we encountered a non-letter, and the next letter should
                // be uppercased.
                var makeUpper = true;

                for (var i = 0; i < cVal.Length; i++)
                {
                    if (chars[i] == ' ' || chars[i] == ',' || chars[i] == '.' || chars[i] == ':')
                    {
                        makeUpper = true;
                    }
                    else if (makeUpper)
                    {
                        // Digits and other non-letters keep the flag set, so "1st" becomes "1St".
                        // A letter that is already uppercase only clears the flag.
                        if (chars[i] >= 'a' && chars[i] <= 'z')
                        {
                            chars[i] = Char.ToUpper(chars[i]);
                            makeUpper = false;
                        }
                        else if (chars[i] >= 'A' && chars[i] <= 'Z')
                        {
                            makeUpper = false;
                        }
                    }

                    result.Append(chars[i]);
                }

                cVal = result.ToString();
            }
            else if (cVal.Length > 8)
            {
                // The DATE codes rearrange fixed positions 0-1, 3-4 and 6 or 8 onward. For
                // "AB/CD/EFGH", DATE1 gives "EFGHABCD" and DATE5 gives "GHABCD". An unknown code
                // or a short value returns unchanged.
                if (cFormatCode.ToUpper().Equals("DATE1".ToUpper()))
                    cVal = cVal.Substring(6) + cVal.Substring(0, 2) + cVal.Substring(3, 2);
                else if (cFormatCode.ToUpper().Equals("DATE2".ToUpper()))
                    cVal = cVal.Substring(3, 2) + cVal.Substring(0, 2) + cVal.Substring(8);
                else if (cFormatCode.ToUpper().Equals("DATE3".ToUpper()))
                    cVal = cVal.Substring(0, 2) + cVal.Substring(3, 2) + cVal.Substring(6);
                else if (cFormatCode.ToUpper().Equals("DATE4".ToUpper()))
                    cVal = cVal.Substring(0, 2) + "/" + cVal.Substring(3, 2) + "/" + cVal.Substring(6);
                else if (cFormatCode.ToUpper().Equals("DATE5".ToUpper()))
                    cVal = cVal.Substring(8) + cVal.Substring(0, 2) + cVal.Substring(3, 2);
                else if (cFormatCode.ToUpper().Equals("DATE6".ToUpper()))
                    cVal = cVal.Substring(8) + "/" + cVal.Substring(0, 2) + "/" + cVal.Substring(3, 2);
                else if (cFormatCode.ToUpper().Equals("DATE7".ToUpper()))
                    cVal = cVal.Substring(6) + "/" + cVal.Substring(0, 2) + "/" + cVal.Substring(3, 2);
                else if (cFormatCode.ToUpper().Equals("DATE8".ToUpper()))
                    cVal = cVal.Substring(3, 2) + cVal.Substring(0, 2) + cVal.Substring(6);
                else if (cFormatCode.ToUpper().Equals("DATE9".ToUpper()))
                    cVal = cVal.Substring(3, 2) + "/" + cVal.Substring(0, 2) + "/" + cVal.Substring(6);
                else if (cFormatCode.ToUpper().Equals("DAT10".ToUpper()))
                    cVal = cVal.Substring(0, 2) + cVal.Substring(3, 2) + cVal.Substring(8);
            }

            return cVal;
        }

        /// <summary>
        /// Returns the index of the first element that matches ignoring case, or 999999 when
        /// nothing matches.
        /// </summary>
        public static int AFind(string[] laArray, string lcStr)
        {
            var i = 999999;
            for (var j = 0; j < laArray.Length; j++)
            {
                if (string.CompareOrdinal(laArray[j].ToLower(), lcStr.ToLower()) == 0)
                {
                    i = j;
                    // Pushing j past the end stops the loop at the first match.
                    j = laArray.Length + 1;
                }
            }

            return i;
        }

        /// <summary>
        /// Searches one column of a jagged array in the same way and skips rows whose cell is null.
        /// </summary>
        public static int AFind(string[][] laArray, string lcStr, int lnCol)
        {
            var nAns = 999999;
            for (var i = 0; i < laArray.Length; i++)
            {
                if (laArray[i][lnCol] != null)
                {
                    if (string.CompareOrdinal(laArray[i][lnCol].ToLower(), lcStr.ToLower()) == 0)
                    {
                        nAns = i;
                        i = laArray.Length + 1;
                    }
                }
            }
            return nAns;
        }

        /// <summary>
        /// Returns a copy with one extra zeroed row. Every row takes the width of row 0, so the
        /// input needs at least one row, and no row may be longer than row 0.
        /// </summary>
        public static int[][] ASize(int[][] laInt)
        {
            var newArray = new int[laInt.Length + 1][];
            for (var i = 0; i < laInt.Length + 1; i++)
            {
                newArray[i] = new int[laInt[0].Length];
            }
            for (var i = 0; i < laInt.Length; i++)
            {
                Array.Copy(laInt[i], 0, newArray[i], 0, laInt[i].Length);
            }

            return newArray;
        }

        /// <summary>
        /// Returns a copy one slot longer, with the new slot false.
        /// </summary>
        public static bool[] ASize(bool[] laboolean)
        {
            var tArr = new bool[laboolean.Length + 1];
            Array.Copy(laboolean, 0, tArr, 0, laboolean.Length);
            return tArr;
        }

        public static string[] ASize(string[] laStr)
        {
            var tArr = new string[laStr.Length + 1];
            Array.Copy(laStr, 0, tArr, 0, laStr.Length);
            return tArr;
        }

        /// <summary>
        /// Despite the name, lnAdd is the new total length. From five elements, lnAdd 3 keeps the
        /// first three and lnAdd 7 adds two nulls.
        /// </summary>
        public static string[] ASize(string[] laStr, int lnAdd)
        {
            var tArr = new string[lnAdd];
            // Capping the count keeps Array.Copy within the source when the array shrinks.
            if (lnAdd > laStr.Length)
                lnAdd = laStr.Length;
            Array.Copy(laStr, 0, tArr, 0, lnAdd);
            return tArr;
        }

        /// <summary>
        /// Adds one row of nulls sized to row 0.
        /// </summary>
        public static string[][] ASize(string[][] laStr)
        {
            var tArr = new string[laStr.Length + 1][];
            for (var i = 0; i < laStr.Length + 1; i++)
            {
                tArr[i] = new string[laStr[0].Length];
            }
            for (var i = 0; i < laStr.Length; i++)
            {
                Array.Copy(laStr[i], 0, tArr[i], 0, laStr[i].Length);
            }
            return tArr;
        }

        /// <summary>
        /// Adds lnAdd rows of nulls, each sized to row 0.
        /// </summary>
        public static string[][] ASize(string[][] laStr, int lnAdd)
        {
            var tArr = new string[laStr.Length + lnAdd][];
            for (var i = 0; i < laStr.Length + lnAdd; i++)
            {
                tArr[i] = new string[laStr[0].Length];
            }
            for (var i = 0; i < laStr.Length; i++)
            {
                Array.Copy(laStr[i], 0, tArr[i], 0, laStr[i].Length);
            }
            return tArr;
        }

        /// <summary>
        /// Adds lnAdd rows and widens every row by lnCol columns. Existing data is copied into the
        /// left part of each row.
        /// </summary>
        public static string[][] ASize(string[][] laStr, int lnAdd, int lnCol)
        {
            var tArr = new string[laStr.Length + lnAdd][];
            for (var i = 0; i < laStr.Length + lnAdd; i++)
            {
                tArr[i] = new string[laStr[0].Length + lnCol];
            }
            for (var i = 0; i < laStr.Length; i++)
            {
                Array.Copy(laStr[i], 0, tArr[i], 0, laStr[i].Length);
            }
            return tArr;
        }

        public static string RemoveComments(string lcStr)
        {
            for (; lcStr.IndexOf("/*") > -1;)
            {
                var c1 = lcStr.Substring(0, lcStr.IndexOf("/*"));
                if (lcStr.IndexOf("*/", c1.Length + 2) > -1)
                {
                    lcStr = c1 + lcStr.Substring(lcStr.IndexOf("*/", c1.Length + 2) + 2);
                }
                else
                {
                    lcStr = c1 + lcStr.Substring(lcStr.IndexOf("/*") + 2);
                }
            }

            return lcStr;
        }

        /// <summary>
        /// Queues a fax only when sysmsl3 says faxes are not skipped. It inserts either the letter
        /// text or, for PDF templates, the template's stored PDF bytes.
        /// </summary>
        public static void Faxit(string lcFax, string FaxNo, PublicVars loPubVar, RSList x, int l_rs_let)
        {
            var resend = false;
            var sql = "SELECT skipFax FROM sysmsl3";
            var oRS = new Recordset();
            oRS.Open(sql, loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
            if (!oRS.EOF)
            {
                // Only the first row is read, and its text must parse as True or False. With no
                // row, resend stays false and nothing is queued.
                resend = !Boolean.Parse(oRS.Fields["skipFax"].Value.ToString());
            }

            oRS.Close();
            oRS = null;
            if (resend)
            {
                // Non-PDF faxes go through the shared ADO command. PDF faxes use a separate
                // SqlSelect connection built from the server and database names.
                if (!loPubVar.PDFTemplate)
                {
                    // In ADO a timeout of zero means the insert waits with no limit.
                    loPubVar.oCmd.CommandTimeout = 0;
                    loPubVar.oCmd.CommandType = CommandTypeEnum.adCmdText;

                    sql = "INSERT into fax_pool (compress,faxno,seconds,faxdate,coverfl,sendnm,faxsent,letter,l_rs_let,fromaddress) values ('N',";
                    var cFxMsg = "Fax Number: " + FaxNo.Trim();
                    // The new row starts with compress 'N' and faxsent 0, and the letter column
                    // holds lcFax with its quotes doubled.
                    sql = sql + "'" + FaxNo.Replace("'", "''") + "','" + loPubVar.FaxTime.Trim().Replace("'", "''") + "','" + loPubVar.FaxDate.Trim().Replace("'", "''") + "','" +
                          loPubVar.FaxText.Trim().Replace("'", "''") + "','" + cFxMsg.Trim().Replace("'", "''") + "',0,'" + RSList.SingleQuoteTwice(lcFax) + "'," + l_rs_let +
                          ",'" + RSList.SingleQuoteTwice(loPubVar.FromAddress) + "')";
                
                    loPubVar.oCmd.CommandText = sql;
                    var aff = new object();
                    loPubVar.oCmd.Execute(out aff, ref aff, 0);
                }
                else
                {
                    // The PDF code is only used when the template holds one.
                    sql = "select pdfCode  as code from " + loPubVar.templateTbl + " WITH (NOLOCK) where link = "
                          + loPubVar.l_template + " and pdfCode is not null";
                    var ds = new System.Data.DataSet();
                    var sqlCommand = new TelvaVan.SqlSelect();
                    sqlCommand.InitializeSqlAuth(loPubVar.ServerNm, loPubVar.DatabaseNm);
                    ds = sqlCommand.SelectIntoDataSet(ds, sql, "PDF");
                    // If the template has no PDF data, nothing is queued.
                    if (ds.Tables["PDF"].Rows.Count > 0)
                    {
                        // The PDF row leaves letter empty and marks fileExtn as pdf.
                        sql = "INSERT into fax_pool (compress,faxno,seconds,faxdate,coverfl,sendnm,faxsent,letter,l_rs_let,fromaddress, fileExtn) values ('N',";
                        var cFxMsg = "Fax Number: " + FaxNo.Trim();
                        sql = sql + "'" + FaxNo.Replace("'", "''") + "','" + loPubVar.FaxTime.Trim().Replace("'", "''") + "','" + loPubVar.FaxDate.Trim().Replace("'", "''") + "','" +
                              loPubVar.FaxText.Trim().Replace("'", "''") + "','" + cFxMsg.Trim().Replace("'", "''") + "',0,'',"  + l_rs_let +
                              ",'" + RSList.SingleQuoteTwice(loPubVar.FromAddress) + "', 'pdf')";

                        // Insert the record, get the key that comes back, then store the PDF
                        // data on that record.
                        var pk = sqlCommand.Insert_Record(sql);
                        // The first matching pdfCode value is cast to a byte array and written
                        // onto the new row by its key.
                        var bArchive = (byte[])ds.Tables["PDF"].Rows[0]["code"];
                        var sql2 = "UPDATE Fax_pool SET pdfCode = @BinaryAttach where link = " + pk;
                        sqlCommand.UpdateBinary(sql2, "@BinaryAttach", bArchive);
                    }
                }

            }
        }
    }
}
