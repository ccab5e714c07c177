/*
 * Builds a physician search form, turns the submitted criteria into one SQL query over drname and
 * its related tables, and hands the matching links to SearchListing.aspx through session.
 * Page_Init checks branding, sends mobile clients to a separate page and reads the page's access
 * options. It then either shows rows of the fixed search table one by one (ShowSearches) or, when
 * html_ed asks for it, builds a custom table from html_CustomSearch rows whose controls carry
 * "Cust"-prefixed IDs. On submit, SubmitPage builds the joins, BuildWhere adds one AND clause per
 * filled criterion and logs a row into msl_hits, and AddFilter limits the drname links. Shared
 * fields set during Init (labelTexts, m_sAlert, filtTabName, alternateLanguage) are read later in
 * the same request, so SetupFilterTable must run before ShowSearches and the custom builders.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Text;

namespace directory
{
	public class PhysicianSearch : System.Web.UI.Page
	{
		protected HtmlForm Form1;
		protected Label lblError;
		protected Panel CustomSearchLayout;
		protected PlaceHolder CustomSearchPlaceholder;
		protected Button CustomSearchSubmit;
		protected Label BottomLabel;
		protected HtmlTable searchTable;
		protected HtmlTableRow specSearchCell;
		protected Label SpecialtyLabel;
		protected DropDownList specSearch;
		protected HtmlTableRow facudfSearchCell;
		protected HtmlTableCell facudfSearchCellLbl;
		protected Label FacUdfLabel;
		protected DropDownList facudfSearch;
		protected HtmlTableRow interestSearchCell;
		protected Label InterestLabel;
		protected DropDownList interestSearch;
		protected HtmlTableRow locSearchCell;
		protected Label LocationLabel;
		protected DropDownList locSearch;
		protected HtmlTableRow medGroupSearchCell;
		protected Label MedicalGroupLabel;
		protected DropDownList medGroupSearch;
		protected HtmlTableRow insuranceSearchCell;
		protected Label InsuranceLabel;
		protected DropDownList insuranceSearch;
		protected HtmlTableRow affiliationSearchCell;
		protected Label AffiliationLabel;
		protected DropDownList Affiliation;
		protected HtmlTableRow educationSearchCell;
		protected Label EducationLabel;
		protected DropDownList educationSearch;
		protected HtmlTableRow languageSearchCell;
		protected Label LanguageLabel;
		protected DropDownList languageList;
		protected HtmlTableRow ethnicSearchCell;
		protected Label EthnicLabel;
		protected DropDownList ethnicList;
		protected HtmlTableRow nameSearchCell;
		protected Label FirstNameLabel;
		protected TextBox fNameSearch;
		protected Label LastNameLabel;
		protected TextBox lNameSearch;
		protected HtmlTableRow weekendsSearchCell;
		protected CheckBox weekendSearch;
		protected Label WeekendLabel;
		protected HtmlTableRow weekdaysSearchCell;
		protected CheckBox weekdaySearch;
		protected Label WeekdayLabel;
		protected HtmlTableRow eveningsSearchCell;
		protected CheckBox eveningSearch;
		protected Label EveningsLabel;
		protected HtmlTableRow gender;
		protected Label GenderLabel;
		protected ListBox genderList;
		protected HtmlTableRow ageRangeSearchCell;
		protected Label AgeRangeLabel;
		protected TextBox fromRange;
		protected TextBox toRange;
		protected HtmlTableRow zipSearch;
		protected Label ZipLabel;
		protected TextBox zipText;
		protected Label RadiusLabel;
		protected TextBox radiusText;
		protected Label MilesLabel;
		protected Button submitBtn;

		/// <summary>
		/// Holds the facility's udf1 label, trimmed; ShowSearches sets it only when that label is
		/// non-blank and option 19 is on.
		/// </summary>
		protected string facUdfTxt = "";
        /// <summary>
        /// Extra condition text for the address1 join in SubmitPage. SubmitPage appends to it and
        /// writes the join before it calls BuildWhere, so within one request the join uses the
        /// value as it stands at that point.
        /// </summary>
        protected string addressJoinFilter = "";
        /// <summary>
        /// Label lookup filled once per page instance by InitializeLableTexts. StringDictionary
        /// keys are case-insensitive and Add throws on a duplicate key, so the initializer must not
        /// run twice on the same instance.
        /// </summary>
        protected StringDictionary labelTexts = new StringDictionary();
		/// <summary>
		/// The "narrow your search" prompt. ShowSearches or BuildCustomSearchLayout builds it from
		/// the enabled criteria, and SubmitPage shows it in lblError when BuildWhere reports that
		/// no counted filter was used.
		/// </summary>
		private string m_sAlert = "";
		/// <summary>
		/// "0" for the English texts and "1" for the alternate Spanish texts. The custom builders
		/// compare it as a string, not as a number.
		/// </summary>
		protected string alternateLanguage = "0";
		/// <summary>
		/// Filled in Page_Init from common.GetDCSIMGSRC after the search rows are set up; this
		/// class only stores it.
		/// </summary>
		protected string DCSIMGSRC = "";
		/// <summary>
		/// Table name from rs_real for the configured directory filter, or empty. When it is
		/// non-empty, the specialty and interest dropdowns list only codes held by physicians whose
		/// link is in that table.
		/// </summary>
		private string filtTabName = "";
        /// <summary>
        /// Runs on every request, postbacks included. That matters because the custom layout's
        /// dynamic controls must be recreated here, before posted values are loaded, so that
        /// BuildWhere can read them on submit.
        /// </summary>
        protected void Page_Init(object sender, EventArgs e)
        {
            // Clears any message left in view state from an earlier submit, so the prompt only
            // shows when the current SubmitPage sets it.
            lblError.Text = "";

            TelvaVan.SqlSelect oSqlSelect = new TelvaVan.SqlSelect();
            IncFunctions common = new IncFunctions(Request);
            InitializeLableTexts(common);

            // oSqlSelect goes to CreateSQLObject by ref before any query, and the same object then
            // serves every SimpleSelect in this Init pass.
            common.CreateSQLObject(ref oSqlSelect);

            // Stops the whole page when the brand check fails. Response.End ends the response, and
            // the return keeps the rest of the method from running.
            if (!common.CheckSystemBrand())
            {
                Response.Write("ERROR: The license is not branded for Physician Referral Portal.");
                Response.End();
                return;
            }

            bool m_bIsMobile = common.IsMobile(Request);
            // Stores the mobile flag in session so later pages can read it without detecting the
            // device again.
            Session["isMobile"] = m_bIsMobile;

            if (m_bIsMobile)
            {
                // Response.Redirect(string) ends the response in ASP.NET on .NET Framework; the
                // return makes the early exit explicit.
                Response.Redirect("PhysicianSearch_mobile.aspx");
                return;
            }

            // access_opt is read once and passed to each CheckOption call, with a fixed index per
            // search field.
            string access_opt = common.GetPageSettings();

            // Must run before ShowSearches, because ShowSearches reads the filtTabName that this
            // call fills in when it builds the specialty and interest lists.
            SetupFilterTable(oSqlSelect, common);
            ShowSearches(ref oSqlSelect, access_opt, ref common);

            DCSIMGSRC = common.GetDCSIMGSRC();

            // The custom layout is built after ShowSearches, so on these pages it replaces the
            // m_sAlert that ShowSearches just built and hides the fixed table.
            if (UseCustomSearchLayout(ref oSqlSelect))
                BuildCustomSearchLayout(ref oSqlSelect, ref common);
        }

		/// <summary>
		/// Left empty on purpose: all control setup happens in Page_Init so the controls exist
		/// before postback data is applied.
		/// </summary>
		protected void Page_Load(object sender, EventArgs e)
		{
		}

        /// <summary>
        /// GetLanguageSettings returning false picks the English set, and true picks the Spanish
        /// set and sets alternateLanguage to "1". Both branches add the same 24 keys, so every
        /// later labelTexts lookup finds a value in either language.
        /// </summary>
        private void InitializeLableTexts(IncFunctions common)
        {
            if (!common.GetLanguageSettings())
            {
                labelTexts.Add("header", "Physician Search");
                labelTexts.Add("specialty", "Specialty");
                labelTexts.Add("interests", "Interests");
                labelTexts.Add("location", "Location");
                labelTexts.Add("medgrp", "Medical Group");
                labelTexts.Add("insurance", "Insurance");
                labelTexts.Add("affiliation", "Affiliation");
                labelTexts.Add("education", "Education");
                labelTexts.Add("language", "Language");
                labelTexts.Add("ethnicity", "Ethnicity");
                labelTexts.Add("firstname", "First Name");
                labelTexts.Add("lastname", "Last Name");
                labelTexts.Add("weekends", "Weekends");
                labelTexts.Add("weekdays", "Weekdays");
                labelTexts.Add("evenings", "Evenings");
                labelTexts.Add("gender", "Gender");
                labelTexts.Add("nopreference", "No Preference");
                labelTexts.Add("female", "Female");
                labelTexts.Add("male", "Male");
                labelTexts.Add("agerange", "Age Range");
                labelTexts.Add("zipcode", "Zip Code");
                labelTexts.Add("radius", "Radius");
                labelTexts.Add("search", "Search");
                labelTexts.Add("miles", "miles");
                alternateLanguage = "0";
            }
            else
            {
                labelTexts.Add("header", "Encuentre un médico");
                labelTexts.Add("specialty", "Especialidad");
                labelTexts.Add("interests", "Area especial de interés ");
                labelTexts.Add("location", "Ubicación del consultorio");
                labelTexts.Add("medgrp", "Grupo médico");
                labelTexts.Add("insurance", "Seguro aceptado");
                labelTexts.Add("affiliation", "Afiliación de hospital");
                labelTexts.Add("education", "Educación");
                labelTexts.Add("language", "Idioma extranjero del médico");
                labelTexts.Add("ethnicity", "Origen étnico del médico");
                labelTexts.Add("firstname", "Nombre del médico");
                labelTexts.Add("lastname", "Apellido del médico");
                labelTexts.Add("weekends", "Fin de semana");
                labelTexts.Add("weekdays", "Lunes a Viernes");
                labelTexts.Add("evenings", "Vespertino");
                labelTexts.Add("gender", "Preferencia de sexo del médico");
                labelTexts.Add("nopreference", "Sin preferencia");
                labelTexts.Add("female", "Mujer");
                labelTexts.Add("male", "Hombre");
                labelTexts.Add("agerange", "Preferencia de rango de edad del médico");
                labelTexts.Add("zipcode", "Código postal");
                labelTexts.Add("radius", "Seleccione la distancia que está dispuesto(a) a viajar");
                labelTexts.Add("search", "Búsqueda avanzada");
                labelTexts.Add("miles", "millas");
                alternateLanguage = "1";
            }
        }

		/// <summary>
		/// Finds the directory filter for this portal. The html_ed row is keyed by the html_code
		/// app setting, and isnull makes both columns 0 instead of NULL so int.Parse gets a number.
		/// The filter is used only when both the filter link and the login link are positive. A
		/// missing html_code setting throws at the ToString call, and no matching row leaves
		/// filtTabName empty.
		/// </summary>
		private void SetupFilterTable(TelvaVan.SqlSelect oSqlSelect, IncFunctions common)
		{
			string htmlCode = ConfigurationManager.AppSettings["html_code"].ToString().Trim();
			string sSql = "SELECT isnull(l_drfilter,0) AS filtLink, isnull(l_syslogin,0) AS l_syslogin " +
				"FROM html_ed WHERE cd = '" + htmlCode + "'";

			DataTable oTable = oSqlSelect.SimpleSelect(sSql);

			if (oTable.Rows.Count > 0)
			{
				// int.Parse throws if the stored value is not a plain integer; Page_Init does not
				// catch that.
				int filtLink = int.Parse(oTable.Rows[0]["filtLink"].ToString());
				int l_syslogin = int.Parse(oTable.Rows[0]["l_syslogin"].ToString());

				if ((filtLink > 0) && (l_syslogin > 0))
				{
					RennoZa.RSFilt rs = new RennoZa.RSFilt();
					// Example: with a database string D and l_syslogin 3, the string sent to
					// Execute is "D:FAC_CD=L_SYSLOGIN=3".
					string databaseString = common.GetDatabaseString() + ":FAC_CD=L_SYSLOGIN=" +
						l_syslogin.ToString();

					rs.Execute(common.GetServerString(), databaseString, filtLink, RennoZa.RSFilt.UserRight.Log);

					// Looks up the table tied to the same filter link, for example "WHERE link =
					// 12" for filtLink 12. Only the first row's table_name is kept.
					sSql = "SELECT table_name FROM rs_real WHERE link = " + filtLink.ToString();
					DataTable oFiltTable = oSqlSelect.SimpleSelect(sSql);

					if ((oFiltTable.Rows.Count > 0))
						filtTabName = oFiltTable.Rows[0]["table_name"].ToString().Trim();
				}
			}
		}

		/// <summary>
		/// Shows one fixed search row per enabled option. For each one it sets DISPLAY to block,
		/// fills the row's dropdown from its lookup table only on the first GET, and inserts an
		/// empty-valued placeholder at index 0. With that placeholder, SelectedIndex &gt; 0 in
		/// BuildWhere always means a real choice. Options that count toward narrowing the search
		/// also add their label to m_sAlert.
		/// </summary>
		private void ShowSearches(ref TelvaVan.SqlSelect oSqlSelect, string access_opt, ref IncFunctions common)
		{

			// Starts m_sAlert with a fixed prefix: 77 characters in English and 69 in Spanish. The
			// comma handling at the end of this method depends on those lengths.
			if (!common.GetLanguageSettings())
			{
				m_sAlert = @"To further help narrow your search, please enter additional criteria such as ";
			}
			else
			{
				m_sAlert = @"Para afinar su búsqueda, favor de agregar criterios adicionales como ";
			}
			if (common.CheckOption(0, ref access_opt))
			{
				m_sAlert = m_sAlert + labelTexts["medgrp"] + ", ";

				// Clears any earlier DISPLAY value, then sets it to block, so the style ends with
				// exactly one DISPLAY entry showing the row.
				medGroupSearchCell.Style.Remove("DISPLAY");
				medGroupSearchCell.Style.Add("DISPLAY", "block");

				// On postback the list items come back from view state. Refilling them here would
				// add duplicates or reset the user's selection before BuildWhere reads it.
				if (!IsPostBack)
				{
					// Takes rows from sf_medg marked inet_acces = 1 and inactive = 0. The value is
					// sf_medg.link and the text is name.
					common.CreateDataDropDown("sf_medg", "sf_medg.link", "name", ref medGroupSearch, " inet_acces = 1 and inactive = 0 ");
					// The empty value at index 0 is the "no choice" entry. BuildWhere treats index
					// 0 as not selected.
					medGroupSearch.Items.Insert(0, new ListItem("-- " + labelTexts["medgrp"] + " --", ""));
				}
			}

			if (common.CheckOption(1, ref access_opt))
			{
				// The zip and radius row is only shown here. The zip criterion does not add to
				// m_sAlert.
				zipSearch.Style.Remove("DISPLAY");
				zipSearch.Style.Add("DISPLAY", "block");
			}

			if (common.CheckOption(2, ref access_opt))
			{
				m_sAlert = m_sAlert + labelTexts["education"] + ", ";

				educationSearchCell.Style.Remove("DISPLAY");
				educationSearchCell.Style.Add("DISPLAY", "block");

				if (!IsPostBack)
				{
					common.CreateDataDropDown("school", "cd", "txt", ref educationSearch, " inet_acces = 1 and inactive = 0 ");
					educationSearch.Items.Insert(0, new ListItem("-- " + labelTexts["education"] + " --", ""));
				}
			}

			if (common.CheckOption(3, ref access_opt))
			{
				gender.Style.Remove("DISPLAY");
				gender.Style.Add("DISPLAY", "block");
                // Overwrites the text of the first three genderList items on every request, so the
                // list must already hold at least three items or indexing throws. Only the texts
                // are replaced, so the item values BuildWhere compares stay as they are.
                genderList.Items[0].Text = labelTexts["nopreference"];
                genderList.Items[1].Text = labelTexts["male"];
                genderList.Items[2].Text = labelTexts["female"];
			}

			if (common.CheckOption(4, ref access_opt))
			{
				ageRangeSearchCell.Style.Remove("DISPLAY");
				ageRangeSearchCell.Style.Add("DISPLAY", "block");
			}

			if (common.CheckOption(5, ref access_opt))
			{
				// Uses the literal word "Name" or "Nombre" because labelTexts has separate first-
				// and last-name labels but no single name label.
				if (!common.GetLanguageSettings()) { m_sAlert += "Name, "; }
				else { m_sAlert += "Nombre, "; }
				nameSearchCell.Style.Remove("DISPLAY");
				nameSearchCell.Style.Add("DISPLAY", "block");
			}

			if (common.CheckOption(6, ref access_opt))
			{
				m_sAlert = m_sAlert + labelTexts["location"] + ", ";

				locSearchCell.Style.Remove("DISPLAY");
				locSearchCell.Style.Add("DISPLAY", "block");
				if (!IsPostBack)
				{
					// Location codes come from loc_tab, with cd as the value and txt as the text.
					common.CreateDataDropDown("loc_tab", "cd", "txt", ref locSearch, " inet_acces = 1 and inactive = 0 ");
					locSearch.Items.Insert(0, new ListItem("-- " + labelTexts["location"] + " --", ""));
				}
			}

			if (common.CheckOption(7, ref access_opt))
			{
				// The three office-hours rows (options 7 to 9) are only made visible. Their
				// checkboxes need no data, and they do not add to m_sAlert.
				weekendsSearchCell.Style.Remove("DISPLAY");
				weekendsSearchCell.Style.Add("DISPLAY", "block");
			}

			if (common.CheckOption(8, ref access_opt))
			{
				weekdaysSearchCell.Style.Remove("DISPLAY");
				weekdaysSearchCell.Style.Add("DISPLAY", "block");
			}

			if (common.CheckOption(9, ref access_opt))
			{
				eveningsSearchCell.Style.Remove("DISPLAY");
				eveningsSearchCell.Style.Add("DISPLAY", "block");
			}

			if (common.CheckOption(10, ref access_opt))
			{
				m_sAlert = m_sAlert + labelTexts["ethnicity"] + ", ";

				ethnicSearchCell.Style.Remove("DISPLAY");
				ethnicSearchCell.Style.Add("DISPLAY", "block");

				if (!IsPostBack)
				{
					common.CreateDataDropDown("eth_tab", "cd", "txt", ref ethnicList, " inet_acces = 1 and inactive = 0 ");
					ethnicList.Items.Insert(0, new ListItem("-- " + labelTexts["ethnicity"] + " --", ""));
				}
			}

			if (common.CheckOption(11, ref access_opt))
			{
				m_sAlert = m_sAlert + labelTexts["interests"] + ", ";

				interestSearchCell.Style.Remove("DISPLAY");
				interestSearchCell.Style.Add("DISPLAY", "block");

				if (!IsPostBack)
				{
					// Base filter for the interest list. It gets extended below when a directory
					// filter table exists.
					string sExtraWhere = " inet_acces = 1 AND inactive = 0 ";

					if (filtTabName.Trim().Length > 0)
					{
						// Limits exp_tab codes to expertise held by physicians whose drname.link
						// is in the filter table. Example: with filtTabName T the tail reads "...
						// WHERE drname.link IN (SELECT link FROM T)))".
						sExtraWhere = sExtraWhere + "AND exp_tab.cd IN " +
							"(    SELECT dr_expert.expertise FROM dr_expert WHERE dr_expert.dr_id IN " +
							"(       SELECT drname.dr_id FROM drname WHERE drname.link IN " +
							"(          SELECT link FROM " + filtTabName + "))) ";
					}
					// The Spanish display text comes from descript_alt_lang; the value is cd in
					// both languages.
					if (!common.GetLanguageSettings())
					{
						common.CreateDataDropDown("exp_tab", "cd", "txt", ref interestSearch, sExtraWhere);
					}
					else
					{
						common.CreateDataDropDown("exp_tab", "cd", "descript_alt_lang", ref interestSearch, sExtraWhere);
					}
					interestSearch.Items.Insert(0, new ListItem("-- " + labelTexts["interests"] + " --", ""));
				}
			}

			if (common.CheckOption(12, ref access_opt))
			{
				m_sAlert = m_sAlert + labelTexts["language"] + ", ";

				languageSearchCell.Style.Remove("DISPLAY");
				languageSearchCell.Style.Add("DISPLAY", "block");
				if (!IsPostBack)
				{
					if (!common.GetLanguageSettings())
					{
						// Language rows are filled from lan_tab with cd as the value.
						common.CreateDataDropDown("lan_tab", "cd", "txt", ref languageList, " inet_acces = 1 and inactive = 0 ");
					}
					else
					{
						common.CreateDataDropDown("lan_tab", "cd", "descript_alt_lang", ref languageList, " inet_acces = 1 and inactive = 0 ");
					}
					languageList.Items.Insert(0, new ListItem("-- " + labelTexts["language"] + " -- ", ""));

				}
			}

			if (common.CheckOption(13, ref access_opt))
			{
				// Affiliation is shown and filled but does not add to m_sAlert, and BuildWhere
				// does not count it as a narrowing filter.
				affiliationSearchCell.Style.Remove("DISPLAY");
				affiliationSearchCell.Style.Add("DISPLAY", "block");

				if (!IsPostBack)
				{
					common.CreateDataDropDown("hospital", "cd", "txt", ref Affiliation, " inet_acces = 1 and inactive = 0 ");
					Affiliation.Items.Insert(0, new ListItem("-- " + labelTexts["affiliation"] + " --", ""));
				}
			}

			if (common.CheckOption(14, ref access_opt))
			{
				m_sAlert = m_sAlert + labelTexts["insurance"] + ", ";

				insuranceSearchCell.Style.Remove("DISPLAY");
				insuranceSearchCell.Style.Add("DISPLAY", "block");
				if (!IsPostBack)
				{
					// Insurance values are sf_ins.link. BuildWhere puts them into SQL without
					// quotes, which suits a numeric link.
					common.CreateDataDropDown("sf_ins", "link", "name", ref insuranceSearch, " inet_acces = 1 and inactive = 0 ");
					insuranceSearch.Items.Insert(0, new ListItem("-- " + labelTexts["insurance"] + " --", ""));
				}
			}

			if (common.CheckOption(15, ref access_opt))
			{
				m_sAlert = m_sAlert + labelTexts["specialty"] + ", ";

				specSearchCell.Style.Remove("DISPLAY");
				specSearchCell.Style.Add("DISPLAY", "block");

				if (!IsPostBack)
				{
					// Same filter-table limit as the interest list, applied to spec_tab codes
					// through dr_spec.
					string sExtraWhere = " inet_acces = 1 AND inactive = 0 ";

					if (filtTabName.Trim().Length > 0)
					{
						sExtraWhere = sExtraWhere + "AND spec_tab.cd IN " +
							"(    SELECT dr_spec.specialty FROM dr_spec WHERE dr_spec.dr_id IN " +
							"(       SELECT drname.dr_id FROM drname WHERE drname.link IN " +
							"(          SELECT link FROM " + filtTabName + "))) ";
					}

					if (!common.GetLanguageSettings())
					{
                        // Shows inettxt when it is non-empty and falls back to txt when inettxt is
                        // an empty string.
                        common.CreateDataDropDown("spec_tab", "cd", "(case when inettxt = '' then txt else inettxt end)", ref specSearch, sExtraWhere);
					}
					else
					{
						common.CreateDataDropDown("spec_tab", "cd", "DESCRIPT_ALT_LANG", ref specSearch, sExtraWhere);
					}
					// Placeholder entry with an empty value; the dropdown fill above has already
					// run, so this lands at index 0.
					specSearch.Items.Insert(0, new ListItem("-- " + labelTexts["specialty"].ToString() + " --", ""));
				}
			}

			//Facility UDF
			if (common.CheckOption(19, ref access_opt))
			{
				// Reads the facility's udf1 caption. The row is shown only when that caption is
				// non-blank, and the caption also becomes the dropdown's placeholder text.
				DataTable oTable = oSqlSelect.SimpleSelect("Select udf1 from facility where fac_cd = '" + common.GetFacilitySettings() + "'");

				if (oTable.Rows.Count > 0 && oTable.Rows[0]["udf1"].ToString().Trim() != "")
				{
					facudfSearchCell.Style.Remove("DISPLAY");
					facudfSearchCell.Style.Add("DISPLAY", "block");

					if (!IsPostBack)
					{
						// The UDF choices come from FAC_UDFS1 rows for the current facility code.
						common.CreateDataDropDown("FAC_UDFS1", "cd", "txt", ref facudfSearch, " fac_cd = '" + common.GetFacilitySettings() + "'");
						facudfSearch.Items.Insert(0, new ListItem("-- " + oTable.Rows[0]["udf1"].ToString().Trim() + " --", ""));
					}
					facUdfTxt = oTable.Rows[0]["udf1"].ToString().Trim();
				}
			}

			// The submit button takes the language-specific "search" label on every request.
			submitBtn.Text = labelTexts["search"];

			// Turns the trailing separator into a full stop. Example: "...such as Medical Group,
			// Location, " trims to "...Location," and becomes "...Location.".
			if (m_sAlert.Trim().EndsWith(","))
			{
				m_sAlert = m_sAlert.Trim().Remove(m_sAlert.Trim().Length - 1, 1) + ".";
			}

			if (!common.GetLanguageSettings())
			{
				// The search starts at 77, the English prefix length, which skips the comma inside
				// "search,". A comma found there means at least two criteria were listed, and "
				// or" goes after the last one, so "Medical Group, Location." becomes "Medical
				// Group, or Location.".
				if (m_sAlert.IndexOf(',', 77) > -1)
					m_sAlert = m_sAlert.Insert((m_sAlert.LastIndexOf(',') + 1), " or");
			}
			else
			{
				// Same rule for the 69-character Spanish prefix, so its comma after "búsqueda" is
				// never counted.
				if (m_sAlert.IndexOf(',', 69) > -1)
					m_sAlert = m_sAlert.Insert((m_sAlert.LastIndexOf(',') + 1), " or");
			}
		}

		/// <summary>
		/// Appends one " and ..." clause to where for each filled criterion and builds a matching
		/// msl_hits INSERT. The INSERT is run before returning, so every submit is logged even when
		/// the method returns false. For most criteria the fixed control wins when it has a real
		/// selection, and otherwise the "Cust" control is read if the custom layout created it.
		/// Returns true only when a counted filter was applied: specialty, the global address type
		/// filter, location, medical group, insurance, education, language, ethnicity, first or
		/// last name, or interest. Gender, age, zip, office hours, facility UDF and affiliation
		/// alone return false.
		/// </summary>
		private bool BuildWhere(TelvaVan.SqlSelect oSqlSelect, System.Text.StringBuilder where, IncFunctions common)
		{
			// Check if we have the facudf1 column on MSL_HITS, for backwards compatibility
			string sSQL = "SELECT 1 FROM  INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = 'MSL_HITS' AND [COLUMN_NAME] = 'facudf1'";
			DataTable dt = oSqlSelect.SimpleSelect(sSQL);
			// A row comes back only when MSL_HITS has a facudf1 column. The flag then decides both
			// the column name and whether the facility UDF branch adds a value.
			bool addsFacudf1 = dt.Rows.Count > 0;

			// The VALUES list must match the column list one for one. Each criterion branch below
			// appends exactly one value (zip appends two), in column order, and the interest
			// branch closes the parenthesis.
			StringBuilder sbInsertTracking = new StringBuilder();
			sbInsertTracking.AppendLine("insert into msl_hits(dte,time,page,fac_cd,specialty,");
			sbInsertTracking.Append(addsFacudf1 ? "facudf1," : "");
			sbInsertTracking.AppendLine("location,medgroup,insurance,educate,language,ethnic,gender, ");
			sbInsertTracking.AppendLine("age1,age2,zip,zipradius,wends,weves,wdays,interest)");
			// CONVERT style 101 gives the date as mm/dd/yyyy and style 108 gives the time as
			// hh:mi:ss, both taken from the database server's clock.
			sbInsertTracking.AppendLine("values(CONVERT(varchar(10),GETDATE(),101), CONVERT(varchar(8),GETDATE(),108),'PhysicianSearch','" +
											common.GetFacilitySettings() + "', ");

			bool bOptionalFiltersUsed = false;

			// Clears both session keys at the start of each search, so values from an earlier
			// search cannot carry into this one.
			Session["searchZIP"] = "";
			Session["newWhere"] = "";

			// The branch runs if the fixed list has a real pick or the custom list exists. The
			// custom list's value is read even when it is hidden or left on its placeholder.
			if (specSearch.SelectedIndex > 0 || (DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustspecSearch") != null)
			{
				string sSpecValue = "";
				if (specSearch.SelectedIndex > 0)
				{
					// Use the original spec dropdown to get the selected value
					sSpecValue = common.Cleanse(specSearch.SelectedValue);
				}
				else if ((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustspecSearch") == null)
				{
					sSpecValue = ""; // Do not continue to the next if statement
				}
				else
				{
					// Use the custom spec dropdown to get the selected value
					sSpecValue = common.Cleanse(((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustspecSearch")).SelectedValue);
				}

				if (sSpecValue != "")
				{
					where.AppendLine(" and dr_spec.specialty = '" + sSpecValue + "' and dr_spec.Refer = 1 ");
					sbInsertTracking.Append("'" + sSpecValue + "',");
					bOptionalFiltersUsed = true;
				}
				else
					sbInsertTracking.Append("'',");
			}
			else
				sbInsertTracking.Append("'',");

            // Use the directory filter in MELLAVEX Web.Config to create the SchType filter
            string empty = "";
            string or_schtype_filter = "";
            string fac_type_in = "";
            // Reads the portal's address-type settings again. Rows[0] throws if html_ed has no row
            // for html_code.
            string sSql = "select GlobalAddrTypes, FacilityAddrTypes, access_opt " +
                "from HTML_ED where cd = '" + ConfigurationSettings.AppSettings["html_code"].ToString().Trim() + "'";
            DataTable oTable = oSqlSelect.SimpleSelect(sSql);

            string sGlobalAddrTypes = "";
            sGlobalAddrTypes = oTable.Rows[0]["GlobalAddrTypes"].ToString().Trim();

            // A lone comma is treated as "no types configured".
            if (sGlobalAddrTypes == ",")
            {
                sGlobalAddrTypes = "";
            }

            string sFacilityAddrTypes = "";
            sFacilityAddrTypes = oTable.Rows[0]["FacilityAddrTypes"].ToString().Trim();

            if (sFacilityAddrTypes == ",")
            {
                sFacilityAddrTypes = "";
            }

            string sPageOptions = "";

            if (sPageOptions.Trim().Length >= 23)
            {
                sPageOptions = oTable.Rows[0]["access_opt"].ToString().Trim().Substring(22, 1);
            }

            // First, check that the option is on.
            // Then, if the Global filter is set up, use that filter
            string sAddressTypes = "";

            // If we have a Global filter setting, check that the option is on
            if (sGlobalAddrTypes != "" && oTable.Rows[0]["access_opt"].ToString().Trim().Substring(21, 1) == "Y")
            {
                // Reached only when global types exist and character 22 of access_opt (index 21)
                // is "Y", which needs access_opt to be at least 22 characters long. Example:
                // "A,B," becomes "A,B", then "'A,B'", then "'A','B'".
                sGlobalAddrTypes = sGlobalAddrTypes.Substring(0, sGlobalAddrTypes.Length - 1); // Remove the extra comma at the end

                sAddressTypes = "'" + sGlobalAddrTypes + "'";

                // A list with one type has no comma, so the quoted single value is used as it is.
                if (sGlobalAddrTypes.IndexOf(",") > 0)
                {
                    sAddressTypes = sAddressTypes.Replace(",", "','");
                }
                or_schtype_filter = "  address1.sch_type in (" + sAddressTypes + ")";
				addressJoinFilter = " and address1.sch_type in (" + sAddressTypes + ")";
				// A configured global type filter on its own counts as a narrowing filter, so
				// searches pass the prompt check whenever it applies.
				bOptionalFiltersUsed = true;
            }

            // If there is no Global filter setting, but we have a Facility filter setting, check that the option is on
            if (sFacilityAddrTypes != "" && oTable.Rows[0]["access_opt"].ToString().Trim().Substring(21, 1) == "Y")
            {
                // Same trimming and quoting as the global list, but the result feeds a subquery on
                // addrfactyp matched by l_address1.
                sFacilityAddrTypes = sFacilityAddrTypes.Substring(0, sFacilityAddrTypes.Length - 1); // Remove the extra comma at the end

                sAddressTypes = "'" + sFacilityAddrTypes + "'";

                if (sFacilityAddrTypes.IndexOf(",") > 0)
                {
                    sAddressTypes = sAddressTypes.Replace(",", "','");
                }
                // Example: for types 'X','Y' the address passes if at least one addrfactyp row for
                // it has cd X or Y.
                fac_type_in = " (select count(*) from addrfactyp where l_address1 = address1.link and cd in (" + sAddressTypes + ")) > 0 ";
            }
			addressJoinFilter = " and address1.sch_type in (" + sAddressTypes + ") ";

			// If there is neither the Global filter nor the Facility filter set up, don't add their filters
			if (or_schtype_filter != "" && fac_type_in != "")
			{
				// When both filters exist they are ORed, so an address passes if it meets either
				// the global sch_type list or the facility type list.
				empty = or_schtype_filter + " OR " + fac_type_in;
			}
			else if (or_schtype_filter != "")
			{
				empty = or_schtype_filter;
			}
			else if (fac_type_in != "")
			{
				empty = fac_type_in;
			}

			// If one of the above two filters was set up, add the filter
			if (empty != "")
			{
				where.AppendLine(" and (" + empty + ")");
				// Keeps the combined address clause in session. The zip branch below resets it to
				// "" when no zip box is filled or present.
				Session["newWhere"] = empty;
			}

			// Facility UDF matches on stfstatu.udf1. It is logged only when msl_hits has facudf1,
			// and it never sets the return flag.
			if (facudfSearch.SelectedIndex > 0 || (DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustfacudfSearch") != null)
			{
				string sFacUdfValue = "";
				if (facudfSearch.SelectedIndex > 0)
				{
					// Use the original facility UDF dropdown to get the selected value
					sFacUdfValue = common.Cleanse(facudfSearch.SelectedValue);
				}
				else if ((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustfacudfSearch") == null)
				{
					sFacUdfValue = ""; // Do not continue to the next if statement
				}
				else
				{
					// Use the custom facility UDF dropdown to get the selected value
					sFacUdfValue = common.Cleanse(((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustfacudfSearch")).SelectedValue);
				}

				if (sFacUdfValue != "")
				{
					where.AppendLine(" and stfstatu.udf1 = '" + sFacUdfValue + "' ");
					sbInsertTracking.Append(addsFacudf1 ? "'" + sFacUdfValue + "'," : "");
				}
				else
					sbInsertTracking.Append(addsFacudf1 ? "''," : "");
			}
			else
				sbInsertTracking.Append(addsFacudf1 ? "''," : "");

			// Use the original location dropdown to get the selected value
			if (locSearch.SelectedIndex <= 0 && (DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustlocList") == null)
				sbInsertTracking.Append("'',");
			else
			{
				// The condition above is the inverse of the other dropdowns' test, but the choice
				// is the same: the fixed location when picked, otherwise CustlocList.
				string sLocList = "";
				if (locSearch.SelectedIndex > 0)
				{
					// Use the original location dropdown to get the selected value
					sLocList = common.Cleanse(locSearch.SelectedValue);
				}
				else if ((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustlocList") == null)
				{
					sLocList = ""; // Do not continue to the next if statement
				}
				else
				{
					// Use the custom location dropdown to get the selected value
					sLocList = common.Cleanse(((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustlocList")).SelectedValue);
				}

				if (sLocList != "")
				{
					where.AppendLine(" and address1.loc_code = '" + sLocList + "' ");
					sbInsertTracking.Append("'" + sLocList + "',");
					bOptionalFiltersUsed = true;
				}
				else
					sbInsertTracking.Append("'',");
			}

			// Medical group filters on the sf_doci link column.
			if (medGroupSearch.SelectedIndex > 0 || (DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustmedGroupSearch") != null)
			{
				string sMedGroup = "";
				if (medGroupSearch.SelectedIndex > 0)
				{
					// Use the original medGroup dropdown to get the selected value
					sMedGroup = common.Cleanse(medGroupSearch.SelectedValue);
				}
				else if ((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustmedGroupSearch") == null)
				{
					sMedGroup = ""; // Do not continue to the next if statement
				}
				else
				{
					// Use the custom medGroup dropdown to get the selected value
					sMedGroup = common.Cleanse(((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustmedGroupSearch")).SelectedValue);
				}

				if (sMedGroup != "")
				{
					where.AppendLine(" and sf_doci.l_sf_medg = '" + sMedGroup + "' ");
					sbInsertTracking.Append("'" + sMedGroup + "',");
					bOptionalFiltersUsed = true;
				}
				else
					sbInsertTracking.Append("'',");
			}
			else
				sbInsertTracking.Append("'',");

			if (insuranceSearch.SelectedIndex > 0 || (DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustinsuranceList") != null)
			{
				string sInsurance = "";
				if (insuranceSearch.SelectedIndex > 0)
				{
					// Use the original insurance dropdown to get the selected value
					sInsurance = common.Cleanse(insuranceSearch.SelectedValue);
				}
				else if ((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustinsuranceList") == null)
				{
					sInsurance = ""; // Do not continue to the next if statement
				}
				else
				{
					// Use the custom insurance dropdown to get the selected value
					sInsurance = common.Cleanse(((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustinsuranceList")).SelectedValue);
				}

				if (sInsurance != "")
				{
					where.AppendLine(" and sf_doci.l_sf_ins = " + sInsurance + " ");
					sbInsertTracking.Append("'" + sInsurance + "',");
					bOptionalFiltersUsed = true;
				}
				else
					sbInsertTracking.Append("'',");
			}
			else
				sbInsertTracking.Append("'',");

			// Here the custom affiliation list wins whenever it exists, and the fixed list is used
			// only when there is no custom control. Affiliation adds nothing to msl_hits and does
			// not set the return flag.
			if (Affiliation.SelectedIndex > 0 && (DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustAffiliation") == null)
			{
				// Use the original affiliation dropdown to get the selected value
				if (Affiliation.SelectedValue.Trim() != "")
					where.AppendLine(" and train.cd = '" + common.Cleanse(Affiliation.SelectedValue) + "' ");
			}
			else if ((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustAffiliation") != null)
			{
				// Use the custom affiliation dropdown to get the selected value
				if (((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustAffiliation")).SelectedValue.Trim() != "")
					where.AppendLine(" and train.cd = '" + common.Cleanse(((DropDownList)FindControlRecursive(CustomSearchPlaceholder,
						"CustAffiliation")).SelectedValue) + "' ");
			}

			// Education matches on educate.cd, which is joined on dr_id in SubmitPage.
			if (educationSearch.SelectedIndex > 0 || (DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CusteducationSearch") != null)
			{
				string sEducation = "";
				if (educationSearch.SelectedIndex > 0)
				{
					// Use the original education dropdown to get the selected value
					sEducation = common.Cleanse(educationSearch.SelectedValue);
				}
				else if ((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CusteducationSearch") == null)
				{
					sEducation = ""; // Do not continue to the next if statement
				}
				else
				{
					// Use the custom education dropdown to get the selected value
					sEducation = common.Cleanse(((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CusteducationSearch")).SelectedValue);
				}

				if (sEducation != "")
				{
					where.AppendLine(" and educate.cd = '" + sEducation + "' ");
					sbInsertTracking.Append("'" + sEducation + "',");
					bOptionalFiltersUsed = true;
				}
				else
					sbInsertTracking.Append("'',");
			}
			else
				sbInsertTracking.Append("'',");

			if (languageList.SelectedIndex > 0 || (DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustlanguageList") != null)
			{
				string sLanguageList = "";
				if (languageList.SelectedIndex > 0)
				{
					// Use the original language dropdown to get the selected value
					sLanguageList = common.Cleanse(languageList.SelectedValue);
				}
				else if ((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustlanguageList") == null)
				{
					sLanguageList = ""; // Do not continue to the next if statement
				}
				else
				{
					// Use the custom language dropdown to get the selected value
					sLanguageList = common.Cleanse(((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustlanguageList")).SelectedValue);
				}

				if (sLanguageList != "")
				{
					bOptionalFiltersUsed = true;
					// From version 4.1 on, languages live in dr_lan, which SubmitPage joins under
					// the same version check. Older data keeps up to four language columns on
					// drname, which are ORed below.
					if (common.GetVersion() >= 4.1f)
					{
						where.AppendLine(" and dr_lan.lan_cd = '" + sLanguageList + "' ");
						sbInsertTracking.Append("'" + sLanguageList + "',");
					}
					else
					{
						where.AppendLine(" and (drname.f_lang1 = '" + sLanguageList + "' or ");
						where.AppendLine("drname.f_lang2 = '" + sLanguageList + "' or ");
						where.AppendLine("drname.f_lang3 = '" + sLanguageList + "' or ");
						where.AppendLine("drname.f_lang4 = '" + sLanguageList + "') ");
						sbInsertTracking.Append("'" + sLanguageList + "',");
					}
				}
				else
					sbInsertTracking.Append("'',");
			}
			else
				sbInsertTracking.Append("'',");

			// Ethnicity compares the chosen code to drname.ethnic.
			if (ethnicList.SelectedIndex > 0 || (DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustethnicList") != null)
			{
				string sEthnicList = "";
				if (ethnicList.SelectedIndex > 0)
				{
					// Use the original ethnic dropdown to get the selected value
					sEthnicList = common.Cleanse(ethnicList.SelectedValue);
				}
				else if ((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustethnicList") == null)
				{
					sEthnicList = ""; // Do not continue to the next if statement
				}
				else
				{
					// Use the custom ethnic dropdown to get the selected value
					sEthnicList = common.Cleanse(((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustethnicList")).SelectedValue);
				}

				if (sEthnicList != "")
				{
					where.AppendLine(" and drname.ethnic = '" + sEthnicList + "' ");
					sbInsertTracking.Append("'" + sEthnicList + "',");
					bOptionalFiltersUsed = true;
				}
				else
					sbInsertTracking.Append("'',");
			}
			else
				sbInsertTracking.Append("'',");

			// Name criteria use LIKE '%value%', a contains match, so "son" matches "Johnson".
			// Names are not logged to msl_hits.
			if (!string.IsNullOrEmpty(fNameSearch.Text.Trim()) || (TextBox)FindControlRecursive(CustomSearchPlaceholder, "CustfNameSearch") != null)
			{
				if (!string.IsNullOrEmpty(fNameSearch.Text.Trim()))
				{
					// Use the original first name textbox to get the value it contains
					where.AppendLine(" and drname.dr_fname like '%" + common.Cleanse(fNameSearch.Text) + "%' ");
					bOptionalFiltersUsed = true;
				}
				else if ((TextBox)FindControlRecursive(CustomSearchPlaceholder, "CustfNameSearch") != null)
				{
					// Use the custom search first name textbox to get the value it contains
					if (!string.IsNullOrEmpty(((TextBox)FindControlRecursive(CustomSearchPlaceholder, "CustfNameSearch")).Text.Trim()))
					{
						where.AppendLine(" and drname.dr_fname like '%" + common.Cleanse(((TextBox)FindControlRecursive(
							CustomSearchPlaceholder, "CustfNameSearch")).Text) + "%' ");
						bOptionalFiltersUsed = true;
					}
				}
			}

			// The fixed last-name box wins when it has text. Otherwise a non-empty custom box is
			// used.
			if (!string.IsNullOrEmpty(lNameSearch.Text.Trim()) || (TextBox)FindControlRecursive(CustomSearchPlaceholder, "CustlNameSearch") != null)
			{
				if (!string.IsNullOrEmpty(lNameSearch.Text.Trim()))
				{
					// Use the original last name textbox to get the value it contains
					where.AppendLine(" and drname.dr_lname like '%" + common.Cleanse(lNameSearch.Text) + "%' ");
					bOptionalFiltersUsed = true;
				}
				else if ((TextBox)FindControlRecursive(CustomSearchPlaceholder, "CustlNameSearch") != null)
				{
					// Use the custom search last name textbox to get the value it contains
					if (!string.IsNullOrEmpty(((TextBox)FindControlRecursive(CustomSearchPlaceholder, "CustlNameSearch")).Text.Trim()))
					{
						where.AppendLine(" and drname.dr_lname like '%" + common.Cleanse(((TextBox)FindControlRecursive(
							CustomSearchPlaceholder, "CustlNameSearch")).Text) + "%' ");
						bOptionalFiltersUsed = true;
					}
				}
			}

			// The custom gender list uses the values "M" and "F" (see BuildGenderDropdown), and
			// the fixed genderList's values are compared the same way.
			if (genderList.SelectedIndex > 0 || (DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustgenderList") != null)
			{
				string sGender = "";
				if (genderList.SelectedIndex > 0)
				{
					// Use the original gender dropdown to get the selected value
					sGender = common.Cleanse(genderList.SelectedValue);
				}
				else if ((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustgenderList") == null)
				{
					sGender = ""; // Do not continue to the next if statement
				}
				else
				{
					// Use the custom gender dropdown to get the selected value
					sGender = common.Cleanse(((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustgenderList")).SelectedValue);
				}

				if (sGender != "")
				{
					where.AppendLine(" and drname.gender = '" + sGender + "' ");
					sbInsertTracking.Append("'" + sGender + "',");
				}
				else
					sbInsertTracking.Append("'',");
			}
			else
				sbInsertTracking.Append("'',");

			// For age bounds the custom textbox takes precedence whenever it exists, even if
			// empty, which is the reverse of the dropdown rule. Values that do not parse as
			// integers are skipped and logged as ''.
			if (!string.IsNullOrEmpty(fromRange.Text.Trim()) || (TextBox)FindControlRecursive(CustomSearchPlaceholder, "CustfromRange") != null)
			{
				string sFromRange = "";
				if ((TextBox)FindControlRecursive(CustomSearchPlaceholder, "CustfromRange") != null)
				{
					// Use the custom from range textbox to get the value
					sFromRange = common.Cleanse(((TextBox)FindControlRecursive(CustomSearchPlaceholder, "CustfromRange")).Text);
				}
				else
				{
					// Use the original from range textbox to get the value
					sFromRange = common.Cleanse(fromRange.Text);
				}

				int iFromRange;

				if (int.TryParse(sFromRange, out iFromRange))
				{
					where.AppendLine(" and drname.birthdate < DATEADD(year, -" + iFromRange.ToString() + ", GETDATE()) ");
					sbInsertTracking.Append("'" + sFromRange + "',");
				}
				else
				{
					sbInsertTracking.Append("'',");
				}
			}
			else
			{
				sbInsertTracking.Append("'',");
			}

			if (!string.IsNullOrEmpty(toRange.Text.Trim()) || (TextBox)FindControlRecursive(CustomSearchPlaceholder, "CusttoRange") != null)
			{
				string sToRange = "";
				if ((TextBox)FindControlRecursive(CustomSearchPlaceholder, "CusttoRange") != null)
				{
					// Use the custom to range textbox to get the value
					sToRange = common.Cleanse(((TextBox)FindControlRecursive(CustomSearchPlaceholder, "CusttoRange")).Text);
				}
				else
				{
					// Use the original to range textbox to get the value
					sToRange = common.Cleanse(toRange.Text);
				}

				int iToRange;

				if (int.TryParse(sToRange, out iToRange))
				{
					where.AppendLine(" and drname.birthdate > DATEADD(year, -" + iToRange.ToString() + ", GETDATE()) ");
					sbInsertTracking.Append("'" + sToRange + "',");
				}
				else
				{
					sbInsertTracking.Append("'',");
				}
			}
			else
			{
				sbInsertTracking.Append("'',");
			}

			// The custom zip textbox takes precedence whenever it exists, even if empty. The
			// radius then comes from the CustradiusText hidden field, or is "5" when that field
			// was not created.
			if (!string.IsNullOrEmpty(zipText.Text.Trim()) || (TextBox)FindControlRecursive(CustomSearchPlaceholder, "CustzipText") != null)
			{
				if ((TextBox)FindControlRecursive(CustomSearchPlaceholder, "CustzipText") != null)
				{
					// Use the custom zip code textbox to get the value it contains
					string zipCode = common.Cleanse(((TextBox)FindControlRecursive(CustomSearchPlaceholder, "CustzipText")).Text);
					string radius = ""; // The custom search has no radius textbox, it defaults to 5 miles

					// CustradiusText exists only when a visible "Zip Code List" row was built. Its
					// value is the one the radius radio buttons update on the client.
					if ((HiddenField)FindControlRecursive(CustomSearchPlaceholder, "CustradiusText") != null)
					{
						radius = common.Cleanse(((HiddenField)FindControlRecursive(CustomSearchPlaceholder, "CustradiusText")).Value);
					}
					else
					{
						radius = "5"; // 5 by default
					}

					decimal radiusValue;

					// A radius that is empty or not a decimal skips the distance clause, but the
					// zip and radius may still be logged below.
					if (!string.IsNullOrEmpty(radius) && decimal.TryParse(radius, out radiusValue))
					{
						DataTable zipResults = new DataTable();

						// Looks up the entered zip's coordinates. An unknown zip adds no clause
						// and leaves Session["searchZIP"] empty.
						zipResults = oSqlSelect.SimpleSelect("select lati, long from zipcodes where zip = '" + zipCode + "'");

						if (zipResults.Rows.Count > 0)
						{
							// The clause keeps zips whose flat distance 60 × √(Δlat² + Δlong²) is
							// within the radius. Example: radius 10 allows a coordinate distance
							// up to 10/60 ≈ 0.167. Formatting with InvariantCulture keeps "." as
							// the decimal point whatever the server culture.
							DataRow row = zipResults.Rows[0];

							where.AppendLine(" and address1.zip in (select zip from zipcodes where ((60 * Sqrt(power((" +
								row["lati"].ToString().Trim() + " - lati), 2) + power((" + row["long"].ToString().Trim() +
								" - long),2))) <= " + radiusValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + "))");

							Session["searchZIP"] = zipCode;
						}
					}

					// Logs zip and radius together or as two empty values, so the two VALUES slots
					// always stay filled.
					if (zipCode != "" && radius != "")
					{
						sbInsertTracking.Append("'" + zipCode + "',");
						sbInsertTracking.Append("'" + radius + "',");
					}
					else
					{
						sbInsertTracking.Append("'',");
						sbInsertTracking.Append("'',");
					}
				}
				else
				{
					// Use the original zip textbox to get the value
					string zipCode = common.Cleanse(zipText.Text);
					// The fixed layout reads the radius from the radiusText textbox and has no
					// default, so a blank radius adds no distance clause.
					string radius = common.Cleanse(radiusText.Text);

					decimal radiusValue;

					if (!string.IsNullOrEmpty(radius) && decimal.TryParse(radius, out radiusValue))
					{
						DataTable zipResults = new DataTable();

						zipResults = oSqlSelect.SimpleSelect("select lati, long from zipcodes where zip = '" + zipCode + "'");

						if (zipResults.Rows.Count > 0)
						{
							// Same distance test as the custom branch, using the fixed zip box and
							// radius box.
							DataRow row = zipResults.Rows[0];

							where.AppendLine(" and address1.zip in (select zip from zipcodes where ((60 * Sqrt(power((" +
								row["lati"].ToString().Trim() + " - lati), 2) + power((" + row["long"].ToString().Trim() +
								" - long),2))) <= " + radiusValue.ToString(System.Globalization.CultureInfo.InvariantCulture) + "))");

							Session["searchZIP"] = zipCode;
						}
					}

					if (zipCode != "" && radius != "")
					{
						sbInsertTracking.Append("'" + zipCode + "',");
						sbInsertTracking.Append("'" + radius + "',");
					}
					else
					{
						sbInsertTracking.Append("'',");
						sbInsertTracking.Append("'',");
					}
				}

			}
			else
			{
				// With no zip in either layout, both zip columns are logged empty and both session
				// keys are reset. This includes the address clause stored in newWhere above.
				sbInsertTracking.Append("'',");
				sbInsertTracking.Append("'',");
				Session["searchZIP"] = "";
				Session["newWhere"] = "";
			}

			// The custom office-hours list matches items by their display text in either language.
			// The fixed checkboxes are used only when that list was not created, which happens
			// when its row is hidden or absent.
			if ((CheckBoxList)FindControlRecursive(CustomSearchPlaceholder, "CustofficeHours") != null)
			{
				// We are using the custom search with checkbox list
				for (int i = 0; i < ((CheckBoxList)FindControlRecursive(CustomSearchPlaceholder, "CustofficeHours")).Items.Count; i++)
				{
					switch (((CheckBoxList)FindControlRecursive(CustomSearchPlaceholder, "CustofficeHours")).Items[i].Text)
					{
						case "Weekdays":
						case "Lunes a Viernes":
							// Within the selected branch the ternaries always yield "1". An
							// unselected item logs '' and adds no clause.
							if (((CheckBoxList)FindControlRecursive(CustomSearchPlaceholder, "CustofficeHours")).Items[i].Selected)
							{
								where.AppendLine(" and (address1.mon_hrs > 0 or address1.tues_hrs > 0 or address1.wednes_hrs > 0 or address1.thurs_hrs > 0 or address1.fri_hrs > 0) ");
								sbInsertTracking.Append("'1',");
							}
							else
								sbInsertTracking.Append("'',");
							break;
						case "Weekends":
						case "Fines de semana":
							if (((CheckBoxList)FindControlRecursive(CustomSearchPlaceholder, "CustofficeHours")).Items[i].Selected)
							{
								where.AppendLine(" and address1.weekend = " + (((CheckBoxList)FindControlRecursive(CustomSearchPlaceholder, "CustofficeHours")).Items[i].Selected ? "1" : "0"));
								sbInsertTracking.Append("'" + (((CheckBoxList)FindControlRecursive(CustomSearchPlaceholder, "CustofficeHours")).Items[i].Selected ? "1" : "0") + "',");
							}
							else
								sbInsertTracking.Append("'',");
							break;
						case "Evenings":
						case "Vespertino":
							if (((CheckBoxList)FindControlRecursive(CustomSearchPlaceholder, "CustofficeHours")).Items[i].Selected)
							{
								where.AppendLine(" and address1.evenings =" + (((CheckBoxList)FindControlRecursive(CustomSearchPlaceholder, "CustofficeHours")).Items[i].Selected ? "1" : "0"));
								sbInsertTracking.Append("'" + (((CheckBoxList)FindControlRecursive(CustomSearchPlaceholder, "CustofficeHours")).Items[i].Selected ? "1" : "0") + "',");
							}
							else
								sbInsertTracking.Append("'',");
							break;
					}
				}
			}
			else
			{
				// Fixed layout order is weekend, evening, weekday, which fills the wends, weves
				// and wdays columns in that order.
				if (weekendSearch.Checked)
				{
					where.AppendLine(" and address1.weekend = " + (weekendSearch.Checked ? "1" : "0"));
					sbInsertTracking.Append("'" + (weekendSearch.Checked ? "1" : "0") + "',");
				}
				else
				{
					sbInsertTracking.Append("'',");
				}
				if (eveningSearch.Checked)
				{
					where.AppendLine(" and address1.evenings =" + (eveningSearch.Checked ? "1" : "0"));
					sbInsertTracking.Append("'" + (eveningSearch.Checked ? "1" : "0") + "',");
				}
				else
				{
					sbInsertTracking.Append("'',");
				}
				// Weekday availability means any Monday to Friday hours column is above zero.
				if (weekdaySearch.Checked)
				{
					where.AppendLine(" and (address1.mon_hrs > 0 or address1.tues_hrs > 0 or address1.wednes_hrs > 0 or address1.thurs_hrs > 0 or address1.fri_hrs > 0) ");
					sbInsertTracking.Append("'1',");
				}
				else
					sbInsertTracking.Append("'',");
			}

			// Interest is the last VALUES entry, so each branch also appends the closing
			// parenthesis.
			if (interestSearch.SelectedIndex > 0 || (DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustinterestSearch") != null)
			{
				string sSpecArea = "";
				if (interestSearch.SelectedIndex > 0)
				{
					// Use the original interest dropdown to get the selected value
					sSpecArea = common.Cleanse(interestSearch.SelectedValue);
				}
				else if ((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustinterestSearch") == null)
				{
					sSpecArea = ""; // Do not continue to the next if statement
				}
				else
				{
					// Use the custom interest dropdown to get the selected value
					sSpecArea = common.Cleanse(((DropDownList)FindControlRecursive(CustomSearchPlaceholder, "CustinterestSearch")).SelectedValue);
				}

				if (sSpecArea != "")
				{
					where.AppendLine(" and dr_expert.expertise = '" + sSpecArea + "' ");
					sbInsertTracking.Append("'" + sSpecArea + "')");
					bOptionalFiltersUsed = true;
				}
				else
					sbInsertTracking.Append("'')");
			}
			else
				sbInsertTracking.Append("'')");

			// Runs the logging INSERT before returning, whatever the return value.
			oSqlSelect.Insert_Record(common.GetServerString(),
									 common.GetDatabaseString(),
									 sbInsertTracking.ToString());

			return bOptionalFiltersUsed;
		}

		/// <summary>
		/// Returns the link of an arbitrary first drname row. If the table is empty it writes an
		/// error and ends the response instead of returning a value.
		/// </summary>
		private string GetTopLink(ref TelvaVan.SqlSelect oSqlSelect)
		{
			DataTable topLink;
			string where = "";
			topLink = oSqlSelect.SimpleSelect("select top 1 link from drname");

			if (topLink.Rows.Count > 0)
			{
				where = topLink.Rows[0]["link"].ToString().Trim();
			}
			else
			{
				Response.Write("Error: No records in the drname table");
				Response.End();
			}

			return where;
		}

		/// <summary>
		/// Reads the filter link from the html_ed column named by filtField, runs the RSFilt filter
		/// with the stored login, and appends a drname.link IN clause. The list comes from the text
		/// between the first and second colon of the result: for "a:1,2,3:b" the clause is
		/// "drname.link in (1,2,3)". A result without a second colon, or a non-numeric filter
		/// value, throws here, and SubmitPage's catch logs it. With no html_ed row, an error is
		/// written and no clause is added.
		/// </summary>
		private void AddFilter(TelvaVan.SqlSelect oSqlSelect, System.Text.StringBuilder where, string filtField, IncFunctions common)
		{
			DataTable filtTable;
			string results = "";
			int pos = 0;

			// filtField is pasted in as a column name, so callers must pass an exact html_ed
			// column; SubmitPage passes "l_drFilter".
			filtTable = oSqlSelect.SimpleSelect("select " + filtField.Trim() + " as filtField, l_syslogin from html_ed where cd = '" + common.htmlCode + "'");

			if (filtTable.Rows.Count > 0)
			{
				RennoZa.RSFilt rs = new RennoZa.RSFilt();
				results = rs.Execute(common.GetServerString(), common.GetDatabaseString() + ":FAC_CD=L_SYSLOGIN=" + filtTable.Rows[0]["l_syslogin"].ToString().Trim(), int.Parse(filtTable.Rows[0]["filtField"].ToString().Trim()), RennoZa.RSFilt.UserRight.Log);
				pos = results.IndexOf(":") + 1;
				results = "(" + results.Substring(pos, results.IndexOf(":", pos) - (pos)) + ")";
				where.AppendLine(" and drname.link in " + results);
			}
			else
			{
				Response.Write("Error: Please setup the filter setting in mellavex");
			}
		}

		/// <summary>
		/// Returns true only when html_ed's UseCustomSearch is true for this portal. No row, a NULL
		/// value (Field&lt;bool&gt; throws on DBNull) or any query error returns false, so the
		/// fixed table is used.
		/// </summary>
		protected bool UseCustomSearchLayout(ref TelvaVan.SqlSelect oSqlSelect)
		{
			StringBuilder sbSQL = new StringBuilder();
			sbSQL.AppendLine(@"SELECT	UseCustomSearch");
			sbSQL.AppendLine(@"FROM		html_ed ");
			sbSQL.AppendLine(@"WHERE		cd = '" + ConfigurationSettings.AppSettings["html_code"].ToString().Trim() + "' ");

			try
			{
				DataTable oTable = oSqlSelect.SimpleSelect(sbSQL.ToString());
				if (oTable.Rows.Count == 0)
					return false;
				if (oTable.Rows[0].Field<bool>("UseCustomSearch"))
					return true;
				else
					return false;
			}
			catch
			{
				return false;
			}

		}

		/// <summary>
		/// Replaces the fixed table with a custom one built from this portal's html_CustomSearch
		/// rows, ordered with visible rows first and then by PageOrder. Each known OptionType adds
		/// its row, and unknown types are skipped. "Search Button (Specialty)" is left to
		/// BuildSpecialtyDropdown. It resets m_sAlert with the same prefixes as ShowSearches and
		/// appends labels only for the criteria that count as narrowing filters.
		/// </summary>
		protected void BuildCustomSearchLayout(ref TelvaVan.SqlSelect oSqlSelect, ref IncFunctions common)
		{
			searchTable.Visible = false;
			CustomSearchLayout.Visible = true;

			if (!common.GetLanguageSettings())
			{
				alternateLanguage = "0";
				m_sAlert = @"To further help narrow your search, please enter additional criteria such as ";
			}
			else
			{
				alternateLanguage = "1";
				m_sAlert = @"Para afinar su búsqueda, favor de agregar criterios adicionales como ";
			}
			StringBuilder sbSQL = new StringBuilder();
			sbSQL.AppendLine(@"SELECT	cf.txt as OptionType,cs.LabelText,cs.Visible as Visible ");
			sbSQL.AppendLine(@"FROM		html_CustomSearch cs ");
			sbSQL.AppendLine(@"	INNER JOIN html_CustomFields cf on cf.link = cs.SearchField ");
			sbSQL.AppendLine(@"WHERE		cs.html_cd = '" + ConfigurationSettings.AppSettings["html_code"].ToString().Trim() + "' ");
			// Ordering by Visible DESC puts hidden entries last. Builders for hidden text and zip
			// fields add their controls straight to the placeholder, and those additions come
			// before the table, which is added after the loop.
			sbSQL.AppendLine(@"ORDER BY	cs.Visible DESC,cs.PageOrder ");

			DataTable oTable = oSqlSelect.SimpleSelect(sbSQL.ToString());

			HtmlTable customFields = new HtmlTable();
			customFields.ID = "CustomSearchTable";

			foreach (DataRow dr in oTable.Rows)
			{
				switch (dr.Field<string>("OptionType"))
				{
					case "Disclaimer":
						BuildDisclaimer(dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Last Name":
						// m_sAlert takes the configured label text here, not the labelTexts entry,
						// so the prompt matches what the custom form shows.
						m_sAlert = m_sAlert + dr.Field<string>("LabelText") + ", ";
						BuildTextField(ref customFields, "CustlNameSearch", dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "First Name":
						m_sAlert = m_sAlert + dr.Field<string>("LabelText") + ", ";
						BuildTextField(ref customFields, "CustfNameSearch", dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Zip Code":
						BuildTextField(ref customFields, "CustzipText", dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Zip Code List":
						BuildZipCodeListField(ref customFields, "CustZipCodeList", dr.Field<string>("LabelText"),
							dr.Field<bool>("Visible"), alternateLanguage);
						break;
					case "Header":
						BuildHeader(ref customFields, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Insurance Accepted":
						m_sAlert = m_sAlert + dr.Field<string>("LabelText") + ", ";
						BuildInsuranceDropdown(ref customFields, ref common, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Foreign Language":
						m_sAlert = m_sAlert + dr.Field<string>("LabelText") + ", ";
						BuildLanguageDropdown(ref customFields, ref common, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Gender":
						BuildGenderDropdown(ref customFields, ref common, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Location":
						m_sAlert = m_sAlert + dr.Field<string>("LabelText") + ", ";
						BuildLocationDropdown(ref customFields, ref common, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Special Area of Interest":
						m_sAlert = m_sAlert + dr.Field<string>("LabelText") + ", ";
						BuildSpecialtyAreaOfInterest(ref customFields, ref common, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Office Hours":
						BuildOfficeHoursListField(ref customFields, "CustofficeHours", dr.Field<string>("LabelText"),
							dr.Field<bool>("Visible"), alternateLanguage);
						break;
					case "Age Range":
						BuildAgeRange(ref customFields, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Specialty":
						m_sAlert = m_sAlert + dr.Field<string>("LabelText") + ", ";
						BuildSpecialtyDropdown(ref customFields, ref common, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"), oTable,
							alternateLanguage);
						break;
					case "Date Range":
						BuildDateRange(ref customFields, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"), alternateLanguage);
						break;
					case "Affiliations":
						BuildAffilations(ref customFields, ref common, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Medical Group":
						m_sAlert = m_sAlert + dr.Field<string>("LabelText") + ", ";
						BuildMedicalGroup(ref customFields, ref common, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Education":
						m_sAlert = m_sAlert + dr.Field<string>("LabelText") + ", ";
						BuildEducation(ref customFields, ref common, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Ethnicity":
						m_sAlert = m_sAlert + dr.Field<string>("LabelText") + ", ";
						BuildEthnicity(ref customFields, ref common, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Facility UDF":
						BuildFacilityUDF(ref customFields, ref common, ref oSqlSelect, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Bottom Text":
						BuildBottomText(dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Search Button (Label Aligned)":
						BuildButtonL(ref customFields, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
					case "Search Button (Value Aligned)":
						BuildButtonV(ref customFields, dr.Field<string>("LabelText"), dr.Field<bool>("Visible"));
						break;
				}
			}
			// The table is attached only after every row is built, so it comes after the
			// disclaimer and any hidden controls already in the placeholder.
			CustomSearchPlaceholder.Controls.Add(customFields);

			// In Spanish the default custom submit button reads "Buscar". A visible custom button
			// row hides this button anyway.
			if (alternateLanguage != "0")
				CustomSearchSubmit.Text = "Buscar";
			// Same full-stop and " or" handling as in ShowSearches, relying on the same 77- and
			// 69-character prefixes.
			if (m_sAlert.Trim().EndsWith(","))
			{
				m_sAlert = m_sAlert.Trim().Remove(m_sAlert.Trim().Length - 1, 1) + ".";
			}
			if (!common.GetLanguageSettings())
			{
				if (m_sAlert.IndexOf(',', 77) > -1)
					m_sAlert = m_sAlert.Insert((m_sAlert.LastIndexOf(',') + 1), " or");
			}
			else
			{
				if (m_sAlert.IndexOf(',', 69) > -1)
					m_sAlert = m_sAlert.Insert((m_sAlert.LastIndexOf(',') + 1), " or");
			}
		}

		/// <summary>
		/// Depth-first search that returns the first control whose ID equals controlID, the root
		/// included, or null. BuildWhere calls it many times per submit, and each call walks the
		/// whole subtree again.
		/// </summary>
		protected Control FindControlRecursive(Control rootControl, string controlID)
		{
			if (rootControl.ID == controlID.Trim())
				return rootControl;

			foreach (Control controlToSearch in rootControl.Controls)
			{
				Control controlToReturn = FindControlRecursive(controlToSearch, controlID);
				if (controlToReturn != null)
					return controlToReturn;
			}
			return null;
		}

		protected void BuildDisclaimer(string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			Literal cTxt = new Literal();
			// The label text goes out as raw HTML, with CRLF line breaks turned into <br/>.
			cTxt.Text = "<p class='SearchDisclaimer'>" + LabelText.Replace("\r\n", "<br/>") + "</p>";
			CustomSearchPlaceholder.Controls.Add(cTxt);
		}

		protected void BuildBottomText(string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			// BottomLabel shows the text with CRLF turned into <br/>; a hidden entry leaves the
			// label unchanged.
			BottomLabel.Text = LabelText.Replace("\r\n", "<br/>");
		}

		protected void BuildButtonL(ref HtmlTable customFields, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			// A visible custom button replaces the default submit button. Its Click is wired on
			// every Init, so the postback event reaches CustomSearchSubmit_Click. The button sits
			// in the label column, and the second cell is left empty.
			CustomSearchSubmit.Visible = false;
			Button cTxt = new Button();
			cTxt.Click += new System.EventHandler(this.CustomSearchSubmit_Click);
			cTxt.Text = LabelText;
			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			cell.Controls.Add(cTxt);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}
		protected void BuildButtonV(ref HtmlTable customFields, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			// Same as BuildButtonL, but the button goes in the value column and the first cell is
			// left empty.
			CustomSearchSubmit.Visible = false;
			Button cTxt = new Button();
			cTxt.Click += new System.EventHandler(this.CustomSearchSubmit_Click);
			cTxt.Text = LabelText;
			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(cTxt);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildTextField(ref HtmlTable customFields, string ID, string LabelText, bool Visible)
		{
			TextBox control = new TextBox();
			control.ID = ID;

			if (!Visible)
			{
				// A hidden text field is still created, styled display:none and added outside the
				// table. FindControlRecursive still finds it, so its presence sends BuildWhere to
				// the custom box.
				control.Attributes["style"] = "display:none;";
				CustomSearchPlaceholder.Controls.Add(control);
				return;
			}

			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(control);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildZipCodeListField(ref HtmlTable customFields, string ID, string LabelText, bool Visible, string alternateLanguage)
		{
			RadioButtonList zipCodeList = new RadioButtonList();
			zipCodeList.ID = ID;
			zipCodeList.RepeatDirection = RepeatDirection.Horizontal;

			string sTxt = "5 Miles";

			if (!Visible)
			{
				// A hidden zip list is added without the CustradiusText field, so BuildWhere falls
				// back to a 5-mile radius.
				zipCodeList.Attributes["style"] = "display:none;";
				CustomSearchPlaceholder.Controls.Add(zipCodeList);
				return;
			}

			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			HiddenField control = new HiddenField();
			// BuildWhere reads this hidden field, not the radio list. It starts at 5 to match the
			// pre-selected first item.
			control.ID = "CustradiusText";
			control.Value = "5"; // 5 Miles by default
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(control);

			if (alternateLanguage == "0")
				sTxt = "5 Miles";
			else
				sTxt = "5 Millas";

			ListItem listItem = new ListItem(sTxt, "5");
			// Each radio item's onclick passes its mile value to the client function
			// UpdateRadiusHiddenText; only the 5-mile item starts selected.
			listItem.Attributes["onclick"] = "UpdateRadiusHiddenText(5)";
			listItem.Selected = true;
			zipCodeList.Items.Add(listItem);

			if (alternateLanguage == "0")
				sTxt = "10 Miles";
			else
				sTxt = "10 Millas";

			listItem = new ListItem(sTxt, "10");
			listItem.Attributes["onclick"] = "UpdateRadiusHiddenText(10)";
			zipCodeList.Items.Add(listItem);

			if (alternateLanguage == "0")
				sTxt = "25 Miles";
			else
				sTxt = "25 Millas";

			listItem = new ListItem(sTxt, "25");
			listItem.Attributes["onclick"] = "UpdateRadiusHiddenText(25)";
			zipCodeList.Items.Add(listItem);

			if (alternateLanguage == "0")
				sTxt = "50 Miles";
			else
				sTxt = "50 Millas";

			listItem = new ListItem(sTxt, "50");
			listItem.Attributes["onclick"] = "UpdateRadiusHiddenText(50)";
			zipCodeList.Items.Add(listItem);

			cell.Controls.Add(zipCodeList);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildOfficeHoursListField(ref HtmlTable customFields, string ID, string LabelText, bool Visible, string alternateLanguage)
		{
			CheckBoxList officeHours = new CheckBoxList();
			officeHours.ID = ID;
			officeHours.RepeatDirection = RepeatDirection.Horizontal;

			// A hidden office-hours list is never added to the page, so BuildWhere uses the fixed
			// weekend, evening and weekday checkboxes instead.
			if (!Visible)
				return;

			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);

			cell = new HtmlTableCell();
			if (alternateLanguage == "0")
			{
				ListItem listItem = new ListItem("Weekdays", "Weekdays");
				officeHours.Items.Add(listItem);
				listItem = new ListItem("Weekends", "Weekends");
				officeHours.Items.Add(listItem);
				listItem = new ListItem("Evenings", "Evenings");
				officeHours.Items.Add(listItem);
			}
			else
			{
				// The Spanish display texts are exactly the strings BuildWhere's switch matches,
				// because it compares Text, not Value.
				ListItem listItem = new ListItem("Lunes a Viernes", "Weekdays");
				officeHours.Items.Add(listItem);
				listItem = new ListItem("Fines de semana", "Weekends");
				officeHours.Items.Add(listItem);
				listItem = new ListItem("Vespertino", "Evenings");
				officeHours.Items.Add(listItem);
			}
			cell.Controls.Add(officeHours);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildHeader(ref HtmlTable customFields, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<h3 class='SearchHeader'>" + LabelText + "</h3>";
			// The header spans both the label and value columns.
			cell.ColSpan = 2;
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		/// <summary>
		/// Custom dropdown builders add nothing when hidden. BuildWhere then finds no "Cust"
		/// control and falls back to the fixed control.
		/// </summary>
		protected void BuildInsuranceDropdown(ref HtmlTable customFields, ref IncFunctions common, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			DropDownList insuranceList = new DropDownList();
			insuranceList.ID = "CustinsuranceList";

			// Filled on every request, postbacks included. The selection survives because these
			// items are rebuilt the same way before posted values are applied.
			common.CreateDataDropDown("sf_ins", "link", "name", ref insuranceList, "inet_acces = 1 and inactive = 0");

			if (!common.GetLanguageSettings())
				insuranceList.Items.Insert(0, new ListItem("-- Select An Insurance --", ""));
			else
				insuranceList.Items.Insert(0, new ListItem("-- Seleccionar un seguros --", ""));

			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(insuranceList);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildLanguageDropdown(ref HtmlTable customFields, ref IncFunctions common, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			DropDownList languageList = new DropDownList();
			languageList.ID = "CustlanguageList";

			if (!common.GetLanguageSettings())
			{
				// This language list filters only on inet_acces = 1.
				common.CreateDataDropDown("lan_tab", "cd", "txt", ref languageList, "inet_acces = 1"); ;
				languageList.Items.Insert(0, new ListItem("-- Select A Language --", ""));
			}
			else
			{
				common.CreateDataDropDown("lan_tab", "cd", "descript_alt_lang", ref languageList, "inet_acces = 1"); ;
				languageList.Items.Insert(0, new ListItem("-- Seleccionar un idioma --", ""));
			}

			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(languageList);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildGenderDropdown(ref HtmlTable customFields, ref IncFunctions common, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			DropDownList genderList = new DropDownList();
			genderList.ID = "CustgenderList";

			// Gender values are fixed as "M" and "F"; the placeholder's empty value means no
			// gender filter.
			if (!common.GetLanguageSettings())
			{
				ListItem item = new ListItem("-- Select A Gender --", "");
				genderList.Items.Add(item);
				item = new ListItem("Male", "M");
				genderList.Items.Add(item);
				item = new ListItem("Female", "F");
				genderList.Items.Add(item);
			}
			else
			{
				ListItem item = new ListItem("-- Selecciona\u00A0un\u00A0género --", "");
				genderList.Items.Add(item);
				item = new ListItem("Hombre", "M");
				genderList.Items.Add(item);
				item = new ListItem("Mujer", "F");
				genderList.Items.Add(item);
			}

			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(genderList);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildLocationDropdown(ref HtmlTable customFields, ref IncFunctions common, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			DropDownList locationList = new DropDownList();
			locationList.ID = "CustlocList";
			// Location values are loc_tab codes, matched against address1.loc_code in BuildWhere.
			common.CreateDataDropDown("loc_tab", "cd", "txt", ref locationList, "inet_acces=1 AND inactive=0");

			if (!common.GetLanguageSettings())
				locationList.Items.Insert(0, new ListItem("-- Select A Location --", ""));
			else
				locationList.Items.Insert(0, new ListItem("-- Seleccionar una ubicación --", ""));

			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(locationList);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildSpecialtyDropdown(ref HtmlTable customFields, ref IncFunctions common, string LabelText, bool Visible, DataTable searchOptions, string alternateLanguage)
		{
			if (!Visible)
				return;
			DropDownList specList = new DropDownList();
			specList.ID = "CustspecSearch";
			string sExtraWhere = " inet_acces = 1 AND inactive = 0 ";

			// Same filter-table limit on specialty codes as in ShowSearches.
			if (filtTabName.Trim().Length > 0)
			{
				sExtraWhere = sExtraWhere + "AND spec_tab.cd IN " +
					"(    SELECT dr_spec.specialty FROM dr_spec WHERE dr_spec.dr_id IN " +
					"(       SELECT drname.dr_id FROM drname WHERE drname.link IN " +
					"(          SELECT link FROM " + filtTabName + "))) ";
			}

			// The choice uses the alternateLanguage string rather than calling
			// GetLanguageSettings; both are set from the same setting in BuildCustomSearchLayout.
			if (alternateLanguage == "0")
				common.CreateDataDropDown("spec_tab", "cd", "(case when inettxt = '' then txt else inettxt end)", ref specList, sExtraWhere);
			else
				common.CreateDataDropDown("spec_tab", "cd", "DESCRIPT_ALT_LANG", ref specList, sExtraWhere);

			if (alternateLanguage == "0")
				specList.Items.Insert(0, new ListItem("-- Specialty --", ""));
			else
				specList.Items.Insert(0, new ListItem("-- Especialidad --", ""));

			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(specList);

			// Every visible "Search Button (Specialty)" row adds one submit button next to the
			// specialty list, all wired to CustomSearchSubmit_Click.
			foreach (DataRow dr in searchOptions.Rows)
			{
				if (dr.Field<string>("OptionType") == "Search Button (Specialty)" && dr.Field<bool>("Visible"))
				{
					Button conButton = new Button();
					conButton.Click += new System.EventHandler(this.CustomSearchSubmit_Click);
					conButton.Text = dr.Field<string>("LabelText");
					cell.Controls.Add(conButton);
				}
			}

			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildDateRange(ref HtmlTable customFields, string LabelText, bool Visible, string alternateLanguage)
		{
			if (!Visible)
				return;

			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			StringBuilder sbControl = new StringBuilder();

			// Emits plain HTML inputs, not server controls. FindControlRecursive cannot find
			// CustfromDate or CusttoDate, and BuildWhere reads no date range.
			if (alternateLanguage == "0")
			{
				sbControl.AppendLine("			<input value='all' name='RadioGroup' type='radio' id='all' onclick='javascript:DisableRange()' checked='checked' />&nbsp;All Dates ");
				sbControl.AppendLine("			<br> ");
				sbControl.AppendLine("			<input value='range' name='RadioGroup' type='radio' id='range' onclick='javascript:EnableRange()' />&nbsp;Between These Dates ");
				sbControl.AppendLine("			<br> ");
				sbControl.AppendLine("			<table> ");
				sbControl.AppendLine("				<tr> ");
				sbControl.AppendLine("					<td>From:</td> ");
				sbControl.AppendLine("					<td><input name='fromDate' type='text' id='CustfromDate' onkeypress='Javascript:ChkDateInput(this, event)' disabled='disabled' maxlength='10' onchange='Javascript:ChkDateValid(this,null,event)' size='10' /> <A onclick=\"setDateField(document.getElementById('fromDate'));top.newWin = window.open('calendar.html', 'cal', 'dependent=yes, width=210, height=230, screenX=200, screenY=300, titlebar=yes')\"  ");
				sbControl.AppendLine("							href='javascript:'><IMG id='fromCal' style='VISIBILITY: hidden' src='calendar.gif' border='0'> ");
				sbControl.AppendLine("						</A> ");
				sbControl.AppendLine("					</td> ");
				sbControl.AppendLine("				</tr> ");
				sbControl.AppendLine("				<tr> ");
				sbControl.AppendLine("					<td>To:</td> ");
				sbControl.AppendLine("					<td><input name='toDate' type='text' id='CusttoDate' onkeypress='Javascript:ChkDateInput(this, event)' disabled='disabled' maxlength='10' onchange='Javascript:ChkDateValid(this,null,event)' size='10' /> <A onclick=\"setDateField(document.getElementById('toDate'));top.newWin = window.open('calendar.html', 'cal', 'dependent=yes, width=210, height=230, screenX=200, screenY=300, titlebar=yes')\" ");
				sbControl.AppendLine("							href='javascript:'><IMG id='toCal' style='VISIBILITY: hidden' src='calendar.gif' border='0'> ");
				sbControl.AppendLine("						</A> ");
				sbControl.AppendLine("					</td> ");
				sbControl.AppendLine("				</tr> ");
				sbControl.AppendLine("			</table> ");
			}
			else
			{
				sbControl.AppendLine("			<input value='all' name='RadioGroup' type='radio' id='all' onclick='javascript:DisableRange()' checked='checked' />&nbsp;Todas\u00A0las\u00A0fechas ");
				sbControl.AppendLine("			<br> ");
				sbControl.AppendLine("			<input value='range' name='RadioGroup' type='radio' id='range' onclick='javascript:EnableRange()' />&nbsp;Entre\u00A0las\u00A0fechas ");
				sbControl.AppendLine("			<br> ");
				sbControl.AppendLine("			<table> ");
				sbControl.AppendLine("				<tr> ");
				sbControl.AppendLine("					<td>Desde:</td> ");
				sbControl.AppendLine("					<td><input name='fromDate' type='text' id='CustfromDate' onkeypress='Javascript:ChkDateInput(this, event)' disabled='disabled' maxlength='10' onchange='Javascript:ChkDateValid(this,null,event)' size='10' /> <A onclick=\"setDateField(document.getElementById('fromDate'));top.newWin = window.open('calendar.html', 'cal', 'dependent=yes, width=210, height=230, screenX=200, screenY=300, titlebar=yes')\"  ");
				sbControl.AppendLine("							href='javascript:'><IMG id='fromCal' style='VISIBILITY: hidden' src='calendar.gif' border='0'> ");
				sbControl.AppendLine("						</A> ");
				sbControl.AppendLine("					</td> ");
				sbControl.AppendLine("				</tr> ");
				sbControl.AppendLine("				<tr> ");
				sbControl.AppendLine("					<td>a:</td> ");
				sbControl.AppendLine("					<td><input name='toDate' type='text' id='CusttoDate' onkeypress='Javascript:ChkDateInput(this, event)' disabled='disabled' maxlength='10' onchange='Javascript:ChkDateValid(this,null,event)' size='10' /> <A onclick=\"setDateField(document.getElementById('toDate'));top.newWin = window.open('calendar.html', 'cal', 'dependent=yes, width=210, height=230, screenX=200, screenY=300, titlebar=yes')\" ");
				sbControl.AppendLine("							href='javascript:'><IMG id='toCal' style='VISIBILITY: hidden' src='calendar.gif' border='0'> ");
				sbControl.AppendLine("						</A> ");
				sbControl.AppendLine("					</td> ");
				sbControl.AppendLine("				</tr> ");
				sbControl.AppendLine("			</table> ");
			}
			// Unlike the other rows, this label is written without the SearchLabel paragraph
			// wrapper.
			cText.Text = LabelText;
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cText = new Literal();
			cText.Text = sbControl.ToString();
			cell = new HtmlTableCell();
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			// Top alignment keeps the label level with the first radio button in the taller value
			// cell.
			row.VAlign = "top";
			customFields.Controls.Add(row);
		}

		protected void BuildAffilations(ref HtmlTable customFields, ref IncFunctions common, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			DropDownList affiliationList = new DropDownList();
			affiliationList.ID = "CustAffiliation";
			common.CreateDataDropDown("hospital", "cd", "txt", ref affiliationList, " inet_acces = 1 and inactive = 0 ");
			if (!common.GetLanguageSettings())
			{
				affiliationList.Items.Insert(0, new ListItem("-- Affiliation --", ""));
			}
			else
			{
				affiliationList.Items.Insert(0, new ListItem("-- Afiliación de hospital --", ""));
			}

			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(affiliationList);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildMedicalGroup(ref HtmlTable customFields, ref IncFunctions common, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			DropDownList medGroupSearch = new DropDownList();
			medGroupSearch.ID = "CustmedGroupSearch";
			// Two placeholders are inserted at index 0. The labelTexts one ends up at index 1 and
			// the language-specific one at index 0. Both have empty values, so either leaves the
			// medical group unfiltered.
			common.CreateDataDropDown("sf_medg", "sf_medg.link", "name", ref medGroupSearch, " inet_acces = 1 and inactive = 0 ");
			medGroupSearch.Items.Insert(0, new ListItem("-- " + labelTexts["medgrp"] + " --", ""));
			if (!common.GetLanguageSettings())
			{
				medGroupSearch.Items.Insert(0, new ListItem("-- Medical Group --", ""));
			}
			else
			{
				medGroupSearch.Items.Insert(0, new ListItem("-- Grupo médico --", ""));
			}

			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(medGroupSearch);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildSpecialtyAreaOfInterest(ref HtmlTable customFields, ref IncFunctions common, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			DropDownList interestSearch = new DropDownList();
			interestSearch.ID = "CustinterestSearch";
			string sExtraWhere = " inet_acces = 1 AND inactive = 0 ";

			if (filtTabName.Trim().Length > 0)
			{
				sExtraWhere = sExtraWhere + "AND exp_tab.cd IN " +
					"(    SELECT dr_expert.expertise FROM dr_expert WHERE dr_expert.dr_id IN " +
					"(       SELECT drname.dr_id FROM drname WHERE drname.link IN " +
					"(          SELECT link FROM " + filtTabName + "))) ";
			}
			if (!common.GetLanguageSettings())
			{
				common.CreateDataDropDown("exp_tab", "cd", "txt", ref interestSearch, sExtraWhere);
			}
			else
			{
				common.CreateDataDropDown("exp_tab", "cd", "descript_alt_lang", ref interestSearch, sExtraWhere);
			}
			// Interest values are exp_tab codes, matched against dr_expert.expertise in
			// BuildWhere.
			interestSearch.Items.Insert(0, new ListItem("-- " + labelTexts["interests"] + " --", ""));

			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(interestSearch);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildEducation(ref HtmlTable customFields, ref IncFunctions common, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			DropDownList educationSearch = new DropDownList();
			educationSearch.ID = "CusteducationSearch";
			common.CreateDataDropDown("school", "cd", "txt", ref educationSearch, " inet_acces = 1 and inactive = 0 ");
			// The placeholder uses labelTexts, so its language follows GetLanguageSettings.
			educationSearch.Items.Insert(0, new ListItem("-- " + labelTexts["education"] + " --", ""));
			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(educationSearch);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildEthnicity(ref HtmlTable customFields, ref IncFunctions common, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			DropDownList ethnicList = new DropDownList();
			ethnicList.ID = "CustethnicList";
			common.CreateDataDropDown("eth_tab", "cd", "txt", ref ethnicList, " inet_acces = 1 and inactive = 0 ");
			ethnicList.Items.Insert(0, new ListItem("-- " + labelTexts["ethnicity"] + " --", ""));
			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(ethnicList);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildAgeRange(ref HtmlTable customFields, string LabelText, bool Visible)
		{
			if (!Visible)
				return;
			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
			cText.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
			cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			TextBox fromRange = new TextBox();
			fromRange.CssClass = "AgeRangeText";
			fromRange.ID = "CustfromRange";
			// MaxLength 3 keeps each age entry to three characters in the browser; BuildWhere
			// still checks it with int.TryParse.
			fromRange.MaxLength = 3;
			cell.Controls.Add(fromRange);
			cText = new Literal();
			cText.Text = " - ";
			cell.Controls.Add(cText);
			TextBox toRange = new TextBox();
			toRange.CssClass = "AgeRangeText";
			toRange.ID = "CusttoRange";
			toRange.MaxLength = 3;
			cell.Controls.Add(toRange);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected void BuildFacilityUDF(ref HtmlTable customFields, ref IncFunctions common, ref TelvaVan.SqlSelect oSqlSelect, string LabelText, bool Visible)
		{
			// This builder ignores Visible and always adds its row to the table. The dropdown is
			// filled only when the facility has a non-blank udf1 caption, and otherwise stays
			// empty so BuildWhere reads an empty value.
			DropDownList facudfSearch = new DropDownList();
			facudfSearch.ID = "CustfacudfSearch";
			DataTable oTable = oSqlSelect.SimpleSelect("Select udf1 from facility where fac_cd = '" + common.GetFacilitySettings() + "'");
			if (oTable.Rows.Count > 0 && oTable.Rows[0]["udf1"].ToString().Trim() != "")
			{
				common.CreateDataDropDown("FAC_UDFS1", "cd", "txt", ref facudfSearch, " fac_cd = '" + common.GetFacilitySettings() + "'");
				facudfSearch.Items.Insert(0, new ListItem("-- " + oTable.Rows[0]["udf1"].ToString().Trim() + " --", ""));
			}
			HtmlTableRow row = new HtmlTableRow();
			HtmlTableCell cell = new HtmlTableCell();
			Literal cText = new Literal();
            // The label is the facility's udf1 caption whenever a facility row exists, even a
            // blank one. LabelText is used only when no facility row is found.
            cText.Text = "<p class='SearchLabel'>" + (oTable.Rows.Count > 0 ? oTable.Rows[0]["udf1"].ToString().Trim() : LabelText) + "</p>";
            cell.Controls.Add(cText);
			row.Controls.Add(cell);
			cell = new HtmlTableCell();
			cell.Controls.Add(facudfSearch);
			row.Controls.Add(cell);
			customFields.Controls.Add(row);
		}

		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// InitializeComponent runs before base.OnInit raises the Init event.
			base.OnInit(e);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
		}

		/// <summary>
		/// Builds the full search query and either stores the results and redirects, or shows a
		/// prompt or a no-results script. A failed brand check returns silently. Any exception
		/// inside the try is logged, which leaves oTable empty, so an error ends up on the
		/// no-results path.
		/// </summary>
		protected void SubmitPage()
		{
			IncFunctions common = new IncFunctions(Request);
			DataTable oTable = new DataTable();
			string noresultsfound = "";
			string someresultsfound = "";

			if (!common.CheckSystemBrand())
			{
				return;
			}

			try
			{
				TelvaVan.SqlSelect oSqlSelect = new TelvaVan.SqlSelect();
				common.CreateSQLObject(ref oSqlSelect);

				StringBuilder sbSQL = new StringBuilder();
				// DISTINCT removes duplicate links caused by the one-to-many joins, and TOP 500
				// caps how many are handed to the listing page.
				sbSQL.AppendLine("select distinct top 500 drname.link from drname ");
				sbSQL.AppendLine("left join dr_spec on drname.dr_id = dr_spec.dr_id ");
				sbSQL.AppendLine("left join stfstatu on drname.dr_id = stfstatu.dr_id ");

				// Use the directory filter in MELLAVEX Web.Config to create join to address table
				string sSql = "select GlobalAddrTypes, FacilityAddrTypes, access_opt " +
					"from HTML_ED where cd = '" + ConfigurationSettings.AppSettings["html_code"].ToString().Trim() + "'";
				DataTable dt = oSqlSelect.SimpleSelect(sSql);

				string sGlobalAddrTypes = "";
				sGlobalAddrTypes = dt.Rows[0]["GlobalAddrTypes"].ToString().Trim();

				if (sGlobalAddrTypes == ",")
				{
					sGlobalAddrTypes = "";
				}

				string sFacilityAddrTypes = "";
				sFacilityAddrTypes = dt.Rows[0]["FacilityAddrTypes"].ToString().Trim();

				if (sFacilityAddrTypes == ",")
				{
					sFacilityAddrTypes = "";
				}

				string sPageOptions = "";

				if (sPageOptions.Trim().Length >= 23)
				{
					sPageOptions = dt.Rows[0]["access_opt"].ToString().Trim().Substring(22, 1);
				}

				// First, check that the option is on.
				// Then, if the Global filter is set up, use that filter
				string sAddressTypes = "";

				// If we have a Global filter setting, check that the option is on
				if (sGlobalAddrTypes != "" && sPageOptions == "Y")
				{
					// Same trimming and quoting of the global type list as in BuildWhere; the
					// result is added to the address1 join condition.
					sGlobalAddrTypes = sGlobalAddrTypes.Substring(0, sGlobalAddrTypes.Length - 1); // Remove the extra comma at the end

					sAddressTypes = "'" + sGlobalAddrTypes + "'";

					if (sGlobalAddrTypes.IndexOf(",") > 0)
					{
						sAddressTypes = sAddressTypes.Replace(",", "','");
					}
					addressJoinFilter = addressJoinFilter + " and address1.sch_type in (" + sAddressTypes + ")";
				}

				// If we have a Facility filter setting
				if (sFacilityAddrTypes != "")
				{
                    // For the facility list, commas become "','" without the outer quotes or
                    // trimming used elsewhere.
                    sAddressTypes = sFacilityAddrTypes.Replace(",", "','");
				}
                // An inner join, so only physicians with at least one address1 row qualify;
                // addressJoinFilter is added to its ON condition.
                sbSQL.AppendLine("join address1 on drname.dr_id = address1.dr_id " + addressJoinFilter);

				sbSQL.AppendLine("left join sf_doci on drname.dr_id = sf_doci.dr_id ");
				sbSQL.AppendLine("left join train on drname.dr_id = train.dr_id ");
				sbSQL.AppendLine("left join educate on drname.dr_id = educate.dr_id ");
				sbSQL.AppendLine("left join dr_expert on drname.dr_id = dr_expert.dr_id ");
				// The dr_lan join is added under the same version check BuildWhere uses for its
				// language clause.
				if (common.GetVersion() >= 4.1f)
				{
					sbSQL.AppendLine("left join dr_lan on drname.dr_id = dr_lan.dr_id ");
				}

				// Starts with referrable addresses plus "1=1", so every clause BuildWhere appends
				// can begin with " and".
				StringBuilder where = new StringBuilder(" where address1.referrable = 1 and 1=1 ");

				// When no counted filter was used, the prompt is shown and no query runs; the
				// msl_hits row has already been written.
				if (!BuildWhere(oSqlSelect, where, common))
				{
					lblError.Text = m_sAlert;
					return;
				}

				lblError.Text = "";

				// The html_ed directory filter is always applied last, after the user's criteria.
				AddFilter(oSqlSelect, where, "l_drFilter", common);

				sbSQL = sbSQL.Append(where.ToString());

				oTable = oSqlSelect.SimpleSelect(sbSQL.ToString());
			}
			catch (Exception ex)
			{
				common.logError("An Error Occurred: " + ex.Message + "<br /><br />" + ex.StackTrace);
			}

			if (oTable.Rows.Count > 0)
			{
				// The DataTable of links goes into session for SearchListing.aspx, and Redirect
				// ends this response.
				Session["searchresults"] = oTable;
				Response.Redirect("SearchListing.aspx");
			}
			else
			{
				string access_opt = common.GetPageSettings();
				StringBuilder sbJavascipt = new StringBuilder();
				sbJavascipt.AppendLine("window.onload = function(){");

				// Offers a retry without the last name only when lNameSearch has text,
				// AllInputsEmpty finds some filled input and option 20 is on. AllInputsEmpty also
				// walks lNameSearch itself.
				if (!string.IsNullOrEmpty(lNameSearch.Text) && !AllInputsEmpty(this.Form.Controls) && common.CheckOption(20, ref access_opt))
				{
					// There is last name criteria and non-last name criteria and
					// the option is on
					if (!common.GetLanguageSettings())
					{
						// The doubled backslashes become \r\n and \' inside the JavaScript string
						// literal, which gives a line break and an escaped apostrophe in the
						// confirm text.
						noresultsfound = "There were no physicians that matched your search criteria.\\r\\nDo you want to run the same search again without a physician\\'s last name?";
					}
					else
					{
						noresultsfound = "Los criterios de búsqueda que especificó no devolvieron ningún resultado.\\r\\n¿Quiere volver a buscar sin el nombre del médico?";
					}

					// If the user agrees, the script clears the last-name box and clicks submitBtn
					// to search again; if not, it posts the form back without a search.
					sbJavascipt.AppendLine("    var clearProviderAndResubmit = confirm('" + noresultsfound + "');");
					sbJavascipt.AppendLine("    if(clearProviderAndResubmit) {");
					sbJavascipt.AppendLine("        document.getElementById('lNameSearch').value = '';");
					sbJavascipt.AppendLine("        var button = document.getElementById('submitBtn');");
					sbJavascipt.AppendLine("        button.click();");
					sbJavascipt.AppendLine("    }");
					sbJavascipt.AppendLine("    else {");
					sbJavascipt.AppendLine("        var theForm = document.getElementById('Form1');");
					sbJavascipt.AppendLine("        theForm.submit();");
					sbJavascipt.AppendLine("    }");
				}
				else
				{
					if (!common.GetLanguageSettings())
					{
						someresultsfound = "There were no physicians that matched your search criteria.\\r\\nPlease modify the values provided and search again.";
					}
					else
					{
						someresultsfound = "Los criterios de búsqueda que especificó no devolvieron ningún resultado.\\r\\nPor favor intente proporcionando criterios diferentes e iniciar la búsqueda de nuevo.";
					}


					// Shows the alert and then posts the form back, which rebuilds the page with
					// the entered values.
					sbJavascipt.AppendLine("    alert('" + someresultsfound + "');");
					sbJavascipt.AppendLine("    var theForm = document.getElementById('Form1');");
					sbJavascipt.AppendLine("    theForm.submit();");
				}

				sbJavascipt.AppendLine("}");
				// The true argument wraps the script in script tags. The fixed key means it is
				// registered once per response.
				ClientScript.RegisterStartupScript(this.GetType(), "noprovidersfound", sbJavascipt.ToString(), true);
			}
		}

		protected void submitBtn_Click(object sender, EventArgs e)
		{
			// The fixed submit button and every custom button share SubmitPage.
			this.SubmitPage();
		}

		/// <summary>
		/// Returns true when no input holds data and stops at the first one that does. Only
		/// controls whose direct base type is WebControl or ListControl are checked, so TextBox,
		/// CheckBox, ListBox and DropDownList count, while HiddenField and CheckBoxList do not. A
		/// list counts as empty only when SelectedIndex is exactly 0, so a list with no items
		/// (index -1) counts as holding data.
		/// </summary>
		private bool AllInputsEmpty(ControlCollection controls)
		{
			bool hasData = true;
			foreach (Control control in controls)
			{
				if (control.HasControls())
				{
					// A container's result replaces hasData, and the walk goes on to the next
					// sibling only while everything inside it is still empty.
					hasData = AllInputsEmpty(control.Controls);
					if (hasData == false)
						break;
					continue;
				}

				if (control.GetType().BaseType == typeof(WebControl) || control.GetType().BaseType == typeof(ListControl))
				{
					switch (control.GetType().Name)
					{
						case "TextBox":
							hasData = string.IsNullOrEmpty(((TextBox)control).Text);
							break;
						case "CheckBox":
							hasData = !((CheckBox)control).Checked;
							break;
						case "ListBox":
						case "DropDownList":
							hasData = ((ListControl)control).SelectedIndex == 0;
							break;
						default:
							break;
					}
				}


				// If data found on this control, we no longer need to continue
				if (hasData == false)
					break;
			}
			return hasData;
		}

		protected void CustomSearchSubmit_Click(object sender, EventArgs e)
		{
			// Handler for the default custom submit button and for the buttons the custom builders
			// create.
			this.SubmitPage();
		}
	}
}
