/*
 * Runs a callback request form and saves what it posts. On a normal request it fills the English
 * or Spanish labels and, for a physician link, that physician's name from drname. It also fills
 * the state, how-heard, date and half-hour time lists, the optional brochure checkboxes, and texts
 * from the html_ed row chosen by the html_code app setting. With from=save it instead calls
 * SaveInfo, which reserves an id from sysmsl2 and reads operator data and the brochure note
 * through GetOperatorInfo and GetBrochureList. It then stores the patient, writes rf_tick and
 * rf_cbhst rows and redirects to CallBackComplete.aspx. One SqlSelect and one IncFunctions
 * instance are passed by ref through all helpers.
 */
using TelvaVan;
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Configuration;
using System.Threading;
using System.Globalization;
using System.Text;

namespace directory
{
    public class CallBack : System.Web.UI.Page
    {
        protected HtmlForm Form1;
        protected HtmlTableRow CallbackDisclaimerWrapper;
        protected Literal CallbackDisclaimer;
        protected Label dirType;
        protected Label dirName;
        protected HtmlSelect enrTitle;
        protected HtmlInputText enrFirst;
        protected HtmlInputText enrLast;
        protected HtmlTableRow addr1ID;
        protected HtmlInputText enrAddress;
        protected HtmlTableRow addr2ID;
        protected HtmlInputText enrAddress2;
        protected HtmlTableRow cityID;
        protected HtmlInputText enrCity;
        protected HtmlTableRow stateID;
        protected DropDownList enrState;
        protected HtmlTableRow zipID;
        protected HtmlInputText enrZip;
        protected HtmlInputText enrPhone;
        protected HtmlInputText enrWorkPhone;
        protected HtmlInputText enrWorkExt;
        protected HtmlInputText enrEmail;
        protected DropDownList howHeard;
        protected DropDownList dateList;
        protected DropDownList callTimeFrom;
        protected DropDownList callTimeTo;
        protected HtmlTableRow noteLabelID;
        protected HtmlTableRow noteID;
        protected HtmlTextArea additionalInfo;
        protected HtmlInputHidden dirLink;
        protected HtmlTableCell brochureInfo;
        protected HtmlTable brochureTbl;
        protected Label CallBottLabel;
        protected HtmlInputHidden dirTypeField;
        protected HtmlInputHidden dirNameField;
        protected HtmlInputHidden brochureField;

        /// <summary>
        /// Maps lowercase keys such as "firstname" to display text. InitializeLableTexts uses
        /// Hashtable.Add, which throws ArgumentException on a duplicate key, so it may fill this
        /// table only once per request. DisplayContactHeader assigns through the indexer so that it
        /// can replace an existing entry.
        /// </summary>
        protected Hashtable labelTexts = new Hashtable();
        /// <summary>
        /// Stays empty on the save path and is set only at the very end of the display path, after
        /// DataBind has already run.
        /// </summary>
        protected string DCSIMGSRC = "";

