/*
 * Builds the SQL tail of a report query: the left joins, an optional WHERE, and an ORDER BY, all
 * driven by the sort fields a report row names. Execute reads up to six sort names from the
 * current row of loPubVar.oRS, chosen by report type, and then closes that recordset. It passes
 * each name to getOrderExp with a slot number from 1 to 6, which serves as the table alias suffix.
 * getOrderExp reopens oRS against RS_FIELD, resolves the field, and either adds joins to theJoin
 * itself through AddSubTable or returns "expression||joins" from special_sort, which Execute
 * splits on the bars. theJoin, NumChkVars, dbfNames and aliasCnt are shared across these calls and
 * build up over one Execute run, so the slot order decides alias reuse and join order.
 */
using System;
using System.Collections;
using ADODB;
namespace RennoZa
{
	/// <summary>
	/// An instance keeps state between calls; Execute resets theJoin, NumChkVars and dbfNames at
	/// its start, but aliasCnt is only overwritten when getOrderExp resolves a field.
	/// </summary>
	public class RSSort
	{
		/// <summary>
		/// Accumulated SQL text of left joins and facility conditions, to which Execute finally
		/// appends the WHERE and ORDER BY; Execute returns it on success.
		/// </summary>
		private string theJoin;
		/// <summary>
		/// Facility code list taken from the Execute argument and spliced into join conditions by
		/// AddSubTable, either as an IN list or as a single equality.
		/// </summary>
		private string FacilityRights;
		/// <summary>
		/// Trail of step markers such as ",st5,st10" that is appended to error strings so a failure
		/// shows how far Execute got.
		/// </summary>
		private string debug;
		/// <summary>
		/// Alias number of the last table resolved by getOrderExp, which may be a reused alias;
		/// Execute copies it into Group2[6] and Group3[6].
		/// </summary>
		private int aliasCnt;
		/// <summary>
		/// Maps an upper-cased table name to the alias number it first received, so a later sort on
		/// the same table reuses that alias and adds no second join; DR_CHK is never stored here.
		/// </summary>
		private System.Collections.Hashtable dbfNames;
		/// <summary>
		/// Comma-prefixed list of checklist alias numbers, e.g. ",4,5", filled by getOrderExp and
		/// special_sort and turned into the drchklink column by Execute.
		/// </summary>
		private string NumChkVars;

