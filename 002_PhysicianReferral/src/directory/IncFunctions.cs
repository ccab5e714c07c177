using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using RennoZa;
using TelvaVan;

namespace directory
{
	/// <summary>
	/// What the directory pages share: the connection settings of web.config, the directory's settings
	/// (html_ed row of html_code, or html_code_mobile for the mobile pages), the licence check, form input,
	/// drop-down lists, the listing and profile reports and the paging of a result list.
	/// </summary>
	public class IncFunctions
	{
		public string htmlCode;
		private HttpRequest oRequest;

		public IncFunctions(HttpRequest Request)
		{
			oRequest = Request;
			bool lbMobile = Request != null && Request.Path.ToLower().IndexOf("_mobile") > -1;
			htmlCode = (ConfigurationManager.AppSettings[lbMobile ? "html_code_mobile" : "html_code"] ?? "").Trim();
		}

		public string GetServerString()
		{
			return SQLAuthHelper.GetSQLauthString();
		}

		public string GetDatabaseString()
		{
			return SQLAuthHelper.GetDatabaseString();
		}

		public void CreateSQLObject(ref SqlSelect oSqlSelect)
		{
			oSqlSelect.Initialize(GetServerString(), GetDatabaseString());
		}

		private DataTable Select(string sql)
		{
			SqlSelect oSqlSelect = new SqlSelect();
			CreateSQLObject(ref oSqlSelect);
			return oSqlSelect.SimpleSelect(sql);
		}

		/// <summary>
		/// The search options of the directory (html_ed.access_opt): position n is 'Y' when option n is on.
		/// </summary>
		public string GetPageSettings()
		{
			DataTable dt = Select("SELECT access_opt FROM html_ed WHERE cd = '" + Cleanse(htmlCode) + "'");
			return dt.Rows.Count > 0 ? dt.Rows[0]["access_opt"].ToString() : "";
		}

		public bool CheckOption(int pos, ref string access_opt)
		{
			return access_opt != null && pos >= 0 && pos < access_opt.Length && char.ToUpper(access_opt[pos]) == 'Y';
		}

		/// <summary>
		/// The licence: Mellavex_Version.license must grant the portal (PhysRefL flag 1) and be branded
		/// (sysmsl2.brand is the MD5 of the licence, SqlSelect.ChkBrand).
		/// </summary>
		public bool CheckSystemBrand()
		{
			SqlSelect oSqlSelect = new SqlSelect();
			CreateSQLObject(ref oSqlSelect);
			DataTable dtLicense = oSqlSelect.SimpleSelect("SELECT license FROM Mellavex_Version");
			if (dtLicense.Rows.Count == 0)
			{
				return false;
			}
			string license = dtLicense.Rows[0]["license"].ToString();
			int flag = license.IndexOf("PhysRefL");
			if (flag < 0 || flag + 9 >= license.Length || license[flag + 9] != '1')
			{
				return false;
			}
			DataTable dtBrand = oSqlSelect.SimpleSelect("SELECT brand FROM sysmsl2");
			return dtBrand.Rows.Count > 0 && oSqlSelect.ChkBrand(dtBrand.Rows[0]["brand"].ToString().Trim(), license).Equals("I4G8O1O5D2Y4A7Y9A9");
		}

		/// <summary>
		/// True when the directory is in Spanish (web.config language "es").
		/// </summary>
		public bool GetLanguageSettings()
		{
			return (ConfigurationManager.AppSettings["language"] ?? "").Trim().ToLower().StartsWith("es");
		}

		public string GetFacilitySettings()
		{
			return Cleanse(ConfigurationManager.AppSettings["fac_cd"]);
		}

		public float GetVersion()
		{
			DataTable dt = Select("SELECT version FROM Mellavex_Version");
			float version = 0;
			if (dt.Rows.Count > 0)
			{
				float.TryParse(dt.Rows[0]["version"].ToString().Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out version);
			}
			return version;
		}

		/// <summary>
		/// The address of the page-view tracking image (web.config DCSIMGSRC).
		/// </summary>
		public string GetDCSIMGSRC()
		{
			return (ConfigurationManager.AppSettings["DCSIMGSRC"] ?? "").Trim();
		}

		public bool IsMobile(HttpRequest Request)
		{
			string agent = (Request.UserAgent ?? "").ToLower();
			return (Request.Browser != null && Request.Browser.IsMobileDevice) || agent.Contains("iphone") || agent.Contains("android") || agent.Contains("mobi");
		}