        protected void Page_Load(object sender, EventArgs e)
        {
            // The SqlSelect is created bare and configured through ref by common.CreateSQLObject
            // before any query; every helper below reuses this one instance.
            SqlSelect oSqlSelect = new SqlSelect();

            IncFunctions common = new IncFunctions(Request);

            common.CreateSQLObject( ref oSqlSelect);

            System.Data.DataTable dirTable;
            System.Data.DataRow dr;

            // Fetched once, then passed to SaveInfo for SavePatient and to CheckOption(18, ...) to
            // decide whether brochures are shown.
            string access_opt = common.GetPageSettings();

            // Runs before both branches and before DisplayContactHeader, which may overwrite the
            // "whencontacted" entry added here.
            InitializeLableTexts(ref oSqlSelect, ref common);

            // from=save is how the posted form comes back; that branch renders no list data
            // because SaveInfo ends with a redirect.
            if (common.Cleanse(Request.QueryString["from"]) == "save")
            {
                SaveInfo(ref oSqlSelect, access_opt, ref common);
            }
            else
            {

                // When from cleanses to an empty string, no physician name is shown and the hidden
                // type field carries "Physician Referral".
                if (common.Cleanse(Request.QueryString["from"]) == "")
                {
                    dirType.Text = "";
                    dirTypeField.Value = "Physician Referral";
                }
                else
                {
                    // Any other from value needs CheckSystemBrand to pass and a non-empty cleansed
                    // link. Otherwise the text error is written and Response.End stops the
                    // request, so nothing below runs.
                    if (common.CheckSystemBrand() && common.Cleanse(Request.QueryString["link"], 0, false) != null && common.Cleanse(Request.QueryString["link"], 0, false).Length > 0)
                    {
                        // The query builds fullname as trimmed first name, a space, trimmed last
                        // name, a comma and space, then the trimmed title, matching drname by the
                        // trimmed dr_id.
                        dirTable = oSqlSelect.SimpleSelect("select (ltrim(rtrim(drname.dr_fname)) + ' ' + ltrim(rtrim(drname.dr_lname)) + ', ' + ltrim(rtrim(drname.drtitle))) as fullname from drname where ltrim(rtrim(dr_id)) = '" + common.Cleanse(Request.QueryString["link"], 0, false) + "'");
                        // Rows[0] requires that the link matched a drname row; with no match this
                        // indexer throws.
                        dr = dirTable.Rows[0];
                        dirLink.Value = common.Cleanse(Request.QueryString["link"], 0, false);
                        dirType.Text = "Physician Name:";
                        dirTypeField.Value = "Physician Name:";
                        dirName.Text = dr["fullname"].ToString().Trim();
                        // The name is copied into a hidden field so that it travels with the
                        // posted form.
                        dirNameField.Value = dirName.Text ?? "";
                    }
                    else
                    {
                        Response.Write("Error: Invalid drname.dr_id");
                        Response.End();
                    }
                }
                
                // Binding expressions are evaluated here, before the lists below are filled and
                // before DCSIMGSRC is set later in this method.
                this.DataBind();            

                // Setup State Drop Down
                common.CreateDataDropDown("staname", "cd","txt",ref enrState, " ");
                // The blank item is inserted at index 0 after filling, so the list opens on an
                // empty value instead of the first state.
                enrState.Items.Insert(0, new ListItem("", ""));

                // Setup How Heard Drop Down
                common.CreateDataDropDown("sf_tab", "code", "descript", ref howHeard, " id='hwhrd' AND inactive = 0 ");
                // The filter limits the list to active sf_tab rows with id 'hwhrd'; a blank first
                // item is then added in the same way as for states.
                howHeard.Items.Insert(0, new ListItem("", ""));

                SetupDateDropDown(ref common);

                //Display Brochures

                if(common.CheckOption(18, ref access_opt))
                {
                    // Runs only when option 18 in access_opt is on; otherwise the brochure cell
                    // keeps its markup styling.
                    ShowBrochures(ref common, ref oSqlSelect);
                }


                // These four helpers each run a separate query against the same html_ed row, keyed
                // by the html_code setting.
                DisplayDisclaimer(oSqlSelect);

                DisplayBottomText(oSqlSelect);

                DisplayContactHeader(oSqlSelect);

                // Fields are hidden with CSS only, so their inputs are still rendered and posted
                // back.
                ProcessCheckboxOptions(oSqlSelect);

                DCSIMGSRC = common.GetDCSIMGSRC();
            }
        }

        /// <summary>
        /// Reads CallbackDisclaimer for the configured html_code and hides the whole wrapper row
        /// when no html_ed row matches. There is no IsNull check, so a NULL column gives a null
        /// string and the Replace below throws.
        /// </summary>
        protected void DisplayDisclaimer(SqlSelect oSqlSelect)
        {
            // The html_code app setting must exist; a missing key returns null and ToString
            // throws.
            string htmlCode = ConfigurationSettings.AppSettings["html_code"].ToString().Trim();        
            System.Data.DataTable disclaimerTable = oSqlSelect.SimpleSelect("SELECT CallbackDisclaimer FROM html_ed WHERE cd = '" + htmlCode + "'");

            if (disclaimerTable.Rows.Count > 0)
            {
                string disclaimerText = disclaimerTable.Rows[0].Field<string>("CallbackDisclaimer");
                // Only CRLF pairs become <br/>; a lone "\n" stays as it is and does not break the
                // line in HTML.
                disclaimerText = disclaimerText.Replace("\r\n", "<br/>");
                CallbackDisclaimer.Text = disclaimerText;
            }
            else
            {
                CallbackDisclaimerWrapper.Visible = false;
            }
        }

