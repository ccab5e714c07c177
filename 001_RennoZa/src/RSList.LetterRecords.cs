/*
 * Builds and runs the ADO SQL text that turns credentialing records into outgoing verification
 * letters. GetSelect builds one SELECT per source table (educate, train, credent, carry, proref,
 * workhist). That SELECT returns a fixed set of column aliases, and it leaves out records that
 * already have a recent letter in applet. GetLetRefNo and AppendLetter read those same aliases
 * from the open Recordset. GetLetRefNo looks up an existing letter reference number, and
 * AppendLetter inserts one verletters row per record. AppendLabel writes a separate letlabels row.
 * Every literal value is passed through SingleQuoteTwice before being placed in the SQL.
 */
using System;
using ADODB;

namespace RennoZa
{
	public partial class RSList
	{
		/// <summary>
		/// Collects the user filter expressions in loPubVar.FilterVars that apply to one source
		/// table, and returns them joined into one string. Each matching entry adds " and
		/// &lt;expression&gt;", so the result can be appended straight after an existing WHERE
		/// condition. When no entry matches, it returns an empty string. Each FilterVars entry is
		/// read as a row where index 0 holds the filter name and index 2 holds the SQL expression.
		/// </summary>
		private String GetFilters(PublicVars loPubVar, string tablename)
		{
			int i;
			String loFiltString = "";
			String lcfilt = "zzzxxxwww3e";
			String educ_arr = "zzzxxxwww3e";
			String så = "zzzxxxwww3e";

			// Maps the table name, ignoring case, to three filter names: the table itself, its
			// type lookup table, and its address table. proref and workhist have no address table,
			// so så keeps its initial value. An unrecognised table name keeps all three initial
			// values.
			if (tablename.ToUpper().Equals("educate".ToUpper()))
			{
				lcfilt = "educate";
				educ_arr = "educ_arr";
				så = "school";
			}
			else if (tablename.ToUpper().Equals("train".ToUpper()))
			{
				lcfilt = "train";
				educ_arr = "affi_arr";
				så = "hospital";
			}
			else if (tablename.ToUpper().Equals("credent".ToUpper()))
			{
				lcfilt = "credent";
				educ_arr = "lic_arr";
				så = "statelic";
			}
			else if (tablename.ToUpper().Equals("carry".ToUpper()))
			{
				lcfilt = "carry";
				educ_arr = "mal_arr";
				så = "insur";
			}
			else if (tablename.ToUpper().Equals("proref".ToUpper()))
			{
				lcfilt = "proref";
				educ_arr = "pro_arr";
			}
			else if (tablename.ToUpper().Equals("workhist".ToUpper()))
			{
				lcfilt = "workhist";
				educ_arr = "whs_arr";
			}

			int nStart = 0;
			int nPos = 0;
			String ltemp = "";
			// A single entry is tested against all three names in turn, so it can add text more
			// than once only if its name equals more than one of them. Entries whose name is null
			// are skipped.
			for (i = 0; i < loPubVar.FilterVars.Length; i++)
			{
				if (loPubVar.FilterVars[i][0] != null)
				{
					if (loPubVar.FilterVars[i][0].ToUpper().Equals(lcfilt.ToUpper()))
					{
						// Only the first occurrence of the name is rewritten, and it is found by
						// searching the lowercased text. This puts that occurrence in lowercase
						// while leaving the rest of the expression untouched. An expression that
						// does not contain the name adds nothing, even though its filter name
						// matched.
						ltemp = loPubVar.FilterVars[i][2] + " ";
						nPos = ltemp.ToLower().IndexOf(lcfilt);
						if (nPos > -1)
						{
							nStart = lcfilt.Length;
							ltemp = ltemp.Substring(0, nPos) + lcfilt + ltemp.Substring(nPos + nStart);
							loFiltString = loFiltString + " and " + ltemp.Trim();
						}
					}
				}
				if (loPubVar.FilterVars[i][0] != null)
				{
					if (loPubVar.FilterVars[i][0].ToUpper().Equals(educ_arr.ToUpper()))
					{
						ltemp = loPubVar.FilterVars[i][2] + " ";
						nPos = ltemp.ToLower().IndexOf(educ_arr);
						if (nPos > -1)
						{
							nStart = educ_arr.Length;
							// Replaces the first occurrence of the lookup table name with "c". For
							// example, the expression "EDUC_ARR.cd = 'X'" under the filter name
							// educ_arr becomes "c.cd = 'X'", and the method appends " and c.cd =
							// 'X'".
							ltemp = ltemp.Substring(0, nPos) + "c" + ltemp.Substring(nPos + nStart);
							loFiltString = loFiltString + " and " + ltemp.Trim();
						}
					}
				}
				if (loPubVar.FilterVars[i][0] != null)
				{
					if (loPubVar.FilterVars[i][0].ToUpper().Equals(så.ToUpper()))
					{
						ltemp = loPubVar.FilterVars[i][2] + " ";
						nPos = ltemp.ToLower().IndexOf(så);
						if (nPos > -1)
						{
							nStart = så.Length;
							// The address table name is replaced the same way, but with "b". Any
							// query that uses this output must give its tables these aliases.
							ltemp = ltemp.Substring(0, nPos) + "b" + ltemp.Substring(nPos + nStart);
							loFiltString = loFiltString + " and " + ltemp.Trim();
						}
					}
				}
			}

			return loFiltString;
		}

