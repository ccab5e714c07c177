/*
 * Serves the mobile callback request form for a physician referral. On a normal load it fills in
 * the physician's name from the "link" query value, builds the state, how-heard, date and time
 * drop-downs, and can list brochures as checkboxes. It also shows the disclaimer, bottom text and
 * contact header read from the html_ed row whose cd is the html_code_mobile app setting. When the
 * query string has from=save, the page instead stores the posted form: it reserves a callback
 * number, reads the operator settings together with the chosen brochure names, saves the patient,
 * writes one rf_tick row and one rf_cbhst row, then redirects to the completion page.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Threading;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Data;
using System.Data.SqlClient;
using TelvaVan;

namespace directory
{
	public class CallBack_mobile : System.Web.UI.Page
	{				
		protected System.Web.UI.HtmlControls.HtmlForm Form1;

		protected System.Web.UI.HtmlControls.HtmlTableRow CallbackDisclaimerWrapper;
		protected System.Web.UI.WebControls.Literal CallbackDisclaimer;
		protected System.Web.UI.WebControls.Label dirType; 
		protected System.Web.UI.WebControls.Label dirName; 
		protected System.Web.UI.HtmlControls.HtmlSelect enrTitle;
		protected System.Web.UI.HtmlControls.HtmlInputText enrFirst; 
		protected System.Web.UI.HtmlControls.HtmlInputText enrLast; 
		protected System.Web.UI.HtmlControls.HtmlTableRow addr1ID; 
		protected System.Web.UI.HtmlControls.HtmlInputText enrAddress; 
		protected System.Web.UI.HtmlControls.HtmlTableRow addr2ID; 
		protected System.Web.UI.HtmlControls.HtmlInputText enrAddress2; 
		protected System.Web.UI.HtmlControls.HtmlTableRow cityID; 
		protected System.Web.UI.HtmlControls.HtmlInputText enrCity; 
		protected System.Web.UI.HtmlControls.HtmlTableRow stateID; 
		protected System.Web.UI.WebControls.DropDownList enrState;
		protected System.Web.UI.HtmlControls.HtmlTableRow zipID; 
		protected System.Web.UI.HtmlControls.HtmlInputText enrZip; 
		protected System.Web.UI.HtmlControls.HtmlInputText enrPhone; 
		protected System.Web.UI.HtmlControls.HtmlInputText enrWorkPhone;
		protected System.Web.UI.HtmlControls.HtmlInputText enrWorkExt;
		protected System.Web.UI.HtmlControls.HtmlInputText enrEmail;
		protected System.Web.UI.WebControls.DropDownList howHeard;
		protected System.Web.UI.WebControls.DropDownList dateList;
		protected System.Web.UI.WebControls.DropDownList callTimeFrom;
		protected System.Web.UI.WebControls.DropDownList callTimeTo;
		protected System.Web.UI.HtmlControls.HtmlTableRow noteLabelID;
		protected System.Web.UI.HtmlControls.HtmlTableRow noteID;
		protected System.Web.UI.HtmlControls.HtmlTextArea additionalInfo;
		protected System.Web.UI.HtmlControls.HtmlInputHidden dirLink;
		protected System.Web.UI.HtmlControls.HtmlTableCell brochureInfo;
		protected HtmlTable brochureTbl;
		protected System.Web.UI.WebControls.Label CallBottLabel;
		protected System.Web.UI.HtmlControls.HtmlInputHidden dirTypeField;
		protected System.Web.UI.HtmlControls.HtmlInputHidden dirNameField;
		protected System.Web.UI.HtmlControls.HtmlInputHidden brochureField;

		/// <summary>
		/// Label strings keyed by short names, filled in English or Spanish by
		/// InitializeLableTexts. Hashtable.Add throws on a duplicate key, so that method must run
		/// only once per page instance; DisplayContactHeader later overwrites "whencontacted"
		/// through the indexer, which does not throw.
		/// </summary>
		protected System.Collections.Hashtable labelTexts = new System.Collections.Hashtable ();



		protected void Page_Load(object sender, System.EventArgs e)
		{
			SqlSelect oSqlSelect = new SqlSelect();
			IncFunctions oCommon = new IncFunctions (Request);
			oCommon.CreateSQLObject(ref oSqlSelect);

			DataTable dt;
			DataRow  dr;
			// The page settings string is read once and passed both to SaveInfo and to the
			// CheckOption call that decides whether brochures are shown.
			string access_opt = oCommon.GetPageSettings();

            // Runs before the branch below so the labels exist on the save path too, and before
            // DisplayContactHeader so its override is not replaced by the default.
            InitializeLableTexts(ref oSqlSelect, ref oCommon);

			// The save path returns straight after SaveInfo, so none of the drop-down, brochure or
			// text setup below runs for a submission.
			if (oCommon.Cleanse(Request.QueryString["from"]) == "save")
			{
				SaveInfo(ref oSqlSelect, access_opt, ref oCommon);
				return;
			}
			else if (oCommon.Cleanse(Request.QueryString["from"]) == "")
			{
			    // An empty "from" means no specific physician; the hidden field carries the
			    // generic "Physician Referral" label instead of a name.
			    dirType.Text = "";
			    dirTypeField.Value =  "Physician Referral"; 
			}
			else if (oCommon.CheckSystemBrand () && oCommon.Cleanse(Request.QueryString["link"], 0, false) != null && oCommon.Cleanse(Request.QueryString["link"], 0, false).Length > 0)
			{
				// Builds "first last, title" from the trimmed drname columns, e.g. fname "A ",
				// lname " B", title "MD" gives "A B, MD". Rows[0] is read without a count check,
				// so a link matching no dr_id ends in an exception rather than the error text
				// below.
				dt = oSqlSelect.SimpleSelect ("select (ltrim(rtrim(drname.dr_fname)) + ' ' + ltrim(rtrim(drname.dr_lname)) + ', ' + ltrim(rtrim(drname.drtitle))) as fullname from drname where ltrim(rtrim(dr_id)) = '" + oCommon.Cleanse(Request.QueryString["link"], 0, false) + "'");
				dr = dt.Rows[0];
				dirLink.Value = oCommon.Cleanse(Request.QueryString["link"], 0, false);
				dirType.Text = "Physician Name:";
				dirTypeField.Value =  "Physician Name:"; 
				dirName.Text = dr["fullname"].ToString().Trim();
				dirNameField.Value = (dirName.Text ?? "");
			}
			else
			{
				// Reached when "from" is set but the brand check fails or "link" is empty;
				// Response.End stops the page here.
				Response.Write ("Error: Invalid drname.dr_id");
				Response.End ();
			}

			DataBind();

			oCommon.CreateDataDropDown("staname", "cd", "txt", ref enrState, " ");
			// The blank entry is inserted at index 0 after the list is filled, so no state is
			// preselected.
			enrState.Items.Insert(0, new ListItem("", ""));

			oCommon.CreateDataDropDown("sf_tab", "code", "descript", ref howHeard, " id='hwhrd' ");
			howHeard.Items.Insert(0, new ListItem("", ""));

			SetupDateDropDown( ref oCommon);

			// Brochures are listed only when CheckOption reports option 18 in access_opt.
			if (oCommon.CheckOption(18, ref access_opt))
			{
				ShowBrochures( ref oCommon, ref oSqlSelect);
			}

			DisplayDisclaimer(oSqlSelect);

			DisplayBottomText(oSqlSelect);

			DisplayContactHeader(oSqlSelect);

			ProcessCheckboxOptions (oSqlSelect);

		}

		/// <summary>
		/// Shows the CallbackDisclaimer text for the mobile html code with each CRLF turned into a
		/// line break; when no html_ed row matches, the whole wrapper row is hidden instead.
		/// </summary>
		protected void DisplayDisclaimer (SqlSelect oSqlSelect)
  	{
      string htmlCode = ConfigurationSettings.AppSettings["html_code_mobile"].ToString().Trim();
      string query = "SELECT CallbackDisclaimer FROM html_ed WHERE cd = '" + htmlCode + "'";
      DataTable results = oSqlSelect.SimpleSelect(query);

      if (results.Rows.Count > 0){
          //html line breaks
          string text = results.Rows[0].Field<string>("CallbackDisclaimer");
					text = text.Replace("\r\n", "<br/>");
          
          this.CallbackDisclaimer.Text = text;
      } else {
          CallbackDisclaimerWrapper.Visible = false;
      }
  	}

		/// <summary>
		/// Same lookup as DisplayDisclaimer for CallbackBottom, but nothing is hidden when no row
		/// matches; the label keeps its markup text.
		/// </summary>
		protected void DisplayBottomText (SqlSelect oSqlSelect)
		{
      string htmlCode = ConfigurationSettings.AppSettings["html_code_mobile"].ToString().Trim();
      string query = "SELECT CallbackBottom FROM html_ed WHERE cd = '" + htmlCode + "'";
      DataTable results = oSqlSelect.SimpleSelect(query);

      if (results.Rows.Count > 0){
          //html line breaks
          string text = results.Rows[0].Field<string>("CallbackBottom");
					text = text.Replace("\r\n", "<br/>");
          
          this.CallBottLabel.Text = text;
      }
		}

		/// <summary>
		/// Only a non-blank contactHeader replaces the language default for "whencontacted"; a
		/// blank value or a missing row leaves the default in place.
		/// </summary>
		protected void DisplayContactHeader (SqlSelect oSqlSelect)
		{
			string htmlCode = ConfigurationSettings.AppSettings["html_code_mobile"].ToString().Trim();
			string query = "SELECT contactHeader FROM html_ed WHERE cd = '" + htmlCode + "'";
			DataTable results = oSqlSelect.SimpleSelect(query);

			if (results.Rows.Count > 0)
			{
				string text = results.Rows[0]["contactHeader"].ToString().Trim();

				if (text.Length > 0)
				{
					text = text.Replace("\r\n", "<br/>");
					this.labelTexts["whencontacted"] = text;
				}
			}
		}

		protected void ProcessCheckboxOptions (SqlSelect oSqlSelect)
		{
			var htmlCode = ConfigurationSettings.AppSettings["html_code_mobile"].ToString().Trim();
			var query = "SELECT callback_opt FROM html_ed WHERE cd = '" + htmlCode + "'";
			var results = oSqlSelect.SimpleSelect(query);

			if(results.Rows.Count > 0)
			{
				string display = results.Rows[0].Field<string>("callback_opt");

				if (display[0] == 'N' || display[0] == ' ')
					addr1ID.Style ["display"] = "none";
				if (display[1] == 'N' || display[1] == ' ')
					stateID.Style ["display"] = "none";
				if (display[2] == 'N' || display[2] == ' ')
					addr2ID.Style ["display"] = "none";
				if (display[3] == 'N' || display[3] == ' ')
					zipID.Style ["display"] = "none";
				if (display[4] == 'N' || display[4] == ' ')
					cityID.Style ["display"] = "none";
				if (display[5] == 'N' || display[5] == ' ')
				{
					noteID.Style ["display"] = "none";
					noteLabelID.Style ["display"] = "none";
				}
			}
		}

        /// <summary>
        /// Picks English labels when GetLanguageSettings returns false and Spanish otherwise; both
        /// branches add the same keys. The Spanish branch also renames title items 2 to 4, so the
        /// title select must have at least five items.
        /// </summary>
        protected void InitializeLableTexts (ref SqlSelect oSqlSelect, ref IncFunctions common)
        {
            if (!common.GetLanguageSettings())
            {
				labelTexts.Add ("requestacallback", "Request A Callback");
				labelTexts.Add ("title", "Title");
				labelTexts.Add ("firstname", "First Name");
				labelTexts.Add ("lastname", "Last Name");
				labelTexts.Add ("dateofbirth", "Date Of Birth");
				labelTexts.Add ("address", "Address");
				labelTexts.Add ("city", "City");
				labelTexts.Add ("state", "State");
				labelTexts.Add ("zip", "Zip");
				labelTexts.Add ("homephone", "Home Phone");
				labelTexts.Add ("workphone", "Work Phone");
				labelTexts.Add ("ext", "Ext");
				labelTexts.Add ("email", "Email");
				labelTexts.Add ("whencontacted", "When would you like to be contacted?");
				labelTexts.Add ("howheard", "How Heard");
				labelTexts.Add ("date", "Date");
				labelTexts.Add ("timerange", "Time Range");
				labelTexts.Add ("to", "To");
				labelTexts.Add ("addinfo", "Additional Information");
				labelTexts.Add ("brochures", "Brochures");
				labelTexts.Add ("selectbrochures", "Please select any of the following brochures");
				labelTexts.Add ("submit", "Submit Information");
				labelTexts.Add ("reset", "Reset Form");

            }
            else
            {
				labelTexts.Add ("requestacallback", "Solicitar retorno de llamada");
				labelTexts.Add ("title", "Título");
				labelTexts.Add ("firstname", "Nombre del médico");
				labelTexts.Add ("lastname", "Apellido del médico");
				labelTexts.Add ("dateofbirth", "fecha de nacimiento");
				labelTexts.Add ("address", "Dirección");
				labelTexts.Add ("city", "Ciudad");
				labelTexts.Add ("state", "Estado");
				labelTexts.Add ("zip", "Zip");
				labelTexts.Add ("homephone", "Teléfono de la casa");
				labelTexts.Add ("workphone", "Teléfono del trabajo");
				labelTexts.Add ("ext", "Extensión");
				labelTexts.Add ("email", "Email");
				labelTexts.Add ("howheard", "¿Cómo escuchar?");
				labelTexts.Add ("whencontacted", "¿Cuando le gustaría ser contactado?");
				labelTexts.Add ("date", "Fecha");
				labelTexts.Add ("timerange", "Intervalo de tiempo");
				labelTexts.Add ("to", "a");
				labelTexts.Add ("addinfo", "más información");
				labelTexts.Add ("brochures", "Folletos");
				labelTexts.Add ("selectbrochures", "Por favor seleccione cualquiera de los siguientes folletos");
				enrTitle.Items[2].Text = "El Señor";
				enrTitle.Items[3].Text = "La Señora";
				enrTitle.Items[4].Text = "La Señorita";
				labelTexts.Add ("submit", "Enviar");
				labelTexts.Add ("reset", "Borrar");
            }
        }

		/// <summary>
		/// Lays brochures out four to a row. currentCell counts the cells already in the open row;
		/// after the fourth cell (currentCell 3) the row is added and the counter is reset to -1,
		/// then raised to 0. With six brochures the second row ends at 2, so the loop below pads it
		/// with 4 - 2 = 2 blank cells. With an exact multiple of four, or no brochures, currentCell
		/// is 0 and a row of four blank cells is added.
		/// </summary>
		protected void ShowBrochures (ref IncFunctions common, ref SqlSelect oSqlSelect)
		{
			DataTable brochures = oSqlSelect.SimpleSelect ("select descript, link from rs_brchr where inactive = 0 order by rs_brchr.descript");
			int currentCell = 0;
			HtmlTableCell cell = new HtmlTableCell ();
			HtmlTableRow row = new HtmlTableRow ();
			Label lblDesc = new Label ();

			if (brochures.Rows.Count > 0)
			{
				brochureInfo.Style.Remove ("DISPLAY");
				brochureInfo.Style.Add ("DISPLAY", "block");
				foreach (DataRow oDataRow in brochures.Rows)
				{
					cell = new HtmlTableCell ();
					// Each checkbox takes the brochure link as both id and value; GetBrochureList
					// later reads the comma-separated list posted back in brochureField.
					cell.InnerHtml = "<table><tr valign='middle'><td valign='top'><input type='checkbox' id='" + oDataRow["link"].ToString().Trim() + "' onclick='javascript:BrochureCheck(this)' value='" + oDataRow["link"].ToString().Trim() + "' /></td><td valign='top'>" + oDataRow["descript"].ToString().Trim() + "</td></tr></table>";
					cell.Controls.Add (lblDesc);
					cell.VAlign = "top";
					row.Cells.Add (cell);

					if (currentCell > 2)
					{
						brochureTbl.Rows.Add (row);
						row = new HtmlTableRow ();
						currentCell = -1;
					}
					currentCell++;
				}
			}

			for (int i = 0; i < (4 - (currentCell)); i++)
			{
				cell = new HtmlTableCell ();
				cell.InnerHtml = "&nbsp;";
				row.Cells.Add (cell);
			}
			brochureTbl.Rows.Add (row);
		}

		/// <summary>
		/// Steps run in order: callback number, operator settings, patient save, then the two
		/// inserts that share enr_id and cb_id. Without the brand check nothing is saved and no
		/// redirect happens.
		/// </summary>
		protected void SaveInfo (ref SqlSelect oSqlSelect, string access_opt, ref IncFunctions common)
		{
			if (!common.CheckSystemBrand ())
				return;

			int enr_id = -1, cb_id = -1;
			string op_iga, op_iope, note, sender_iname;
			// op_iga and op_iope are dropped unquoted into the SQL, so the literal NULL stores a
			// database NULL when no group or operator is configured.
			op_iga = "NULL";
			op_iope = "NULL";
			note = "''";
			sender_iname = "";

			cb_id = GetNextCBID(ref oSqlSelect);
			DataRow cbOperator = GetOperatorInfo(ref oSqlSelect, common.htmlCode);
			if (cbOperator["actionGroup"].ToString().Trim() != "")
				op_iga = cbOperator["actionGroup"].ToString().Trim();
			if (cbOperator["actionOperator"].ToString().Trim() != "")
				op_iope = cbOperator["actionOperator"].ToString().Trim();
			// A configured note of exactly '' becomes empty; any other note has its apostrophes
			// doubled to fit inside the quoted SQL literal.
			if (cbOperator["actionNote"].ToString().Trim() != "")
			{
				if (cbOperator["actionNote"].ToString().Trim() == "''")
					note = "";
				else
					note = cbOperator["actionNote"].ToString().Trim().Replace("'", "''");
			}
			// The creator initials come from the login linked to html_ed.l_syslogin and are stored
			// as oper_init.
			if (cbOperator["creator"].ToString().Trim() != "")
				sender_iname = cbOperator["creator"].ToString().Trim().Replace("'", "''");

			//new patient, we need to save the patient data and get enr id
			enr_id = int.Parse(common.SavePatient(access_opt,"enr"));					
			
			// summary3 is the "type" and "name" query values joined by a space; how_heard is the
			// posted howHeard code.
			oSqlSelect.Insert_Record(common.GetServerString (), common.GetDatabaseString (), "INSERT INTO rf_tick(l_sf_pop,l_on_call,oper_init, actionop, tic_dtet, summary3, summary1, summary2, note, l_usr_act, l_usr_grp, how_heard)values(" + enr_id + "," + cb_id + ",'" + sender_iname + "', '" + cbOperator["initials"].ToString().Trim() + "', GETDATE(), '" + common.Cleanse(Request.QueryString["type"]) + " " + common.Cleanse(Request.QueryString["name"]) + "','','','" + note + "'," + op_iope + "," + op_iga + ",'" + common.Cleanse(Request.Form["howHeard"].ToString()) + "')");				
			// cb_dtet is the posted date value (a short date) followed by a space and the chosen
			// start time, e.g. the short date then "8:30 AM". The same enr_id fills both the
			// caller and the patient columns.
			oSqlSelect.Insert_Record(common.GetServerString (), common.GetDatabaseString (), "INSERT INTO rf_cbhst(l_pop_call,l_pop_pat,l_usr_act,l_usr_init,l_usr_grp,dtet_in,cb_type,phone,notes,cb_dtet,cb_id) values(" + enr_id + "," + enr_id + "," + op_iope + "," + op_iope + "," + op_iga + ",GETDATE(), 'II', '" + common.Cleanse (Request.Form["enrPhone"].ToString(), 15) + "','" + common.Cleanse (Request.Form["additionalInfo"].ToString()) + "','" + common.Cleanse (Request.Form["dateList"].ToString()) + " " + common.Cleanse (Request.Form["callTimeFrom"].ToString()) + "'," + cb_id + ")");

			Response.Redirect ("CallBackComplete_mobile.aspx?name=" + common.Cleanse(Request.QueryString["name"]));
		}

		/// <summary>
		/// The column names are fixed to the dr variants of the html_ed settings. initials falls
		/// back from the login linked to the operator to the login linked to the group. actionNote
		/// is a SQL expression joining the stored note with the brochure fragment from
		/// GetBrochureList.
		/// </summary>
		protected DataRow GetOperatorInfo (ref SqlSelect oSqlSelect, string htmlCode)
		{
			string operatorInit, actionGroup, mailnotes;
			operatorInit = "";
			actionGroup = "";
			mailnotes = "";

			operatorInit = "l_actionopdr";
			actionGroup = "l_actiongpdr";
			mailnotes = "actionntdr";

			DataTable results;
			var brochureList = GetBrochureList (ref oSqlSelect);

			results = oSqlSelect.SimpleSelect("select " + operatorInit + " as actionOperator, " + actionGroup + " as actionGroup, " + mailnotes + "+" + brochureList + " as actionNote, CASE WHEN syslogin1.initials IS NOT NULL THEN syslogin1.initials ELSE syslogin2.initials END as initials, syslogin3.initials as creator from html_ed left join syslogin as syslogin1 on html_ed." + operatorInit + " = syslogin1.link left join syslogin as syslogin2 on html_ed." + actionGroup + " = syslogin2.link left join syslogin as syslogin3 on html_ed.l_syslogin = syslogin3.link where html_ed.cd = '" + htmlCode + "'");

			// With no html_ed row for this code the response is ended, so Rows[0] below is only
			// reached when a row exists.
			if (results.Rows.Count < 1)
			{
				Response.Write("ERROR: Please configure the Tickler settings in Mellavex");
				Response.End();
			}

			return results.Rows[0];
		}

		/// <summary>
		/// Returns a SQL expression fragment, not plain text, which is meant for GetOperatorInfo's
		/// select list. Example: a posted "3,7," loses its trailing comma, keeps only digits and
		/// commas, and gives "3,7"; if that matches descriptions A and B, the result is CHAR(13) +
		/// 'Brochures - A,B'. An empty list or no matching rows gives '' instead.
		/// </summary>
		protected string GetBrochureList (ref SqlSelect oSqlSelect)
		{
			IncFunctions common = new IncFunctions (Request);
			string brochureList = common.Cleanse(Request.Form["brochureField"].ToString());
			System.Text.StringBuilder brochureText = new System.Text.StringBuilder ();
		
			if (brochureList.Length > 0)
			{
				if (brochureList.LastIndexOf(",") == brochureList.Length - 1)
					brochureList = brochureList.Substring (0, brochureList.Length - 1);
				brochureList = System.Text.RegularExpressions.Regex.Replace (brochureList, "[^0-9,]", "");
				
				DataTable brochures = oSqlSelect.SimpleSelect ("select descript from rs_brchr where rs_brchr.link in (" + brochureList + ") order by rs_brchr.descript");
				if(brochures.Rows.Count > 0)
				{
					foreach (DataRow oDataRow in brochures.Rows)
					{
						brochureText.Append (oDataRow ["descript"].ToString ().Trim() + ",");
					}
					// Drops the trailing comma left by the loop; this is safe here because at
					// least one row was appended.
					brochureText.Remove (brochureText.Length - 1, 1);
					
					return "CHAR(13) + 'Brochures - " + brochureText.ToString().Replace("'", "''") + "'";
				}
			}
			else
			{
				return "''";
			}
			return "''";
		}

		/// <summary>
		/// Raises the shared counter first and then reads it back, so the value returned is the one
		/// just reserved.
		/// </summary>
		protected int GetNextCBID (ref SqlSelect oSqlSelect)
		{
			oSqlSelect.SimpleSelect("update sysmsl2 set next_cbid = next_cbid + 1");
			DataTable results = oSqlSelect.SimpleSelect("select next_cbid from sysmsl2");
			DataRow      dr = results.Rows[0];
			return int.Parse(dr["next_cbid"].ToString().Trim());
		}

		/// <summary>
		/// Offers the next 14 calendar days starting today, skipping Saturdays and Sundays, so
		/// about ten weekdays appear. Each item shows the long date and carries the short date as
		/// its value.
		/// </summary>
		protected void SetupDateDropDown (ref IncFunctions common)
		{
			DateTime start = new DateTime (DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 8, 0 , 0);
			DateTime end = new DateTime (DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 18, 0 , 0);
			string day = "";
			for (var i = 0; i < 14; i++)
			{
				day = start.AddDays(i).DayOfWeek.ToString().Trim();
				if (day != "Saturday" && day != "Sunday")
				{
					day = start.AddDays(i).ToLongDateString ();
					// When the language setting is on, the displayed text is formatted with es-ES,
					// and the thread culture is put back right away. The value below is still
					// built in the original culture, and SaveInfo stores it as is.
					if (common.GetLanguageSettings ())
					{
						var cultureInfo = Thread.CurrentThread.CurrentCulture;
						var cInfo       = new CultureInfo("es-ES");
						Thread.CurrentThread.CurrentCulture = cInfo;

						day = start.AddDays(i).ToLongDateString ();

						Thread.CurrentThread.CurrentCulture = cultureInfo;
					}
					dateList.Items.Add (new ListItem (day, start.AddDays(i).ToShortDateString ()));
				}
			}

			// Steps from 8:00 to 18:00 in 30-minute steps, both ends included, giving 21 entries
			// in each of the from and to lists. Only TimeOfDay is compared, because start still
			// carries today's date.
			for (; start.TimeOfDay <= end.TimeOfDay; start = start.AddMinutes(30))
			{
				callTimeFrom.Items.Add(new ListItem(start.ToString("t"), start.ToString("t")));
				callTimeTo.Items.Add(new ListItem(start.ToString("t"), start.ToString("t")));
			}
		}

		#region Web Form Designer Generated Code
		/// <summary>
		/// Raise the Init event.
		/// </summary>
		/// <param name="e"></param>
		override protected void OnInit(EventArgs e) {
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {    
		}
		#endregion
	}
}