        /// <summary>
        /// Loads CallbackBottom in the same way as DisplayDisclaimer. When no row matches, nothing
        /// is hidden and CallBottLabel keeps its markup text.
        /// </summary>
        protected void DisplayBottomText(SqlSelect oSqlSelect)
        {
            string htmlCode = ConfigurationSettings.AppSettings["html_code"].ToString().Trim();
            System.Data.DataTable disclaimerTable = oSqlSelect.SimpleSelect("SELECT CallbackBottom FROM html_ed WHERE cd = '" + htmlCode + "'");

            if (disclaimerTable.Rows.Count > 0)
            {
                string disclaimerText = disclaimerTable.Rows[0].Field<string>("CallbackBottom");
                disclaimerText = disclaimerText.Replace("\r\n", "<br/>");
                CallBottLabel.Text = disclaimerText;
            }
        }

        /// <summary>
        /// Overrides the "whencontacted" label with html_ed.contactHeader. The row indexer plus
        /// ToString turns a NULL column into "", so a NULL or blank header leaves the default label
        /// in place.
        /// </summary>
        protected void DisplayContactHeader(SqlSelect oSqlSelect)
        {
            string htmlCode = ConfigurationSettings.AppSettings["html_code"].ToString().Trim();
            System.Data.DataTable titleTable = oSqlSelect.SimpleSelect("SELECT contactHeader FROM html_ed WHERE cd = '" + htmlCode + "'");

            if (titleTable.Rows.Count > 0)
            {
                string contactTitleText = titleTable.Rows[0]["contactHeader"].ToString().Trim();
                if (contactTitleText.Length > 0)
                {
                    contactTitleText = contactTitleText.Replace("\r\n", "<br/>");
                    labelTexts["whencontacted"] = contactTitleText;
                }
            }
        }

        protected void ProcessCheckboxOptions(SqlSelect oSqlSelect)
        {
            string htmlCode = ConfigurationSettings.AppSettings["html_code"].ToString().Trim();
            System.Data.DataTable fieldOptions = oSqlSelect.SimpleSelect("SELECT callback_opt FROM html_ed WHERE cd = '" + htmlCode + "'");

            if (fieldOptions.Rows.Count > 0)
            {
                String optionString = fieldOptions.Rows[0].Field<string>("callback_opt");
                if (optionString[0] == 'N' || optionString[0] == ' ') {
                    addr1ID.Style["display"] = "none";
                }
                if (optionString[1] == 'N' || optionString[1] == ' ') {
                    stateID.Style["display"] = "none";
                }
                if (optionString[2] == 'N' || optionString[2] == ' ') {
                    addr2ID.Style["display"] = "none";
                }
                if (optionString[3] == 'N' || optionString[3] == ' ') {
                    zipID.Style["display"] = "none";
                }
                if (optionString[4] == 'N' || optionString[4] == ' ') {
                    cityID.Style["display"] = "none";
                }
                if (optionString[5] == 'N' || optionString[5] == ' ') {
                    // The note text area and its label row are hidden together so that no orphaned
                    // label remains.
                    noteID.Style["display"] = "none";
                    noteLabelID.Style["display"] = "none";
                }


            }
        }


