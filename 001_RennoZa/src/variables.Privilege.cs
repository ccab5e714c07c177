/*
 * Builds an HTML table fragment for one privilege record when the output type is "OForms", and
 * hands every other type to PrivilegeNew or PrivilegeRTF. The options string is first parsed into
 * display flags. From those flags it sets the column count and the per-column filler strings. It
 * then reads the pvfile/pvlege header rows and, for each one, its pvitem/pvgrant items. Items are
 * handled in two passes: a descending-countv walk picks which item links to show, and an ascending
 * walk writes their cells. Shared class state includes nColumnCnt, cColFillAfter, nLastCol,
 * cTemp01, bOForms and the cached filter1/filter2 strings with their got flags, and every row goes
 * through r_move.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ADODB;
using TelvaVan;

namespace RennoZa
{
    public partial class variables
    {
      /// <summary>
      /// Returns the accumulated rows as one string. l_pvlege must parse as a whole number, or
      /// long.Parse throws before any query runs. Options holds ":"-separated switches such as
      /// "Y1ND" and "b'text'", and cWhich picks the report layout.
      /// </summary>
      private string Privilege(PublicVars loPubVar, string l_pvlege, string FacilityRights, string Options, string cWhich)
	    {
		    // cType is trimmed and compared without regard to case. For any type other than
		    // OForms, a cWhich starting with "PRIVILEGE" (in any case) goes to PrivilegeNew, and
		    // everything else goes to PrivilegeRTF.
		    if(!loPubVar.cType.Trim().ToUpper().Equals("OForms".ToUpper()))
		    {
				if(cWhich.ToUpper().StartsWith("PRIVILEGE"))
				    return PrivilegeNew(loPubVar, l_pvlege, FacilityRights, Options, cWhich);
				else
					return PrivilegeRTF(loPubVar, l_pvlege, FacilityRights, Options, cWhich);
		    }

		    System.Text.StringBuilder lcTxt_Begin = new System.Text.StringBuilder();
		    lcTxt_Begin.EnsureCapacity(6000);
		    string lcTxt_temp = "";
		    string lcFilters = "";
		    string lcOption = "";
		    string l_option = "";

		    bool lbPrimOnly;
		    bool lbShowQ = false;
		    bool lbShowR;
		    bool lbShowS;
		    bool lbShowT;
		    bool lbShowN;
		    bool lbShowC;
		    bool lbShowD; //date met
		    bool lbShowL; //lifetime
		    bool lbShowRO;
		    bool lbShowGO;
		    bool lbShowMO;
		    bool lbShowY3ans;

		    // mnMoveColOff and mnSkipCnt count the extra leading columns added by options 1 and 2.
		    // mcSkip, mcColOff and mcColOff2 hold matching runs of empty cells that are put in
		    // front of rows so they line up.
		    int mnMoveCol = 4;
		    int mnMoveColOff = 0;
		    string mcSkip = "";
		    int mnSkipCnt = 0;
		    string mcColOff = "";
		    string mcColOff2 = "";

		    // From here on cWhich is upper case, so the Equals tests below match regardless of
		    // case. Each *MEM mode is mapped to its text mode and also turns on the Note column
		    // (lbShowQ).
		    cWhich = cWhich.ToUpper();
		    // Sets the class-level bOForms flag; nothing here resets it before returning.
		    bOForms = true;
		    if(cWhich.Equals("PRIV2YMEM"))
		    {
				cWhich = "PRIV2YTXT";
				lbShowQ = true;
		    }
		    if(cWhich.Equals("PVITEMSMEM"))
		    {
				cWhich = "PRIV_ITEMS";
				lbShowQ = true;
		    }
		    if(cWhich.ToUpper().Equals("PRIV1YMEM".ToUpper()))
		    {
				cWhich = "PRIV1YTXT";
				lbShowQ = true;
		    }
		    if(cWhich.ToUpper().Equals("PRIV_ITENT".ToUpper()))
		    {
				lbShowQ = true;
		    }

		    string lcHistoryType ="";
		    string lcCountString = "";
		    int lnLastTier = 0;


		    string lcTemp01 = "";
		    int lnStart;
		    // Title rows always start at least one empty cell in; options 1 and 2 each add one
		    // more below.
		    mcColOff = cEmptyCol;

		    string lcPNTier="";
		    string lcPQQgrey="";
		    string lcTemp02="";
		    string lcTemp03 = "";

		    loPubVar.IgnoreCheckHTML = true;


		    ADODB.Recordset lrsRecord1 = new ADODB.Recordset();
		    ADODB.Recordset lrsRecord2 = new ADODB.Recordset();
		    ADODB.Recordset lrsRecord3 = new ADODB.Recordset();
		    ADODB.Recordset lrsRecord4 = new ADODB.Recordset();
		 		

		    // The leading ":" lets the first switch be found by the same ":X" searches as later
		    // ones. For example, "Y1N" becomes ":Y1N".
		    Options = ":" + Options;
		    // A b'...' switch is taken out whole and its inner text kept in l_option, which is
		    // later passed to privilegePrintThis. For example, ":Y1:b'ab'" leaves l_option "ab"
		    // and Options ":Y1".
		    System.Text.RegularExpressions.Match lcMatch = System.Text.RegularExpressions.Regex.Match(Options, ":b'(?<val>.+?)'", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
		    if(lcMatch.Success)
		    {
				l_option = lcMatch.Groups["val"].ToString().Replace("'","");
				Options = Options.Replace(lcMatch.ToString(),"");
		    }

		    // The text after ":Y" or ":-", up to the next ":", becomes lcOption with a leading
		    // space. For example, ":Y1ND:x" gives " 1ND". If both markers are present, ":-" wins
		    // because it is read second.
		    if(Options.IndexOf(":Y") > -1)
		    {
				lcOption  = " " + Options.Substring(Options.IndexOf(":Y") + 2);
				if(lcOption.IndexOf(":") > -1)
				{
					lcOption = lcOption.Substring(0, lcOption.IndexOf(":"));
				}
		    }
		    if(Options.IndexOf(":-") > -1)
		    {
		        lcOption = " " + Options.Substring(Options.IndexOf(":-") + 2);
				if(lcOption.IndexOf(":") > -1)
				{
					lcOption = lcOption.Substring(0, lcOption.IndexOf(":"));
				}
		    }

		    

		    // Each flag is true if its character appears anywhere in lcOption, and the test is
		    // case-sensitive. "R" (hide required) and "1" (R columns) are separate switches.
		    lbPrimOnly = (lcOption.IndexOf("P") != -1); //only P items.
		    lbShowR = (lcOption.IndexOf("1") != -1); //R columns.
		    lbShowS = (lcOption.IndexOf("2") != -1); //S columns.
		    lbShowT = (lcOption.IndexOf("3") != -1); //T columns.
		    lbShowN = (lcOption.IndexOf("N") != -1); //Needed column.
		    lbShowC = (lcOption.IndexOf("C") != -1); //completed column.
		    lbShowD = (lcOption.IndexOf("D") != -1); //Datemet column.
		    lbShowL = (lcOption.IndexOf("L") != -1); //lifetime column.
		
		    lbShowRO = (lcOption.IndexOf("R") != -1); //do not show required.
		    lbShowGO = (lcOption.IndexOf("G") != -1); //do not show gradutaed.
		    lbShowMO = (lcOption.IndexOf("M") != -1); //do not show peerreview.

		    // The column count starts at 1 for PRIV_NAMEH, 2 for the two-column modes and 4 for
		    // the rest. It then rises by one for each optional column and falls by one for each
		    // hidden title column. For example, PRIV1YMEM with " 1ND" gives 4 + 1 + 1 + 1 + 1
		    // (note) = 8.
		    if(cWhich.Equals("PRIV_NAMEH"))
			    nColumnCnt = 1;
		    else
		    {
			    if(cWhich.Equals("PRIV_2_Y_3"))
				    nColumnCnt = 2;
			    else if(cWhich.Equals("PRIV_2_Y3T"))
				    nColumnCnt = 2;
			    else
				    nColumnCnt = 4;

			    if(lbShowR)
			    {
				    nColumnCnt++;
				    mnMoveColOff++;
				    mnSkipCnt++;
				    mcSkip += cEmptyCol;
				    mcColOff += cEmptyCol;
			    }
			    if(lbShowS)
			    {
				    nColumnCnt++;
				    mnSkipCnt++;
				    mcColOff += cEmptyCol;
				    mcColOff2 += cEmptyCol;
			    }
			    if(lbShowT)
				    nColumnCnt++;
			    if(lbShowN)
				    nColumnCnt++;
			    if(lbShowC)
				    nColumnCnt++;
			    if(lbShowD)
				    nColumnCnt++;
			    if(lbShowL)
				    nColumnCnt++;
			    if(lbShowQ)
				    nColumnCnt++;

			    if(lbShowRO)
				    nColumnCnt--;
			    if(lbShowMO)
				    nColumnCnt--;
			    if(lbShowGO)
				    nColumnCnt--;
			}

			// Fills cColFillAfter[0..nColumnCnt], so the array needs at least nColumnCnt+1 slots.
			// Entry i closes the current cell, adds nColumnCnt−i blank cells (entry 0 adds
			// nColumnCnt−1 and starts with a non-breaking space), then closes the row and opens a
			// new row and cell. With 4 columns, entries 0 and 1 get 3 blanks and entry 4 gets
			// none.
			for(int ln_Loop=0; ln_Loop<= nColumnCnt; ln_Loop++)
			{
				if(ln_Loop==0)
				{
					cColFillAfter[ln_Loop] = cNBSpace + cColOff;
					lnStart=1;
				}
				else
				{
					cColFillAfter[ln_Loop] = cColOff;
					lnStart = ln_Loop;
				}
				for(int ln_loop2=lnStart; ln_loop2<nColumnCnt; ln_loop2++)
					cColFillAfter[ln_Loop] = cColFillAfter[ln_Loop] + (cColOn + cNBSpace + cColOff);
				cColFillAfter[ln_Loop] = cColFillAfter[ln_Loop] + (cRowOff + cRowOn + cColOn);
			}

		    //Execute Filter 1
			if(loPubVar.AppFilt == 1 && !gotfilter1)
			{
				lcFilters = GetFilter(loPubVar, "PVFILE,PVLEGE");
				filter1 = lcFilters;
				gotfilter1 = true;
			}
			else
			{
				lcFilters = filter1;
			}

			// Rewrites l_pvlege as plain invariant integer text before it is put into the queries;
			// for example, " 0042 " becomes "42".
			l_pvlege = long.Parse(l_pvlege.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture);

			string pcFil1;
			int pnTotal;
			bool lbNewPriv;
			int lnTemp, lnTotal;

		    // PRIV_NAMEH writes just one row, holding the p1_text of the first pvfile whose link
		    // equals l_pvlege.
		    if(cWhich.Equals("PRIV_NAMEH"))
		    {
				lcTxt_temp = "select p1_text from pvfile where pvfile.link = " + l_pvlege + " " + lcFilters;
				lrsRecord1.Open(GenFunc.resolveTableNames(lcTxt_temp,ref loPubVar), loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly,0);
		
				if(!lrsRecord1.EOF)
				{
					lcTxt_Begin.Append(cRowOn + cColOn) ;
					lcTxt_Begin.Append(lrsRecord1.Fields["p1_text"].Value.ToString().Trim());
					lcTxt_Begin.Append(cColOff + cRowOff) ;
				}
		    }
		    else
		    {
				// An empty FacilityRights means no facility restriction. Otherwise its text is
				// placed inside an SQL IN list unchanged, so it must already be a comma-separated
				// list of literals.
				if(FacilityRights.Length==0)
				{
				  // Style 101 turns s1..s9 into mm/dd/yyyy text, and a null date becomes an empty
				  // string.
				  lcTxt_temp = "select r1, r2, r3, r4, r5, r6, r7, r8, r9, isnull(convert(char(10),s1,101),'') s1, isnull(convert(char(10),s2,101),'') s2, isnull(convert(char(10),s3,101),'') s3, isnull(convert(char(10),s4,101),'') s4, isnull(convert(char(10),s5,101),'') s5, isnull(convert(char(10),s6,101),'') s6, isnull(convert(char(10),s7,101),'') s7, isnull(convert(char(10),s8,101), '') s8, isnull(convert(char(10),s9,101), '') s9, t1, t2, t3, t4, t5, t6, t7, t8, t9, title1, title2, title3, fac_cd, p1_text, p1_let1, p1_let2, pvfile.link l_pvfile, pvlege.qq1, pvlege.qq2, pvlege.qq3, pvlege.qq4, pvlege.qq5, pvlege.qq6, pvlege.qq7, pvlege.qq8, pvlege.qq9, pvlege.qq0 from pvfile join pvlege on pvfile.link = pvlege.l_pvfile where pvlege.link = " + l_pvlege + " " + lcFilters;
				}
				else
				{
				  lcTxt_temp = "select r1, r2, r3, r4, r5, r6, r7, r8, r9, isnull(convert(char(10),s1,101),'') s1, isnull(convert(char(10),s2,101),'') s2, isnull(convert(char(10),s3,101),'') s3, isnull(convert(char(10),s4,101),'') s4, isnull(convert(char(10),s5,101),'') s5, isnull(convert(char(10),s6,101),'') s6, isnull(convert(char(10),s7,101),'') s7, isnull(convert(char(10),s8,101), '') s8, isnull(convert(char(10),s9,101), '') s9, t1, t2, t3, t4, t5, t6, t7, t8, t9, title1, title2, title3, fac_cd, p1_text, p1_let1, p1_let2, pvfile.link l_pvfile, pvlege.qq1, pvlege.qq2, pvlege.qq3, pvlege.qq4, pvlege.qq5, pvlege.qq6, pvlege.qq7, pvlege.qq8, pvlege.qq9, pvlege.qq0 from pvfile join pvlege on pvfile.link = pvlege.l_pvfile where pvlege.link = " + l_pvlege + " and pvfile.fac_cd in ("+FacilityRights+")" + lcFilters;
				}

				lrsRecord1.Open(GenFunc.resolveTableNames(lcTxt_temp,ref loPubVar), loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly,0);

				pcFil1="";
				pnTotal=0;
				lbNewPriv=false;
				// Counts answerable items with tier above 0 for this record. A count of zero sets
				// lbNewPriv, which stops the selection pass from picking any non-answer item. If
				// no row comes back, lbNewPriv stays false.
				lcTxt_temp = "select count(i.link) as tiered from pvitem i " +
					" left join pvgrant g on i.link = g.l_pvitem where i.l_pvfile in (select l_pvfile from pvlege where link = " + 
					l_pvlege + ") and (g.l_pvlege = " + l_pvlege + " or g.l_pvlege is null) and i.tier > 0 and haveans = 1";

				lrsRecord3.Open(GenFunc.resolveTableNames(lcTxt_temp, ref loPubVar), loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly,0);
				if(!lrsRecord3.EOF)
				{
					pnTotal = int.Parse(lrsRecord3.Fields["tiered"].Value.ToString());
					if(pnTotal>0)
					  lbNewPriv = false;
					else
					  lbNewPriv = true;
					lrsRecord3.Close();
				}

				// These three modes always treat the record as not new; below they also set
				// lbShowY3ans, so every item is selected.
				if(cWhich.ToUpper().Equals("PRIVALL".ToUpper()) || cWhich.ToUpper().Equals("PRIV_ITEMS".ToUpper()) || cWhich.ToUpper().Equals("PRIV_ITENT".ToUpper()))
				  lbNewPriv = false;

				// For each header row, the output is: title row, optional leading letter text,
				// approval levels, column-title row, item rows, qq note rows, closing letter text,
				// then a blank spacer row.
				while(!lrsRecord1.EOF)
				{
					// nLastCol restarts for each header row and then grows with each cell written.
					nLastCol = 1 + mnMoveColOff;
					lcTxt_Begin.Append(cRowOn + cColOn) ;
					lcTxt_Begin.Append(mcSkip + "<font size=+1><b>"+ r_move(GenFunc.CleanUpHTMLText(lrsRecord1.Fields["p1_text"].Value.ToString().Trim(),loPubVar),loPubVar.cType.Trim(),false) + "</b></font>" );

					if(cWhich.Equals("PRIVALL") || cWhich.Equals("PRIVANOLEV"))
					{
						if(lrsRecord1.Fields["p1_let1"].Value.ToString().Trim().Length>0)
						{
							nLastCol = 1 + mnMoveColOff;		
							lcTxt_Begin.Append(r_move(mcSkip + GenFunc.CleanUpHTMLText(lrsRecord1.Fields["p1_let1"].Value.ToString(),loPubVar),loPubVar.cType.Trim(),false));
						}
						
						// Only PRIVALL lists approval levels r1..r9, one row for each non-empty r
						// field. Its t field must read "True" or "False" for bool.Parse; "Yes"
						// adds the matching s date, and "No" adds a blank cell.
						if(cWhich.Equals("PRIVALL") == true)
						{
							if((lrsRecord1.Fields["r1"].Value.ToString().Trim().Length>0) || (lrsRecord1.Fields["r2"].Value.ToString().Trim().Length>0))
							{
								nLastCol = 1 + mnMoveColOff;		
								lcTxt_Begin.Append(r_move(mcSkip + "Levels of Approval",loPubVar.cType.Trim(),false));
							}
							for(int ln_Loop=1; ln_Loop<=9;ln_Loop++)
							{
								lcPNTier = ln_Loop.ToString();
								lcPQQgrey = "r" + lcPNTier;
								lcTemp03 = "t" + lcPNTier;
								lcTemp02 = "s" + lcPNTier;

								if(lrsRecord1.Fields[lcPQQgrey].Value.ToString().Trim().Length>0)
								{
									nLastCol = nLastCol + 3 + mnSkipCnt;
									cTemp01 = mcSkip + GenFunc.CleanUpHTMLText(lrsRecord1.Fields[lcPQQgrey].Value.ToString().Trim(),loPubVar) + cColOff + cColOn;
									cTemp01 += mcColOff2;
									if(bool.Parse(lrsRecord1.Fields[lcTemp03].Value.ToString()))
										cTemp01 = cTemp01 + "Yes" + cColOff + cColOn + GenFunc.CleanUpHTMLText(lrsRecord1.Fields[lcTemp02].Value.ToString(),loPubVar);
									else
										cTemp01 = cTemp01 + "No" + cColOff + cColOn + cNBSpace;
									lcTxt_Begin.Append(r_move(cTemp01,loPubVar.cType.Trim(),false));
								}
							}
							// The heading and trailing blank row depend only on r1 or r2. If both
							// are empty, any rows from r3..r9 still appear but without a heading.
							if((lrsRecord1.Fields["r1"].Value.ToString().Trim().Length>0) || (lrsRecord1.Fields["r2"].Value.ToString().Trim().Length>0))
							{
								lcTxt_Begin.Append(r_move("",loPubVar.cType.Trim(),false));
							}
						}
					}
					// lnTemp is later set to how many of the three title columns are in use (1 to
					// 3), and the item pass uses it to decide which grant columns to write.
					lnTemp = 1;
					if(cWhich.Equals("PRIV_2_Y_3") || cWhich.Equals("PRIV_2_Y3T") )
					{
					    nLastCol = nLastCol + 2 + mnSkipCnt;
						lcTxt_Begin.Append(r_move(mcColOff + GenFunc.CleanUpHTMLText(lrsRecord1.Fields["title3"].Value.ToString().Trim(),loPubVar),loPubVar.cType.Trim(),false));
					}
					else
					{
						// arrT gathers the titles that are not hidden, in order, and nArrMax ends
						// as the index of the last slot used. With nothing hidden and no note,
						// three titles give nArrMax 2. With a note it is 3. With all three titles
						// hidden and no note it is −1, and no titles are written.
						string[] arrT;
						int nArrMax;
						string lcColTitle;
						arrT = new string[4];
						arrT[0] = "";
						arrT[1] = "";
						arrT[2] = "";
						arrT[3] = "";
						nArrMax=0;
						lcColTitle = "";
						if(!lbShowRO)
						  arrT[nArrMax++] = lrsRecord1.Fields["title1"].Value.ToString().Trim();
						if(!lbShowGO)
						  arrT[nArrMax++] = lrsRecord1.Fields["title2"].Value.ToString().Trim();
						if(!lbShowMO)
						  arrT[nArrMax++] = lrsRecord1.Fields["title3"].Value.ToString().Trim();
						if(lbShowQ)
						{
						  lcColTitle = "Note";
						  arrT[nArrMax] = lcColTitle;
						}
						else
						{
						  nArrMax--;
						}
						nLastCol = nLastCol + nColumnCnt + mnSkipCnt;
						mnMoveCol += nArrMax;
						lcTemp01 = "";
						lnTemp = 0;
						// Titles are joined with cell separators. An empty title still adds a
						// separator unless it is last, so the columns stay in place. For example,
						// "A", "", "C" gives A, separator, separator, C.
						while(lnTemp <= nArrMax)
						{
							if(arrT[lnTemp].Trim().Length>0)
							{
							  lcTemp01 += GenFunc.CleanUpHTMLText(arrT[lnTemp],loPubVar);
							  if(lnTemp < nArrMax)
								lcTemp01 += cColOff + cColOn;
							}
							else
							{
							  if(lnTemp != nArrMax)
								lcTemp01 = lcTemp01 + cColOff + cColOn;
							}
							lnTemp++;
						}
						lcTxt_Begin.Append(r_move(mcColOff + lcTemp01, loPubVar.cType.Trim(),false));

						// Picks 3 when title3 is present and shown, 2 when title2 is, and
						// otherwise 1, even if title1 is empty or hidden.
						if(lrsRecord1.Fields["title3"].Value.ToString().Trim().Length>0 && !lbShowMO)
							lnTemp = 3;
						else if(lrsRecord1.Fields["title2"].Value.ToString().Trim().Length>0 && !lbShowGO)
							lnTemp = 2;
						else
							lnTemp = 1;
					}
					// The item-level filter is cached in filter2 the same way as filter1, but over
					// four tables.
					if(loPubVar.AppFilt == 1 && !gotfilter2)
					{
						lcFilters = GetFilter(loPubVar, "PVFILE,PVLEGE,PVGRANT,PVITEM");
						gotfilter2 = true;
						filter2 = lcFilters;
					}
					else
					{
						lcFilters = filter2;
					}

					if(FacilityRights.Length==0)
					{
					  // Reads every item of this file together with its grant for this pvlege, or
					  // with no grant at all. Missing grant values become ' ' or −1 markers, and
					  // reason_txt falls back to mon_lne when no reason row matches. Rows come
					  // back in ascending countv order for writing.
					  lcTxt_temp = "select pvitem.link, pvitem.countv, isnull(pvitem.item_text,'') item_text, pvitem.tier, pvitem.prim, pvitem.cd, pvitem.haveans, isnull(pvgrant.mon_lne,' ') mon_lne, isnull(pvgrant.gra_lne,' ') gra_lne, isnull(pvgrant.req_lne,' ') req_lne, isnull(pvgrant.needed,-1) needed, isnull(pvgrant.completed,-1) completed, isnull(convert(char(10),pvgrant.datemet,101),'') datemet, isnull(pvgrant.lifetime,-1) lifetime, isnull(isnull(reason.txt,pvgrant.mon_lne), '') reason_txt, isnull(pvgrant.note,'') note from (pvfile join pvitem on pvitem.l_pvfile = pvfile.link) left join pvgrant on pvitem.link = pvgrant.l_pvitem left join reason on pvgrant.mon_lne = reason.cd where pvfile.link = " + 
						  lrsRecord1.Fields["l_pvfile"].Value.ToString().Trim() + " and (pvgrant.l_pvlege = " + l_pvlege + " or pvgrant.l_pvlege is null) " + lcFilters + " order by countv";
					}
					else
					{
					  lcTxt_temp = "select pvitem.link, pvitem.countv, isnull(pvitem.item_text,'') item_text, pvitem.prim, pvitem.tier, pvitem.cd, pvitem.haveans, isnull(pvgrant.mon_lne,' ') mon_lne, isnull(pvgrant.gra_lne,' ') gra_lne, isnull(pvgrant.req_lne,' ') req_lne, isnull(pvgrant.needed,-1) needed, isnull(pvgrant.completed,-1) completed, isnull(convert(char(10),pvgrant.datemet,101),'') datemet, isnull(pvgrant.lifetime,-1) lifetime, isnull(isnull(reason.txt,pvgrant.mon_lne), '') reason_txt, isnull(pvgrant.note,'') note from (pvfile join pvitem on pvitem.l_pvfile = pvfile.link) left join pvgrant on pvitem.link = pvgrant.l_pvitem left join reason on pvgrant.mon_lne = reason.cd where pvfile.link = " + 
						  lrsRecord1.Fields["l_pvfile"].Value.ToString().Trim() + " and (pvgrant.l_pvlege = " + l_pvlege + " or pvgrant.l_pvlege is null)  and pvfile.fac_cd in ("+FacilityRights+") " + lcFilters + " order by countv";
					}

					lrsRecord2.Open(GenFunc.resolveTableNames(lcTxt_temp,ref loPubVar), loPubVar.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly,0);
					lnLastTier = 0;
						
					lnTotal = 0;
						lnLastTier = -1;
						int lnNextTier = -1;
						int lnSameTier = -1;
						lbShowY3ans = false;
						// lcHistoryType is a comma-delimited list of selected item links that
						// starts with a comma. Searching for ",link," then matches whole ids only;
						// for example, ",12," is not found in ",112,".
						lcHistoryType =",";
						if(cWhich.ToUpper().Equals("PRIVALL".ToUpper()) || cWhich.ToUpper().Equals("PRIV_ITEMS".ToUpper()) || cWhich.ToUpper().Equals("PRIV_ITENT".ToUpper()))
						  lbShowY3ans = true;


					// The selection pass runs only for these modes. In any other mode, such as
					// PRIVANOLEV, the list stays "," and no item cells are written.
					if(cWhich.ToUpper().Equals("PRIV2YTXT".ToUpper()) || cWhich.ToUpper().Equals("PRIV1YTXT".ToUpper()) || cWhich.Equals("PRIV_1_Y") || cWhich.Equals("PRIV_1_Y") || cWhich.Equals("PRIV_1_N") || cWhich.Equals("PRIV_2_Y") || cWhich.Equals("PRIV_2_N") || cWhich.Equals("PRIV_3_Y") || cWhich.Equals("PRIV_3_N") || cWhich.Equals("PRIV_2_Y_3") || cWhich.Equals("PRIV_2_Y3T") ||  cWhich.Equals("PRIVALL") ||  cWhich.Equals("PRIV_ITEMS") ||  cWhich.Equals("PRIV_ITENT"))
					{
					  if(FacilityRights.Length==0)
					  {
						// Same item query, but in descending countv order, so the walk goes from
						// the last item up toward its headings.
						lcTxt_temp = "select pvitem.link, pvitem.countv, isnull(pvitem.item_text,'') item_text, pvitem.prim, pvitem.tier, pvitem.cd, pvitem.haveans, isnull(pvgrant.mon_lne,' ') mon_lne, isnull(pvgrant.gra_lne,' ') gra_lne, isnull(pvgrant.req_lne,' ') req_lne, isnull(pvgrant.needed,-1) needed, isnull(pvgrant.completed,-1) completed, isnull(convert(char(10),pvgrant.datemet,101),'') datemet, isnull(pvgrant.lifetime,-1) lifetime, isnull(isnull(reason.txt,pvgrant.mon_lne), '') reason_txt, isnull(pvgrant.note,'') note from (pvfile join pvitem on pvitem.l_pvfile = pvfile.link) left join pvgrant on pvitem.link = pvgrant.l_pvitem left join reason on pvgrant.mon_lne = reason.cd where pvfile.link = " + 
							lrsRecord1.Fields["l_pvfile"].Value.ToString().Trim() + " and (pvgrant.l_pvlege = " + l_pvlege + " or pvgrant.l_pvlege is null) " + lcFilters + " order by countv desc";
					  }
					  else
					  {
						lcTxt_temp = "select pvitem.link, pvitem.countv, isnull(pvitem.item_text,'') item_text, pvitem.prim, pvitem.tier, pvitem.cd, pvitem.haveans, isnull(pvgrant.mon_lne,' ') mon_lne, isnull(pvgrant.gra_lne,' ') gra_lne, isnull(pvgrant.req_lne,' ') req_lne, isnull(pvgrant.needed,-1) needed, isnull(pvgrant.completed,-1) completed, isnull(convert(char(10),pvgrant.datemet,101),'') datemet, isnull(pvgrant.lifetime,-1) lifetime, isnull(isnull(reason.txt,pvgrant.mon_lne), '') reason_txt, isnull(pvgrant.note,'') note from (pvfile join pvitem on pvitem.l_pvfile = pvfile.link) left join pvgrant on pvitem.link = pvgrant.l_pvitem left join reason on pvgrant.mon_lne = reason.cd where pvfile.link = " + 
							lrsRecord1.Fields["l_pvfile"].Value.ToString().Trim() + " and (pvgrant.l_pvlege = " + l_pvlege + " or pvgrant.l_pvlege is null)  and pvfile.fac_cd in ("+FacilityRights+") " + lcFilters + " order by countv desc";
					  }
								
						loPubVar.oCmd.CommandType = CommandTypeEnum.adCmdText;
						loPubVar.oCmd.CommandText = lcTxt_temp;


						lrsRecord4.Open(GenFunc.resolveTableNames(lcTxt_temp,ref loPubVar), loPubVar.oConn,CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly,0);
						if(!lrsRecord4.EOF)
						{
							// Going upward, an answerable item is selected if privilegePrintThis
							// accepts its required, graduated and monitor values, and its tier
							// becomes lnLastTier. A non-answer heading is selected only if its
							// tier is below lnLastTier (which starts at −1) or equals the tier of
							// the heading selected just before it. For example, an accepted tier-2
							// answer, then a tier-1 heading, then a tier-0 heading are all
							// selected.
							while(!lrsRecord4.EOF)
							{
							  if(lbShowY3ans == true)
							  {
								lcHistoryType += lrsRecord4.Fields["link"].Value.ToString() + ",";
							  }
							  else
							  {
								// tier must parse as an int, and haveans must read "True" or
								// "False", or the walk throws.
								lnNextTier = int.Parse(lrsRecord4.Fields["tier"].Value.ToString());

								if(bool.Parse(lrsRecord4.Fields["haveans"].Value.ToString()))
								{
								  lnSameTier = -1;
								  if(privilegePrintThis(cWhich, lrsRecord4.Fields["req_lne"].Value.ToString().ToUpper(), 
										    lrsRecord4.Fields["gra_lne"].Value.ToString().ToUpper(),
										    lrsRecord4.Fields["mon_lne"].Value.ToString().ToUpper(), l_option))
								  {
									lnLastTier = lnNextTier;
									lcHistoryType += lrsRecord4.Fields["link"].Value.ToString() + ",";
								  }

								}
								else
								{
								  if(!lbNewPriv)
								  {
									if((lnNextTier < lnLastTier) || (lnNextTier == lnSameTier))
									{
									  lnLastTier = lnNextTier;
									  lcHistoryType += lrsRecord4.Fields["link"].Value.ToString() + ",";
									  lnSameTier = lnNextTier;
									}
									else
									{
									  lnSameTier = -1;
									}
								  }
								}

							  }

							  lrsRecord4.MoveNext();
							}
							lrsRecord4.Close();
						}
					}


					// In the ascending pass, each item that passes the prim filter first writes
					// out the row still pending. If the item is in lcHistoryType, its cells then
					// start a new pending row in lcCountString.
					if(!lrsRecord2.EOF)
					{
					while(!lrsRecord2.EOF)
					{
						lnTotal = lnTotal+1;
						lnLastTier = int.Parse(lrsRecord2.Fields["tier"].Value.ToString());
						lcTxt_temp = "";
						// Indents three non-breaking spaces per tier level, so tier 2 gives six.
						// This counts lnLastTier down to 0.
						while(lnLastTier>0)
						{
							lcTxt_temp += "&nbsp;&nbsp;&nbsp;";
							lnLastTier--;
						}
						if(!lbPrimOnly || bool.Parse(lrsRecord2.Fields["prim"].Value.ToString()))
						{
							// Before the pending row is written, its trailing separator is removed
							// so the row ends on a closed cell.
							if(lcCountString.Trim().Length>0)
							{
								if(lcCountString.EndsWith(cColOff + cColOn))
								{
									lcCountString = lcCountString.Substring(0, lcCountString.Length - (cColOff.Length + cColOn.Length));
								}
								lcTxt_Begin.Append(r_move(lcCountString,loPubVar.cType.Trim(),false));
								lcCountString="";
							}
                            string lcComp = "," + lrsRecord2.Fields["link"].Value.ToString() + ",";
							if(lcHistoryType.IndexOf(lcComp)>-1)
							{
							  // The item text sits in a small nested table, with the indentation
							  // in its own cell to the left.
							  lcCountString = lcCountString + "<table border=0><tr><td>" + lcTxt_temp + "</td><td>" + GenFunc.CleanUpHTMLText(lrsRecord2.Fields["item_text"].Value.ToString(),loPubVar) + "</td></tr></table>" + cColOff + cColOn;
							  nLastCol++;

							  if(lbShowS)
							  {
									lcCountString = lcCountString + GenFunc.CleanUpHTMLText(lrsRecord2.Fields["cd"].Value.ToString().Trim(), loPubVar) + cColOff + cColOn;
									nLastCol++;
							  }

							  // Only answerable items get grant columns; a heading row carries
							  // just its text, plus its cd when option 2 is on.
							  if(bool.Parse(lrsRecord2.Fields["haveans"].Value.ToString()))
							  {
									// PRIV_2_Y_3 shows the monitor value and PRIV_2_Y3T shows the
									// reason text. The other modes show required, and then
									// graduated and monitor or reason as lnTemp allows.
									if(cWhich.Equals("PRIV_2_Y_3"))
									{
									  if(!lbShowMO)
									  {
										lcCountString = lcCountString + GenFunc.CleanUpHTMLText(lrsRecord2.Fields["mon_lne"].Value.ToString().Trim(), loPubVar) + cColOff + cColOn;
										nLastCol++;
									  }
									}
									else if(cWhich.Equals("PRIV_2_Y3T"))
									{
										lcCountString = lcCountString + GenFunc.CleanUpHTMLText(lrsRecord2.Fields["reason_txt"].Value.ToString().Trim(), loPubVar) + cColOff + cColOn;
										nLastCol++;
									}
									else
									{
									  if(!lbShowRO)
									  {
										lcCountString = lcCountString + GenFunc.CleanUpHTMLText(lrsRecord2.Fields["req_lne"].Value.ToString().Trim(), loPubVar) + cColOff + cColOn;
										nLastCol++;
									  }

									  if(lnTemp>1)
									  {
										if(!lbShowGO)
										{
										  lcCountString = lcCountString + GenFunc.CleanUpHTMLText(lrsRecord2.Fields["gra_lne"].Value.ToString().Trim(), loPubVar) + cColOff + cColOn;
										  nLastCol++;
										}
										if(lnTemp>2)
										{
										  // The text modes show the reason text, which falls back
										  // to the monitor code, in place of the raw monitor code.
										  if(cWhich.Equals("PRIV2YTXT") || cWhich.ToUpper().Equals("PRIV1YTXT".ToUpper()))
										  {
											if(!lbShowMO)
											{
											  lcCountString = lcCountString + GenFunc.CleanUpHTMLText(lrsRecord2.Fields["reason_txt"].Value.ToString().Trim(), loPubVar) + cColOff + cColOn;
											  nLastCol++;
											}
										  }
										  else
										  {
											if(!lbShowMO)
											{
											  lcCountString = lcCountString + GenFunc.CleanUpHTMLText(lrsRecord2.Fields["mon_lne"].Value.ToString().Trim(), loPubVar) + cColOff + cColOn;
											  nLastCol++;
											}
										  }
										}
									  }
									}
									// A −1 marker means no grant value, which gives an empty cell,
									// and in that case nLastCol is not advanced.
									if(lbShowN)
									{
									  if(int.Parse(lrsRecord2.Fields["needed"].Value.ToString()) > -1)
									  {
										lcCountString = lcCountString + lrsRecord2.Fields["needed"].Value.ToString() + cColOff + cColOn;
										nLastCol++;
									  }
									  else
										lcCountString = lcCountString + cEmptyCol;
									}
									if(lbShowC)
									{
									  if(int.Parse(lrsRecord2.Fields["completed"].Value.ToString()) > -1)
									  {
										lcCountString = lcCountString + lrsRecord2.Fields["completed"].Value.ToString() + cColOff + cColOn;
										nLastCol++;
									  }
									  else
										lcCountString = lcCountString + cEmptyCol;
									}
									// datemet is already an empty string when null, so it is
									// written directly without a marker check.
									if(lbShowD)
									{
									    lcCountString = lcCountString + lrsRecord2.Fields["datemet"].Value.ToString().Trim() + cColOff + cColOn;
										nLastCol++;
									}
									if(lbShowL)
									{
									  if(int.Parse(lrsRecord2.Fields["lifetime"].Value.ToString()) > -1)
									  {
										lcCountString = lcCountString + lrsRecord2.Fields["lifetime"].Value.ToString() + cColOff + cColOn;
										nLastCol++;
									  }
									  else
										lcCountString = lcCountString + cEmptyCol;
									}
									if(lbShowT)
									{
										lcCountString = lcCountString + GenFunc.CleanUpHTMLText(lrsRecord2.Fields["cd"].Value.ToString().Trim(),loPubVar) + cColOff + cColOn;
										nLastCol++;
									}
									// The note is the last column and adds no separator. An empty
									// note becomes "&nbsp;" so the cell is never blank.
									if(lbShowQ)
									{
									  lcTemp02 = lrsRecord2.Fields["note"].Value.ToString().Trim();
									  if(lcTemp02.Length>0)
										lcCountString = lcCountString + GenFunc.CleanUpHTMLText(lcTemp02,loPubVar);
									  else
										lcCountString = lcCountString + "&nbsp;";
									  nLastCol++;
									}
								}
							}
						} // Prim Only
						lrsRecord2.MoveNext();
					}

					// Writes out the last pending row of this header once the loop ends.
					if(lcCountString.Trim().Length>0)
					{
						if(lcCountString.EndsWith(cColOff + cColOn))
						{
							lcCountString = lcCountString.Substring(0, lcCountString.Length - (cColOff.Length + cColOn.Length));
						}
						lcTxt_Begin.Append(r_move(lcCountString,loPubVar.cType.Trim(),false));
					}

					// Checks qq1 through qq9 and then qq0, writing each non-empty one as its own
					// row without HTML cleanup. These rows appear only when the item query
					// returned rows.
					for(int ln_loop=1;ln_loop<=10;ln_loop++)
					{
						if(ln_loop<10)
						  lcPNTier = System.Convert.ToString(ln_loop);
						else
						  lcPNTier="0";

						lcTemp02 = "qq" + lcPNTier;

						if(lrsRecord1.Fields[lcTemp02].Value.ToString().Trim().Length>0)
						{
						  nLastCol = nLastCol + 1 + mnMoveColOff;
						  lcTxt_Begin.Append(r_move(mcSkip + lrsRecord1.Fields[lcTemp02].Value.ToString().Trim(),loPubVar.cType.Trim(),false));
						}
					}
					}
					// The closing letter text p1_let2 appears only in PRIVALL and PRIVANOLEV.
					if((cWhich.Equals("PRIVALL") || cWhich.Equals("PRIVANOLEV")) &&	 ((lrsRecord1.Fields["p1_let2"].Value.ToString().Trim().Length>0)))
					{
					  nLastCol = nLastCol + 1 + mnMoveColOff;
					  lcTxt_Begin.Append(r_move(mcSkip + GenFunc.CleanUpHTMLText(lrsRecord1.Fields["p1_let2"].Value.ToString(),loPubVar),loPubVar.cType.Trim(),false));
					}

					// An empty r_move call adds a spacer row between header records.
					lcTxt_Begin.Append(r_move("",loPubVar.cType.Trim(),false));

					lrsRecord1.MoveNext();
					// lrsRecord2 is closed on every pass so it can be reopened for the next header
					// row's items.
					lrsRecord2.Close();
				}
				lrsRecord1.Close();
		     }

			// Removes a trailing row-open plus cell-open left by the last row. The length used
			// comes from the builder, which matches sOut at this point.
			string sOut = lcTxt_Begin.ToString();
			if(sOut.EndsWith(cRowOn + cColOn))
			  sOut = sOut.Substring(0, lcTxt_Begin.Length - (cRowOn.Length + cColOn.Length));
			// Puts a non-breaking space in every empty cell so each cell has content.
			sOut = sOut.Replace("<td></td>","<td>&nbsp;</td>");

		    return sOut;
	    }
    }
}