		/// <summary>
		/// Fills a drop-down list from a table: valueCol the values, textExpr the texts, in the order of the texts.
		/// </summary>
		public void CreateDataDropDown(string table, string valueCol, string textExpr, ref DropDownList list, string where)
		{
			string sql = "SELECT " + valueCol + " AS value, " + textExpr + " AS text FROM " + table;
			if (where != null && where.Trim().Length > 0)
			{
				sql += " WHERE " + where;
			}
			foreach (DataRow row in Select(sql + " ORDER BY 2").Rows)
			{
				list.Items.Add(new ListItem(row["text"].ToString().Trim(), row["value"].ToString().Trim()));
			}
		}

		/// <summary>
		/// A value made safe inside a SQL literal: trimmed, cut to max characters (0 no limit), quotes doubled;
		/// null gives "" (or null when emptyForNull is false).
		/// </summary>
		public string Cleanse(string value, int max, bool emptyForNull)
		{
			if (value == null)
			{
				return emptyForNull ? "" : null;
			}
			value = value.Trim();
			if (max > 0 && value.Length > max)
			{
				value = value.Substring(0, max);
			}
			return value.Replace("'", "''");
		}

		public string Cleanse(string value, int max)
		{
			return Cleanse(value, max, true);
		}

		public string Cleanse(string value)
		{
			return Cleanse(value, 0, true);
		}

		public string GetFormAttribute(HttpRequest Request, string name)
		{
			return Request.Form[name] ?? Request.QueryString[name];
		}

		public void logError(string message)
		{
			HttpContext.Current.Response.Write("<div class='Error'>" + message + "</div>");
		}

		/// <summary>
		/// Saves the caller of a call-back request (the prefix* form fields) as a patient; returns its link.
		/// </summary>
		public string SavePatient(string access_opt, string prefix)
		{
			SqlSelect oSqlSelect = new SqlSelect();
			CreateSQLObject(ref oSqlSelect);
			string[] fields = { "Title:title:10", "First:first_name:40", "Last:last_name:40", "Address:address:60", "Address2:address2:60", "City:city:40",
				"State:state:2", "Zip:zip:10", "Phone:phone:15", "WorkPhone:work_phone:15", "WorkExt:work_ext:6", "Email:email:100" };
			StringBuilder columns = new StringBuilder();
			StringBuilder values = new StringBuilder();
			foreach (string field in fields)
			{
				string[] part = field.Split(':');
				string value = GetFormAttribute(oRequest, prefix + part[0]);
				if (value == null)
				{
					continue;
				}
				columns.Append((columns.Length > 0 ? ", " : "") + part[1]);
				values.Append((values.Length > 0 ? ", " : "") + "'" + Cleanse(value, int.Parse(part[2])) + "'");
			}
			return oSqlSelect.Insert_Record("INSERT INTO patient (" + columns + ") VALUES (" + values + ")").ToString();
		}

		/// <summary>
		/// The links of a result table as a SQL list: 'l1','l2'.
		/// </summary>
		public string CreateSqlIn(ref DataTable data)
		{
			List<string> links = new List<string>();
			foreach (DataRow row in data.Rows)
			{
				links.Add("'" + row["link"].ToString().Trim().Replace("'", "''") + "'");
			}
			return string.Join(",", links.ToArray());
		}

		/// <summary>
		/// Runs the directory's report (the rs_list named by html_ed's column htmlEdColumn) for the links of sqlIn, or,
		/// when sqlIn is '-1', for the record link of the driving table; sqlInOrdered gives the links in the report's order.
		/// </summary>
		public void GetReport(string htmlEdColumn, string sqlIn, string drivingTable, string link, string table, ref string html,
			string sortOverride, string orderBy, out string sqlInOrdered, bool usePrint, bool useEmail)
		{
			sqlInOrdered = "";
			DataTable dt = Select("SELECT isnull(" + htmlEdColumn + ",0) AS report, isnull(l_syslogin,0) AS l_syslogin FROM html_ed WHERE cd = '" + Cleanse(htmlCode) + "'");
			if (dt.Rows.Count == 0)
			{
				html = "";
				return;
			}
			string otherData = "^html_format~REAL^DrivingTable~" + drivingTable + "^SqlIn~" + sqlIn + "^letterLink~" + link
				+ "^letterDrivingTable~" + table + "^l_syslogin~" + dt.Rows[0]["l_syslogin"].ToString().Trim() + "^fac_cd~" + GetFacilitySettings();
			RSList oList = new RSList();
			html = oList.Execute(GetServerString(), GetDatabaseString(), 0, 15, "QRS_LIST", int.Parse(dt.Rows[0]["report"].ToString()), "", "", "", "", otherData, 0, sortOverride, orderBy, out sqlInOrdered);
			if (usePrint)
			{
				html += "<input type='button' class='printButton' value='Print' onclick=\"window.open('PrintProfile.aspx?link=" + HttpUtility.UrlEncode(link) + "')\" />";
			}
			if (useEmail)
			{
				html += "<input type='button' class='emailButton' value='Email' onclick=\"window.open('EmailProfile.aspx?link=" + HttpUtility.UrlEncode(link) + "')\" />";
			}
		}