        /// <summary>
        /// Adds the same 23 keys either in English or, when GetLanguageSettings returns true, in
        /// Spanish. Because Add throws on duplicates, this must run only once per request.
        /// </summary>
        protected void InitializeLableTexts(ref SqlSelect oSqlSelect, ref IncFunctions common)
        {
            //Setup label txt
            if (!common.GetLanguageSettings())
            {
                labelTexts.Add("requestacallback", "Request A Callback");
                labelTexts.Add("title", "Title");
                labelTexts.Add("firstname", "First Name");
                labelTexts.Add("lastname", "Last Name");
                labelTexts.Add("dateofbirth", "Date Of Birth");
                labelTexts.Add("address", "Address");
                labelTexts.Add("city", "City");
                labelTexts.Add("state", "State");
                labelTexts.Add("zip", "Zip");
                labelTexts.Add("homephone", "Home Phone");
                labelTexts.Add("workphone", "Work Phone");
                labelTexts.Add("ext", "Ext");
                labelTexts.Add("email", "Email");
                labelTexts.Add("whencontacted", "When would you like to be contacted?");
                labelTexts.Add("howheard", "How Heard");
                labelTexts.Add("date", "Date");
                labelTexts.Add("timerange", "Time Range");
                labelTexts.Add("to", "To");
                labelTexts.Add("addinfo", "Additional Information");
                labelTexts.Add("brochures", "Brochures");
                labelTexts.Add("selectbrochures", "Please select any of the following brochures");
                labelTexts.Add("submit", "Submit Information");
                labelTexts.Add("reset", "Reset Form");
            }
            else
            {
                labelTexts.Add("requestacallback", "Solicitar retorno de llamada");
                labelTexts.Add("title", "Título");
                labelTexts.Add("firstname", "Nombre del médico");
                labelTexts.Add("lastname", "Apellido del médico");
                labelTexts.Add("dateofbirth", "fecha de nacimiento");
                labelTexts.Add("address", "Dirección");
                labelTexts.Add("city", "Ciudad");
                labelTexts.Add("state", "Estado");
                labelTexts.Add("zip", "Zip");
                labelTexts.Add("homephone", "Teléfono de la casa");
                labelTexts.Add("workphone", "Teléfono del trabajo");
                labelTexts.Add("ext", "Extensión");
                labelTexts.Add("email", "Email");
                labelTexts.Add("howheard", "¿Cómo escuchar?");
                labelTexts.Add("whencontacted", "¿Cuando le gustaría ser contactado?");
                labelTexts.Add("date", "Fecha");
                labelTexts.Add("timerange", "Intervalo de tiempo");
                labelTexts.Add("to", "a");
                labelTexts.Add("addinfo", "más información");
                labelTexts.Add("brochures", "Folletos");
                labelTexts.Add("selectbrochures", "Por favor seleccione cualquiera de los siguientes folletos");

                // Only the visible text of enrTitle items 2 to 4 changes, so posted values stay
                // the same in both languages. This needs at least five options in the markup, or
                // Items[n] throws.
                enrTitle.Items[2].Text = "El Señor";
                enrTitle.Items[3].Text = "La Señora";
                enrTitle.Items[4].Text = "La Señorita";

                labelTexts.Add("submit", "Enviar");
                labelTexts.Add("reset", "Borrar");

                
            }
        }

        /// <summary>
        /// Lays out active rs_brchr rows, sorted by descript, four cells to a row. Each cell holds
        /// a checkbox whose id and value are the brochure link and whose click calls the client
        /// BrochureCheck function. The last row is padded with &amp;nbsp; cells.
        /// </summary>
        protected void ShowBrochures(ref IncFunctions common, ref SqlSelect oSqlSelect)
        {
            System.Data.DataTable brochureList = oSqlSelect.SimpleSelect("select descript, link from rs_brchr where inactive = 0 order by rs_brchr.descript");
            int i = 0;
            HtmlTableCell cell = new HtmlTableCell();
            HtmlTableRow row = new HtmlTableRow();
            Label label = new Label();

            if (brochureList.Rows.Count > 0)
            {

                // Any DISPLAY style from the markup is removed and then set to block, so the
                // brochure cell appears only when there is at least one active brochure.
                brochureInfo.Style.Remove("DISPLAY");
                brochureInfo.Style.Add("DISPLAY", "block");

                foreach (DataRow dr in brochureList.Rows)
                {
                    
                    cell = new HtmlTableCell();
                    cell.InnerHtml = "<table><tr valign='middle'><td valign='top'><input type='checkbox' id='" + dr["link"].ToString().Trim() + "' onclick='javascript:BrochureCheck(this)' value='" + dr["link"].ToString().Trim() + "' /></td><td valign='top'>" + dr["descript"].ToString().Trim() + "</td></tr></table>";
                    cell.Controls.Add(label);
                    cell.VAlign = "top";
                    row.Cells.Add(cell);
                                                           
                    // i counts the cells already in the current row. After the fourth cell (i ==
                    // 3) the row is added, and i is set to -1 so that the increment below brings
                    // it back to 0. With six brochures, the first row takes four, the second takes
                    // two and ends with i = 2.
                    if (i > 2)
                    {
                        brochureTbl.Rows.Add(row);
                        row = new HtmlTableRow();
                        i = -1;
                    }
                    i += 1;
                }
            }
            // Pads the open row up to four cells: six brochures leave i = 2, giving two padding
            // cells. When i is 0 (no brochures, or an exact multiple of four), a full row of four
            // blank cells is still added.
            for (int j = 0; j < (4 - i); j++ )
            {
                cell = new HtmlTableCell();
                cell.InnerHtml = "&nbsp;";
                row.Cells.Add(cell);
            }
            brochureTbl.Rows.Add(row);
        }