		/// <summary>
		/// Empty entry point; all the work is done through Execute.
		/// </summary>
		[STAThread]
		public static void  Main(string[] args)
		{
		}
		/// <summary>
		/// Same as the four-argument Execute with no sort override.
		/// </summary>
		public virtual System.String Execute(System.String ReportType, PublicVars loPubVar, System.String FacilityRights)
		{
			return Execute(ReportType, loPubVar, FacilityRights, "");
		}
		/// <summary>
		/// Needs loPubVar.oRS open and positioned on the report definition row, because the sort
		/// names are read from it before it is closed. Returns theJoin on success, "No Sort
		/// Requested" when every slot is empty, or a string starting "Error:".
		/// </summary>
		public virtual System.String Execute(System.String ReportType, PublicVars loPubVar, System.String FacilityRights, System.String SortOveride)
		{
			NumChkVars = "";
			debug = "st0";
			theJoin = "";
			this.FacilityRights = FacilityRights;
			System.String m_sort = ""; // master sort select expression
			System.String grp1 = ""; // level 1 group name
			System.String grp2_exp = ""; // level 2 group select expression
			System.String grp2 = ""; // level 2 group name
			System.String grp3_exp = ""; // level 3 group select expression
			System.String grp3 = ""; // level 3 group name
			System.String s1_lse = ""; // L select expression
			System.String m_sort2 = ""; // sort1 select expression
			System.String m_sort3 = ""; // sort2 select expression
			System.String s2_sse = ""; // sort3 select expression
			System.String order = ""; // Complete order by expression
			// A fresh map per call, so alias reuse only spans the sort slots of this one report.
			dbfNames = new System.Collections.Hashtable();
			
			try
			{
				debug = debug + ",st5";
				if (ReportType.Trim().ToUpper().Equals("RS_LIST"))
				{
					debug = debug + ",st10";
					// RS_LIST keeps its sort names in columns C37 to C42: master group, group 2,
					// group 3, then sort1 to sort3.
					m_sort = ((System.Object) loPubVar.oRS.Fields["C37"].Value).ToString().Trim();
					grp2_exp = ((System.Object) loPubVar.oRS.Fields["C38"].Value).ToString().Trim();
					grp3_exp = ((System.Object) loPubVar.oRS.Fields["C39"].Value).ToString().Trim();
					m_sort2 = ((System.Object) loPubVar.oRS.Fields["C40"].Value).ToString().Trim();
					m_sort3 = ((System.Object) loPubVar.oRS.Fields["C41"].Value).ToString().Trim();
					s2_sse = ((System.Object) loPubVar.oRS.Fields["C42"].Value).ToString().Trim();
					// A non-blank override replaces every list sort with a single sort1 entry,
					// e.g. "DRNAME.DR_LNAME" becomes m_sort2 and all grouping is dropped.
					if (SortOveride.Trim() != "")
					{
						m_sort = "";
						grp2_exp = "";
						grp3_exp = "";
						m_sort2 = SortOveride;
						m_sort3 = "";
						s2_sse = "";
					}
				}
				else if (ReportType.Trim().ToUpper().Equals("RS_LET"))
				{
					debug = debug + ",st20";
					// With a DRNAME master, letters fall back to ordering by last name, but only
					// when no other ORDER BY term is built (see the s1_lse check near the end).
					if (loPubVar.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
					{
						s1_lse = "DRNAME.DR_LNAME";
					}
					m_sort = ((System.Object) loPubVar.oRS.Fields["SORTBY"].Value).ToString().Trim();
				}
				else if (ReportType.Trim().ToUpper().Equals("RS_LAB"))
				{
					debug = debug + ",st25";
					m_sort = ((System.Object) loPubVar.oRS.Fields["SORTBY"].Value).ToString().Trim();
				}
				else if (ReportType.Trim().ToUpper().Equals("EXPORTS"))
				{
					debug = debug + ",st35";
					// not sure yet what sort to use on export if any
					m_sort = "";
				}
				else if (ReportType.Trim().ToUpper().Equals("RS_NOTE"))
				{
					debug = debug + ",st35";
					// not sure yet what sort to use on export if any
					m_sort = "";
				}
				else if ((ReportType.Trim().ToUpper().IndexOf("RS_NOTET") > - 1))
				{
					debug = debug + ",st35";
					// not sure yet what sort to use on export if any
					m_sort = "";
					int vnx = (ReportType.Trim().ToUpper().IndexOf(":"));
					System.String vcStr = "";
					if (vnx > - 1)
					{
						// Keeps the first vnx-1 characters, e.g. "RS_NOTET:5" has its colon at 8
						// and becomes "RS_NOTE"; only the later RS_LET test reads this local.
						vcStr = ReportType.Trim().ToUpper().Substring(0, (vnx - 1));
						ReportType = vcStr;
					}
				}
				else if (ReportType.Trim().ToUpper().Equals("RS_GEN"))
				{
					debug = debug + ",st35";
					// not sure yet what sort to use on export if any
					m_sort = "";
				}
				else
				{
					debug = debug + ",st40";
					// Unknown types return before oRS is closed and before any joins are built.
					return "Error: Invalid Report Type:" + ReportType.Trim();
				}
				debug = debug + ",st45";
				try
				{
					// Closed so getOrderExp can reopen the same recordset for RS_FIELD lookups; a
					// close failure, such as on an already-closed recordset, is ignored.
					loPubVar.oRS.Close();
				}
				catch (System.Exception e)
				{
				}
				debug = debug + ",st55";
				// Leaves theJoin empty, so nothing is returned to join on.
				if (m_sort.Length + grp2_exp.Length + grp3_exp.Length + m_sort2.Length + m_sort3.Length + s2_sse.Length + s1_lse.Length < 1)
				{
					debug = debug + ",st60";
					return "No Sort Requested";
				}
				debug = debug + ",st65";
				// The slot number passed here becomes the alias suffix: 1 for the master group, 2
				// and 3 for the groups, 4 to 6 for sort1 to sort3.
				m_sort = getOrderExp(m_sort, loPubVar, 1);

				// Tests loPubVar.ReportType, not the parameter. Only RS_LIST sets grp1, so the
				// ORDER BY refers to the column name grp1 while the bare expression goes into
				// Group1 elements 3 and 5.
				if (loPubVar.ReportType.ToUpper().Equals("RS_LIST") && m_sort.Trim().Length > 0)
				{
					grp1 = "grp1";
					// Splits "expr||joins". The index must be above 0, and the +3 skips both bars
					// and the next character, e.g. "x1.cd|| left join y" sends "left join y" to
					// theJoin and keeps "x1.cd".
					if (m_sort.IndexOf("||") > 0)
					{
						theJoin = theJoin + m_sort.Substring(m_sort.IndexOf("||") + 3, m_sort.Length - (m_sort.IndexOf("||") + 3));
						m_sort = m_sort.Substring(0, m_sort.IndexOf("||"));
					}

					loPubVar.Group1[3] = m_sort;
					loPubVar.Group1[5] = m_sort;
				}


				grp2_exp = getOrderExp(grp2_exp, loPubVar, 2);
				// Records the alias behind the group 2 expression; for an empty slot it holds
				// whatever the last resolved field left there.
				loPubVar.Group2[6] = System.Convert.ToString(aliasCnt);
				if (loPubVar.ReportType.ToUpper().Equals("RS_LIST") && grp2_exp.Trim().Length > 0)
				{
					grp2 = "grp2";
					if (grp2_exp.IndexOf("||") > 0)
					{
						theJoin = theJoin + grp2_exp.Substring(grp2_exp.IndexOf("||") + 3, grp2_exp.Length - (grp2_exp.IndexOf("||") + 3));
						grp2_exp = grp2_exp.Substring(0, grp2_exp.IndexOf("||"));
					}
					loPubVar.Group2[3] = grp2_exp;
					loPubVar.Group2[5] = grp2_exp;
				}


				grp3_exp = getOrderExp(grp3_exp, loPubVar, 3);
				loPubVar.Group3[6] = System.Convert.ToString(aliasCnt);
				if (loPubVar.ReportType.ToUpper().Equals("RS_LIST") && grp3_exp.Trim().Length > 0)
				{
					grp3 = "grp3";
					if (grp3_exp.IndexOf("||") > 0)
					{
						theJoin = theJoin + grp3_exp.Substring(grp3_exp.IndexOf("||") + 3, grp3_exp.Length - (grp3_exp.IndexOf("||") + 3));
						grp3_exp = grp3_exp.Substring(0, grp3_exp.IndexOf("||"));
					}
					loPubVar.Group3[3] = grp3_exp;
					loPubVar.Group3[5] = grp3_exp;
				}


				// The three sort slots are split and joined for every report type, not just
				// RS_LIST.
				m_sort2 = getOrderExp(m_sort2, loPubVar, 4);
				if (m_sort2.IndexOf("||") > 0)
				{
					theJoin = theJoin + m_sort2.Substring(m_sort2.IndexOf("||") + 3, m_sort2.Length - (m_sort2.IndexOf("||") + 3));
					m_sort2 = m_sort2.Substring(0, m_sort2.IndexOf("||"));
				}
				m_sort3 = getOrderExp(m_sort3, loPubVar, 5);
				if (m_sort3.IndexOf("||") > 0)
				{
					theJoin = theJoin + m_sort3.Substring(m_sort3.IndexOf("||") + 3, m_sort3.Length - (m_sort3.IndexOf("||") + 3));
					m_sort3 = m_sort3.Substring(0, m_sort3.IndexOf("||"));
				}
				s2_sse = getOrderExp(s2_sse, loPubVar, 6);
				if (s2_sse.IndexOf("||") > 0)
				{
					theJoin = theJoin + s2_sse.Substring(s2_sse.IndexOf("||") + 3, s2_sse.Length - (s2_sse.IndexOf("||") + 3));
					s2_sse = s2_sse.Substring(0, s2_sse.IndexOf("||"));
				}
				
				// defines select fields for sorting
				loPubVar.SortCols = loPubVar.SortCols + " ";
				debug = debug + ",st70";
				debug = debug + ",st75";
				// defines order by clause

				string tempSortExpr = " ref_priority, (select top 1 sp.last_refer from dr_spec sp where sp.dr_id = drname.dr_id and sp.primspec = 1 AND SP.last_refer IS NOT NULL order by sp.last_refer desc),  (select top 1 sp.ref_cnt from dr_spec sp where sp.dr_id = drname.dr_id and sp.primspec = 1 order by sp.ref_cnt desc) ";
				debug = debug + ",st105";
                // For letters the resolved master expression itself is the first ORDER BY term,
                // whereas RS_LIST only names the column grp1.
                if (ReportType.Trim().ToUpper().Equals("RS_LET")) grp1 = m_sort;
				order = grp1.Trim();
				// Each term gets a leading comma only when order already has text, e.g. no grp1
				// plus grp2 and a sort1 field gives "grp2,sort1".
				if (order.Length > 0 && grp2.Length > 0)
				{
					debug = debug + ",st110";
					order += ("," + grp2.Trim());
				}
				else if (grp2.Length > 0)
				{
					debug = debug + ",st115";
					order += grp2.Trim();
				}
				debug = debug + ",st120";
				if (order.Length > 0 && grp3.Length > 0)
				{
					debug = debug + ",st125";
					order += ("," + grp3.Trim());
				}
				else if (grp3.Length > 0)
				{
					debug = debug + ",st130";
					order += grp3.Trim();
				}
				debug = debug + ",st135";
				if (order.Length > 0 && m_sort2.Length > 0)
				{
					debug = debug + ",st140";
					// getOrderExp returns FAIRNSSPTY unchanged, so it has no select column to
					// name; the inline expression goes into the ORDER BY instead.
					if (m_sort2.Trim().ToUpper() != "FAIRNSSPTY")
						order += ",sort1";
					else
						order += ("," + tempSortExpr);
				}
				else if (m_sort2.Length > 0)
				{
					debug = debug + ",st145";
					if (m_sort2.Trim().ToUpper() != "FAIRNSSPTY")
						order += "sort1";
					else
						order += tempSortExpr;
				}
				if (order.Length > 0 && m_sort3.Length > 0)
				{
					debug = debug + ",st150";
					if (m_sort3.Trim().ToUpper() != "FAIRNSSPTY")
						order += ",sort2";
					else
						order += ("," + tempSortExpr);
				}
				else if (m_sort3.Length > 0)
				{
					debug = debug + ",st155";
					if (m_sort3.Trim().ToUpper() != "FAIRNSSPTY")
						order += "sort2";
					else
						order += tempSortExpr;
				}
				debug = debug + ",st160";
				if (order.Length > 0 && s2_sse.Length > 0)
				{
					debug = debug + ",st165";
					if (s2_sse.Trim().ToUpper() != "FAIRNSSPTY")
						order += ",sort3";
					else
						order += ("," + tempSortExpr);
				}
				else if (s2_sse.Length > 0)
				{
					debug = debug + ",st170";
					if (s2_sse.Trim().ToUpper() != "FAIRNSSPTY")
						order += "sort3";
					else
						order += tempSortExpr;
				}
				// The last-name fallback applies only when nothing else was ordered and the master
				// sort is empty.
				if (order.Length == 0 && m_sort.Trim().Length == 0)
				{
					order += s1_lse;
				}
				// Adds the select aliases sort1 to sort3 that the ORDER BY names; FAIRNSSPTY slots
				// are skipped because they were written inline.
				if (loPubVar.SortCols.Length > 0 && m_sort2.Trim().Length > 0 && m_sort2.Trim().ToUpper() != "FAIRNSSPTY")
				{
					loPubVar.SortCols = loPubVar.SortCols + "," + m_sort2.Trim() + " as sort1";
				}
				else if (m_sort2.Trim().Length > 0 && m_sort2.Trim().ToUpper() != "FAIRNSSPTY")
				{
					loPubVar.SortCols = loPubVar.SortCols + m_sort2.Trim() + " as sort1";
				}
				if (loPubVar.SortCols.Length > 0 && m_sort3.Trim().Length > 0 && m_sort3.Trim().ToUpper() != "FAIRNSSPTY")
				{
					loPubVar.SortCols = loPubVar.SortCols + "," + m_sort3.Trim() + " as sort2";
				}
				else if (m_sort3.Trim().Length > 0 && m_sort3.Trim().ToUpper() != "FAIRNSSPTY")
				{
					loPubVar.SortCols = loPubVar.SortCols + m_sort3.Trim() + " as sort2";
				}
				if (loPubVar.SortCols.Length > 0 && s2_sse.Trim().Length > 0 && s2_sse.Trim().ToUpper() != "FAIRNSSPTY")
				{
					loPubVar.SortCols = loPubVar.SortCols + "," + s2_sse.Trim() + " as sort3";
				}
				else if (s2_sse.Trim().Length > 0 && s2_sse.Trim().ToUpper() != "FAIRNSSPTY")
				{
					loPubVar.SortCols = loPubVar.SortCols + s2_sse.Trim() + " as sort3";
				}
				char[] ChkSep = new char[]{','};
				System.String[] ChkVars;
				int f;
				if (NumChkVars.Length > 0)
				{
					// Substring(1) drops the leading comma. With one alias the column is that
					// checklist's link. With several, e.g. ",4,5", it becomes "case when
					// dr_chk4.link = dr_chk5.link then dr_chk4.link when dr_chk4.link is null and
					// dr_chk5.link is null then null else -1 end as drchklink".
					ChkVars = NumChkVars.Substring(1).Split(ChkSep);
					if (ChkVars.Length == 1)
						loPubVar.SortCols = loPubVar.SortCols + ",dr_chk" + ChkVars[0] + ".link as drchklink ";
					else if (ChkVars.Length > 0)
					{
						loPubVar.SortCols = loPubVar.SortCols + ",case when ";
						for (f = 0; f < ChkVars.Length; f++)
						{
							if (f < ChkVars.Length - 1)
								loPubVar.SortCols = loPubVar.SortCols + "dr_chk" + ChkVars[f] + ".link = dr_chk" + ChkVars[f + 1] + ".link and ";
						}
						// Cuts from the last "and", which is the trailing connector just appended,
						// leaving a single space before "then".
						loPubVar.SortCols = loPubVar.SortCols.Substring(0, loPubVar.SortCols.LastIndexOf("and"));
						loPubVar.SortCols = loPubVar.SortCols + "then dr_chk" + ChkVars[0] + ".link when ";
						for (f = 0; f < ChkVars.Length; f++)
						{
							loPubVar.SortCols = loPubVar.SortCols + "dr_chk" + ChkVars[f] + ".link is null and ";
						}
						loPubVar.SortCols = loPubVar.SortCols.Substring(0, loPubVar.SortCols.LastIndexOf("and"));
						loPubVar.SortCols = loPubVar.SortCols + "then null else -1 end as drchklink ";
					}
				}
				
				System.String lcSurSelVars = "";
				System.String lcSurFrmVars = "";
				// For each table joined for sorting, copies any matching filter condition onto its
				// aliased copy. Example: filter ("ADMIT", ..., "ADMIT.type=1") with sort alias 4
				// becomes "Where ADMIT4.type=1", and later matches are added with " and ". A sort
				// table named address1 is matched against the filter name address.
				if (loPubVar.AppFilt != 0)
				{
					debug = debug + ",st180";
					try
					{
						debug = debug + ",st185";
						for (var af = 0; af < loPubVar.SortVars.Length;af++)
						{
							debug = "stforo n=" + af;
							for (var ag = 0; ag < loPubVar.FilterVars.Length; ag++)
							{
								debug = debug + ",st190";
								lcSurFrmVars = loPubVar.SortVars[af][0];
								if (lcSurFrmVars.ToUpper().Equals("address1".ToUpper()))
									lcSurFrmVars = "address";
								if (loPubVar.FilterVars[ag][0] != null)
								if (lcSurFrmVars.ToUpper().Equals(loPubVar.FilterVars[ag][0].ToUpper()))
								{
									debug = debug + ",st195";
									System.String leftNums = loPubVar.SortVars[af][3];
									if (lcSurSelVars.Length > 0)
									{
										debug = debug + ",st200";
										// A condition is copied only when theJoin really contains
										// the table name followed by its alias, e.g. "ADMIT4".
										if ((theJoin.IndexOf(loPubVar.FilterVars[ag][0] + leftNums) > - 1))
											lcSurSelVars += (" and " + loPubVar.FilterVars[ag][2].Replace(loPubVar.FilterVars[ag][0] + ".", loPubVar.FilterVars[ag][0] + leftNums + "."));
									}
									else
									{
										debug = debug + ",st205";
										if ((theJoin.IndexOf(loPubVar.FilterVars[ag][0] + leftNums) > - 1))
											lcSurSelVars = ("Where " + loPubVar.FilterVars[ag][2].Replace(loPubVar.FilterVars[ag][0] + ".", loPubVar.FilterVars[ag][0] + leftNums + "."));
									}
									debug = debug + ",st210";
									debug = debug + ",st215";
								}
							}
						}
					}
					catch (System.NullReferenceException)
					{
						debug = debug + ",st220";
						return "Error: In Sort Debug:" + debug;
					}
				}
				debug = debug + ",st225";

				// The filter text and ORDER BY are appended only when some order term exists;
				// without one, lcSurSelVars is discarded.
				if (order.Length > 0)
				{
					debug = debug + ",st230";
					theJoin += " " + lcSurSelVars.Trim() + " order by " + order.Trim();
				}
				debug = debug + ",st235";
			}
			catch (System.Exception e)
			{
                debug = debug + ",st240";
                return "Error: " + e.Message + " Debug" + debug;
			}
			return theJoin;
		}

		/// <summary>
		/// Resolves one sort name to a select expression, where aliasCnt is the slot number.
		/// Returns empty or FAIRNSSPTY input unchanged, an "Error:" string if RS_FIELD has no such
		/// name, special_sort's "expr||joins" for checklist fields, or the field expression with
		/// its table renamed to the alias. Along the way it appends to theJoin, SortVars, SortCols
		/// and NumChkVars.
		/// </summary>
		private System.String getOrderExp(System.String Sort, PublicVars loPubVar, int aliasCnt)
		{
			// The fairness sentinel skips the lookup entirely; Execute recognises it by name.
			if (Sort.Trim().ToUpper() == "FAIRNSSPTY")
			{
			}
			else if (Sort.Length > 0)
			{
				int n = 0;
				// added the following line to ensure that sort routine fully executes and won't get hung up
				loPubVar.oRS.CacheSize = 100;
				System.String cTestSort = Sort;
				System.String allParams = "";
				bool nords = false;
				// "name:params" is split so that only the name is looked up; the params go to
				// AddSubTable for GenFunc.getJoins. A colon at position 0 is not split.
				if (Sort.IndexOf(":") > 0)
				{
					allParams = Sort.Substring(Sort.IndexOf(":") + 1, (Sort.Length) - Sort.IndexOf(":") - 1);
					Sort = Sort.Substring(0, Sort.IndexOf(":"));
				}

				// Single quotes are doubled so the name stays inside the SQL literal.
				loPubVar.oRS.Open("Select * from RS_FIELD where full_name = '" + Sort.Trim().Replace("'", "''") + "'", loPubVar.oConn, ADODB.CursorTypeEnum.adOpenForwardOnly, ADODB.LockTypeEnum.adLockReadOnly, 0);
				if (loPubVar.oRS.EOF && loPubVar.oRS.BOF)
				{
					return "Error: Unable to find this variable selected for sorting:" + Sort.Trim();
				}

				loPubVar.oRS.MoveFirst();
				System.String cSortCmd = ((System.Object) loPubVar.oRS.Fields["sort_command"].Value).ToString().Trim();
				// A sort_command sends the original text, colon part included, to special_sort;
				// oRS is still open, and special_sort reads it and then closes it.
				if (!cSortCmd.Trim().Equals(""))
					return special_sort(cTestSort, loPubVar, aliasCnt);
				System.String cDbfs = "";
				System.String lcMasAlias = "";
				// Checklist-type sources are all read through DR_CHK, and lcMasAlias becomes the
				// chklist sch_type filter, e.g. DR_ITEMS_CHKLIST gives "DR" for a DRNAME master or
				// master link "196", and "POP" otherwise.
				if (((System.Object) loPubVar.oRS.Fields["DBF_NAME"].Value).ToString().Trim().ToUpper().Equals("PVGRANTS"))
				{
					cDbfs = "PVGRANT";
				}
				else if (((System.Object) loPubVar.oRS.Fields["DBF_NAME"].Value).ToString().Trim().ToUpper().Equals("DR_ITEMS_CHKLIST"))
				{
					if (loPubVar.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
						lcMasAlias = "DR";
					else if (loPubVar.cMasterLink.Equals("196"))
						lcMasAlias = "DR";
					else
						lcMasAlias = "POP";
					cDbfs = "DR_CHK";
				}
				else if (((System.Object) loPubVar.oRS.Fields["DBF_NAME"].Value).ToString().Trim().ToUpper().Equals("WORKFLOW"))
				{
					lcMasAlias = "WRK";
					cDbfs = "DR_CHK";
				}
				else if (((System.Object) loPubVar.oRS.Fields["DBF_NAME"].Value).ToString().Trim().ToUpper().Equals("DR_ADDR_CHKLIST"))
				{
					lcMasAlias = "DR";
					cDbfs = "DR_CHK";
				}
				else if (((System.Object) loPubVar.oRS.Fields["DBF_NAME"].Value).ToString().Trim().ToUpper().Equals("PEER_REVIEW"))
				{
					// adds the ability to use PATIENT data in the sorting module for PEER_REVIEW
					// codes when the custom master is 'PATIENT'
					lcMasAlias = "PR";
					cDbfs = "DR_CHK";
					// With a PATIENT master, peer review rows are reached through ADMIT, handled
					// by the nords branch below.
					if (loPubVar.cMaster.ToUpper() == "PATIENT")
						nords = true;
				}
				else if (((System.Object) loPubVar.oRS.Fields["DBF_NAME"].Value).ToString().Trim().ToUpper().Equals("OUTBOUND_TRACK"))
				{
					lcMasAlias = "TRACK";
					cDbfs = "DR_CHK";
				}
				else
				{
					cDbfs = ((System.Object) loPubVar.oRS.Fields["DBF_NAME"].Value).ToString().Trim();
				}
				bool addSub = true;
				// A repeated table reuses its first alias and adds no joins, e.g. slot 2 and slot
				// 4 both on ADMIT both use ADMIT2. Each DR_CHK sort gets its own alias and join.
				if (dbfNames.ContainsKey(cDbfs.ToUpper()) && cDbfs.ToUpper() != "DR_CHK")
				{
					aliasCnt = System.Convert.ToInt32(dbfNames[cDbfs.ToUpper()].ToString());
					addSub = false;
				}
				else if (cDbfs.ToUpper() != "DR_CHK")
					dbfNames.Add(cDbfs.ToUpper(), System.Convert.ToString(aliasCnt));
				// Execute reads this field right after the call to store the group alias.
				this.aliasCnt = aliasCnt;
				// Builds the PATIENT to ADMIT to DR_CHK to CHKLIST chain directly, adds no
				// SortVars entry, and qualifies both checklist prefixes with the alias.
				if (nords)
				{
					Sort = ((System.Object) loPubVar.oRS.Fields["F_NAME"].Value).ToString().Trim();
					Sort = GenFunc.RemoveComments(Sort);
					Sort = Sort.ToLower().Replace("chklist.", "chklist" + System.Convert.ToString(aliasCnt) + ".");
					Sort = Sort.ToLower().Replace("dr_chk.", "dr_chk" + System.Convert.ToString(aliasCnt) + ".");
					loPubVar.oRS.Close();
					theJoin += (" left join ADMIT ADMIT" + System.Convert.ToString(aliasCnt) + " on ADMIT" + System.Convert.ToString(aliasCnt) + ".L_PATIENT=PATIENT.LINK");
					theJoin += (" left join DR_CHK DR_CHK" + System.Convert.ToString(aliasCnt) + " on DR_CHK" + System.Convert.ToString(aliasCnt) + ".L_ADMIT=ADMIT" + System.Convert.ToString(aliasCnt) + ".LINK");
					theJoin += (" left join CHKLIST CHKLIST" + System.Convert.ToString(aliasCnt) + " on CHKLIST" + System.Convert.ToString(aliasCnt) + ".LINK=DR_CHK" + System.Convert.ToString(aliasCnt) + ".L_CHKLIST");
					return Sort;
				}
				else
				{
					// For a non-master table, the entry [table, sort name, "Link_Join"+n, alias]
					// is added. SortVars[0] is reused while its table name is empty, and otherwise
					// the array is grown. Example: length 2 after growing on ADMIT alias 4 adds ",
					// ADMIT4.link as Link_Join2" to SortCols.
					if (!cDbfs.ToUpper().Equals(loPubVar.cMaster.ToUpper()))
					{
						// all the sort items live here
						if (!loPubVar.SortVars[0][0].Equals(""))
						{
							// extend
							loPubVar.SortVars = GenFunc.ASize(loPubVar.SortVars);
						}
						n = loPubVar.SortVars.Length;
						loPubVar.SortVars[n - 1][0] = cDbfs;
						loPubVar.SortVars[n - 1][1] = Sort;
						loPubVar.SortVars[n - 1][2] = "Link_Join" + System.Convert.ToString(n);
						loPubVar.SortVars[n - 1][3] = System.Convert.ToString(aliasCnt);
                        loPubVar.SortCols = loPubVar.SortCols + ", " + cDbfs + System.Convert.ToString(aliasCnt) + ".link as " + loPubVar.SortVars[n - 1][2];
					}
					// add the select field to this dbf based on the sort criteria
					Sort = ((System.Object) loPubVar.oRS.Fields["F_NAME"].Value).ToString().Trim();
					// get rid of select comments
					Sort = GenFunc.RemoveComments(Sort);
					// The whole expression is lowercased while "table." becomes "table{alias}.",
					// e.g. "ADMIT.Type" with alias 4 becomes "admit4.type".
					if (!cDbfs.ToUpper().Equals(loPubVar.cMaster.ToUpper()))
					{
						Sort = Sort.ToLower().Replace(cDbfs.ToLower() + ".", cDbfs.ToLower() + System.Convert.ToString(aliasCnt) + ".");
					}
					loPubVar.oRS.Close();
					// Joins are built only on a table's first use; a reused alias relies on the
					// joins already in theJoin.
					if (addSub)
						AddSubTable(cDbfs, loPubVar, allParams, aliasCnt);
					// For checklists, a DR_CHK master first gets a self join on link. The
					// following "and ... sch_type" text then extends the ON clause of the most
					// recent dr_chk join in theJoin before chklist is joined under the same alias.
					if (cDbfs.ToUpper().Equals("DR_CHK".ToUpper()))
					{
						if (loPubVar.cMaster.ToUpper() == "DR_CHK")
						{
						theJoin = theJoin + " left join dr_chk dr_chk" + System.Convert.ToString(aliasCnt) + " on dr_chk" + System.Convert.ToString(aliasCnt) + ".link = DR_CHK.LINK ";
						}
						NumChkVars = NumChkVars + "," + System.Convert.ToString(aliasCnt);
						if (Sort.ToLower().IndexOf("chklist.")>-1)
							Sort = Sort.ToLower().Replace("chklist.", "chklist" + System.Convert.ToString(aliasCnt) + ".");
						theJoin = theJoin + " and dr_chk" + System.Convert.ToString(aliasCnt) + ".l_chklist in (select link from chklist where sch_type = '" + lcMasAlias + "') left join chklist chklist" + System.Convert.ToString(aliasCnt) + " on chklist" + System.Convert.ToString(aliasCnt) + ".link = dr_chk" + System.Convert.ToString(aliasCnt) + ".l_chklist ";
					}
				}
			}
			return Sort;
		}


		/// <summary>
		/// Adds the left joins that connect the master to cDbfs under the given alias. It seeds one
		/// path entry (cDbfs reached by cDbfs.L_&lt;master&gt; = master.LINK), lets
		/// GenFunc.getJoins extend the parallel arrays and allDbfCnt, then turns each entry into a
		/// join with facility conditions.
		/// </summary>
		private void AddSubTable(System.String cDbfs, PublicVars loPubVar, System.String lcOptions, int aliasCnt)
		{
			// determine who points to this table
			bool addSub = true;
			if (!cDbfs.Equals(loPubVar.cMaster))
			{
				if (addSub)
				{
					// must be one of these build it
					if (loPubVar.otherData.Length > 0)
					{
						loPubVar.otherData = loPubVar.otherData + " OR ";
					}
					// allDbfCnt restarts at 0 so the seed occupies entry 0 of every parallel
					// array.
					loPubVar.allDbfCnt = 0;
					loPubVar.otherData = "TO_DBF = '" + cDbfs + "'";
					loPubVar.allDbf = GenFunc.ASize(loPubVar.allDbf, 1);
					loPubVar.lasub_dbf = GenFunc.ASize(loPubVar.lasub_dbf, 1);
					loPubVar.linkList = GenFunc.ASize(loPubVar.linkList, 1);
					loPubVar.linkfrom = GenFunc.ASize(loPubVar.linkfrom, 1);
					loPubVar.FacilityExists = GenFunc.ASize(loPubVar.FacilityExists);
					loPubVar.FromDbf = GenFunc.ASize(loPubVar.FromDbf, 1);
					loPubVar.allDbf[loPubVar.allDbfCnt] = cDbfs;
					loPubVar.lasub_dbf[loPubVar.allDbfCnt] = cDbfs;
					// Example: master DRNAME, table ADMIT, alias 3 gives " left join ADMIT ADMIT3
					// on DRNAME.LINK=ADMIT3.L_DRNAME".
					loPubVar.linkList[loPubVar.allDbfCnt] = "L_" + loPubVar.cMaster;
					loPubVar.linkfrom[loPubVar.allDbfCnt] = "LINK";
					loPubVar.FromDbf[loPubVar.allDbfCnt] = loPubVar.cMaster;
					loPubVar.allDbfCnt++;
					GenFunc.getJoins(loPubVar, lcOptions);
					// format links
					for (var f = 0;f<loPubVar.allDbfCnt;f++)
					{
						debug = debug + ",st80";
						// we don't want to add multiple join information if not necessary
						System.String theChk = " leftjoin " + loPubVar.lasub_dbf[f];
						if (theJoin.IndexOf(theChk) < 0)
						{
							theJoin = theJoin + " left join " + loPubVar.lasub_dbf[f] + " " + loPubVar.lasub_dbf[f] + System.Convert.ToString(aliasCnt);
							// The link column text is requalified so it points at the aliased copy
							// of the table.
							loPubVar.linkList[f] = loPubVar.linkList[f].Replace(loPubVar.lasub_dbf[f] + ".", loPubVar.lasub_dbf[f] + System.Convert.ToString(aliasCnt) + ".");

							// Intermediate tables are referenced by their aliased name; only the
							// master keeps its bare name.
							if (loPubVar.FromDbf[f] != loPubVar.cMaster)
							{
								theJoin = theJoin + " on " + loPubVar.FromDbf[f] + System.Convert.ToString(aliasCnt) + "." + loPubVar.linkfrom[f] + "=" + loPubVar.lasub_dbf[f] + System.Convert.ToString(aliasCnt) + "." + loPubVar.linkList[f];
							}
							else
							{
								theJoin = theJoin + " on " + loPubVar.FromDbf[f] + "." + loPubVar.linkfrom[f] + "=" + loPubVar.lasub_dbf[f] + System.Convert.ToString(aliasCnt) + "." + loPubVar.linkList[f];
							}
							// model facility rights
							if (!loPubVar.cType.Trim().ToUpper().Equals("RS_GEN".ToUpper()) && loPubVar.FacilityExists[f])
							{
								if (loPubVar.lasub_dbf[f].Trim().ToUpper().Equals("STFSTATU".ToUpper()))
								{
									// stfstatu is not built for forms
									if (loPubVar.cType.Trim().ToUpper().Equals("OFORMS".ToUpper()) && FacilityRights.Length == 0)
									{
									}
									else
									{
										// A list with no comma, a single code or empty, is
										// compared by equality on stfstatu.
										if (FacilityRights.IndexOf(",") == -1)
										{
											theJoin = theJoin + " and stfstatu" + System.Convert.ToString(aliasCnt) + ".fac_cd = " + FacilityRights + " ";
										}

										if (!loPubVar.cType.Trim().ToUpper().Equals("OFORMS".ToUpper()))
										{
											// Outside OFORMS, the row's facility must also appear
											// in facaccess for the login or for any group that
											// login belongs to.
											theJoin = theJoin + " and exists (select * from facaccess where (l_syslogin = " + loPubVar.l_syslogin + " or facaccess.l_syslogin in (select l_groups from group_users where l_syslogin = " + loPubVar.l_syslogin + ")) and fac_cd = stfstatu" + System.Convert.ToString(aliasCnt) + ".fac_cd and active123 = stfstatu" + System.Convert.ToString(aliasCnt) + ".active123) ";
										}
									}
								}
								else
								{
									if (loPubVar.cType.Trim().ToUpper().Equals("OFORMS".ToUpper()) && FacilityRights.Length == 0)
									{
									}
									else
									{
										// Other tables pass when their fac_cd is in the rights
										// list or is empty.
										theJoin = theJoin + " and (" + loPubVar.lasub_dbf[f] + System.Convert.ToString(aliasCnt) + ".fac_cd in (" + FacilityRights + ") or len(" + loPubVar.lasub_dbf[f] + System.Convert.ToString(aliasCnt) + ".fac_cd) = 0) ";
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Builds the expression and joins for a checklist sort and returns them as "expr||joins"
		/// for Execute to split. The text after the first colon is parsed, e.g. "X:12:Y3,2" gives
		/// chkNum "12", chkChain "3" and chkCount "2"; with no comma chkCount stays "0". The colon
		/// found in that remainder decides between using sort_command as is and joining a specific
		/// checklist item.
		/// </summary>
		private System.String special_sort(System.String Sort, PublicVars loPubVar, int aliasCnt)
		{
			System.String lcSort = "";
			System.String chkNum = "";
			System.String chkChain = "";
			System.String chkCount = "";
			if (Sort.Length > 0)
			{
				// Records this alias for the drchklink column and marks the report as sorting on a
				// checklist.
				NumChkVars = NumChkVars + "," + System.Convert.ToString(aliasCnt);
				loPubVar.isSortChklist = true;
				int n = 0;
				// added the following line to ensure that sort routine fully executes and won't get hung up
				loPubVar.oRS.CacheSize = 100;
				System.String cNeedArg = "";
				int ncolon = Sort.IndexOf(":");
				cNeedArg = Sort.Substring(ncolon + 1, Sort.Length - (ncolon + 1));
				ncolon = cNeedArg.IndexOf(":");
				if (ncolon > - 1)
				{
					chkNum = cNeedArg.Substring(0, ncolon);
					cNeedArg = cNeedArg.Substring(ncolon + 1, cNeedArg.Length - (ncolon + 1));
					chkChain = cNeedArg.Substring(cNeedArg.IndexOf("Y") + 1, cNeedArg.Length - (cNeedArg.IndexOf("Y") + 1));
					chkCount = "0";
					if (chkChain.IndexOf(",") > 0)
					{
						chkCount = chkChain.Substring(chkChain.IndexOf(",") + 1);
						chkChain = chkChain.Substring(0, chkChain.IndexOf(","));
					}
				}
				
				// Reads the RS_FIELD row that getOrderExp left open.
				lcSort = ((System.Object) loPubVar.oRS.Fields["sort_command"].Value).ToString().Trim();
				System.String cDbfs = ((System.Object) loPubVar.oRS.Fields["dbf_name"].Value).ToString().Trim();

				string lcDrhAlias = System.Convert.ToString(aliasCnt);

				// Overwrites the last SortVars entry instead of growing the array, and sets only
				// its first three elements; masters other than those listed leave it untouched.
				n = loPubVar.SortVars.Length;
				if (cDbfs.ToUpper().Equals("DR_ITEMS_CHKLIST".ToUpper()) || cDbfs.ToUpper().Equals("WORKFLOW".ToUpper()) || cDbfs.ToUpper().Equals("PEER_REVIEW".ToUpper()))
				{
					// expressions for doctor checklist
					if (loPubVar.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
					{
						loPubVar.SortVars[n - 1][0] = "DRNAME";
						// NOTE: sort_command must not have table alias in it or it will break here
						loPubVar.SortVars[n - 1][1] = "DR_CHK_ITEMS" + lcDrhAlias + "." + lcSort;
						loPubVar.SortVars[n - 1][2] = "Link_Join" + System.Convert.ToString(n);
						loPubVar.SortCols = loPubVar.SortCols + ", DRNAME.link as " + loPubVar.SortVars[n - 1][2];
					}
					else if (loPubVar.cMaster.ToUpper().Equals("PATIENT".ToUpper()))
					{
						loPubVar.SortVars[n - 1][0] = "PATIENT";
						loPubVar.SortVars[n - 1][1] = "DR_CHK_ITEMS" + lcDrhAlias + "." + lcSort;
						loPubVar.SortVars[n - 1][2] = "Link_Join" + System.Convert.ToString(n);
						loPubVar.SortCols = loPubVar.SortCols + ", PATIENT.link as " + loPubVar.SortVars[n - 1][2];
					}
					else if (loPubVar.cMaster.ToUpper().Equals("ADMIT".ToUpper()))
					{
						loPubVar.SortVars[n - 1][0] = "ADMIT";
						loPubVar.SortVars[n - 1][1] = "DR_CHK_ITEMS" + lcDrhAlias + "." + lcSort;
						loPubVar.SortVars[n - 1][2] = "Link_Join" + System.Convert.ToString(n);
						loPubVar.SortCols = loPubVar.SortCols + ", ADMIT.link as " + loPubVar.SortVars[n - 1][2];
					}
					else if (loPubVar.cMaster.ToUpper().Equals("COMPLAINT".ToUpper()))
					{
						loPubVar.SortVars[n - 1][0] = "COMPLAINT";
						loPubVar.SortVars[n - 1][1] = "DR_CHK_ITEMS" + lcDrhAlias + "." + lcSort;
						loPubVar.SortVars[n - 1][2] = "Link_Join" + System.Convert.ToString(n);
						loPubVar.SortCols = loPubVar.SortCols + ", COMPLAINT.link as " + loPubVar.SortVars[n - 1][2];
					}
				}
				else if (cDbfs.ToUpper().Equals("DR_ADDR_CHKLIST".ToUpper()))
				{
					if (loPubVar.cMaster.ToUpper().Equals("DRNAME".ToUpper()))
					{
						loPubVar.SortVars[n - 1][0] = "DRNAME";
						loPubVar.SortVars[n - 1][1] = "DR_CHK_ITEMS" + lcDrhAlias + "." + lcSort;
						loPubVar.SortVars[n - 1][2] = "Link_Join" + System.Convert.ToString(n);
						loPubVar.SortCols = loPubVar.SortCols + ", DRNAME.link as " + loPubVar.SortVars[n - 1][2];
					}
				}
				// Without an item spec, sort_command is the expression itself after removing
				// "DR_CHK:" and aliasing "dr_chk.", and it is joined to dr_chk by the master's key
				// and then to chklist.
				if (ncolon < 0)
				{
					// sort_command is exactly what we want
					lcSort = lcSort.Replace("DR_CHK:", "");
					lcSort = lcSort.ToLower().Replace("dr_chk.", "dr_chk" + lcDrhAlias + ".") + "||";
					
					if (cDbfs.ToUpper().Equals("DR_ITEMS_CHKLIST") || cDbfs.ToUpper().Equals("WORKFLOW"))
					{
						lcSort = lcSort + " left join dr_chk dr_chk" + lcDrhAlias + " on dr_chk" + lcDrhAlias + ".";
						if (loPubVar.cMaster.ToUpper().Equals("DRNAME"))
							lcSort = lcSort + "dr_id=drname.dr_id and dr_chk" + lcDrhAlias + ".l_address1 is null";
						else if (loPubVar.cMaster.ToUpper().Equals("PATIENT"))
							lcSort += "l_patient=patient.link ";
						else if (loPubVar.cMaster.ToUpper().Equals("ADMIT"))
							lcSort += "l_admit=admit.link ";
						else if (loPubVar.cMaster.ToUpper().Equals("COMPLAINT"))
							lcSort += "l_complaint=complaint.link ";
						else if (loPubVar.cMaster.ToUpper().Equals("DR_CHK".ToUpper()))
							lcSort += "link=dr_chk.link ";
					}
					else if (cDbfs.ToUpper().Equals("PEER_REVIEW"))
					{
						// Check to see if the master is PATIENT
						if (loPubVar.cMaster.ToUpper().Equals("PATIENT"))
						{
							lcSort = lcSort + " left join admit admit" + lcDrhAlias + " on admit" + lcDrhAlias + ".l_patient=patient.link";
							lcSort = lcSort + " left join dr_chk dr_chk" + lcDrhAlias + " on dr_chk" + lcDrhAlias + ".";
							lcSort = lcSort + "l_admit=admit" + lcDrhAlias + ".link ";
						}
						else
						{
							// Must be ADMIT or something else
							lcSort = lcSort + " left join dr_chk dr_chk" + lcDrhAlias + " on dr_chk" + lcDrhAlias + ".";
							if (loPubVar.cMaster.ToUpper().Equals("DRNAME"))
								lcSort = lcSort + "dr_id=drname.dr_id and dr_chk" + lcDrhAlias + ".l_address1 is null";
							else if (loPubVar.cMaster.ToUpper().Equals("ADMIT"))
								lcSort += "l_admit=admit.link ";
							else if (loPubVar.cMaster.ToUpper().Equals("COMPLAINT"))
								lcSort += "l_complaint=complaint.link ";
							else if (loPubVar.cMaster.ToUpper().Equals("DR_CHK".ToUpper()))
								lcSort += "link=dr_chk.link ";
						}
					}
					else if (cDbfs.ToUpper().Equals("DR_ADDR_CHKLIST"))
					{
						if (loPubVar.cMaster.ToUpper().Equals("DRNAME"))
						{
							lcSort = lcSort + " left join address1 address1" + lcDrhAlias + " on address1" + lcDrhAlias + ".dr_id=DRNAME.dr_id and (select count(*) from dr_chk where l_address1=address1" + lcDrhAlias + ".link and l_chklist=chklist1.link)>0";
							lcSort = lcSort + " left join dr_chk dr_chk" + lcDrhAlias + " on dr_chk" + lcDrhAlias + ".";
							lcSort = lcSort + "l_address1=address1" + lcDrhAlias + ".link ";
						}
					}
					lcSort = lcSort + " left join chklist chklist" + lcDrhAlias + " on chklist" + lcDrhAlias + ".link= dr_chk" + lcDrhAlias + ".l_chklist ";
				}
				else if (loPubVar.topbottom.ToUpper().Equals("B".ToUpper()) && loPubVar.inclNotSpecified && lcSort.ToUpper().Equals("DATE_RESPONSE".ToUpper()))
				{
					lcSort = "isnull(DR_CHK_ITEMS" + lcDrhAlias + "." + lcSort + ",'12/31/9999')||";
				}
				else if (loPubVar.topbottom.ToUpper().Equals("B".ToUpper()) && loPubVar.inclNotSpecified && lcSort.ToUpper().Equals("CODE_RESPONSE".ToUpper()))
				{
					lcSort = "isnull(DR_CHK_ITEMS" + lcDrhAlias + "." + lcSort + ",'zzzzz*')||";
				}
				else
				{
					lcSort = ("DR_CHK_ITEMS" + lcDrhAlias + ".") + lcSort + "||";
				}
				// defines join strings;
				
				if (ncolon > - 1)
				{
					lcSort = lcSort + " left join chklist chklist" + lcDrhAlias + " on chklist" + lcDrhAlias + ".cd= " + chkNum;
					lcSort = lcSort + " left join chklist_items chklist_items" + lcDrhAlias + " on chklist_items" + lcDrhAlias + ".l_chklist=chklist" + lcDrhAlias + ".link and chklist_items" + lcDrhAlias + ".item_order=" + chkChain + " and chklist_items" + lcDrhAlias + ".item_col_order=" + chkCount;
					if (cDbfs.ToUpper().Equals("DR_ITEMS_CHKLIST") || cDbfs.ToUpper().Equals("WORKFLOW"))
					{
						lcSort = lcSort + " left join dr_chk dr_chk" + lcDrhAlias + " on dr_chk" + lcDrhAlias + ".l_chklist=chklist" + lcDrhAlias + ".link and dr_chk" + lcDrhAlias + ".";
						if (loPubVar.cMaster.ToUpper().Equals("DRNAME"))
							lcSort = lcSort + "dr_id=drname.dr_id and dr_chk" + lcDrhAlias + ".l_address1 is null";
						else if (loPubVar.cMaster.ToUpper().Equals("PATIENT"))
							lcSort += "l_patient=patient.link ";
						else if (loPubVar.cMaster.ToUpper().Equals("ADMIT"))
							lcSort += "l_admit=admit.link ";
						else if (loPubVar.cMaster.ToUpper().Equals("COMPLAINT"))
							lcSort += "l_complaint=complaint.link ";
						else if (loPubVar.cMaster.ToUpper().Equals("DR_CHK".ToUpper()))
							lcSort += "link=dr_chk.link ";
					}
					else if (cDbfs.ToUpper().Equals("PEER_REVIEW"))
					{
						// Here the ADMIT and DR_CHK joins go straight into theJoin, while the
						// chklist joins stay in the returned text.
						if (loPubVar.cMaster.ToUpper().Equals("PATIENT".ToUpper()))
						{
							theJoin = theJoin + " left join ADMIT ADMIT" + System.Convert.ToString(aliasCnt) + " on ADMIT" + System.Convert.ToString(aliasCnt) + ".L_PATIENT=PATIENT.LINK ";
							theJoin = theJoin + " left join DR_CHK DR_CHK" + System.Convert.ToString(aliasCnt) + " on DR_CHK" + System.Convert.ToString(aliasCnt) + ".L_ADMIT=ADMIT" + System.Convert.ToString(aliasCnt) + ".LINK ";
						}
						else
						{
							lcSort = lcSort + " left join dr_chk dr_chk" + lcDrhAlias + " on dr_chk" + lcDrhAlias + ".l_chklist=chklist" + lcDrhAlias + ".link and dr_chk" + lcDrhAlias + ".";
							if (loPubVar.cMaster.ToUpper().Equals("DRNAME"))
								lcSort = lcSort + "dr_id=drname.dr_id and dr_chk" + lcDrhAlias + ".l_address1 is null";
							else if (loPubVar.cMaster.ToUpper().Equals("ADMIT"))
								lcSort += "l_admit=admit.link ";
							else if (loPubVar.cMaster.ToUpper().Equals("COMPLAINT"))
								lcSort += "l_complaint=complaint.link ";
							else if (loPubVar.cMaster.ToUpper().Equals("DR_CHK".ToUpper()))
								lcSort += "link=dr_chk.link ";
						}
					}
					else if (cDbfs.ToUpper().Equals("DR_ADDR_CHKLIST"))
					{
						if (loPubVar.cMaster.ToUpper().Equals("DRNAME"))
						{
							lcSort = lcSort + " left join address1 address1" + lcDrhAlias + " on address1" + lcDrhAlias + ".dr_id=DRNAME.dr_id and (select count(*) from dr_chk where l_address1=address1" + lcDrhAlias + ".link and l_chklist=chklist" + lcDrhAlias + ".link)>0";
							lcSort = lcSort + " left join dr_chk dr_chk" + lcDrhAlias + " on dr_chk" + lcDrhAlias + ".l_chklist=chklist" + lcDrhAlias + ".link and dr_chk" + lcDrhAlias + ".";
							lcSort = lcSort + "l_address1=address1" + lcDrhAlias + ".link ";
						}
					}
					lcSort = lcSort + " left join dr_chk_items dr_chk_items" + lcDrhAlias + " on dr_chk_items" + lcDrhAlias + ".l_chklist_items=chklist_items" + lcDrhAlias + ".link and dr_chk_items" + lcDrhAlias + ".l_dr_chk=dr_chk" + lcDrhAlias + ".link ";
					// end join strings
				}
				// Closes the recordset getOrderExp opened for the lookup.
				loPubVar.oRS.Close();
			}
			// An empty Sort skips every step and returns "".
			return lcSort;
		}
	} //end of RSSort

}