		/// <summary>
		/// The report's button labels in the directory's language.
		/// </summary>
		public void GetButtonText(ref string html)
		{
			if (GetLanguageSettings())
			{
				html = html.Replace("value='Back'", "value='Regresar'").Replace("value='Print'", "value='Imprimir'")
					.Replace("value='Email'", "value='Correo electrónico'").Replace("value='New Search'", "value='Nueva búsqueda'");
			}
		}

		/// <summary>
		/// Keeps the links of sqlInOrdered ('l1','l2',) and gives the SQL list of the page of pageSize links from start.
		/// </summary>
		public string CreatePagedSqlIn(ref List<string> links, string sqlInOrdered, int pageSize, int start)
		{
			links = new List<string>();
			foreach (string part in (sqlInOrdered ?? "").Split(','))
			{
				if (part.Trim().Length > 0)
				{
					links.Add(part.Trim().Trim('\''));
				}
			}
			return ViewPagedSqlIn(ref links, pageSize, start);
		}

		public string ViewPagedSqlIn(ref List<string> links, int pageSize, int start)
		{
			if (links == null || pageSize <= 0 || start < 0 || start >= links.Count)
			{
				return "Error";
			}
			return "'" + string.Join("','", links.GetRange(start, Math.Min(pageSize, links.Count - start)).ToArray()) + "'";
		}

		public string ViewCompleteSqlIn(ref List<string> links)
		{
			if (links == null || links.Count == 0)
			{
				return "Error";
			}
			return "'" + string.Join("','", links.ToArray()) + "'";
		}

		/// <summary>
		/// The pager of a result list: controls, then a link a page (?page=n&amp;alpha=), the current page not a link.
		/// </summary>
		public string CreatePagedLinks(ref List<string> links, int pageSize, int pageIdx, string alpha, string controls)
		{
			StringBuilder pager = new StringBuilder("<div class='pager'>" + (controls ?? ""));
			int pages = links == null || pageSize <= 0 ? 0 : (links.Count + pageSize - 1) / pageSize;
			for (int i = 0; i < pages; i++)
			{
				if (i == pageIdx)
				{
					pager.Append(" <span class='currentPage'>" + (i + 1) + "</span>");
				}
				else
				{
					pager.Append(" <a href='?page=" + (i + 1) + "&alpha=" + HttpUtility.UrlEncode(alpha ?? "") + "'>" + (i + 1) + "</a>");
				}
			}
			return pager.Append("</div>").ToString();
		}

		public List<string> RebuildSortOrder(SqlSelect oSqlSelect, List<string> links)
		{
			return RebuildSortOrder(oSqlSelect, links, "");
		}

		/// <summary>
		/// The links that still stand in drname, in their order, or by last name (ASC or DESC).
		/// </summary>
		public List<string> RebuildSortOrder(SqlSelect oSqlSelect, List<string> links, string alpha)
		{
			if (links == null || links.Count == 0)
			{
				return links;
			}
			List<string> sorted = new List<string>();
			string order = alpha == "DESC" ? "DESC" : "ASC";
			DataTable dt = oSqlSelect.SimpleSelect("SELECT link FROM drname WHERE link IN ('" + string.Join("','", links.ToArray()) + "') ORDER BY dr_lname " + order + ", dr_fname " + order);
			foreach (DataRow row in dt.Rows)
			{
				sorted.Add(row["link"].ToString().Trim());
			}
			if (alpha != "ASC" && alpha != "DESC")
			{
				sorted = links.FindAll(l => sorted.Contains(l));
			}
			return sorted;
		}
	}
}