        /// <summary>
        /// Reserves the next callback id and reads operator, group, note and initials from html_ed.
        /// It saves the patient through SavePatient and inserts an rf_tick row. It then inserts an
        /// rf_cbhst row with cb_type 'II', the first 15 cleansed phone characters, the notes, and
        /// the chosen date plus from-time as cb_dtet. Both rows share l_sf_pop and l_on_call. When
        /// CheckSystemBrand fails, it returns with nothing written.
        /// </summary>
        protected void SaveInfo(ref SqlSelect oSqlSelect, string access_opt, ref IncFunctions common)
        {
            if (!common.CheckSystemBrand())
            {
                return;
            }

            // l_usr_grp and l_usr_act default to the SQL word NULL because they are pasted into
            // the INSERT without quotes; summary2 is pasted between quotes.
            int l_sf_pop = -1;
            int l_on_call = -1;
            string l_usr_grp = "NULL";
            string l_usr_act = "NULL";
            string summary2 = "''";
            string oper_init = "";

            //  GET NEXT NUMBER FOR l_on_call SERIES
            l_on_call = GetNextCBID(ref oSqlSelect);

            //  RETRIEVE DEFAULT OPERATOR AND DEFAULT NOTE
            DataRow matchedRows = GetOperatorInfo(ref oSqlSelect, common.htmlCode);
            

            // Each html_ed value replaces its default only when it is non-blank after trimming.
            // Group and operator links go into the SQL unquoted.
            if (matchedRows["actionGroup"].ToString().Trim() != "") { l_usr_grp = matchedRows["actionGroup"].ToString().Trim(); }
            if (matchedRows["actionOperator"].ToString().Trim() != "") { l_usr_act = matchedRows["actionOperator"].ToString().Trim(); }
            if (matchedRows["actionNote"].ToString().Trim() != "")
            {
                // A note consisting of exactly two apostrophes is treated as an empty note.
                if (matchedRows["actionNote"].ToString().Trim() == "''")
                {
                    summary2 = "";
                }
                else
                {
                    // Apostrophes are doubled so that the note can sit inside a SQL string
                    // literal.
                    summary2 = matchedRows["actionNote"].ToString().Trim().Replace("'", "''");
                }
            }

            // The creator initials come from the syslogin row linked through html_ed.l_syslogin,
            // with apostrophes doubled.
            if (matchedRows["creator"].ToString().Trim() != "") { oper_init = matchedRows["creator"].ToString().Trim().Replace("'", "''"); }


            //  Insert patients or enrollee into population table
            l_sf_pop = Int32.Parse(common.SavePatient(access_opt, "enr"));


            // summary3 joins the cleansed type and name query values with a space. actionop takes
            // the initials that GetOperatorInfo chose. Request.Form["howHeard"].ToString() throws
            // if that field was not posted.
            oSqlSelect.Insert_Record(common.GetServerString(),
                                     common.GetDatabaseString(),
                                     "INSERT INTO rf_tick(l_sf_pop,l_on_call,oper_init, actionop, " +
                                        "tic_dtet, summary3, summary1, summary2, note, l_usr_act, l_usr_grp, how_heard)" +
                                     "values(" + l_sf_pop + "," +
                                               l_on_call + ",'" +
                                               oper_init + "', '" +
                                               matchedRows["initials"].ToString().Trim() + "', " + "GETDATE(), '" +
                                               common.Cleanse(Request.QueryString["type"]) + " " +
                                               common.Cleanse(Request.QueryString["name"]) + "','','','" +
                                               summary2 + "'," +
                                               l_usr_act + "," +
                                               l_usr_grp + ",'" +
                                               common.Cleanse(Request.Form["howHeard"].ToString()) + "')");

            //  insert rf_cbhst record
            oSqlSelect.Insert_Record(common.GetServerString(),
                                     common.GetDatabaseString(),
                                     "INSERT INTO rf_cbhst(l_pop_call,l_pop_pat,l_usr_act,l_usr_init,l_usr_grp,dtet_in,cb_type,phone,notes,cb_dtet,cb_id) values(" + l_sf_pop + "," +
                                                              l_sf_pop + "," +
                                                              l_usr_act + "," +
                                                              l_usr_act + "," +
                                                              l_usr_grp + "," +
                                                              "GETDATE(), 'II'" + ",'" +
                                                              common.Cleanse(Request.Form["enrPhone"].ToString(), 15) + "','" +
                                                              common.Cleanse(Request.Form["additionalInfo"].ToString()) + "','" +
                                                              common.Cleanse(Request.Form["dateList"].ToString()) + " " +
                                                              common.Cleanse(Request.Form["callTimeFrom"].ToString()) + "'," +
                                                              l_on_call + ")");


            // The one-argument Response.Redirect ends the request, so no form is rendered after a
            // save; only the name query value is passed on.
            Response.Redirect("CallBackComplete.aspx?name=" + common.Cleanse(Request.QueryString["name"]));
        }