		/// <summary>
		/// Returns the SELECT for one source table, limited to the doctors listed in filterTable
		/// (its link column), to the type code VerSetType, and to the user's facility rights. An
		/// unrecognised table name returns an empty string. dup_days and dupresend are only read
		/// here. Every branch uses the same output aliases (l_vertable, dr_id, file_cd, file_text,
		/// ver_elec, file_kind, address fields, email, fax, fee, p_dr_*), which AppendLetter and
		/// GetLetRefNo then read by name.
		/// </summary>
		private String GetSelect(PublicVars loPubVar, ref int dup_days, ref int dupresend, String filterTable, String tablename, String OtherColumns, String fac_cd, String VerSetType, String isquick)
		{
			String str_select = "'' fax";
			String str_email = "'' email";
			String str_ver_elec = "0 ver_elec";
			String l_dupdays = "";
			String l_facilityrights = "";

			// l_dupdays is placed inside each branch's NOT IN subquery. It matches applet letters
			// sent within dup_days days and not yet received, or received within dupresend days;
			// any record with such a letter is left out. For example, with dup_days 30, a letter
			// sent 10 days ago that has no recv_date excludes its record. When isquick is "true",
			// the clause "1=2" empties the subquery, so no record is excluded.
			if (!isquick.ToUpper().Equals("true".ToUpper()))
			{
				String days = dup_days.ToString().Trim();
				String resend = dupresend.ToString().Trim();
				l_dupdays = l_dupdays + "and ((applet.send_date + " + days + " > getdate() and applet.recv_date is null) or applet.recv_date + " + resend + " >= getdate()) ";
			}
			else
			{
				l_dupdays = l_dupdays + "and 1=2";
			}

			String loLevelaccss = loPubVar.levelaccss;
			// Character 38 of levelaccss decides whether rows with a blank fac_cd also pass the
			// facility test. The string must be at least 38 characters long, or Substring throws.
			String loallowBlank = loLevelaccss.Substring(37, 1);
			// With a facility code given, both the source rows and the duplicate-letter check are
			// limited to that one facility. Without one, both use the FacilityRights list, which
			// is inserted as-is into IN (...) and so must already be valid SQL list syntax.
			if (fac_cd.Trim().Length > 0)
			{
				l_dupdays = l_dupdays + "and applet.fac_cd = '" + SingleQuoteTwice(fac_cd) + "' ";
				if (loallowBlank.CompareTo("Y") == 0)
				{
					l_facilityrights = "(" + tablename + ".fac_cd = '' or " + tablename + ".fac_cd = '" + SingleQuoteTwice(fac_cd) + "') and ";
				}
				else
				{
					l_facilityrights = "(" + tablename + ".fac_cd = '" + SingleQuoteTwice(fac_cd) + "') and ";
				}
			}
			else
			{
				l_dupdays = l_dupdays + "and applet.fac_cd in (" + loPubVar.FacilityRights + ")";
				if (loallowBlank.CompareTo("Y") == 0)
				{
					l_facilityrights = "(" + tablename + ".fac_cd = '' or " + tablename + ".fac_cd in (" + loPubVar.FacilityRights + ")) and ";
				}
				else
				{
					l_facilityrights = "(" + tablename + ".fac_cd in (" + loPubVar.FacilityRights + ")) and ";
				}
			}

			tablename = tablename.Trim();
			// A trailing comma is added so that the caller's extra columns can sit directly before
			// the fixed column list. An empty string adds nothing.
			if (OtherColumns.Length > 0) OtherColumns += ",";

			string loSQL = "";
			// The fax and email columns stay blank literals unless the matching auto option is on
			// and the row's own autofax or autoemail flag is 1. The same pattern repeats in every
			// branch.
			if (tablename.ToUpper().Equals("proref".ToUpper()))
			{
				if (loPubVar.autofax == true) str_select = "case when proref.autofax = 1 then proref.fax else '' end fax";
				if (loPubVar.autoemail == true) str_email = "case when proref.autoemail = 1 then proref.email else '' end email";

				// proref has no code lookup, so a record counts as already sent when an applet row
				// has the same doctor, the same kind text, and a file_text equal to the same
				// sal/fname/lname/title concatenation. The two expressions must stay identical, or
				// records that were already sent will be selected again.
				loSQL = "select "
					+ "" + OtherColumns + " "
					+ "proref.link l_vertable, proref.dr_id, proref.cd file_cd, 0 ver_elec, "
					+ " proref.zip, proref.state, proref.city, proref.addr, proref.addr2, "
					+ "" + str_email + ", "
					+ " " + str_select + ", "
					+ "ltrim(rtrim(proref.sal) + ' ') + ltrim(rtrim(proref.fname) + ' ') + ltrim(rtrim(proref.lname) + ' ') + rtrim(proref.title) file_text, "
					+ "isnull(pro_arr.txt, '') file_kind, 0 fee, "
					+ "drname.dr_lname as p_dr_lname, drname.dr_fname as p_dr_fname,drname.dr_iname as p_dr_iname, drname.drsuffix as p_drsuffix,drname.drtitle as p_drtitle "
					+ "FrOm proref join drname on proref.dr_id = drname.dr_id left outer join pro_arr on proref.sch_type = pro_arr.cd "
					+ "where " + l_facilityrights + "pro_arr.cd = '" + SingleQuoteTwice(VerSetType.Trim()) + "' "
					+ "and drname.link in (select link from " + filterTable + ") "
					+ "and proref.link not in "
					+ "(select x.link from applet join (proref x join pro_arr y "
					+ "on len(x.sch_type) > 0 and x.sch_type = y.cd) "
					+ "on applet.dr_id = x.dr_id and applet.file_text = ltrim(rtrim(x.sal) + ' ') + ltrim(rtrim(x.fname) + ' ') + ltrim(rtrim(x.lname) + ' ') + rtrim(x.title) "
					+ "and applet.file_kind = y.txt "
					+ "join drname on drname.dr_id = applet.dr_id "
					+ "where drname.link in (select link from " + filterTable + ") and applet.file_dbf = 'proref' "
					+ "" + l_dupdays + ") ";
			}
			else if (tablename.ToUpper().Equals("workhist".ToUpper()))
			{
				if (loPubVar.autofax == true) str_select = "case when workhist.autofax = 1 then workhist.fax else '' end fax";
				if (loPubVar.autoemail == true) str_email = "case when workhist.autoemail = 1 then workhist.email else '' end email";

				// workhist matches earlier letters on full_name instead of a built name string. It
				// also returns an extra l_file_name column that the other branches do not have.
				loSQL = "select "
					+ "" + OtherColumns + " "
					+ "workhist.link l_vertable, workhist.dr_id, workhist.cd file_cd, workhist.full_name file_text, 0 ver_elec, "
					+ "workhist.zip, workhist.state, workhist.city, workhist.addr, workhist.addr2, "
					+ "" + str_email + ", "
					+ "" + str_select + ", "
					+ "workhist.link l_file_name, isnull(whs_arr.txt, '') file_kind, 0 fee, "
					+ "drname.dr_lname as p_dr_lname, drname.dr_fname as p_dr_fname,drname.dr_iname as p_dr_iname, drname.drsuffix as p_drsuffix,drname.drtitle as p_drtitle "
					+ "FrOm workhist join drname on workhist.dr_id = drname.dr_id left outer join whs_arr on workhist.sch_type = whs_arr.cd "
					+ "where " + l_facilityrights + "whs_arr.cd = '" + SingleQuoteTwice(VerSetType.Trim()) + "' "
					+ "and drname.link in (select link from " + filterTable + ") "
					+ "and workhist.link not in "
					+ "(select x.link from applet join (workhist x join whs_arr y "
					+ "on len(x.sch_type) > 0 and x.sch_type = y.cd) "
					+ "on applet.dr_id = x.dr_id and applet.file_text = x.full_name "
					+ "and applet.file_kind = y.txt "
					+ "join drname on drname.dr_id = applet.dr_id "
					+ "where drname.link in (select link from " + filterTable + ") and applet.file_dbf = 'workhist' "
					+ "" + l_dupdays + ") ";
			}
			else if (tablename.ToUpper().Equals("educate".ToUpper()))
			{
				// The address table is joined twice. Alias 1 matches the record's own facility,
				// and alias 2 matches the shared entry with a blank fac_cd. ISNULL(alias1, alias2)
				// uses the facility-specific value first and falls back to the shared one; for
				// example, a school with only a shared row still supplies its address.
				if (loPubVar.autofax == true) str_select = "ISNULL(case when ISNULL(school1.autofax, school2.autofax) = 1 then ISNULL(school1.fax, school2.fax) else '' end, '') AS fax";
				if (loPubVar.autoemail == true) str_email = "ISNULL(case when ISNULL(school1.autoemail, school2.autoemail) = 1 then ISNULL(school1.email, school2.email) else '' end, '') AS email";
				if (loPubVar.autoelec == true) str_ver_elec = "ISNULL(ISNULL(school1.ver_elec, school2.ver_elec), 0) AS ver_elec";

				// fee is a flag rather than an amount: 0 when payfee is null or zero, and 1
				// otherwise. AppendLetter parses it with int.Parse. For educate, train, credent
				// and carry, an earlier letter is matched on dr_id, file_cd and kind text.
				loSQL = "SELECT "
					+ "" + OtherColumns + " "
					+ "educate.link l_vertable, educate.dr_id, educate.cd AS file_cd, ISNULL(ISNULL(school1.txt, school2.txt), '') "
					+ "AS file_text, " + str_ver_elec + ", ISNULL(educ_arr.txt, '') AS file_kind, ISNULL(ISNULL(school1.zip, school2.zip), '') "
					+ "AS zip, ISNULL(ISNULL(school1.state, school2.state), '') AS state, ISNULL(ISNULL(school1.city, "
					+ "school2.city), '') AS city, ISNULL(ISNULL(school1.addr, school2.addr), '') AS addr, " + str_email + ", "
					+ "" + str_select + ", "
					+ "ISNULL(ISNULL(school1.addr2, school2.addr2), '') AS addr2,  "
					+ "case when ISNULL(school1.payfee, school2.payfee) is null then 0 when ISNULL(school1.payfee, school2.payfee) = 0.0 then 0 else 1 end fee, "
					+ "drname.dr_lname as p_dr_lname, drname.dr_fname as p_dr_fname,drname.dr_iname as p_dr_iname, drname.drsuffix as p_drsuffix,drname.drtitle as p_drtitle "
					+ "FrOm educate INNER JOIN "
					+ "drname ON educate.dr_id = drname.dr_id LEFT OUTER JOIN "
					+ "school AS school1 ON school1.cd = educate.cd AND school1.fac_cd = educate.fac_cd LEFT OUTER JOIN "
					+ "school AS school2 ON school2.cd = educate.cd AND school2.fac_cd = '' LEFT OUTER JOIN "
					+ "educ_arr ON educate.sch_type = educ_arr.cd WHERE "
					+ "" + l_facilityrights + "educ_arr.cd = '" + SingleQuoteTwice(VerSetType.Trim()) + "' "
					+ "and drname.link in (select link from " + filterTable + ") "
					+ "and educate.link NOT IN "
					+ "(SELECT x.link FROM applet JOIN "
					+ "(" + tablename + " x JOIN "
					+ "educ_arr y ON len(x.sch_type) > 0 AND "
					+ "x.sch_type = y.cd) ON applet.dr_id = x.dr_id AND "
					+ "applet.file_cd = x.cd AND applet.file_kind = y.txt JOIN drname ON "
					+ "drname.dr_id = applet.dr_id WHERE applet.file_dbf = 'educate' "
					+ "" + l_dupdays + ") "
					+ "and drname.link in (select link from " + filterTable + ") ";
			}
			else if (tablename.ToUpper().Equals("train".ToUpper()))
			{
				if (loPubVar.autofax == true) str_select = "ISNULL(case when ISNULL(hospital1.autofax, hospital2.autofax) = 1 then ISNULL(hospital1.fax, hospital2.fax) else '' end, '') AS fax";
				if (loPubVar.autoemail == true) str_email = "ISNULL(case when ISNULL(hospital1.autoemail, hospital2.autoemail) = 1 then ISNULL(hospital1.email, hospital2.email) else '' end, '') AS email";
				if (loPubVar.autoelec == true) str_ver_elec = "ISNULL(ISNULL(hospital1.ver_elec, hospital2.ver_elec), 0) AS ver_elec";

				String loFilts = "";
				if (loPubVar.AppFilt == 1)
				{
					loFilts = GetFilters(loPubVar, "train");
				}
				loSQL = "SELECT "
					+ "" + OtherColumns + " "
					+ "train.link l_vertable, train.dr_id, train.cd AS file_cd, ISNULL(ISNULL(hospital1.txt, hospital2.txt), '') "
					+ "AS file_text, " + str_ver_elec + ", "
					+ "ISNULL(affi_arr.txt, '') AS file_kind, ISNULL(ISNULL(hospital1.zip, hospital2.zip), '') "
					+ "AS zip, ISNULL(ISNULL(hospital1.state, hospital2.state), '') AS state, ISNULL(ISNULL(hospital1.city, "
					+ "hospital2.city), '') AS city, ISNULL(ISNULL(hospital1.addr, hospital2.addr), '') AS addr, "
					+ "" + str_email + ", "
					+ "" + str_select + ", "
					+ "ISNULL(ISNULL(hospital1.addr2, hospital2.addr2), '') AS addr2,  "
					+ "case when ISNULL(hospital1.payfee, hospital2.payfee) is null then 0 when ISNULL(hospital1.payfee, hospital2.payfee) = 0.0 then 0 else 1 end fee, "
					+ "drname.dr_lname as p_dr_lname, drname.dr_fname as p_dr_fname,drname.dr_iname as p_dr_iname, drname.drsuffix as p_drsuffix,drname.drtitle as p_drtitle "
					+ "FrOm train INNER JOIN "
					+ "drname ON train.dr_id = drname.dr_id LEFT OUTER JOIN "
					+ "hospital AS hospital1 ON hospital1.cd = train.cd AND hospital1.fac_cd = train.fac_cd LEFT OUTER JOIN "
					+ "hospital AS hospital2 ON hospital2.cd = train.cd AND hospital2.fac_cd = '' LEFT OUTER JOIN "
					+ "affi_arr ON train.sch_type = affi_arr.cd WHERE "
					+ "" + l_facilityrights + "affi_arr.cd = '" + SingleQuoteTwice(VerSetType.Trim()) + "' "
					+ "and drname.link in (select link from " + filterTable + ") "
					+ "and train.link NOT IN "
					+ "(SELECT x.link FROM applet JOIN "
					+ "(" + tablename + " x JOIN "
					+ "affi_arr y ON len(x.sch_type) > 0 AND "
					+ "x.sch_type = y.cd) ON applet.dr_id = x.dr_id AND "
					+ "applet.file_cd = x.cd AND applet.file_kind = y.txt JOIN drname ON "
					+ "drname.dr_id = applet.dr_id WHERE applet.file_dbf = 'train' "
					+ "" + l_dupdays + ") "
					+ "and drname.link in (select link from " + filterTable + ") ";
			}
			else if (tablename.ToUpper().Equals("credent".ToUpper()))
			{
				// statelic is joined on cd alone, with no facility fallback, so each license code
				// resolves to a single address row.
				if (loPubVar.autofax == true) str_select = "ISNULL(case when statelic.autofax = 1 then statelic.fax else '' end, '') AS fax";
				if (loPubVar.autoemail == true) str_email = "ISNULL(case when statelic.autoemail = 1 then statelic.email else '' end, '') AS email";
				if (loPubVar.autoelec == true) str_ver_elec = "ISNULL(statelic.ver_elec, 0) AS ver_elec";

				loSQL = "SELECT "
					+ "" + OtherColumns + " "
					+ "credent.link l_vertable, credent.dr_id, credent.cd AS file_cd, ISNULL(statelic.txt, '') "
					+ "AS file_text, " + str_ver_elec + ", "
					+ "ISNULL(lic_arr.txt, '') AS file_kind, ISNULL(statelic.zip, '') "
					+ "AS zip, ISNULL(statelic.state, '') AS state, ISNULL(statelic.city, '') "
					+ "AS city, ISNULL(statelic.addr, '') AS addr, "
					+ "" + str_email + ", "
					+ "" + str_select + ", "
					+ "ISNULL(statelic.addr2, '') AS addr2,  "
					+ "case when statelic.payfee is null then 0 when statelic.payfee = 0.0 then 0 else 1 end fee, "
					+ "drname.dr_lname as p_dr_lname, drname.dr_fname as p_dr_fname,drname.dr_iname as p_dr_iname, drname.drsuffix as p_drsuffix,drname.drtitle as p_drtitle "
					+ "FrOm credent INNER JOIN "
					+ "drname ON credent.dr_id = drname.dr_id LEFT OUTER JOIN "
					+ "statelic ON credent.cd = statelic.cd LEFT OUTER JOIN "
					+ "lic_arr ON credent.sch_type = lic_arr.cd WHERE "
					+ "" + l_facilityrights + "lic_arr.cd = '" + SingleQuoteTwice(VerSetType.Trim()) + "' "
					+ "and drname.link in (select link from " + filterTable + ") "
					+ "and credent.link NOT IN "
					+ "(SELECT x.link FROM applet JOIN "
					+ "(" + tablename + " x JOIN "
					+ "lic_arr y ON len(x.sch_type) > 0 AND "
					+ "x.sch_type = y.cd) ON applet.dr_id = x.dr_id AND "
					+ "applet.file_cd = x.cd AND applet.file_kind = y.txt JOIN drname ON "
					+ "drname.dr_id = applet.dr_id WHERE applet.file_dbf = 'credent' "
					+ "" + l_dupdays + ") "
					+ "and drname.link in (select link from " + filterTable + ") ";
			}
			else if (tablename.ToUpper().Equals("carry".ToUpper()))
			{
				if (loPubVar.autofax == true) str_select = "ISNULL(case when ISNULL(insur1.autofax, insur2.autofax) = 1 then ISNULL(insur1.fax, insur2.fax) else '' end, '') AS fax";
				if (loPubVar.autoemail == true) str_email = "ISNULL(case when ISNULL(insur1.autoemail, insur2.autoemail) = 1 then ISNULL(insur1.email, insur2.email) else '' end, '') AS email";
				if (loPubVar.autoelec == true) str_ver_elec = "ISNULL(ISNULL(insur1.ver_elec, insur2.ver_elec), 0) AS ver_elec";

				loSQL = "SELECT "
					+ "" + OtherColumns + " "
					+ "carry.link l_vertable, carry.dr_id, carry.cd AS file_cd, ISNULL(ISNULL(insur1.txt, insur2.txt), '') "
					+ "AS file_text, " + str_ver_elec + ", ISNULL(mal_arr.txt, '') AS file_kind, ISNULL(ISNULL(insur1.zip, insur2.zip), '') "
					+ "AS zip, ISNULL(ISNULL(insur1.state, insur2.state), '') AS state, ISNULL(ISNULL(insur1.city, "
					+ "insur2.city), '') AS city, ISNULL(ISNULL(insur1.addr, insur2.addr), '') AS addr, " + str_email + ", "
					+ "" + str_select + ", "
					+ "ISNULL(ISNULL(insur1.addr2, insur2.addr2), '') AS addr2,  "
					+ "case when ISNULL(insur1.payfee, insur2.payfee) is null then 0 when ISNULL(insur1.payfee, insur2.payfee) = 0.0 then 0 else 1 end fee, "
					+ "drname.dr_lname as p_dr_lname, drname.dr_fname as p_dr_fname,drname.dr_iname as p_dr_iname, drname.drsuffix as p_drsuffix,drname.drtitle as p_drtitle "
					+ "FrOm carry INNER JOIN "
					+ "drname ON carry.dr_id = drname.dr_id LEFT OUTER JOIN "
					+ "insur AS insur1 ON insur1.cd = carry.cd AND insur1.fac_cd = carry.fac_cd LEFT OUTER JOIN "
					+ "insur AS insur2 ON insur2.cd = carry.cd AND insur2.fac_cd = '' LEFT OUTER JOIN "
					+ "mal_arr ON carry.sch_type = mal_arr.cd WHERE "
					+ "" + l_facilityrights + "mal_arr.cd = '" + SingleQuoteTwice(VerSetType.Trim()) + "' and drname.link in (select link from " + filterTable + ") "
					+ "and carry.link NOT IN "
					+ "(SELECT x.link FROM applet JOIN "
					+ "(" + tablename + " x JOIN "
					+ "mal_arr y ON len(x.sch_type) > 0 AND "
					+ "x.sch_type = y.cd) ON applet.dr_id = x.dr_id AND "
					+ "applet.file_cd = x.cd AND applet.file_kind = y.txt JOIN drname ON "
					+ "drname.dr_id = applet.dr_id WHERE applet.file_dbf = 'carry' "
					+ "" + l_dupdays + ") "
					+ "and drname.link in (select link from " + filterTable + ") ";
			}


			// Holds an empty string when no branch matched the table name.
			return loSQL;
		}

