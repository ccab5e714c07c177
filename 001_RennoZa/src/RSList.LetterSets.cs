/*
 * Builds one combined RTF document holding a letter for each row picked by a filter table, and
 * returns a reference to where that document is stored. An options string picks one of five record
 * kinds, a sort order and whether only unsent rows are included. A single ADO connection is shared
 * by all steps. The matching rows are read once, each row's link is staged alone in a second
 * filter table, and RunLetter renders that row's letter. Each piece is appended to one
 * TemporaryRTF row, and the result reads "Success:<row link>:<label query>" or an error text.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using ADODB;

namespace RennoZa
{
	public partial class RSList
	{
		/// <summary>
		/// Of the parameters, only cServer, cDatabase, nFilter, filtType, cBuffer, cFooter,
		/// VerSetTable and OtherData are read; l_vstatus is reset before use and then holds the
		/// vstatus row id.
		/// </summary>
		private string RunLetterSet(string cServer, string cDatabase, int nFilter, int filtType, string ReportType, int nReport, string cHeaderString, string cBuffer, string cFooter, string VerSetTable, string OtherData, int l_vstatus, bool returnRTFCode, int l_ticlet)
		{
			string cLetter = "";
			string RTF = "{\\rtf1";
			string cSortBy = GenFunc.QueryOtherData(OtherData, "sortby");
			string cPrint = GenFunc.QueryOtherData(OtherData, "print");
			string cTableName = GenFunc.QueryOtherData(OtherData, "table_name");
			// Wraps the table name in brackets and doubles any "]" so the name stays one
			// identifier, e.g. a]b becomes [a]]b].
			string cQuotedTable = "[" + (cTableName ?? "").Replace("]", "]]") + "]";
			string cFilterTable = GenFunc.QueryOtherData(OtherData, "filterTable");
			string cType = GenFunc.QueryOtherData(OtherData, "type");
			string cRecord = GenFunc.QueryOtherData(OtherData, "record");
			string sql = "";
			// Re-packs five options as "^key~value" pairs for RunLetter, e.g. fac_cd A1 and
			// initials XY give "^fac_cd~A1^initials~XY^l_syslogin~...".
			string cOther = "^fac_cd~" + GenFunc.QueryOtherData(OtherData, "fac_cd") + "^initials~" + GenFunc.QueryOtherData(OtherData, "initials") + "^l_syslogin~" + GenFunc.QueryOtherData(OtherData, "l_syslogin") + "^preview~" + GenFunc.QueryOtherData(OtherData, "preview") + "^RecordMe~" + GenFunc.QueryOtherData(OtherData, "RecordMe");
			string cOrderBy = "";
			string cFilter = "";
			string cStr = "";
			// Stays "0" unless the label step succeeds, so the returned string always has a third
			// field.
			string cQuery = "0";
			int nTempRtf = 0;
			// The type is matched case-insensitively against CP, RM, CRF, EM and RC; any other
			// value leaves sql empty.
			if (cType.Trim().ToUpper().Equals("CP".ToUpper()))
			{
				cOrderBy = " order by patient.last_name ";
				// In this branch the sort keys are compared case-sensitively, unlike the other
				// branches, so "Date" keeps the last-name order.
				if (cSortBy == "date")
				{
					cOrderBy = " order by rf_sess.refer_dt ";
				}
				else if (cSortBy == "zip")
				{
					cOrderBy = " order by patient.zip ";
				}
				else if (cSortBy == "letter")
				{
					cOrderBy = " order by rs_let.full_name ";
				}
				if (cPrint.Trim().ToUpper().Equals("true".ToUpper()))
				{
					cFilter = " and rf_sess.call_sent = 0";
				}
				// The two halves of the UNION ALL give one row per call letter and one per patient
				// letter of the same session. Both expose the columns filt_link and letter_link
				// that the loop reads.
				sql = "select rf_sess.link as filt_link, l_let_call as letter_link, isnull(convert(char(26),refer_dt,110), '') dtet,  patient.last_name, patient.zip, rf_sess.refer_dt,  full_name as lettername from rf_sess join " + cQuotedTable + " on " + cQuotedTable + ".link = rf_sess.link   and l_let_call is not null " + cFilter + " join rs_let on rs_let.link = rf_sess.l_let_call   join patient on rf_sess.l_sf_pop = patient.link  union all  select rf_sess.link as rf_sess_link, l_let_pat as letlink, isnull(convert(char(26),refer_dt,110), '') dtet,  patient.last_name, patient.zip, rf_sess.refer_dt,  full_name as lettername from rf_sess join " + cQuotedTable + " on " + cQuotedTable + ".link = rf_sess.link   and l_let_pat is not null " + cFilter + " join rs_let on rs_let.link = rf_sess.l_let_pat  join patient on rf_sess.l_sf_pop = patient.link " + cOrderBy;
			}
			else if (cType.Trim().ToUpper().Equals("RM".ToUpper()))
			{
				// With print set to true, only rows whose sent flag is still 0 are selected.
				if (cPrint.Trim().ToUpper().Equals("true".ToUpper()))
				{
					cFilter = " where sl.lettersent = 0";
				}
				cOrderBy = " p.last_name ";
				if (cSortBy.Trim().ToUpper().Equals("zip".ToUpper()))
				{
					cOrderBy = " p.zip ";
				}
				if (cSortBy.Trim().ToUpper().Equals("letter".ToUpper()))
				{
					cOrderBy = " l.full_name ";
				}
				if (cSortBy.Trim().ToUpper().Equals("section".ToUpper()))
				{
					cOrderBy = " s.sec_title ";
				}
				if (cSortBy.Trim().ToUpper().Equals("class".ToUpper()))
				{
					cOrderBy = " c.classtitle ";
				}
				sql = "select   s.l_sf_let as letter_link , p.last_name, sl.lettersent, l.full_name lettername, isnull(convert(varchar(10), sl.enroll_dt, 101), '') enroll_dt,          sl.link as filt_link from     rf_sslot sl          join " + cQuotedTable + " f on f.link = sl.link \t\t  join rf_sectn s on s.link = sl.l_rf_sectn \t\t  join patient p on p.link = sl.l_sf_pop \t\t  join rs_let l on l.link = s.l_sf_let          join rf_class c on c.link = s.l_rf_class " + cFilter + "order by " + cOrderBy;
			}
			else if (cType.Trim().ToUpper().Equals("CRF".ToUpper()))
			{
				if (cPrint.Trim().ToUpper().Equals("true".ToUpper()))
				{
					cFilter = " where r.lettersent = 0";
				}
				cOrderBy = " p.last_name ";
				if (cSortBy.Trim().ToUpper().Equals("zip".ToUpper()))
				{
					cOrderBy = " p.zip ";
				}
				if (cSortBy.Trim().ToUpper().Equals("letter".ToUpper()))
				{
					cOrderBy = " l.full_name ";
				}
				if (cSortBy.Trim().ToUpper().Equals("class".ToUpper()))
				{
					cOrderBy = " c.classtitle ";
				}
				sql = "select   c.l_rs_let as letter_link, p.last_name, r.lettersent, l.full_name lettername, r.link as filt_link from     rf_ref r          join " + cQuotedTable + " f on f.link = r.link          join rf_class c on c.link = r.l_rf_class \t\t  join patient p on p.link = r.l_pop_pat \t\t  join rs_let l on l.link = c.l_rs_let " + cFilter + "order by " + cOrderBy;
			}
			else if (cType.Trim().ToUpper().Equals("EM".ToUpper()))
			{
				if (cPrint.Trim().ToUpper().Equals("true".ToUpper()))
				{
					cFilter = " where sl.emailSent = 0";
				}
				cOrderBy = " p.last_name ";
				if (cSortBy.Trim().ToUpper().Equals("zip".ToUpper()))
				{
					cOrderBy = " p.zip ";
				}
				if (cSortBy.Trim().ToUpper().Equals("letter".ToUpper()))
				{
					cOrderBy = " l.full_name ";
				}
				if (cSortBy.Trim().ToUpper().Equals("section".ToUpper()))
				{
					cOrderBy = " s.sec_title ";
				}
				if (cSortBy.Trim().ToUpper().Equals("class".ToUpper()))
				{
					cOrderBy = " c.classtitle ";
				}
				sql = "select   s.l_rs_email as letter_link , p.last_name, sl.lettersent,sl.emailSent, l.full_name lettername, isnull(convert(varchar(10), sl.enroll_dt, 101), '') enroll_dt,          sl.link as filt_link from     rf_sslot sl          join " + cQuotedTable + " f on f.link = sl.link \t\t  join rf_sectn s on s.link = sl.l_rf_sectn \t\t  join patient p on p.link = sl.l_sf_pop \t\t  join rs_let l on l.link = s.l_rs_email          join rf_class c on c.link = s.l_rf_class " + cFilter + "order by " + cOrderBy;
			}
			else if (cType.Trim().ToUpper().Equals("RC".ToUpper()))
			{
				if (cPrint.Trim().ToUpper().Equals("true".ToUpper()))
				{
					cFilter = " where sl.confSent = 0";
				}
				cOrderBy = " p.last_name ";
				if (cSortBy.Trim().ToUpper().Equals("zip".ToUpper()))
				{
					cOrderBy = " p.zip ";
				}
				if (cSortBy.Trim().ToUpper().Equals("letter".ToUpper()))
				{
					cOrderBy = " l.full_name ";
				}
				if (cSortBy.Trim().ToUpper().Equals("section".ToUpper()))
				{
					cOrderBy = " s.sec_title ";
				}
				if (cSortBy.Trim().ToUpper().Equals("class".ToUpper()))
				{
					cOrderBy = " c.classtitle ";
				}
				sql = "select   s.l_rs_conf as letter_link , p.last_name, sl.lettersent, sl.confSent, l.full_name lettername, isnull(convert(varchar(10), sl.enroll_dt, 101), '') enroll_dt,          sl.link as filt_link from     rf_sslot sl          join " + cQuotedTable + " f on f.link = sl.link \t\t  join rf_sectn s on s.link = sl.l_rf_sectn \t\t  join patient p on p.link = sl.l_sf_pop \t\t  join rs_let l on l.link = s.l_rs_conf          join rf_class c on c.link = s.l_rf_class " + cFilter + "order by " + cOrderBy;
			}
			// Every later query, insert and update runs through this one connection and its shared
			// command object.
			PublicVars publicVars = new PublicVars
			{
				virtualPath = virtualPath
			};
			publicVars.setConnect(cServer, cDatabase);
			publicVars.oRS.CacheSize = 100;
			object Affected = new object();
			try
			{
				// A forward-only, read-only cursor reads the rows in a single pass; the loop never
				// moves back.
				publicVars.oRS.Open(sql, publicVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
			}
			catch (Exception)
			{
				publicVars.close();
				// The failing SQL is returned inside the message, so callers get text instead of
				// an exception.
				return "Error: Could not get the letters to print; failed executing\n" + sql;
			}
			// EOF and BOF together mean an empty result, so no TemporaryRTF row is created.
			if (publicVars.oRS.EOF && publicVars.oRS.BOF)
			{
				publicVars.close();
				return "There are no letters to generate";
			}
			try
			{
				// The row starts with an empty string rather than NULL, because SQL Server's
				// .WRITE cannot append to a NULL value.
				string sql2 = "insert into TemporaryRTF (code) values('')";
				nTempRtf = publicVars.oSQL.Insert_Record(sql2);
				// code.write(text, len(code), 0) appends text at the current end without deleting
				// anything. Every later piece is added the same way, in row order.
				cStr = "UPDATE temporaryRTF SET code.write('" + RTF.Replace("'", "''") + "', len(code), 0) WHERE link = " + nTempRtf;
				publicVars.oCmd.CommandText = cStr;
				publicVars.oCmd.Execute(out Affected, ref Affected, 0);
				// Removes up to two parameters left on the shared command, so the later plain-text
				// statements run without them.
				if (publicVars.oCmd.Parameters.Count == 2)
				{
					publicVars.oCmd.Parameters.Delete(1);
					publicVars.oCmd.Parameters.Delete(0);
				}
				if (publicVars.oCmd.Parameters.Count == 1)
				{
					publicVars.oCmd.Parameters.Delete(0);
				}
			}
			catch (Exception ex2)
			{
				publicVars.close();
				return ex2.Message;
			}
			string cInitials = GenFunc.QueryOtherData(OtherData, "initials");
			string cLabelTemplate = "0";
			bool lPrintLabel = false;
			int nFirstLetter = 0;
			// Stays 0 if the vstatus insert below fails, because that failure is swallowed.
			l_vstatus = 0;
			string cSafeFilterTable = (cFilterTable ?? "").Replace("]", "]]");
			try
			{
			while (!publicVars.oRS.EOF)
			{
				int nLetter = Convert.ToInt32(publicVars.oRS.Fields["letter_link"].Value.ToString().Trim());
				// The vstatus row is written only once, on the first row, with that row's letter.
				if (nFirstLetter == 0)
				{
					try
					{
						cStr = "INSERT INTO vstatus(l_rs_real, status, start_date,initials,l_rs_let) values(" + Convert.ToString(nFilter) + ",'Start',getdate(),'" + (cInitials ?? "").Replace("'", "''") + "'," + nLetter + ")";
						l_vstatus = insertDB(cStr, publicVars);
					}
					catch (Exception)
					{
					}
				}
				// Emptying the table and inserting one link leaves exactly the current row's link
				// there for the RunLetter call that follows.
				cStr = "truncate table [" + cSafeFilterTable + "]";
				publicVars.oCmd.CommandText = cStr;
				publicVars.oCmd.Execute(out Affected, ref Affected, 0);
				cStr = "insert into [" + cSafeFilterTable + "] (link) values(" + publicVars.oRS.Fields["filt_link"].Value.ToString().Trim() + ")";
				publicVars.oCmd.CommandText = cStr;
				publicVars.oCmd.Execute(out Affected, ref Affected, 0);
				if (!publicVars.oRS.EOF)
				{
					// Each letter is passed the RTF opening and ends with a paragraph and a page
					// break, so the next letter starts on a new page.
					cLetter = RunLetter(cServer, cDatabase, nFilter, filtType, "RS_LET", nLetter, RTF, cBuffer, cFooter, VerSetTable, cOther, l_vstatus, true, -1) + "\\par \\page";
				}
				else
				{
					cLetter = RunLetter(cServer, cDatabase, nFilter, filtType, "RS_LET", nLetter, RTF, cBuffer, cFooter, VerSetTable, cOther, l_vstatus, true, -1);
				}
				// Quotes are doubled so the letter text stays a single SQL string literal.
				publicVars.oCmd.CommandText = "UPDATE temporaryRTF SET code.write('" + cLetter.Replace("'", "''") + "', len(code), 0) WHERE link = " + nTempRtf;
				publicVars.oCmd.Execute(out Affected, ref Affected, 0);
				// With record set to true, the row's sent flag is set to 1 for the same kind of
				// record the query filtered on. A later run with print set to true then skips it.
				if (cRecord.Trim().ToUpper().Equals("true".ToUpper()))
				{
					string cmdText = "";
					if (cType.Trim().ToUpper().Equals("CP".ToUpper()))
					{
						cmdText = "update rf_sess set call_sent = 1 where link = " + publicVars.oRS.Fields["filt_link"].Value.ToString().Trim();
					}
					else if (cType.Trim().ToUpper().Equals("RM".ToUpper()))
					{
						cmdText = "update rf_sslot set lettersent = 1 where link = " + publicVars.oRS.Fields["filt_link"].Value.ToString().Trim();
					}
					else if (cType.Trim().ToUpper().Equals("CRF".ToUpper()))
					{
						cmdText = "update rf_ref set lettersent = 1 where link = " + publicVars.oRS.Fields["filt_link"].Value.ToString().Trim();
					}
					else if (cType.Trim().ToUpper().Equals("EM".ToUpper()))
					{
						cmdText = "update rf_sslot set emailSent = 1 where link = " + publicVars.oRS.Fields["filt_link"].Value.ToString().Trim();
					}
					else if (cType.Trim().ToUpper().Equals("RC".ToUpper()))
					{
						cmdText = "update rf_sslot set confSent = 1 where link = " + publicVars.oRS.Fields["filt_link"].Value.ToString().Trim();
					}
					publicVars.oCmd.CommandText = cmdText;
					publicVars.oCmd.Execute(out Affected, ref Affected, 0);
				}
				// The first letter's label settings decide label printing for the whole run.
				if (nFirstLetter == 0)
				{
					nFirstLetter = nLetter;
					cStr = "SELECT p_label, isnull(l_template_lbl,0) as l_template_lbl FROM rs_let where link = " + nLetter;
					publicVars.oRS2.CacheSize = 100;
					publicVars.oCmd.CommandText = cStr;
					publicVars.oRS2.Open(cStr, publicVars.oConn, CursorTypeEnum.adOpenForwardOnly, LockTypeEnum.adLockReadOnly, 0);
					if (!publicVars.oRS2.EOF)
					{
						// bool.Parse accepts only true or false text; any other value throws, and
						// the outer catch closes the connection and rethrows.
						lPrintLabel = bool.Parse(publicVars.oRS2.Fields["p_label"].Value.ToString());
						cLabelTemplate = publicVars.oRS2.Fields["l_template_lbl"].Value.ToString().Trim();
					}
					publicVars.oRS2.Close();
				}
				publicVars.oRS.MoveNext();
			}
			}
			catch (Exception)
			{
				// Closes the shared connection before rethrowing, so the caller gets the original
				// exception.
				publicVars.close();
				throw;
			}
			// Labels run only when the first letter asks for them and names a nonzero template.
			if (lPrintLabel && cLabelTemplate != "0")
			{
				labels oLabels = new labels();
				string text = oLabels.Execute(cServer, cDatabase, 2, l_vstatus, nFirstLetter, cInitials);
				if (text.ToUpper().IndexOf("SUCCESS:") > -1)
				{
					// Takes the text after the first "SUCCESS:", matched case-insensitively:
					// "Success:17" gives cQuery "17".
					cQuery = text.Substring(text.ToUpper().IndexOf("SUCCESS:") + 8);
					// Removes label rows from this run and any whose dte is more than a day old.
					cStr = "DELETE FROM letlabels WHERE l_vstatus = " + Convert.ToString(l_vstatus) + " OR dte + 1 < getdate()";
					publicVars.oCmd.CommandText = cStr;
					publicVars.oCmd.Execute(out Affected, ref Affected, 0);
				}
			}
			// The vstatus row exists only for the length of the run; with l_vstatus still 0 this
			// targets link 0.
			cStr = "DELETE FROM vstatus WHERE link = " + l_vstatus;
			publicVars.oCmd.CommandText = cStr;
			publicVars.oCmd.Execute(out Affected, ref Affected, 0);
			// Appends the closing braces to the stored document.
			cStr = "UPDATE temporaryRTF SET code.write('}}', len(code), 0) WHERE link = " + nTempRtf;
			publicVars.oCmd.CommandText = cStr;
			publicVars.oCmd.Execute(out Affected, ref Affected, 0);
			publicVars.close();
			publicVars = null;
			cLetter = "";
			// For example, TemporaryRTF row 42 with no labels returns "Success:42:0".
			return cLetter = "Success:" + nTempRtf + ":" + cQuery;
		}
	}
}