        /// <summary>
        /// Returns the single html_ed row for htmlCode, joined to syslogin three times. The
        /// initials come from the operator's login, or from the group's login when the operator
        /// join finds nothing. actionNote is computed in SQL as actionntdr plus the brochure
        /// expression.
        /// </summary>
        protected System.Data.DataRow GetOperatorInfo(ref SqlSelect oSqlSelect, string htmlCode)
        {
            string actionOperatorName = "";
            string actionGroupName = "";
            string actionNoteName = "";

            // The column names are fixed to these three strings and spliced into the query text.
            actionOperatorName = "l_actionopdr";
            actionGroupName = "l_actiongpdr";
            actionNoteName = "actionntdr";

            System.Data.DataTable matchedRecords;

            // Returns a SQL expression rather than plain text, for example CHAR(13) + 'Brochures -
            // A,B' or '', so that it can be appended to actionntdr with +.
            string brochures = GetBrochureList(ref oSqlSelect);

            matchedRecords = oSqlSelect.SimpleSelect("select " + actionOperatorName + " as actionOperator, " + actionGroupName + " as actionGroup, " + actionNoteName + "+" + brochures + " as actionNote, CASE WHEN syslogin1.initials IS NOT NULL THEN syslogin1.initials ELSE syslogin2.initials END as initials, syslogin3.initials as creator from html_ed left join syslogin as syslogin1 on html_ed." + actionOperatorName + " = syslogin1.link left join syslogin as syslogin2 on html_ed." + actionGroupName + " = syslogin2.link left join syslogin as syslogin3 on html_ed.l_syslogin = syslogin3.link where html_ed.cd = '" + htmlCode + "'");

            // Response.End stops the request, so Rows[0] below is reached only when a row exists.
            if (matchedRecords.Rows.Count <= 0)
            {
                Response.Write("ERROR: Please configure the Tickler settings in Mellavex");
                Response.End();
            }

            // we are expecting only 1 record
            return matchedRecords.Rows[0];
        }
        
        protected string GetBrochureList(ref SqlSelect oSqlSelect)
        {
            
            // Builds its own IncFunctions from the request instead of reusing the Page_Load
            // instance.
            IncFunctions common = new IncFunctions(Request);
            string brochuresString = common.Cleanse(Request.Form["brochureField"].ToString());
            StringBuilder brochureNames = new StringBuilder();


            //Get list of Brochure names and links
            if (brochuresString.Length > 0)
            {
                // Cleanse brochuresString
                if (brochuresString.LastIndexOf(",") == (brochuresString.Length - 1))
                {
                    // Removes only one trailing comma: "12,5," becomes "12,5".
                    brochuresString = brochuresString.Substring(0, brochuresString.Length - 1);
                }
                // After this only digits and commas remain, and these form the IN list.
                brochuresString = System.Text.RegularExpressions.Regex.Replace(brochuresString, "[^0-9,]", "");
                System.Data.DataTable brochureList = oSqlSelect.SimpleSelect("select descript from rs_brchr where rs_brchr.link in (" + 
                                                                                    brochuresString + 
                                                                             ") order by rs_brchr.descript");
                // When no link matches, control falls through to the final return of ''.
                if(brochureList.Rows.Count > 0)
                {
                    //Iterate each row
                    foreach (DataRow dr in brochureList.Rows)
                    {
                        brochureNames.Append(dr["descript"].ToString().Trim() + ",");
                    }
                    
                    //Delete last comma
                    brochureNames.Remove(brochureNames.Length - 1, 1);

                    //Create special character tickler string
                    return "CHAR(13) + 'Brochures - " + brochureNames.ToString().Replace("'", "''") + "'";
                }
            }
            else
            {
                // '' is the SQL empty-string literal, so actionntdr + '' leaves the note
                // unchanged.
                return "''";
            }
            return "''";
        }