		/// <summary>
		/// Looks for the letter reference number of a recent letter for the current Recordset row.
		/// It searches applet when recordme is "V" and ticlet when it is "T". It returns an empty
		/// string when recordme is anything else, when dupresend is zero or negative, or when
		/// neither query finds a row. Only letters sent within dupresend days, at loPubVar.fac_cd,
		/// are considered.
		/// </summary>
		private String GetLetRefNo(Recordset oRS, Command oCmd, ref int dupresend, int nReport, String recordme, String Vertable, PublicVars loPubVar)
		{
			String lcLetRefNo = "";
			String fromTable = "";
			if (recordme.Trim().ToUpper().Equals("V".ToUpper())) fromTable = "applet";
			else if (recordme.Trim().ToUpper().Equals("T".ToUpper())) fromTable = "ticlet";

			String fac_cd = loPubVar.fac_cd;
			String dr_id = oRS.Fields["dr_id"].Value.ToString();
			String filecd = oRS.Fields["file_cd"].Value.ToString().Trim();
			String resend = dupresend.ToString().Trim();
			// l_vertable must hold an integer, or int.Parse throws. The parsed value is written
			// back as plain digits before being compared with l_file_dbf.
			int nlfn = int.Parse(oRS.Fields["l_vertable"].Value.ToString());
			String lfn = nlfn.ToString().Trim();

			if (fromTable.Length > 0 && dupresend > 0)
			{
				String l_rsFacilities = "";
				l_rsFacilities = " and ( " + fromTable + ".fac_cd ='" + SingleQuoteTwice(fac_cd) + "' )";
				String loSQL = "select top 1 letrefno from "
					+ "" + fromTable + " where " + fromTable + ".file_dbf = '" + SingleQuoteTwice(Vertable) + "' and " + fromTable + ".l_file_dbf = " + lfn + " and " + fromTable + ".send_date + " + resend + " > getdate() "
					+ "" + l_rsFacilities + " "
					+ "order by " + fromTable + ".link asc, " + fromTable + ".recv_date desc";

				Recordset temprs = new Recordset();
				// The first query matches by the source record link stored in l_file_dbf. With top
				// 1 and link ascending, it takes the lowest-link letter in the window.
				temprs.Open(loSQL, oCmd.ActiveConnection, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
				if (temprs.EOF != true)
				{
					lcLetRefNo = temprs.Fields["letrefno"].Value.ToString();
				}
				else
				{
					// The first cursor is closed before reopening. The fallback then matches
					// letters that have no stored link by doctor, table and file code. Both paths
					// reach the Close below.
					temprs.Close();
					loSQL = "select top 1 letrefno from "
						+ "" + fromTable + " where l_file_dbf is null and " + fromTable + ".dr_id = '" + SingleQuoteTwice(dr_id) + "' and " + fromTable + ".file_dbf = '" + SingleQuoteTwice(Vertable) + "' and " + fromTable + ".file_cd = '" + SingleQuoteTwice(filecd) + "' "
						+ "and " + fromTable + ".send_date + " + resend + " > getdate() "
						+ "" + l_rsFacilities + " "
						+ "order by " + fromTable + ".link asc, " + fromTable + ".recv_date desc";

					temprs.Open(loSQL, oCmd.ActiveConnection, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
					if (temprs.EOF != true)
					{
						lcLetRefNo = temprs.Fields["letrefno"].Value.ToString();
					}
				}
				temprs.Close();
				temprs = null;
			}
			return lcLetRefNo;
		}

		/// <summary>
		/// Inserts one letlabels row that holds the status, the server's current date and the
		/// trimmed label name. The affected-row count is discarded.
		/// </summary>
		private void AppendLabel(Command oCmd, int l_vstatus, String LabelReport)
		{
			string l_sql = "";
			l_sql = "insert into letlabels(l_vstatus, dte, label) ";
			l_sql = l_sql + "values(" + l_vstatus.ToString() + ",";
			l_sql = l_sql + "getdate(),'" +
				SingleQuoteTwice(LabelReport.Trim()) +
				"')";

			oCmd.CommandText = l_sql;
			object RecordsAffected = new object();
			object missing = new object();
			oCmd.Execute(out RecordsAffected, ref missing, 0);
		}

		/// <summary>
		/// Inserts one verletters row for the current Recordset row, mixing its aliased columns
		/// with the letter settings passed in. The Recordset must come from the GetSelect query,
		/// because fee, l_vertable, fax, email, ver_elec and the p_dr_* fields are read by those
		/// alias names. The method also appends a marker to the class's debug string.
		/// </summary>
		private void AppendLetter(ADODB.Connection oConn, Command oCmd, Recordset oRS, String cDatabase, String cServer,
			int l_vstatus, String letter, String tablename, String fac_cd, String seconds, String faxdate, String coverfl,
			bool sendemail, String lcLetRefNo, String recordme, int l_rs_let, String LabelReport)
		{
			debug += ",a1";
			int nElect = 0;
			String fileText = "";
			int nrs_let = l_rs_let;
			int nvStatus = l_vstatus;
			int nfee = int.Parse(oRS.Fields["fee"].Value.ToString());
			int nl_vertable = int.Parse(oRS.Fields["l_vertable"].Value.ToString());

			// The column list has 31 names, and the values built below must follow exactly this
			// order. Adding or moving a column means changing both places.
			fileText = "insert into verletters(l_rs_let, l_vstatus, l_file_dbf, fee, zip, state, city, addr, addr2, letrefno, recordme, "
				+ "dr_id, fax, seconds, faxdate, coverfl, email, file_kind, file_text, file_dbf, file_cd, send_date, fac_cd, ver_elec, letter, "
				+ " dr_lname, dr_fname, dr_iname, drsuffix, drtitle, label) ";
			fileText += "values(";
			fileText = fileText + nrs_let.ToString().Trim() + ",";
			fileText = fileText + nvStatus.ToString().Trim() + ",";
			fileText = fileText + nl_vertable.ToString() + ",";
			fileText = fileText + nfee.ToString() + ",'";

			fileText = fileText + SingleQuoteTwice(oRS.Fields["zip"].Value.ToString().Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["state"].Value.ToString().Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["city"].Value.ToString().Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["addr"].Value.ToString().Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["addr2"].Value.ToString().Trim()) + "','";

			fileText = fileText + SingleQuoteTwice(lcLetRefNo) + "','";
			fileText = fileText + SingleQuoteTwice(recordme) + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["dr_id"].Value.ToString()) + "','";
			// The fax number is kept only if it contains neither "CODE" nor ":" (ignoring case)
			// and has at least 7 non-space characters. For example, "123 4567" has 7 and is kept,
			// while "Fax: 1234567" is written as blank.
			if (oRS.Fields["fax"].Value.ToString().Trim().ToUpper().IndexOf("CODE") == -1 &&
				oRS.Fields["fax"].Value.ToString().Trim().ToUpper().IndexOf(":") == -1 &&
				NumberOfNonBlankCharacters(oRS.Fields["fax"].Value.ToString().Trim()) >= 7)
				fileText = fileText + SingleQuoteTwice(oRS.Fields["fax"].Value.ToString().Trim()) + "','";
			else
				fileText = fileText + "','";
			fileText = fileText + SingleQuoteTwice(seconds.Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(faxdate.Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(coverfl.Trim()) + "','";
			// The email address is written only when sendemail is true; otherwise the column gets
			// an empty string.
			if (sendemail == true)
				fileText = fileText + SingleQuoteTwice(oRS.Fields["email"].Value.ToString().Trim()) + "','";
			else fileText = fileText + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["file_kind"].Value.ToString().Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["file_text"].Value.ToString().Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(tablename.Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["file_cd"].Value.ToString().Trim()) + "',";
			// send_date takes the database server's clock, not the client's.
			fileText = fileText + "getdate(),'";
			fileText = fileText + SingleQuoteTwice(fac_cd.Trim()) + "',";
			// Only a value whose text is "TRUE", ignoring case, gives 1. Anything else gives 0,
			// including the literal 0 that GetSelect returns when autoelec is off.
			if (oRS.Fields["ver_elec"].Value.ToString().ToUpper() == "TRUE") nElect = 1;
			else nElect = 0;
			fileText = fileText + nElect.ToString().Trim() + ",'";
			fileText = fileText + SingleQuoteTwice(letter) + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["p_dr_lname"].Value.ToString().Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["p_dr_fname"].Value.ToString().Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["p_dr_iname"].Value.ToString().Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["p_drsuffix"].Value.ToString().Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(oRS.Fields["p_drtitle"].Value.ToString().Trim()) + "','";
			fileText = fileText + SingleQuoteTwice(LabelReport.Trim()) + "' ";
			fileText = fileText + ")";
			oCmd.CommandText = fileText;
			object missing = new object();
			oCmd.Execute(out missing, ref missing, 0);
		}

		/// <summary>
		/// Counts characters other than the plain space. Tabs and other whitespace are counted, so
		/// "12 34" gives 4, and an empty string gives 0.
		/// </summary>
		private int NumberOfNonBlankCharacters(String inString)
		{
			int nCount = 0;
			char[] inChars = inString.ToCharArray();
			for (int i = 0; i < inChars.Length; i++)
			{
				if (inChars[i] != ' ')
				{
					nCount++;
				}
			}
			return nCount;
		}
	}
}
