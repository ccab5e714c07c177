/*
 * Splits a template document into reusable pieces that callers fetch through getters: header,
 * format block, body, table header, repeating table row, text after the table, and closing.
 * Whether the input is read as RTF or HTML depends on the format string. For RTF the body starts
 * at the first section marker, hyperlink fields lose their datafield group, and the body is split
 * at #LABEL# markers into label sections plus a data section. setGroupFont must run before the
 * MergeGroupFont methods, because it captures the templates they fill in. RTFtoHTML is separate:
 * it turns an RTF fragment into simple HTML.
 */
namespace RennoZa
{

    using System;
    using System.Net;
    public class RTFDoc
    {

        /// <summary>
        /// The input text exactly as passed to RTFDocCreate, kept alongside its length.
        /// </summary>
        string OrigDocument = null;
        int OrigDocumentLength = 0;
        /// <summary>
        /// Holds the RTF header, or the text "HTML DOCUMENT" for HTML input. When parsing stops or
        /// detects bad structure, it holds a message starting with "Error:" instead.
        /// </summary>
        string RTFHeader = null;
        string DocFormat = null;
        string DocBody = null;
        string DocClose = null;
        string PreTable = null;
        string TableHdr = null;
        string Table = null;
        string PostTable = null;
        /// <summary>
        /// Body pieces split at #LABEL# markers. Index 0 is the text before the first marker. After
        /// parsing, index 1 has its leading data variables moved into LabDataSection.
        /// </summary>
        System.Collections.ArrayList LabSection = System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList(50));
        string LabDataSection = null;
        int LabCellCount = 0;
        int BeginDocOffset = 0;
        System.Collections.ArrayList DocChunks = System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList(200));
        int DocChunksCount = 0;
        System.Collections.ArrayList DocDataChunks = System.Collections.ArrayList.Synchronized(new System.Collections.ArrayList(100));
        int DocDataChunksCount = 0;
        /// <summary>
        /// Group templates cut out of a buffer by setGroupFont and filled in by the MergeGroupFont
        /// methods. Each keeps its #GROUPFONTn# marker in place.
        /// </summary>
        string GroupFont1 = "";
        string GroupFont2 = "";
        string GroupFont3 = "";
        /// <summary>
        /// True when the unnumbered #GROUPFONT# marker was used or no first-group marker was found.
        /// It tells MergeGroupFont1 which marker, 11 or 12 characters long, to replace.
        /// </summary>
        bool oldFontWay = false;
        /// <summary>
        /// Left empty by the one-argument constructors, so they take the RTF path. The values
        /// "REAL", "CALENDAR" and "SIMPLEHTML" select HTML parsing.
        /// </summary>
        string html_format = "";
        string linkVar;


        /// <summary>
        /// Returns the body preceded by a paragraph and section-break group, without changing
        /// DocBody itself. It is null plus the prefix if the body was never set.
        /// </summary>
        public virtual string DocBody2
        {
            get
            {
                string dummyDocBody = "{\\par \\sect }" + DocBody;
                return dummyDocBody;
            }

        }

        /// <summary>
        /// Leaves every field at its default. RTFDocCreate must be called before the getters return
        /// parsed pieces.
        /// </summary>
        public RTFDoc()
        {
        }
        public RTFDoc(string SourceDoc)
        {
            RTFDocCreate(SourceDoc);
        }
        public RTFDoc(System.Text.StringBuilder SourceDoc)
        {
            RTFDocCreate(SourceDoc.ToString());
        }
        /// <summary>
        /// The format is trimmed before parsing so the exact comparisons in CreateSegments see it
        /// without padding. A null html throws on Trim.
        /// </summary>
        public RTFDoc(string SourceDoc, string html)
        {
            html_format = html.Trim();
            RTFDocCreate(SourceDoc);
        }

        /// <summary>
        /// The link text is trimmed and stored before parsing starts.
        /// </summary>
        public RTFDoc(string SourceDoc, string html, string link)
        {
            html_format = html.Trim();
            linkVar = link.Trim();
            RTFDocCreate(SourceDoc);
        }



        /// <summary>
        /// Records the original text and its length, then splits it into segments. All getters read
        /// the fields this call fills.
        /// </summary>
        public virtual void RTFDocCreate(string SourceDoc)
        {
            OrigDocument = SourceDoc;
            OrigDocumentLength = SourceDoc.Length;
            CreateSegments(SourceDoc);
        }


        /// <summary>
        /// Fills the segment fields from the source. Errors are reported through RTFHeader or
        /// LabDataSection rather than thrown, except where a Substring is given a missing marker.
        /// </summary>
        private void CreateSegments(string SourceDoc)
        {
            // Any format other than the three HTML values, including the empty default, takes the
            // RTF path.
            if (!(html_format.Trim().Equals("REAL") || html_format.Trim().Equals("CALENDAR") || html_format.Trim().Equals("SIMPLEHTML")))
            {
                int iBodyStart = 0;
                int iHeaderEnd = 0;
                bool cInd = false;

                // A source shorter than six characters makes Substring throw an
                // ArgumentOutOfRangeException before this check can report anything.
                if (!SourceDoc.Substring(0, 6).Equals("{\\rtf1"))
                {
                    RTFHeader = "Error: doesn't open with '{\\rtf1'";
                    return;
                }

                // Markers are tried in priority order, not by position. "\sectd " wins even if
                // "\sect " appears earlier in the text. Each successful lookup sets cInd.
                iBodyStart = SourceDoc.IndexOf("\\sectd ");
                if (iBodyStart < 0)
                {
                    iBodyStart = SourceDoc.IndexOf("\\sect ");
                    if (iBodyStart < 0)
                    {
                        iBodyStart = SourceDoc.IndexOf("\\sectd\\");
                        if (iBodyStart < 0)
                        {
                            RTFHeader = "Error: no section defined - malformed RTF";
                            return;
                        }
                        else
                        {
                            cInd = true;
                        }
                    }
                    else
                    {
                        cInd = true;
                    }
                }
                else
                {
                    cInd = true;
                }

                if (cInd)
                {
                    // The header ends at the last '}' before the section marker. For
                    // "{\rtf1{...}}\paperw X\sectd body}", the header runs through "}}", DocFormat
                    // is "\paperw X", and the body is "\sectd body".
                    iHeaderEnd = SourceDoc.Substring(0, iBodyStart).LastIndexOf("}");
                    if (iHeaderEnd < 0)
                    {
                        RTFHeader = "Error: malformed RTF (2)";
                        return;
                    }
                    RTFHeader = SourceDoc.Substring(0, iHeaderEnd + 1);
                    DocFormat = SourceDoc.Substring(iHeaderEnd + 1, iBodyStart - (iHeaderEnd + 1));
                    // The body stops before the document's final '}', which is returned separately
                    // as DocClose. Joining header, format, body and close gives back the source.
                    DocBody = SourceDoc.Substring(iBodyStart, SourceDoc.LastIndexOf("}") - iBodyStart);
                    DocClose = @"}";
                    BeginDocOffset = iBodyStart;


                    int nTable_cols;
                    // Table pieces are cut from the body before hyperlink stripping, so PreTable
                    // and Table keep any datafield groups.
                    int nTable_begin = DocBody.IndexOf(@"\trowd ");
                    if (nTable_begin > -1)
                    {
                        // When the body starts with a row definition, only PreTable is set.
                        // TableHdr, Table and PostTable stay null.
                        if (nTable_begin == 0)
                        {
                            PreTable = "";
                        }
                        else
                        {


                            PreTable = DocBody.Substring(0, nTable_begin);
                            TableHdr = DocBody.Substring(nTable_begin);
                            // TableHdr is the row definition up to the first \pard after \trowd.
                            // The row content runs to the last "\row }" (6 characters). For
                            // "\trowd X\pard Y\row }Z": TableHdr is "\trowd X", Table is " Y\row
                            // }", and PostTable is "Z".
                            nTable_cols = TableHdr.IndexOf(@"\pard");
                            int nTable_end = TableHdr.LastIndexOf(@"\row }");
                            if (nTable_cols > -1 && nTable_end > -1)
                            {
                                PostTable = TableHdr.Substring(nTable_end + 6, TableHdr.Length - (nTable_end + 6));
                                Table = TableHdr.Substring(nTable_cols + 5, ((nTable_end + 6) - (nTable_cols + 5)));
                                TableHdr = TableHdr.Substring(0, nTable_cols);
                            }
                            else
                            {
                                // Parsing continues after this error, so the label split still
                                // runs. RTFHeader then holds this message instead of the header.
                                RTFHeader = "Error: malformed RTF (3)";
                            }
                        }
                    }
                    else
                    {
                        // Without any table, these three become empty strings and TableHdr stays
                        // null.
                        PreTable = "";
                        Table = "";
                        PostTable = "";
                    }



                    //------------------------------------------------
                    //-------- searching for labels & datafields
                    DocBody = StripHyperlinkDatafield(DocBody);

                    // Splits the hyperlink-stripped body at each #LABEL#, matched
                    // case-insensitively. The marker is 7 characters long. "A#label#B#x##LABEL#C"
                    // yields the sections "A", "B#x#" and "C".
                    string sLab = DocBody;
                    int nLabIdx = sLab.ToUpper().IndexOf("#LABEL#");
                    if (nLabIdx > -1)
                    {
                        while (nLabIdx > -1)
                        {
                            LabSection.Add(sLab.Substring(0, nLabIdx));
                            sLab = sLab.Substring(nLabIdx + 7);
                            nLabIdx = sLab.ToUpper().IndexOf("#LABEL#");
                        }
                        LabSection.Add(sLab);
                    }
                    // At least one marker is needed. The data variables are looked for only in the
                    // section that follows the first marker.
                    if (LabSection.Count > 1)
                    {
                        string sLabSection = (string)LabSection[1];
                        int firstDelimiter = sLabSection.IndexOf(@"#");
                        int lastDelimiter = sLabSection.LastIndexOf(@"#");
                        // At least two '#' characters are required in that section. Everything
                        // through the last '#' becomes the data section. For example,
                        // "#name##qty#\cell X" gives LabDataSection "#name##qty#" and leaves
                        // "\cell X" as section 1.
                        if (firstDelimiter < 0 || lastDelimiter == firstDelimiter)
                        {
                            LabDataSection = "Error: Missing or mismatched # variable delimiters";
                        }
                        else
                        {
                            LabDataSection = sLabSection.Substring(0, lastDelimiter + 1);
                            LabSection[1] = sLabSection.Substring(lastDelimiter + 1);
                        }
                    }
                    else
                    {
                        LabDataSection = "Error: missing #Label# designators";
                    }

                    // Equals the number of #LABEL# markers found. With no marker the list is empty
                    // and this becomes -1.
                    LabCellCount = LabSection.Count - 1;


                }

            }
            else
            // HTML DOCUMENT
            {
                // Keeps the text from "<html" through "</html>" (7 characters). If either tag is
                // missing, a negative index reaches Substring and it throws.
                if (html_format.Trim().Equals("SIMPLEHTML"))
                {
                    DocBody = SourceDoc.Substring(SourceDoc.IndexOf("<html"), SourceDoc.IndexOf("</html>") - SourceDoc.IndexOf("<html") + 7);
                    RTFHeader = "HTML DOCUMENT";
                    DocFormat = "";

                }
                else
                {
                    // The body is the page text between "<body>" and the listing start. The close
                    // is the text between "<!--End Listing-->" (18 characters) and "</body>".
                    DocBody = SourceDoc.Substring((SourceDoc.IndexOf("<body>") + 6), (SourceDoc.IndexOf("<!--Start Listing") - (SourceDoc.IndexOf("<body>") + 6)));
                    DocClose = SourceDoc.Substring((SourceDoc.IndexOf("<!--End Listing-->") + 18), (SourceDoc.IndexOf("</body>") - (SourceDoc.IndexOf("<!--End Listing-->") + 18)));


                    // The header block lies between the listing start and the header end. From it,
                    // PreTable keeps the first "<table" through the last "</tr>", so it opens the
                    // table and holds the header rows.
                    string temp = SourceDoc.Substring(SourceDoc.IndexOf("<!--Start Listing"), (SourceDoc.IndexOf("<!--End Header") - SourceDoc.IndexOf("<!--Start Listing")));
                    PreTable = temp.Substring(temp.IndexOf("<table"), (temp.LastIndexOf("</tr>") + 5 - temp.IndexOf("<table")));
                    PreTable = PreTable.Replace("<!--Start Header-->", "");

                    // The repeating row template is the first "<tr" through the last "</tr>"
                    // between the header end and the listing end. PostTable closes the table that
                    // PreTable opened.
                    temp = SourceDoc.Substring(SourceDoc.IndexOf("<!--End Header"), (SourceDoc.IndexOf("<!--End Listing") - SourceDoc.IndexOf("<!--End Header")));
                    Table = temp.Substring(temp.IndexOf("<tr"), (temp.LastIndexOf("</tr>") + 5 - temp.IndexOf("<tr")));
                    PostTable = "</table>";
                    TableHdr = "";
                    RTFHeader = "HTML DOCUMENT";
                    DocFormat = "";
                }
            }
        }



        /// <summary>
        /// Handles each "HYPERLINK" in turn. It finds the nearest field start before it, walks
        /// braces to the end of that field, and drops the first "{\*\datafield" group inside the
        /// field. Any exception returns the input unchanged.
        /// </summary>
        private string StripHyperlinkDatafield(string docBody)
        {

            string result = string.Empty;
            try
            {
                if (docBody.Length == 0) return "";
                int iPos1 = docBody.IndexOf("HYPERLINK");
                if (iPos1 == -1) return docBody;

                string docBodyTemp = string.Empty;
                string tempString = string.Empty;
                string infoBeforeHyperLink = string.Empty;
                int curlyBrackets;
                int lengthOfFieldInst;
                int dataFieldOffset;
                int rbracketoFDatafield;
                int openBrackets = 0;
                bool isDatafield = false;
                // tempString is the unprocessed tail. Processed text is appended to result, and
                // the loop searches again in the tail.
                tempString = docBody;
                while (iPos1 > -1)
                {
                    infoBeforeHyperLink = tempString.Substring(0, iPos1);
                    // The "\fldedit" form of the field start is preferred. The plain
                    // "{\field{\*\fldinst " form is the fallback.
                    curlyBrackets = infoBeforeHyperLink.LastIndexOf("{\\field\\fldedit{\\*\\fldinst ");
                    if (curlyBrackets == -1) curlyBrackets = infoBeforeHyperLink.LastIndexOf("{\\field{\\*\\fldinst ");
                    lengthOfFieldInst = 0;
                    const string datafield = "{\\*\\datafield";

                    if (curlyBrackets > -1)
                    {
                        // The field's own '{' has already been copied to result, so the brace
                        // count starts at 1. The walk runs on the text after it.
                        openBrackets = 1;
                        result = result + tempString.Substring(0, curlyBrackets + 1);
                        docBodyTemp = tempString.Substring(curlyBrackets + 1);
                        // Each step consumes the nearer of the next '{' and the next '}' after
                        // lengthOfFieldInst, adjusting the depth. For "{\*\fldinst X}{\fldrslt
                        // Y}}" the depth goes 2, 1, 2, 1, 0, ending with lengthOfFieldInst 27,
                        // just past the field's closing brace.
                        while (docBodyTemp.Length > 0 && openBrackets != 0)
                        {
                            if (docBodyTemp.IndexOf("{", lengthOfFieldInst) == -1 || docBodyTemp.IndexOf("{", lengthOfFieldInst) > docBodyTemp.IndexOf("}", lengthOfFieldInst))
                            {
                                openBrackets--;
                                lengthOfFieldInst = docBodyTemp.IndexOf("}", lengthOfFieldInst) + 1;
                            }
                            else if (docBodyTemp.IndexOf("{", lengthOfFieldInst) < docBodyTemp.IndexOf("}", lengthOfFieldInst))
                            {
                                openBrackets++;
                                lengthOfFieldInst = docBodyTemp.IndexOf("{", lengthOfFieldInst) + 1;
                            }
                            // This flag becomes true once the walk has taken at least one step.
                            isDatafield = true;
                        }
                        if (isDatafield)
                        {
                            dataFieldOffset = docBodyTemp.IndexOf(datafield);
                            // Only a datafield that starts inside the field is removed. The cut
                            // runs from "{\*\datafield" to the first '}' after it, then the rest
                            // of the field up to its end is kept.
                            if (dataFieldOffset > -1 && dataFieldOffset < lengthOfFieldInst)
                            {
                                rbracketoFDatafield = docBodyTemp.IndexOf("}", dataFieldOffset);
                                result = result + docBodyTemp.Substring(0, docBodyTemp.IndexOf(datafield)) + docBodyTemp.Substring(rbracketoFDatafield + 1, lengthOfFieldInst - (rbracketoFDatafield + 1));
                                tempString = docBodyTemp.Substring(lengthOfFieldInst);
                            }
                            else
                            {
                                // A field without a datafield is copied unchanged. The scan
                                // resumes right after the field.
                                result = result + docBodyTemp.Substring(0, lengthOfFieldInst);
                                tempString = docBodyTemp.Substring(lengthOfFieldInst);
                            }
                        }
                        else
                        {
                            tempString = docBodyTemp;
                        }
                    }
                    else
                    {
                        // With no field start before it, the text through the word "HYPERLINK" (9
                        // characters) is copied. The search then resumes after it, so the same
                        // word is not matched again.
                        result = result + tempString.Substring(0, iPos1 + 9);
                        tempString = tempString.Substring(iPos1 + 9);
                    }
                    iPos1 = tempString.IndexOf("HYPERLINK");
                }
                // Text after the last HYPERLINK is appended unchanged.
                return result + tempString;
            }
            catch (Exception)
            {
                return docBody;
            }
        }


        private void PrepareVariables()
        {

        }

        public virtual string getRTFHeader()
        {
            return RTFHeader;
        }
        public virtual string getDocFormat()
        {
            return DocFormat;
        }
        public virtual string getDocBody()
        {
            return DocBody;
        }
        public virtual string getDocClose()
        {
            return DocClose;
        }
        public virtual string getPreTable()
        {
            return PreTable;
        }
        public virtual string getTableHdr()
        {
            return TableHdr;
        }
        public virtual string getTable()
        {
            return Table;
        }
        public virtual string getPostTable()
        {
            return PostTable;
        }
        public virtual int getBeginDocOffset()
        {
            return BeginDocOffset;
        }
        public virtual string getOrigDocument()
        {
            return OrigDocument;
        }
        public virtual int getOrigDocumentLength()
        {
            return OrigDocumentLength;
        }
        /// <summary>
        /// Valid indexes run from 0 to getLabCellCount(). Other indexes make the ArrayList throw an
        /// ArgumentOutOfRangeException.
        /// </summary>
        public virtual string getLabSection(int index)
        {
            return ((string)LabSection[index]);
        }
        public virtual string getLabDataSection()
        {
            return LabDataSection;
        }
        public virtual int getLabCellCount()
        {
            return LabCellCount;
        }

        /// <summary>
        /// Emits a paragraph reset followed by one "\par " per requested line. For 2 this gives
        /// "\pard \widctlpar\adjustright \par \par ". A zero or negative count gives only the
        /// reset.
        /// </summary>
        public static string getBlankLines(int nHowManyBlankLines)
        {

            System.Text.StringBuilder cTmp = new System.Text.StringBuilder();
            for (int i = 1; (! (i > nHowManyBlankLines)); i++)
            {
                cTmp.Append("\\par ");
            }
            return @"\pard \widctlpar\adjustright " + cTmp.ToString();
        }

        /// <summary>
        /// Runs the three extractors in order on the same buffer. Each removes its own template
        /// from the buffer before the next one searches it.
        /// </summary>
        public virtual string setGroupFont(string cBuffer)
        {
            cBuffer = setGroupFont1(cBuffer);
            cBuffer = setGroupFont2(cBuffer);
            cBuffer = setGroupFont3(cBuffer);
            return cBuffer;
        }

        /// <summary>
        /// Prefers the unnumbered "#GROUPFONT#" marker over "#GROUPFONT1#". Both are matched
        /// case-insensitively.
        /// </summary>
        private string setGroupFont1(string cBuffer)
        {
            if (cBuffer.ToUpper().IndexOf("#GROUPFONT#") > -1)
            {
                oldFontWay = true;
                // Takes the text through one character past the marker, then cuts it back to the
                // nearest '{' before the marker. If no '{' precedes the marker, Substring(-1)
                // throws.
                GroupFont1 = cBuffer.Substring(0, cBuffer.ToUpper().IndexOf("#GROUPFONT#") + 12);
                GroupFont1 = GroupFont1.Substring(GroupFont1.LastIndexOf("{"));
                // An unclosed group leaves a '{' behind in the buffer, so brace depth after it
                // stays the same. The template then gets its own '}'. With "{\b #GROUPFONT#
                // }rest", the buffer becomes "{}rest" and the template becomes "{\b #GROUPFONT#
                // }".
                if (GroupFont1.IndexOf("{") > -1 && GroupFont1.IndexOf("}") <= -1)
                {
                    cBuffer = cBuffer.Substring(0, cBuffer.IndexOf(GroupFont1)) + "{" + cBuffer.Substring(cBuffer.IndexOf(GroupFont1) + GroupFont1.Length);
                    GroupFont1 = GroupFont1 + "}";
                }
                else if (GroupFont1.IndexOf("}") > -1 && GroupFont1.IndexOf("{") <= -1)
                {
                    cBuffer = cBuffer.Substring(0, cBuffer.IndexOf(GroupFont1)) + "}" + cBuffer.Substring(cBuffer.IndexOf(GroupFont1) + GroupFont1.Length);
                    GroupFont1 = "{" + GroupFont1;
                }
                else
                {
                    // A piece that already holds both braces is removed from the buffer entirely.
                    // The first occurrence of the piece is matched, case-sensitively.
                    cBuffer = cBuffer.Substring(0, cBuffer.IndexOf(GroupFont1)) + cBuffer.Substring(cBuffer.IndexOf(GroupFont1) + GroupFont1.Length);

                }
            }
            else if (cBuffer.ToUpper().IndexOf("#GROUPFONT1#") > -1)
            {
                // This branch leaves oldFontWay at its previous value, which is false unless an
                // earlier call set it.
                GroupFont1 = cBuffer.Substring(0, cBuffer.ToUpper().IndexOf("#GROUPFONT1#") + 13);
                GroupFont1 = GroupFont1.Substring(GroupFont1.LastIndexOf("{"));
                if (GroupFont1.IndexOf("{") > -1 && GroupFont1.IndexOf("}") <= -1)
                {
                    cBuffer = cBuffer.Substring(0, cBuffer.IndexOf(GroupFont1)) + "{" + cBuffer.Substring(cBuffer.IndexOf(GroupFont1) + GroupFont1.Length);
                    GroupFont1 = GroupFont1 + "}";
                }
                else if (GroupFont1.IndexOf("}") > -1 && GroupFont1.IndexOf("{") <= -1)
                {
                    cBuffer = cBuffer.Substring(0, cBuffer.IndexOf(GroupFont1)) + "}" + cBuffer.Substring(cBuffer.IndexOf(GroupFont1) + GroupFont1.Length);
                    GroupFont1 = "{" + GroupFont1;
                }
                else
                {
                    cBuffer = cBuffer.Substring(0, cBuffer.IndexOf(GroupFont1)) + cBuffer.Substring(cBuffer.IndexOf(GroupFont1) + GroupFont1.Length);
                }
            }
            else
            {
                // With no marker, the template is the bare marker itself. MergeGroupFont1 then
                // returns its argument unchanged.
                oldFontWay = true;
                GroupFont1 = "#GROUPFONT#";
            }

            return cBuffer;
        }

        private string setGroupFont2(string cBuffer)
        {
            if (cBuffer.ToUpper().IndexOf("#GROUPFONT2#") > -1)
            {
                // Same capture as the first group, but for "#GROUPFONT2#". The text runs through
                // one character past the 12-character marker, back to the nearest '{'.
                GroupFont2 = cBuffer.Substring(0, cBuffer.ToUpper().IndexOf("#GROUPFONT2#") + 13);
                GroupFont2 = GroupFont2.Substring(GroupFont2.LastIndexOf("{"));
                if (GroupFont2.IndexOf("{") > -1 && GroupFont2.IndexOf("}") <= -1)
                {
                    cBuffer = cBuffer.Substring(0, cBuffer.IndexOf(GroupFont2)) + "{" + cBuffer.Substring(cBuffer.IndexOf(GroupFont2) + GroupFont2.Length);
                    GroupFont2 = GroupFont2 + "}";
                }
                else if (GroupFont2.IndexOf("}") > -1 && GroupFont2.IndexOf("{") <= -1)
                {
                    cBuffer = cBuffer.Substring(0, cBuffer.IndexOf(GroupFont2)) + "}" + cBuffer.Substring(cBuffer.IndexOf(GroupFont2) + GroupFont2.Length);
                    GroupFont2 = "{" + GroupFont2;
                }
                else
                {
                    cBuffer = cBuffer.Substring(0, cBuffer.IndexOf(GroupFont2)) + cBuffer.Substring(cBuffer.IndexOf(GroupFont2) + GroupFont2.Length);

                }
            }
            else
            {
                // The bare marker makes MergeGroupFont2 return its argument unchanged.
                GroupFont2 = "#GROUPFONT2#";
            }

            return cBuffer;
        }

        private string setGroupFont3(string cBuffer)
        {
            if (cBuffer.ToUpper().IndexOf("#GROUPFONT3#") > -1)
            {

                // Same capture as the first group, but for "#GROUPFONT3#".
                GroupFont3 = cBuffer.Substring(0, cBuffer.ToUpper().IndexOf("#GROUPFONT3#") + 13);
                GroupFont3 = GroupFont3.Substring(GroupFont3.LastIndexOf("{"));
                if (GroupFont3.IndexOf("{") > -1 && GroupFont3.IndexOf("}") <= -1)
                {
                    cBuffer = cBuffer.Substring(0, cBuffer.IndexOf(GroupFont3)) + "{" + cBuffer.Substring(cBuffer.IndexOf(GroupFont3) + GroupFont3.Length);
                    GroupFont3 = GroupFont3 + "}";
                }
                else if (GroupFont3.IndexOf("}") > -1 && GroupFont3.IndexOf("{") <= -1)
                {
                    cBuffer = cBuffer.Substring(0, cBuffer.IndexOf(GroupFont3)) + "}" + cBuffer.Substring(cBuffer.IndexOf(GroupFont3) + GroupFont3.Length);
                    GroupFont3 = "{" + GroupFont3;
                }
                else
                {
                    cBuffer = cBuffer.Substring(0, cBuffer.IndexOf(GroupFont3)) + cBuffer.Substring(cBuffer.IndexOf(GroupFont3) + GroupFont3.Length);

                }
            }
            else
            {
                // The bare marker makes MergeGroupFont3 return its argument unchanged.
                GroupFont3 = "#GROUPFONT3#";
            }

            return cBuffer;
        }

        /// <summary>
        /// Puts cStr where the marker sits in the captured template. Before setGroupFont runs the
        /// template is empty, the index is -1, and Substring throws.
        /// </summary>
        public virtual string MergeGroupFont1(string cStr)
        {
            if (oldFontWay)
            {
                return GroupFont1.Substring(0, GroupFont1.ToUpper().IndexOf("#GROUPFONT#")) + cStr + GroupFont1.Substring(GroupFont1.ToUpper().IndexOf("#GROUPFONT#") + 11);
            }
            else
            {
                return GroupFont1.Substring(0, GroupFont1.ToUpper().IndexOf("#GROUPFONT1#")) + cStr + GroupFont1.Substring(GroupFont1.ToUpper().IndexOf("#GROUPFONT1#") + 12);
            }
        }

        public virtual string MergeGroupFont2(string cStr)
        {
            // Replaces the 12-character "#GROUPFONT2#" marker in the second template with cStr.
            return GroupFont2.Substring(0, GroupFont2.ToUpper().IndexOf("#GROUPFONT2#")) + cStr + GroupFont2.Substring(GroupFont2.ToUpper().IndexOf("#GROUPFONT2#") + 12);
        }

        public virtual string MergeGroupFont3(string cStr)
        {
            // Replaces the 12-character "#GROUPFONT3#" marker in the third template with cStr.
            return GroupFont3.Substring(0, GroupFont3.ToUpper().IndexOf("#GROUPFONT3#")) + cStr + GroupFont3.Substring(GroupFont3.ToUpper().IndexOf("#GROUPFONT3#") + 12);
        }

        /// <summary>
        /// Splits the RTF on backslashes and handles each token as a control word plus the text
        /// after it. Text becomes encoded HTML, "b" opens bold, "par" gives a break, and HYPERLINK
        /// and INCLUDEPICTURE fields become anchors, images or frames.
        /// </summary>
        public virtual string RTFtoHTML(string cStr)
        {

            // Theme data and everything after it is cut off. This happens only when the group does
            // not start at position 0.
            if (cStr.IndexOf(@"{\*\themedata") > 0)
                cStr = cStr.Substring(0, cStr.IndexOf(@"{\*\themedata"));

            // Only text from the last "\pnseclvl" group onwards is kept, dropping everything
            // before it.
            if (cStr.LastIndexOf(@"{\*\pnseclvl") > 0)
                cStr = cStr.Substring(cStr.LastIndexOf(@"{\*\pnseclvl"));


            // Line breaks are removed so that tokens such as "par " match exactly and are not
            // split across lines.
            cStr = cStr.Replace("\r\n", "");

            string html = "<html><body>";
            char[] rtfChars = new char[] { '\\' };

            string[] splitStr = cStr.Split(rtfChars);
            bool boldStart = false;
            bool linkStart = false;
            bool linkEnd = false;

            int curlyBrackets = 0;
            string stringToRemove = "";
            string stringTmp = "";
            bool isHYPERLINK = false;

            for (int x = 0; x < splitStr.Length; x++)
            {
                string s = splitStr[x];
                // After a hyperlink's visible text has been emitted, that text is removed from the
                // next token that contains it, so it does not appear twice.
                if (stringToRemove.Trim().Length > 0)
                {
                    if (s.IndexOf(stringToRemove) > -1)
                    {
                        s = s.Replace(stringToRemove, "");
                        stringToRemove = "";
                    }
                }

                // The brace count moves by at most one per token, based on whether the first '{'
                // or the first '}' in the token comes first.
                if (s.IndexOf("{") > s.IndexOf("}"))
                {
                    curlyBrackets += 1;
                }
                else if (s.IndexOf("{") < s.IndexOf("}"))
                {
                    curlyBrackets -= 1;
                }

                // Bold opens only on a bare "b" token. It closes at the next text token containing
                // "}{".
                if (s.ToUpper().Equals("b".ToUpper()))
                {
                    html += "<b>";
                    boldStart = true;
                }
                else if (s.ToUpper().Equals("par }{".ToUpper()))
                {
                    html += "<br>";
                }
                else if (s.ToUpper().Equals("par ".ToUpper()))
                {
                    html += "<br>";
                }
                else if (s.IndexOf(" ") > 0)
                {
                    if (s.StartsWith("par "))
                        html += "<br>";
                    if (s.IndexOf("datafield") > -1)
                    {
                        continue;
                    }
                    else if (s.IndexOf("* MERGEFORMAT") > -1)
                    {
                        continue;
                    }
                    else
                    {
                        // The word HYPERLINK is removed, so the rest of the token, such as the
                        // quoted target, becomes the href value at QuoteAttributeValue.
                        if (s.IndexOf("HYPERLINK") > 0)
                        {
                            html += "<a href=";
                            linkEnd = true;
                            s = s.Replace("HYPERLINK", "");
                        }

                        if (s.IndexOf("INCLUDEPICTURE") > -1)
                        {
                            stringTmp = "";
                            string[] strExtensions;
                            strExtensions = new string[6];
                            strExtensions[0] = ".JPEG";
                            strExtensions[1] = ".TIFF";
                            strExtensions[2] = ".GIF";
                            strExtensions[3] = ".JPG";
                            strExtensions[4] = ".TIF";
                            strExtensions[5] = ".BMP";
                            int striPos2 = s.ToUpper().IndexOf("INCLUDEPICTURE");
                            // The target is taken to start 15 characters after the keyword, which
                            // skips the keyword and one space. stringTmp is cleared so this token
                            // adds no text of its own.
                            string strURL = s.Substring(s.ToUpper().IndexOf("INCLUDEPICTURE") + 15);
                            string loExtension = System.IO.Path.GetExtension(strURL).Trim().ToUpper();

                            if (strURL.Length > 0 && loExtension.Length > 0)
                            {
                                // The listed image extensions produce an img tag. Any other
                                // extension embeds the target in a full-width iframe.
                                if (loExtension == ".JPEG" || loExtension == ".JPG" || loExtension == ".TIFF" || loExtension == ".GIF" || loExtension == ".TIF" || loExtension == ".BMP")
                                    html += "<IMG SRC='" + WebUtility.HtmlEncode(strURL) + "' ></img>";
                                else
                                    html += "<Iframe SRC='" + WebUtility.HtmlEncode(strURL) + "' width=100% ></iframe>";
                            }

                        }
                        else
                        {
                            stringTmp = s.Substring(s.IndexOf(" ") + 1);

                        }

                        if (stringTmp.IndexOf("}{") > -1 && boldStart == true)
                        {
                            html = html + WebUtility.HtmlEncode(stringTmp.Replace("}", "").Replace("{", "")) + "</B>";
                            boldStart = false;
                        }
                        else
                        {
                            // Set after an anchor tag is opened. The next text token becomes the
                            // link text and is also marked for removal from the following token.
                            if (isHYPERLINK == true)
                            {
                                stringToRemove = stringTmp.Replace("}", "").Replace("{", "");
                                isHYPERLINK = false;
                            }
                            string textPart = stringTmp.Replace("}", "").Replace("{", "");
                            if (linkEnd == true && textPart.Trim().Length > 0)
                                html += QuoteAttributeValue(textPart);
                            else
                                html += WebUtility.HtmlEncode(textPart);

                            // A token that is empty after removing braces skips the closing steps.
                            // A pending "</a>" therefore waits for a token with text.
                            if (stringTmp.Replace("}", "").Replace("{", "").Equals("") == true)
                                continue;
                        }

                        if (linkStart == true)
                        {
                            html += "</a>";
                            linkStart = false;
                        }
                        // Closes the opening anchor tag once its href has been written. The next
                        // text token becomes the link text, followed by "</a>".
                        if (linkEnd == true)
                        {
                            html += ">";
                            linkEnd = false;
                            linkStart = true;
                            isHYPERLINK = true;
                        }
                    }
                }
            }
            // All parentheses are removed from the finished HTML, including any inside URLs and
            // text.
            html = html.Replace("(", "").Replace(")", "");
            html += "</body></html>";
            return html;
        }

        /// <summary>
        /// Trims whitespace and surrounding double quotes, HTML-encodes the value, and wraps it in
        /// double quotes. For example, ' "a&amp;b" ' becomes "a&amp;amp;b" in quotes.
        /// </summary>
        private static string QuoteAttributeValue(string value)
        {
            string v = value.Trim().Trim('"').Trim();
            return "\"" + WebUtility.HtmlEncode(v) + "\"";
        }


    }


}