        /// <summary>
        /// Increments next_cbid and reads back the new value in one UPDATE ... OUTPUT statement.
        /// With one sysmsl2 row holding 41, it stores and returns 42. If the table has no rows,
        /// Rows[0] throws.
        /// </summary>
        protected int GetNextCBID(ref SqlSelect oSqlSelect)
        {
            System.Data.DataTable cbidTable = oSqlSelect.SimpleSelect("update sysmsl2 set next_cbid = next_cbid + 1 output inserted.next_cbid");
            DataRow cbRow = cbidTable.Rows[0];
            return Int32.Parse(cbRow["next_cbid"].ToString().Trim());
        }

        /// <summary>
        /// Fills dateList with the weekdays among the 14 days starting today; 14 days always
        /// contain two Saturdays and two Sundays, so the list always has 10 dates. It fills both
        /// time lists with 08:00 to 18:00 in 30-minute steps.
        /// </summary>
        protected void SetupDateDropDown(ref IncFunctions common)
        {
            //Creates a min datetime for the beginning of the days selection
            DateTime today_begin = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 8, 0, 0);

            //Creates a max datetime for the end of the days selection
            DateTime today_end = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 18, 0, 0);


            //--------MONDAY THROUGH FRIDAY LOOP-------------
            // Adds 14 days of date selection by 1 day
            string DoW = "";
            for (int i = 0; i < 14; i++)
            {
                // DayOfWeek.ToString returns the English enum name under any culture, so the
                // Saturday and Sunday test also works for Spanish.
                DoW = (today_begin.AddDays(i).DayOfWeek).ToString().Trim();

                // Skips if the current datetime is Sunday or Saturday
                if (DoW != "Saturday" & DoW != "Sunday")
                {
                    //add days by i
                    string dateText = (today_begin.AddDays(i)).ToLongDateString();

                    // Only the visible text is produced under es-ES; the previous culture is
                    // restored right after.
                    if (common.GetLanguageSettings())
                    {
                        //This changes the software to spanish to add a date in spanish, then it changes the language back.
                        CultureInfo prevculture = Thread.CurrentThread.CurrentCulture;
                        CultureInfo new_culture = new CultureInfo("es-ES");
                        Thread.CurrentThread.CurrentCulture = new_culture;

                        dateText = (today_begin.AddDays(i)).ToLongDateString();

                        Thread.CurrentThread.CurrentCulture = prevculture;                        
                    }
                    // The value stays a short date in the server's current culture, and SaveInfo
                    // joins it with callTimeFrom to form cb_dtet.
                    dateList.Items.Add(new ListItem(dateText, today_begin.AddDays(i).ToShortDateString()));
                }
            }

            //--------TIME LOOP-----------
            // Adds 30 minutes to the drop down list until max time has been reached
            while (today_begin.TimeOfDay <= today_end.TimeOfDay)
            {
                // Uses the "t" short-time pattern of the current culture. Both lists get the same
                // 21 entries, from 08:00 through 18:00 inclusive.
                callTimeFrom.Items.Add(new ListItem(today_begin.ToString("t"), today_begin.ToString("t")));
                callTimeTo.Items.Add(new ListItem(today_begin.ToString("t"), today_begin.ToString("t")));
                // today_begin is changed in place here, so this loop must stay after the date
                // loop, which needs it at 08:00 today.
                today_begin = today_begin.AddMinutes(30);
            }

        }

        #region Web Form Designer generated code
        /// <summary>
        /// InitializeComponent is empty; calling base.OnInit keeps the page's Init event raised.
        /// </summary>
        override protected void OnInit(EventArgs e)
        {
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
        private void InitializeComponent()
        {

        }
        #endregion
    }
}
