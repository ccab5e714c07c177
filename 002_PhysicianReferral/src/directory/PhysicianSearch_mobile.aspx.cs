/*
 * Renders a bilingual physician search form for the site configured by the html_code_mobile
 * setting, and turns a submitted form into a doctor query. On every request Page_Init loads
 * captions, checks the brand, reads an optional filter table name and reveals the standard search
 * rows that the page options enable. When html_ed asks for it, Page_Init then builds a custom
 * layout from html_CustomSearch rows. On submit, SubmitPage assembles the joins, BuildWhere turns
 * standard or custom inputs into SQL conditions and logs the search to msl_hits, and AddFilter
 * adds a doctor-link restriction. The matching links then go to the listing page through Session.
 * Page fields such as labelTexts, m_sAlert, filtTabName and addressJoinFilter carry state between
 * these steps, so the call order in Page_Init matters.
 */
using System;
using System.Web.UI.WebControls;
using System.Collections.Specialized;
using System.Data;
using System.Text;
using System.Configuration;
using TelvaVan;

namespace directory
{
	/// <summary>
	/// Code-behind for the search page. Everything that must survive a postback, including the
	/// dynamically built custom-layout controls, is created again in Page_Init on every request.
	/// </summary>
	public class PhysicianSearch_mobile : System.Web.UI.Page
	{
        /// <summary>
        /// ASP.NET binds these fields to the markup elements with the same IDs. The HtmlTableRow
        /// fields ending in SearchCell, plus gender and zipSearch, are the rows ShowSearches
        /// reveals. The inputs inside them are what BuildWhere reads when no custom-layout
        /// counterpart exists.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlForm Form1;
        protected System.Web.UI.WebControls.Label lblError;
        protected System.Web.UI.WebControls.Panel CustomSearchLayout;
        protected System.Web.UI.WebControls.PlaceHolder CustomSearchPlaceholder;
        protected System.Web.UI.WebControls.Button CustomSearchSubmit;
        protected System.Web.UI.WebControls.Label BottomLabel;
        protected System.Web.UI.HtmlControls.HtmlTable searchTable;
        protected System.Web.UI.HtmlControls.HtmlTableRow specSearchCell;
        protected System.Web.UI.WebControls.Label SpecialtyLabel;
        protected System.Web.UI.WebControls.DropDownList specSearch;
        protected System.Web.UI.HtmlControls.HtmlTableRow facudfSearchCell;
        protected System.Web.UI.HtmlControls.HtmlTableCell facudfSearchCellLbl;
        protected System.Web.UI.WebControls.Label FacUdfLabel;
        protected System.Web.UI.WebControls.DropDownList facudfSearch;
        protected System.Web.UI.HtmlControls.HtmlTableRow interestSearchCell;
        protected System.Web.UI.WebControls.Label InterestLabel;
        protected System.Web.UI.WebControls.DropDownList interestSearch;
        protected System.Web.UI.HtmlControls.HtmlTableRow locSearchCell;
        protected System.Web.UI.WebControls.Label LocationLabel;
        protected System.Web.UI.WebControls.DropDownList locSearch;
        protected System.Web.UI.HtmlControls.HtmlTableRow medGroupSearchCell;
        protected System.Web.UI.WebControls.Label MedicalGroupLabel;
        protected System.Web.UI.WebControls.DropDownList medGroupSearch;
        protected System.Web.UI.HtmlControls.HtmlTableRow insuranceSearchCell;
        protected System.Web.UI.WebControls.Label InsuranceLabel;
        protected System.Web.UI.WebControls.DropDownList insuranceSearch;
        protected System.Web.UI.HtmlControls.HtmlTableRow affiliationSearchCell;
        protected System.Web.UI.WebControls.Label AffiliationLabel;
        protected System.Web.UI.WebControls.DropDownList Affiliation;
        protected System.Web.UI.HtmlControls.HtmlTableRow educationSearchCell;
        protected System.Web.UI.WebControls.Label EducationLabel;
        protected System.Web.UI.WebControls.DropDownList educationSearch;
        protected System.Web.UI.HtmlControls.HtmlTableRow languageSearchCell;
        protected System.Web.UI.WebControls.Label LanguageLabel;
        protected System.Web.UI.WebControls.DropDownList languageList;
        protected System.Web.UI.HtmlControls.HtmlTableRow ethnicSearchCell;
        protected System.Web.UI.WebControls.Label EthnicLabel;
        protected System.Web.UI.WebControls.DropDownList ethnicList;
        protected System.Web.UI.HtmlControls.HtmlTableRow nameSearchCell;
        protected System.Web.UI.WebControls.Label FirstNameLabel;
        protected System.Web.UI.WebControls.TextBox fNameSearch;
        protected System.Web.UI.WebControls.Label LastNameLabel;
        protected System.Web.UI.WebControls.TextBox lNameSearch;
        protected System.Web.UI.HtmlControls.HtmlTableRow weekendsSearchCell;
        protected System.Web.UI.WebControls.CheckBox weekendSearch;
        protected System.Web.UI.WebControls.Label WeekendLabel;
        protected System.Web.UI.HtmlControls.HtmlTableRow weekdaysSearchCell;
        protected System.Web.UI.WebControls.CheckBox weekdaySearch;
        protected System.Web.UI.WebControls.Label WeekdayLabel;
        protected System.Web.UI.HtmlControls.HtmlTableRow eveningsSearchCell;
        protected System.Web.UI.WebControls.CheckBox eveningSearch;
        protected System.Web.UI.WebControls.Label EveningsLabel;
        protected System.Web.UI.HtmlControls.HtmlTableRow gender;
        protected System.Web.UI.WebControls.Label GenderLabel;
        protected System.Web.UI.WebControls.ListBox genderList;
        protected System.Web.UI.HtmlControls.HtmlTableRow ageRangeSearchCell;
        protected System.Web.UI.WebControls.Label AgeRangeLabel;
        protected System.Web.UI.WebControls.TextBox fromRange;
        protected System.Web.UI.WebControls.TextBox toRange;
        protected System.Web.UI.HtmlControls.HtmlTableRow zipSearch;
        protected System.Web.UI.WebControls.Label ZipLabel;
        protected System.Web.UI.WebControls.TextBox zipText;
        protected System.Web.UI.WebControls.Label RadiusLabel;
        protected System.Web.UI.WebControls.TextBox radiusText;
        protected System.Web.UI.WebControls.Label MilesLabel;
        protected System.Web.UI.WebControls.Button submitBtn;

	    /// <summary>
	    /// Runs before view state and post data are applied, which is why the custom-layout
	    /// controls are created here. ASP.NET can restore posted values only into controls that
	    /// already exist by then, and dynamic buttons need their click handlers attached again
	    /// before events are raised.
	    /// </summary>
	    protected void Page_Init(object sender, EventArgs e)
	    {
            // Cleared on every request; SubmitPage later sets it to m_sAlert when BuildWhere
            // reports that no criterion counts as narrowing the search.
            lblError.Text = "";
            // The IncFunctions instance is built from the current Request and passed to every
            // helper called from here, so they all see the same settings.
            IncFunctions common = new IncFunctions(Request);

            // Must run before ShowSearches and the custom layout, which read labelTexts by key; it
            // also sets alternateLanguage.
            this.InitializeLableTexts(common);

            SqlSelect oSqlSelect = new SqlSelect();

            // The SqlSelect is handed to CreateSQLObject before any query. Every later query made
            // from Page_Init goes through this one object.
            common.CreateSQLObject(ref oSqlSelect);

            // When the brand check fails, an error is written and Response.End stops the request,
            // so no search controls are built.
            if (!common.CheckSystemBrand())
            {
                Response.Write("ERROR: The license is not branded for Physician Referral Portal.");
                Response.End();
                return;
            }

            // The options string returned here is passed to every CheckOption call in
            // ShowSearches, which decides which standard rows appear.
            String access_opt = common.GetPageSettings();

            // Must precede ShowSearches and BuildCustomSearchLayout because it sets filtTabName,
            // which narrows the specialty and interest lists they fill.
            this.SetupFilterTable(oSqlSelect, common);

            // Runs even when a custom layout follows, so on the first request the standard
            // dropdowns are filled even though their table is hidden afterwards.
            ShowSearches(ref oSqlSelect, access_opt, ref common);

            // The custom layout is built last so that its m_sAlert text replaces the one
            // ShowSearches produced.
            if (this.UseCustomSearchLayout(ref oSqlSelect))
            {
                this.BuildCustomSearchLayout(ref oSqlSelect, ref common);
            }
	    }

        /// <summary>
        /// Nothing happens at load time; controls are created in Page_Init and searches run from
        /// the button click handlers.
        /// </summary>
        protected void Page_Load(object sender, System.EventArgs e)
	    {
        }

	    /// <summary>
	    /// Holds the facility's udf1 caption when option 19 is on and that caption is non-empty;
	    /// otherwise it stays empty.
	    /// </summary>
	    protected string facUdfTxt = "";

        /// <summary>
        /// Fills labelTexts with English or Spanish captions, depending on GetLanguageSettings, and
        /// records the choice in alternateLanguage as "0" or "1". StringDictionary.Add throws on a
        /// duplicate key, so this may run only once per page instance, which is how Page_Init calls
        /// it.
        /// </summary>
        protected void InitializeLableTexts(IncFunctions common)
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
                this.alternateLanguage = "0";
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
                this.alternateLanguage = "1";
            }
        }

	    /// <summary>
	    /// Message shown in lblError when a search has no criterion that counts as valid. It is
	    /// built from a prefix plus the captions of the narrowing fields, then finished with a
	    /// period and an inserted "or".
	    /// </summary>
	    private string m_sAlert = "";
	    /// <summary>
	    /// "0" means English and "1" means Spanish; the custom builders compare against "0" to
	    /// choose captions and list columns.
	    /// </summary>
	    protected string alternateLanguage = "0";
	    /// <summary>
	    /// Captions shared by ShowSearches and the custom builders, looked up by key;
	    /// StringDictionary keys are not case-sensitive.
	    /// </summary>
	    protected StringDictionary labelTexts = new StringDictionary();
	    /// <summary>
	    /// Extra SQL appended to the address1 join text in SubmitPage. It starts empty on each
	    /// request because ASP.NET creates a new page object for every request.
	    /// </summary>
	    protected string addressJoinFilter = "";

        /// <summary>
        /// Name of the table whose link column limits the specialty and interest lists; an empty
        /// value means no limit is applied.
        /// </summary>
        private string filtTabName = "";
        /// <summary>
        /// Looks up the html_ed row for the configured code. When both its drfilter link and its
        /// syslogin are positive, it calls RSFilt.Execute and then reads the matching table name
        /// from rs_real into filtTabName. If either lookup finds no row, filtTabName keeps its
        /// empty value.
        /// </summary>
        private void SetupFilterTable(SqlSelect oSqlSelect, IncFunctions common)
        {
            string code = System.Configuration.ConfigurationManager.AppSettings["html_code_mobile"].ToString().Trim();

            string sql;

            // isnull turns a NULL link or login into 0, so Int32.Parse below always gets a number
            // and the > 0 test treats a missing value as disabled.
            sql = "SELECT isnull(l_drfilter,0) AS filtLink, isnull(l_syslogin,0) AS l_syslogin FROM html_ed WHERE cd = '" + code + "'";

            System.Data.DataTable rsTable2 = oSqlSelect.SimpleSelect(sql);

            if (rsTable2.Rows.Count > 0)
            {
                int filtLnk = System.Int32.Parse(rsTable2.Rows[0]["filtLink"].ToString());
                int syslogin = System.Int32.Parse(rsTable2.Rows[0]["l_syslogin"].ToString());
                if (filtLnk > 0 && syslogin > 0)
                {
                    RennoZa.RSFilt oRSFilt = new RennoZa.RSFilt();
                    // Called before the rs_real lookup, with the login folded into the database
                    // argument; for example, login 12 gives the database string followed by
                    // ":FAC_CD=L_SYSLOGIN=12".
                    oRSFilt.Execute(common.GetServerString(), common.GetDatabaseString() + ":FAC_CD=L_SYSLOGIN=" + syslogin, filtLnk, 4);

                    sql = "SELECT table_name FROM rs_real WHERE link = " + filtLnk;

                    System.Data.DataTable rsFiltLst = oSqlSelect.SimpleSelect(sql);

                    if (rsFiltLst.Rows.Count > 0)
                    {
                        // Trimmed because the name is later concatenated into subqueries of the
                        // form "SELECT link FROM " plus the name.
                        this.filtTabName = rsFiltLst.Rows[0]["table_name"].ToString().Trim();
                    }
                }
            }
        }
        
        /// <summary>
        /// Reveals each standard search row whose option number CheckOption accepts and fills its
        /// dropdown on the first request only. It also builds m_sAlert from the captions of the
        /// fields that count toward a valid search. Dropdowns are not refilled on postbacks because
        /// view state restores their items and selection.
        /// </summary>
        private void ShowSearches(ref SqlSelect oSqlSelect, string access_opt, ref IncFunctions common)
        {
            // The English prefix is 77 characters long and the Spanish one 69. The comma checks at
            // the end start searching at those offsets, so the comma inside each prefix is
            // skipped.
            if (!common.GetLanguageSettings())
            {
                this.m_sAlert = "To further help narrow your search, please enter additional criteria such as ";
            }
            else
            {
                this.m_sAlert = "Para afinar su búsqueda, favor de agregar criterios adicionales como ";
            }

            // medical group
            if (common.CheckOption(0, ref access_opt))
            {
                // Only fields that BuildWhere treats as narrowing the search are named in the
                // alert; zip, gender, age range, office hours and affiliation are shown without
                // being named.
                this.m_sAlert += this.labelTexts["medgrp"] + ", ";

                // Removing before adding leaves a single DISPLAY entry set to block, whatever the
                // markup started with.
                this.medGroupSearchCell.Style.Remove("DISPLAY");
                this.medGroupSearchCell.Style.Add("DISPLAY", "block");

                // Skipped on postbacks, where view state already brings back the items and the
                // user's selection.
                if (!IsPostBack)
                {
                    common.CreateDataDropDown("sf_medg", "sf_medg.link", "name", ref this.medGroupSearch, " inet_acces = 1 and inactive = 0 ");
                    // The placeholder goes to index 0 with an empty value, and BuildWhere treats a
                    // SelectedIndex of 0 or less as no choice.
                    this.medGroupSearch.Items.Insert(0, new ListItem("-- " + this.labelTexts["medgrp"] + " --", ""));
                }
            }

            //zip code
            if (common.CheckOption(1, ref access_opt))
            {
                this.zipSearch.Style.Remove("DISPLAY");
                this.zipSearch.Style.Add("DISPLAY", "block");
            }

            // education
            if (common.CheckOption(2, ref access_opt))
            {
                this.m_sAlert += this.labelTexts["education"] + ", ";

                this.educationSearchCell.Style.Remove("DISPLAY");
                this.educationSearchCell.Style.Add("DISPLAY", "block");

                if (!IsPostBack)
                {
                    common.CreateDataDropDown("school", "cd", "txt", ref this.educationSearch, " inet_acces = 1 and inactive = 0 ");
                    this.educationSearch.Items.Insert(0, new ListItem("-- " + this.labelTexts["education"] + " --", ""));
                }
            }

            // gender
            if (common.CheckOption(3, ref access_opt))
            {
                this.gender.Style.Remove("DISPLAY");
                this.gender.Style.Add("DISPLAY", "block");

                // Only the captions are replaced; the item values from the markup stay as they
                // are, and the list must hold at least three items. These texts are set on every
                // request because they are not loaded from data.
                this.genderList.Items[0].Text = this.labelTexts["nopreference"];
                this.genderList.Items[1].Text = this.labelTexts["male"];
                this.genderList.Items[2].Text = this.labelTexts["female"];
            }

            // Age Range
            if (common.CheckOption(4, ref access_opt))
            {
                this.ageRangeSearchCell.Style.Remove("DISPLAY");
                this.ageRangeSearchCell.Style.Add("DISPLAY", "block");
            }

            // Name
            if (common.CheckOption(5, ref access_opt))
            {
                // The name field uses a fixed word instead of a labelTexts entry, so the alert
                // names it as "Name" or "Nombre".
                if (!common.GetLanguageSettings())
                {
                    this.m_sAlert += "Name, ";
                }
                else
                {
                    this.m_sAlert += "Nombre, ";
                }
                this.nameSearchCell.Style.Remove("DISPLAY");
                this.nameSearchCell.Style.Add("DISPLAY", "block");
            }

            // location
            if (common.CheckOption(6, ref access_opt))
            {
                this.m_sAlert += this.labelTexts["location"] + ", ";

                this.locSearchCell.Style.Remove("DISPLAY");
                this.locSearchCell.Style.Add("DISPLAY", "block");

                if (!IsPostBack)
                {
                    common.CreateDataDropDown("loc_tab", "cd", "txt", ref this.locSearch, " inet_acces = 1 and inactive = 0 ");
                    this.locSearch.Items.Insert(0, new ListItem("-- " + this.labelTexts["location"] + " --", ""));
                }
            }

            // weekend office hours
            if (common.CheckOption(7, ref access_opt))
            {
                this.weekendsSearchCell.Style.Remove("DISPLAY");
                this.weekendsSearchCell.Style.Add("DISPLAY", "block");
            }

            // weekdays office hours
            if (common.CheckOption(8, ref access_opt))
            {
                this.weekdaysSearchCell.Style.Remove("DISPLAY");
                this.weekdaysSearchCell.Style.Add("DISPLAY", "block");
            }

            // evening office hours
            if (common.CheckOption(9, ref access_opt))
            {
                this.eveningsSearchCell.Style.Remove("DISPLAY");
                this.eveningsSearchCell.Style.Add("DISPLAY", "block");
            }

            // ethnic
            if (common.CheckOption(10, ref access_opt))
            {
                this.m_sAlert += this.labelTexts["ethnicity"] + ", ";

                this.ethnicSearchCell.Style.Remove("DISPLAY");
                this.ethnicSearchCell.Style.Add("DISPLAY", "block");

                if (!IsPostBack)
                {
                    common.CreateDataDropDown("eth_tab", "cd", "txt", ref this.ethnicList, " inet_acces = 1 and inactive = 0 ");
                    this.ethnicList.Items.Insert(0, new ListItem("-- " + this.labelTexts["ethnicity"] + " --", ""));
                }
            }

            // area of interest
            if (common.CheckOption(11, ref access_opt))
            {
                this.m_sAlert += this.labelTexts["interests"] + ", ";

                this.interestSearchCell.Style.Remove("DISPLAY");
                this.interestSearchCell.Style.Add("DISPLAY", "block");

                if (!IsPostBack)
                {
                    String sWhere = " inet_acces = 1 AND inactive = 0 ";

                    // When SetupFilterTable found a filter table, the list is limited to areas of
                    // interest held by a doctor whose drname.link appears in that table. The
                    // nested IN chain runs from exp_tab.cd to dr_expert, then to drname, then to
                    // the filter table.
                    if (this.filtTabName.Trim().Length > 0)
                    {
                        sWhere += @"AND exp_tab.cd IN (
    SELECT dr_expert.expertise FROM dr_expert WHERE dr_expert.dr_id IN (
       SELECT drname.dr_id FROM drname WHERE drname.link IN (
          SELECT link FROM " + this.filtTabName + @"))) ";
                    }

                    // The display column follows the language (txt in English, descript_alt_lang
                    // in Spanish), while the value column is cd either way.
                    if (!common.GetLanguageSettings())
                    {
                        common.CreateDataDropDown("exp_tab", "cd", "txt", ref this.interestSearch, sWhere);
                    }
                    else
                    {
                        common.CreateDataDropDown("exp_tab", "cd", "descript_alt_lang", ref this.interestSearch, sWhere);
                    }
                    this.interestSearch.Items.Insert(0, new ListItem("-- " + this.labelTexts["interests"] + " --", ""));
                }
            }

            // languages
            if (common.CheckOption(12, ref access_opt))
            {
                this.m_sAlert += this.labelTexts["language"] + ", ";

                this.languageSearchCell.Style.Remove("DISPLAY");
                this.languageSearchCell.Style.Add("DISPLAY", "block");

                if (!IsPostBack)
                {
                    if (!common.GetLanguageSettings())
                    {
                        common.CreateDataDropDown("lan_tab", "cd", "txt", ref this.languageList, " inet_acces = 1 and inactive = 0 ");
                    }
                    else
                    {
                        common.CreateDataDropDown("lan_tab", "cd", "descript_alt_lang", ref this.languageList, " inet_acces = 1 and inactive = 0 ");
                    }
                    this.languageList.Items.Insert(0, new ListItem("-- " + this.labelTexts["language"] + " -- ", ""));
                }
            }

            // affiliations
            if (common.CheckOption(13, ref access_opt))
            {
                this.affiliationSearchCell.Style.Remove("DISPLAY");
                this.affiliationSearchCell.Style.Add("DISPLAY", "block");

                if (!IsPostBack)
                {
                    common.CreateDataDropDown("hospital", "cd", "txt", ref this.Affiliation, " inet_acces = 1 and inactive = 0 ");
                    this.Affiliation.Items.Insert(0, new ListItem("-- " + this.labelTexts["affiliation"] + " --", ""));
                }
            }

            // insurance
            if (common.CheckOption(14, ref access_opt))
            {
                this.m_sAlert += this.labelTexts["insurance"] + ", ";

                this.insuranceSearchCell.Style.Remove("DISPLAY");
                this.insuranceSearchCell.Style.Add("DISPLAY", "block");

                if (!IsPostBack)
                {
                    common.CreateDataDropDown("sf_ins", "link", "name", ref this.insuranceSearch, " inet_acces = 1 and inactive = 0 ");
                    this.insuranceSearch.Items.Insert(0, new ListItem("-- " + this.labelTexts["insurance"] + " --", ""));
                }
            }

            // specialty
            if (common.CheckOption(15, ref access_opt))
            {
                this.m_sAlert += this.labelTexts["specialty"] + ", ";

                this.specSearchCell.Style.Remove("DISPLAY");
                this.specSearchCell.Style.Add("DISPLAY", "block");

                if (!IsPostBack)
                {
                    String sWhere = " inet_acces = 1 AND inactive = 0 ";

                    if (this.filtTabName.Trim().Length > 0)
                    {
                        sWhere += @"AND spec_tab.cd IN (
    SELECT dr_spec.specialty FROM dr_spec WHERE dr_spec.dr_id IN (
       SELECT drname.dr_id FROM drname WHERE drname.link IN (
          SELECT link FROM " + this.filtTabName + @"))) ";
                    }

                    if (!common.GetLanguageSettings())
                    {
                        // The display expression shows inettxt unless it is an empty string. For
                        // example, txt 'Cardio' with inettxt '' shows 'Cardio', while a non-empty
                        // inettxt is shown instead.
                        common.CreateDataDropDown("spec_tab", "cd", "(case when inettxt = '' then txt else inettxt end)", ref this.specSearch, sWhere);
                    }
                    else
                    {
                        common.CreateDataDropDown("spec_tab", "cd", "DESCRIPT_ALT_LANG", ref this.specSearch, sWhere);
                    }
                    this.specSearch.Items.Insert(0, new ListItem("-- " + this.labelTexts["specialty"].ToString() + " --", ""));
                }
            }

            // Option 19 shows the facility UDF filter only when the facility row has a non-empty
            // udf1 caption; that caption also becomes the dropdown's placeholder text.
            if (common.CheckOption(19, ref access_opt) )
            {
                System.Data.DataTable rsFacility = oSqlSelect.SimpleSelect("Select udf1 from facility where fac_cd = '" + common.GetFacilitySettings() + "'");
                if (rsFacility.Rows.Count > 0 && rsFacility.Rows[0]["udf1"].ToString().Trim() != "")
                {
                    this.facudfSearchCell.Style.Remove("DISPLAY");
                    this.facudfSearchCell.Style.Add("DISPLAY", "block");

                    if (!IsPostBack)
                    {
                        // Only UDF values belonging to the current facility code are listed.
                        common.CreateDataDropDown("FAC_UDFS1", "cd", "txt", ref this.facudfSearch, " fac_cd = '" + common.GetFacilitySettings() + "'");
                        this.facudfSearch.Items.Insert(0, new ListItem("-- " + rsFacility.Rows[0]["udf1"].ToString().Trim() + " --", ""));
                    }

                    // Set on every request, postback or not, whenever the row is shown.
                    this.facUdfTxt = rsFacility.Rows[0]["udf1"].ToString().Trim();
                }
            }

            // Takes its caption from labelTexts, so the button matches the page language.
            this.submitBtn.Text = this.labelTexts["search"];

            // Remove the last comma from the m_sAlert message
            if (this.m_sAlert.Trim().EndsWith(","))
            {
                // Turns the trailing ", " into a period; for example, "...such as Medical Group,
                // Location, " becomes "...such as Medical Group, Location.".
                this.m_sAlert = this.m_sAlert.Trim().Remove(this.m_sAlert.Trim().Length - 1, 1) + ".";
            }

            // Add the last 'or' to the alert message
            if (!common.GetLanguageSettings())
            {
                // Starting the search at index 77 skips the comma in the prefix, so " or" is added
                // only when at least two captions remain. For "...such as Location, Education,
                // Specialty." the last comma is found, and the text becomes "Location, Education,
                // or Specialty.".
                if (this.m_sAlert.IndexOf(',', 77) > -1)
                {
                    this.m_sAlert = this.m_sAlert.Insert(this.m_sAlert.LastIndexOf(',') + 1, " or");
                }
            }
            else
            {
                // The same step for the Spanish prefix, which is 69 characters long.
                if (this.m_sAlert.IndexOf(',', 69) > -1)
                {
                    this.m_sAlert = this.m_sAlert.Insert(this.m_sAlert.LastIndexOf(',') + 1, " or");
                }
            }
        }
        
        /// <summary>
        /// Appends one SQL condition to where for each chosen criterion, logs the same choices as
        /// one msl_hits row, and returns whether any criterion that narrows the search was given.
        /// For each field it looks up a custom-layout control by ID. For dropdowns and names a
        /// choice in the standard control wins, while for age and zip the custom control wins
        /// whenever it exists. It also writes searchZIP and newWhere into Session.
        /// </summary>
        private bool BuildWhere(SqlSelect oSqlSelect, StringBuilder where, IncFunctions common)
        {
            #region Logging Query
            //This Segment of code checks if the column facudf1 exists in the msl_hits table
            //This table was not always apart of the Mellavex configuration so this will prevent
            // a query failure for those systems
            string existSql = "SELECT 1 " +
                "FROM  INFORMATION_SCHEMA.COLUMNS WHERE [TABLE_NAME] = 'MSL_HITS' " +
                "AND [COLUMN_NAME] = 'facudf1'";

            // Only the row count is used: a row means the facudf1 column exists, and the insert
            // below then includes that column.
            System.Data.DataTable existsTable = oSqlSelect.SimpleSelect(existSql);

            bool exists = existsTable.Rows.Count > 0;
            #endregion
            // Columns and values must stay aligned. Each criterion below appends exactly one value
            // (two for zip, three for office hours), which gives 20 values in all, or 21 when
            // facudf1 exists.
            StringBuilder query = new StringBuilder();
            query.AppendLine("insert into msl_hits(dte,time,page,fac_cd,specialty,");
            query.Append(exists ? "facudf1," : "");
            query.AppendLine("location,medgroup,insurance,educate,language,ethnic,gender, ");
            query.AppendLine("age1,age2,zip,zipradius,wends,weves,wdays,interest)");
            // Date and time are stored as text through CONVERT styles 101 (mm/dd/yyyy) and 108
            // (hh:mi:ss); the facility code completes the fixed part.
            query.AppendLine("values(CONVERT(varchar(10),GETDATE(),101), CONVERT(varchar(8),GETDATE(),108),'PhysicianSearch','" + common.GetFacilitySettings() + "', ");

            // Set only by specialty, configured global address types, location, medical group,
            // insurance, education, language, ethnicity, first or last name, and interest.
            // Facility UDF, affiliation, gender, age, zip and office hours on their own leave it
            // false.
            bool isValidSearch = false;

            // Both Session values are cleared first, so values from an earlier search are not
            // carried over into this one.
            Session["searchZIP"] = "";

            Session["newWhere"] = "";

            // FindControlRecursive returns null when no custom layout was built or the field is
            // missing from it, which sends the block below to the standard control.
            DropDownList ddlCustomSpecSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustspecSearch") as DropDownList);

            // This pattern repeats for most fields. With no standard choice and no custom control,
            // an empty value is logged. Otherwise a standard choice (index above 0) wins, and
            // failing that the custom dropdown's value is used. An empty result, such as a
            // selected custom placeholder, logs '' and adds no condition.
            if (this.specSearch.SelectedIndex <= 0 && ddlCustomSpecSearch == null)
            {
                query.Append("'',");
            }
            else
            {
                String specVal = "";

                if (this.specSearch.SelectedIndex > 0)
                {
                    specVal = common.Cleanse(this.specSearch.SelectedValue);
                }
                else if (ddlCustomSpecSearch == null)
                {
                    specVal = "";
                }
                else
                {
                    specVal = common.Cleanse(ddlCustomSpecSearch.SelectedValue);
                }
                if (specVal != "")
                {
                    where.AppendLine(" and dr_spec.specialty = '" + specVal + "' and dr_spec.Refer = 1 ");
                    // The logged copy is the same cleansed value, quoted and followed by a comma
                    // for the next column.
                    query.Append("'" + specVal + "',");
                    isValidSearch = true;
                }
                else
                {
                    query.Append("'',");
                }
            }

            // Holder strungs to store the different merged filter options in
            string filterAddrTypes = "";
            string facilityAddrTypes = "";
            string andOrr = "";
            string finalFacStrAddrTypes = "";

            // Declare the sql send and string builder
            string sqlQuery = "select GlobalAddrTypes, FacilityAddrTypes, access_opt from HTML_ED where cd = '" + System.Configuration.ConfigurationSettings.AppSettings["html_code_mobile"].ToString().Trim() + "'";
            // The html_ed row for the configured code is read again for its address type lists and
            // access_opt flags; Rows[0] requires that row to exist.
            System.Data.DataTable addrTypeFilters = oSqlSelect.SimpleSelect(sqlQuery);

            // Get the filterAddress types string
            // set to empty if undefined
            filterAddrTypes = addrTypeFilters.Rows[0]["GlobalAddrTypes"].ToString().Trim();
            // A value of just "," counts as an empty list.
            if (filterAddrTypes == ",")
                filterAddrTypes = "";

            // Get the facilityAddress types string
            // set to empty if undefined
            facilityAddrTypes = addrTypeFilters.Rows[0]["FacilityAddrTypes"].ToString().Trim();
            if (facilityAddrTypes == ",")
                facilityAddrTypes = "";

            // Get the bool for OrGlobal
            // set to nothing by default
            // will check later to see if filter use on
            string OrLoc = "";

            // OrLoc is the 23rd character of access_opt when the string is long enough; otherwise
            // it stays empty.
            if (addrTypeFilters.Rows[0]["access_opt"].ToString().Trim().Length >= 23)
            {
                OrLoc = addrTypeFilters.Rows[0]["access_opt"].ToString().Trim().Substring(22, 1);
            }

            // Final fill strings
            string filterAddrsFilter = "";
            string facilityAddrsFilter = "";

            //cycles through filter address types and or global per bit settings
            String filterOrGlobal = "";
            // Global types apply only when the 22nd character of access_opt is "Y". Example:
            // "A,B," loses its trailing comma, is wrapped as "'A,B'" and becomes "'A','B'", which
            // gives address1.sch_type in ('A','B').
            if (filterAddrTypes != "" && addrTypeFilters.Rows[0]["access_opt"].ToString().Trim().Substring(21, 1) == "Y")
            {
                filterAddrTypes = filterAddrTypes.Substring(0, filterAddrTypes.Length - 1);
                filterOrGlobal = "'" + filterAddrTypes + "'";
                // A single type such as "A" contains no comma, so it stays "'A'".
                if (filterAddrTypes.IndexOf(",") > 0)
                {
                    filterOrGlobal = filterOrGlobal.Replace(",", "','");
                }

                filterAddrsFilter = "  address1.sch_type in (" + filterOrGlobal + ")";

                // The same list is kept in addressJoinFilter. A configured global list is a fixed
                // restriction, so on its own it makes the search valid.
                this.addressJoinFilter = " and address1.sch_type in (" + filterOrGlobal + ")";

                isValidSearch = true;
            }

            //cycles through facility address types and or global per bit settings
            if (facilityAddrTypes != "" && addrTypeFilters.Rows[0]["access_opt"].ToString().Trim().Substring(21, 1) == "Y")
            {
                // Facility types use the same 22nd-character flag and the same quoting; for
                // example, "X,Y," becomes "'X','Y'".
                facilityAddrTypes = facilityAddrTypes.Substring(0, facilityAddrTypes.Length - 1);
                filterOrGlobal = "'" + facilityAddrTypes + "'";
                if (facilityAddrTypes.IndexOf(",") > 0)
                {
                    filterOrGlobal = filterOrGlobal.Replace(",", "','");
                }

                // An address passes when at least one addrfactyp row for that address1.link
                // carries one of the listed codes.
                facilityAddrsFilter = " (select count(*) from addrfactyp where l_address1 = address1.link and cd in (" + filterOrGlobal + ")) > 0 ";
            }

            this.addressJoinFilter = " and address1.sch_type in (" + filterOrGlobal + ") ";

            // Check to see which filters have address types
            // then add "OR" if both exist
            if (filterAddrsFilter != "" && facilityAddrsFilter != "")
            {
                // With both lists, an address may match either one. The pair is wrapped in
                // parentheses below, so the OR stays inside the surrounding AND chain.
                finalFacStrAddrTypes = filterAddrsFilter + " OR " + facilityAddrsFilter;
            }
            else if (filterAddrsFilter != "")
            {
                finalFacStrAddrTypes = filterAddrsFilter;
            }
            else if (facilityAddrsFilter != "")
            {
                finalFacStrAddrTypes = facilityAddrsFilter;
            }

            if (finalFacStrAddrTypes != "")
            {
                where.AppendLine(" and (" + finalFacStrAddrTypes + ")");
                // The combined address filter is stored in Session without its leading " and (";
                // the zip block later clears it again when no zip was entered.
                Session["newWhere"] = finalFacStrAddrTypes;
            }

            // The same local is reused for every custom control lookup below, each time with a
            // different ID.
            ddlCustomSpecSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustfacudfSearch") as DropDownList);

            if (this.facudfSearch.SelectedIndex <= 0 && ddlCustomSpecSearch == null)
            {
                // A facility UDF value is logged only when the facudf1 column exists, which keeps
                // the insert's value count equal to its column count.
                query.Append(exists ? "''," : "");
            }
            else
            {
                String specVal = "";

                if (this.facudfSearch.SelectedIndex > 0)
                {
                    specVal = common.Cleanse(this.facudfSearch.SelectedValue);
                }
                else if (ddlCustomSpecSearch == null)
                {
                    specVal = "";
                }
                else
                {
                    specVal = common.Cleanse(ddlCustomSpecSearch.SelectedValue);
                }
                if (specVal != "")
                {
                    where.AppendLine(" and stfstatu.udf1 = '" + specVal + "' ");
                    // The condition on stfstatu.udf1 relies on the left join to stfstatu that
                    // SubmitPage adds.
                    query.Append(exists ? "'" + specVal + "'," : "");
                }
                else
                {
                    query.Append(exists ? "''," : "");
                }
            }

            ddlCustomSpecSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustlocList") as DropDownList);

            // Filter out searches of physician's office location.
            if (this.locSearch.SelectedIndex <= 0 && ddlCustomSpecSearch == null)
            {
                query.Append("'',");
            }
            else
            {
                String specVal = "";

                if (this.locSearch.SelectedIndex > 0)
                {
                    specVal = common.Cleanse(this.locSearch.SelectedValue);
                }
                else if(ddlCustomSpecSearch == null)
                {
                    specVal = "";
                }
                else
                {
                    specVal = common.Cleanse(ddlCustomSpecSearch.SelectedValue);
                }
                // The chosen code is compared with address1.loc_code; address1 is the inner-joined
                // address table in SubmitPage.
                if (specVal != "")
                {
                    where.AppendLine(" and address1.loc_code = '" + specVal + "' ");
                    query.Append("'" + specVal + "',");
                    isValidSearch = true;
                }
                else
                {
                    query.Append("'',");
                }
            }

            ddlCustomSpecSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustmedGroupSearch") as DropDownList);

            // Medical Group
            if (this.medGroupSearch.SelectedIndex <= 0 && ddlCustomSpecSearch == null)
            {
                query.Append("'',");
            }
            else
            {
                String specVal = "";

                if (this.medGroupSearch.SelectedIndex > 0)
                {
                    specVal = common.Cleanse(this.medGroupSearch.SelectedValue);
                }
                else if (ddlCustomSpecSearch == null)
                {
                    specVal = "";
                }
                else
                {
                    specVal = common.Cleanse(ddlCustomSpecSearch.SelectedValue);
                }
                if (specVal != "")
                {
                    where.AppendLine(" and sf_doci.l_sf_medg = '" + specVal + "' ");
                    query.Append("'" + specVal + "',");
                    isValidSearch = true;
                }
                else
                {
                    query.Append("'',");
                }
            }

            ddlCustomSpecSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustinsuranceList") as DropDownList);

            // Insurance
            if (this.insuranceSearch.SelectedIndex <= 0 && ddlCustomSpecSearch == null)
            {
                query.Append("'',");
            }
            else
            {
                String specVal = "";

                if (this.insuranceSearch.SelectedIndex > 0)
                {
                    specVal = common.Cleanse(this.insuranceSearch.SelectedValue);
                }
                else if (ddlCustomSpecSearch == null)
                {
                    specVal = "";
                }
                else
                {
                    specVal = common.Cleanse(ddlCustomSpecSearch.SelectedValue);
                }
                if (specVal != "")
                {
                    where.AppendLine(" and sf_doci.l_sf_ins = " + specVal + " ");
                    // Unlike the other codes, the insurance value is compared without quotes,
                    // matching the link column that fills the insurance lists; the logged copy is
                    // still quoted.
                    query.Append("'" + specVal + "',");
                    isValidSearch = true;
                }
                else
                {
                    query.Append("'',");
                }
            }

            ddlCustomSpecSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustAffiliation") as DropDownList);

            //Affiliation
            if (this.Affiliation.SelectedIndex > 0 && ddlCustomSpecSearch == null)
            {
                // Affiliation follows its own shape: when a custom dropdown exists it is the only
                // source, and the standard one is read only without it. It adds a train.cd
                // condition but no logged value, since the insert has no affiliation column, and
                // it does not set isValidSearch.
                if (this.Affiliation.SelectedValue.Trim() != "")
                {
                    where.AppendLine(" and train.cd = '" + common.Cleanse(this.Affiliation.SelectedValue) + "' ");
                }
            }
            else if (ddlCustomSpecSearch != null)
            {
                if (ddlCustomSpecSearch.SelectedValue.Trim() != "")
                {
                    where.AppendLine(" and train.cd = '" + common.Cleanse(ddlCustomSpecSearch.SelectedValue) + "' ");
                }
            }

            ddlCustomSpecSearch = (FindControlRecursive(CustomSearchPlaceholder, "CusteducationSearch") as DropDownList);

            // Education
            if (this.educationSearch.SelectedIndex <= 0 && ddlCustomSpecSearch == null)
            {
                query.Append("'',");
            }
            else
            {
                String specVal = "";

                if (this.educationSearch.SelectedIndex > 0)
                {
                    specVal = common.Cleanse(this.educationSearch.SelectedValue);
                }
                else if (ddlCustomSpecSearch == null)
                {
                    specVal = "";
                }
                else
                {
                    specVal = common.Cleanse(ddlCustomSpecSearch.SelectedValue);
                }
                if (specVal != "")
                {
                    where.AppendLine(" and educate.cd = '" + specVal + "' ");
                    query.Append("'" + specVal + "',");
                    isValidSearch = true;
                }
                else
                {
                    query.Append("'',");
                }
            }

            ddlCustomSpecSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustlanguageList") as DropDownList);

            // Physician Language
            if (this.languageList.SelectedIndex <= 0 && ddlCustomSpecSearch == null)
            {
                query.Append("'',");
            }
            else
            {
                String specVal = "";

                if (this.languageList.SelectedIndex > 0)
                {
                    specVal = common.Cleanse(this.languageList.SelectedValue);
                }
                else if (ddlCustomSpecSearch == null)
                {
                    specVal = "";
                }
                else
                {
                    specVal = common.Cleanse(ddlCustomSpecSearch.SelectedValue);
                }
                if (specVal != "")
                {
                    isValidSearch = true;
                    // The version decides where language codes are stored. From 4.1 on they are in
                    // the dr_lan table, which SubmitPage joins under the same version test; before
                    // that, any of the four drname.f_lang columns may match. Both tests must stay
                    // in step, or the condition names a table that is not joined.
                    if (common.GetVersion() >= (float)4.1)
                    {
                        //In mellavex 4.1 and greater for lan1,lan2,lan3,lan4 table dr_lan is used to store the lang code
                        where.AppendLine(" and dr_lan.lan_cd = '" + specVal + "' ");
                        query.Append("'" + specVal + "',");
                    }
                        //In mellavex versions prior to 4.1 for lan1,lan2,lan3,lan4 table drname is used to store the lang code
                    else
                    {
                        where.AppendLine(" and (drname.f_lang1 = '" + specVal + "' or ");
                        where.AppendLine("drname.f_lang2 = '" + specVal + "' or ");
                        where.AppendLine("drname.f_lang3 = '" + specVal + "' or ");
                        where.AppendLine("drname.f_lang4 = '" + specVal + "') ");
                        query.Append("'" + specVal + "',");
                    }
                }
                else
                {
                    query.Append("'',");
                }
            }

            ddlCustomSpecSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustethnicList") as DropDownList);

            // Physician ethnic
            if (this.ethnicList.SelectedIndex <= 0 && ddlCustomSpecSearch == null)
            {
                query.Append("'',");
            }
            else
            {
                String specVal = "";

                if (this.ethnicList.SelectedIndex > 0)
                {
                    specVal = common.Cleanse(this.ethnicList.SelectedValue);
                }
                else if (ddlCustomSpecSearch == null)
                {
                    specVal = "";
                }
                else
                {
                    specVal = common.Cleanse(ddlCustomSpecSearch.SelectedValue);
                }
                if (specVal != "")
                {
                    where.AppendLine(" and drname.ethnic = '" + specVal + "' ");
                    query.Append("'" + specVal + "',");
                    isValidSearch = true;
                }
                else
                {
                    query.Append("'',");
                }
            }

            // Names are matched with LIKE '%text%', so "Smi" matches "Smith". The standard box
            // wins over the custom one, and names are not logged because the insert has no name
            // columns.
            TextBox tbCustomFNameSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustfNameSearch") as TextBox);

            // Physician Name - First
            if (!String.IsNullOrEmpty(this.fNameSearch.Text.Trim()))
            {
                where.AppendLine(" and drname.dr_fname like '%" + common.Cleanse(this.fNameSearch.Text) + "%' ");
                isValidSearch = true;
            }
            else if(tbCustomFNameSearch != null && !String.IsNullOrEmpty(tbCustomFNameSearch.Text.Trim()))
            {
                where.AppendLine(" and drname.dr_fname like '%" + common.Cleanse(tbCustomFNameSearch.Text) + "%' ");
                isValidSearch = true;
            }

            TextBox tbCustomLNameSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustlNameSearch") as TextBox);

            // Physician Name - Last
            if (!String.IsNullOrEmpty(this.lNameSearch.Text.Trim()))
            {
                where.AppendLine(" and drname.dr_lname like '%" + common.Cleanse(this.lNameSearch.Text) + "%' ");
                isValidSearch = true;
            }
            else if (tbCustomLNameSearch != null && !String.IsNullOrEmpty(tbCustomLNameSearch.Text.Trim()))
            {
                where.AppendLine(" and drname.dr_lname like '%" + common.Cleanse(tbCustomLNameSearch.Text) + "%' ");
                isValidSearch = true;
            }

            ddlCustomSpecSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustgenderList") as DropDownList);

            // Physician Gender
            if (this.genderList.SelectedIndex <= 0 && ddlCustomSpecSearch == null)
            {
                // Gender narrows the results but does not set isValidSearch. Standard values come
                // from the markup list, and custom ones are "M" or "F".
                query.Append("'',");
            }
            else
            {
                String specVal = "";

                if (this.genderList.SelectedIndex > 0)
                {
                    specVal = common.Cleanse(this.genderList.SelectedValue);
                }
                else if (ddlCustomSpecSearch == null)
                {
                    specVal = "";
                }
                else
                {
                    specVal = common.Cleanse(ddlCustomSpecSearch.SelectedValue);
                }
                if (specVal != "")
                {
                    where.AppendLine(" and drname.gender = '" + specVal + "' ");
                    query.Append("'" + specVal + "',");
                }
                else
                {
                    query.Append("'',");
                }
            }

            // For both age bounds the custom textbox wins whenever it exists, even when empty; in
            // that case TryParse fails and nothing is filtered, only '' is logged.
            tbCustomFNameSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustfromRange") as TextBox);

            // Range of age 
            // from range
            if (String.IsNullOrEmpty(this.fromRange.Text.Trim()) && tbCustomFNameSearch == null)
            {
                query.Append("'',");
            }
            else
            {
                String specVal = "";

                if (tbCustomFNameSearch != null)
                {
                    specVal = common.Cleanse(tbCustomFNameSearch.Text);
                }
                else
                {
                    specVal = common.Cleanse(this.fromRange.Text);
                }
                int num;
                // A minimum age of 30 becomes birthdate < today minus 30 years, so only doctors
                // older than 30 remain. Text that is not a number is logged as ''.
                if (Int32.TryParse(specVal, out num))
                {
                    where.AppendLine(" and drname.birthdate < DATEADD(year, -" + num.ToString() + ", GETDATE()) ");
                    query.Append("'" + specVal + "',");
                }
                else
                {
                    query.Append("'',");
                }
            }

            tbCustomLNameSearch = (FindControlRecursive(CustomSearchPlaceholder, "CusttoRange") as TextBox);

            // to range
            if (String.IsNullOrEmpty(this.toRange.Text.Trim()) && tbCustomLNameSearch == null)
            {
                query.Append("'',");
            }
            else
            {
                String specVal = "";

                if (tbCustomLNameSearch != null)
                {
                    specVal = common.Cleanse(tbCustomLNameSearch.Text);
                }
                else
                {
                    specVal = common.Cleanse(this.toRange.Text);
                }
                int num;
                // A maximum age of 50 becomes birthdate > today minus 50 years, keeping doctors
                // younger than 50; with 30 and 50 both given, only ages between the two remain.
                if (Int32.TryParse(specVal, out num))
                {
                    where.AppendLine(" and drname.birthdate > DATEADD(year, -" + num.ToString() + ", GETDATE()) ");
                    query.Append("'" + specVal + "',");
                }
                else
                {
                    query.Append("'',");
                }
            }

            // The custom zip textbox is paired with the hidden radius field added by
            // BuildZipCodeListField, not with the radio list itself.
            tbCustomFNameSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustzipText") as TextBox);
            HiddenField hfCustomRadiusText = (FindControlRecursive(CustomSearchPlaceholder, "CustradiusText") as HiddenField);

            if (String.IsNullOrEmpty(this.zipText.Text.Trim()) && tbCustomFNameSearch == null)
            {
                query.Append("'',");
                query.Append("'',");
                Session["searchZIP"] = "";
                // With no zip entered, both Session values are cleared, including newWhere, which
                // the address-type block may have set above.
                Session["newWhere"] = "";
            }
            else
            {
                String zipSearchText = "";
                String radiusSearchText = "";

                if (tbCustomFNameSearch != null)
                {
                    zipSearchText = common.Cleanse(tbCustomFNameSearch.Text);

                    if (hfCustomRadiusText != null)
                    {
                        radiusSearchText = common.Cleanse(hfCustomRadiusText.Value);
                    }
                    else
                    {
                        // Without the hidden field, because the zip code list is missing or
                        // hidden, the radius defaults to 5.
                        radiusSearchText = "5";
                    }
                }
                else
                {
                    zipSearchText = common.Cleanse(this.zipText.Text);
                    radiusSearchText = common.Cleanse(this.radiusText.Text);
                }

                double radius;
                // The radius is parsed with the invariant culture, so "2.5" means two and a half
                // whatever the server locale, and it is written into the SQL the same way. An
                // empty or non-numeric radius skips the distance filter.
                if (!String.IsNullOrEmpty(radiusSearchText) && Double.TryParse(radiusSearchText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out radius))
                {
                    var dtResults = new System.Data.DataTable();

                    // The entered zip's coordinates come from zipcodes. An unknown zip adds no
                    // condition and leaves searchZIP empty, though its zip and radius are still
                    // logged below.
                    dtResults = oSqlSelect.SimpleSelect("select lati, long from zipcodes where zip = '" + zipSearchText + "'");
                    if (dtResults.Rows.Count > 0)
                    {
                        // Zips are kept when 60 times the straight-line difference in lati and
                        // long is within the radius. For example, a zip that differs by 0.1 in
                        // lati only scores 6, so it is kept for radius 10 but dropped for radius
                        // 5.
                        System.Data.DataRow rDataRow = dtResults.Rows[0];

                        where.AppendLine(" and address1.zip in (select zip " +
                             "from zipcodes " +
                             "where ((60 * Sqrt(power((" + rDataRow["lati"].ToString().Trim() + " - lati), 2) ");
                        where.AppendLine(" + power((" + rDataRow["long"].ToString().Trim() + " - long),2))) <= " + radius.ToString(System.Globalization.CultureInfo.InvariantCulture) + "))");

                        // Set only when the zip was found and the distance condition was added.
                        Session["searchZIP"] = zipSearchText;
                    }

                }

                // Zip and radius are logged only when both are non-empty; otherwise two empty
                // values keep the column count.
                if (zipSearchText != "" && radiusSearchText != "")
                {
                    query.Append("'" + zipSearchText + "',");
                    query.Append("'" + radiusSearchText + "',");
                }
                else
                {
                    query.Append("'',");
                    query.Append("'',");
                }
            }

            // When the custom office-hours list exists, it replaces the three standard checkboxes
            // entirely.
            CheckBoxList cblCustomSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustofficeHours") as CheckBoxList);

            if (cblCustomSearch != null)
            {
                for (int i = 0; i < cblCustomSearch.Items.Count; i++)
                {
                    // Items are matched by their displayed Text, so the cases cover both the
                    // English captions and the Spanish ones that BuildOfficeHoursListField may
                    // produce; each matching item logs one value.
                    switch (cblCustomSearch.Items[i].Text)
                    {
                        case "Weekdays":
                        case "Lunes a Viernes":
                            if (cblCustomSearch.Items[i].Selected)
                            {
                                where.AppendLine(" and (address1.mon_hrs > 0 or address1.tues_hrs > 0 or address1.wednes_hrs > 0 " +
                                        "or address1.thurs_hrs > 0 or address1.fri_hrs > 0) ");
                                query.Append("'1',");
                            }
                            else
                            {
                                query.Append("'',");
                            }
                            break;
                        case "Weekends":
                        case "Fines de semana":
                            if (cblCustomSearch.Items[i].Selected)
                            {
                                where.AppendLine(" and address1.weekend = " + (cblCustomSearch.Items[i].Selected ? "1" : "0"));
                                query.Append("'" + (cblCustomSearch.Items[i].Selected ? "1" : "0") + "',");
                            }
                            else
                            {
                                query.Append("'',");
                            }
                            break;
                        case "Evenings":
                        case "Vespertino":
                            if (cblCustomSearch.Items[i].Selected)
                            {
                                where.AppendLine(" and address1.evenings =" + (cblCustomSearch.Items[i].Selected ? "1" : "0"));
                                query.Append("'" + (cblCustomSearch.Items[i].Selected ? "1" : "0") + "',");
                            }
                            else
                            {
                                query.Append("'',");
                            } 
                            break;
                        default:
                            break;
                    }
                }
            }
            else
            {
                // Weekend Office Hours
                if (this.weekendSearch.Checked)
                {
                    where.AppendLine(" and address1.weekend = " + (this.weekendSearch.Checked ? "1" : "0"));
                    // The standard path logs weekend, evening and then weekday, the order of the
                    // wends, weves and wdays columns. The weekday condition accepts an address
                    // with hours on any day from Monday to Friday.
                    query.Append("'" + (this.weekendSearch.Checked ? "1" : "0") + "',");
                }
                else
                {
                    query.Append("'',");
                }

                // Evening Office Hours
                if (this.eveningSearch.Checked)
                {
                    where.AppendLine(" and address1.evenings =" + (this.eveningSearch.Checked ? "1" : "0"));
                    query.Append("'" + (this.eveningSearch.Checked ? "1" : "0") + "',");
                }
                else
                {
                    query.Append("'',");
                }

                // Weekday Office Hours
                if (this.weekdaySearch.Checked)
                {
                    where.AppendLine(" and (address1.mon_hrs > 0 or address1.tues_hrs > 0 or address1.wednes_hrs > 0 or address1.thurs_hrs > 0 or address1.fri_hrs > 0) ");
                    query.Append("'1',");
                }
                else
                {
                    query.Append("'',");
                }
            }

            ddlCustomSpecSearch = (FindControlRecursive(CustomSearchPlaceholder, "CustinterestSearch") as DropDownList);

            // Physician expertise
            if (this.interestSearch.SelectedIndex <= 0 && ddlCustomSpecSearch == null)
            {
                // Interest is the last column, so its value ends with ")" and closes the VALUES
                // list instead of adding a comma.
                query.Append("'')");
            }
            else
            {
                String specVal = "";

                if (this.interestSearch.SelectedIndex > 0)
                {
                    specVal = common.Cleanse(this.interestSearch.SelectedValue);
                }
                else if (ddlCustomSpecSearch == null)
                {
                    specVal = "";
                }
                else
                {
                    specVal = common.Cleanse(ddlCustomSpecSearch.SelectedValue);
                }
                if (specVal != "")
                {
                    where.AppendLine(" and dr_expert.expertise = '" + specVal + "' ");
                    query.Append("'" + specVal + "')");
                    isValidSearch = true;
                }
                else
                {
                    query.Append("'')");
                }
            }

            // insert the query into the portal hit table
            oSqlSelect.Insert_Record(common.GetServerString(), common.GetDatabaseString(), query.ToString());

            // The log row is written before the result is returned, so searches that turn out to
            // have no valid criterion are recorded too.
            return isValidSearch;
        } 

        /// <summary>
        /// Returns the link of the row the top-1 query yields from drname; when the table is empty
        /// it writes an error and ends the response instead.
        /// </summary>
        private string GetTopLink(ref SqlSelect oSqlSelect)
        {
            System.Data.DataTable rsTable;

            string topLink = "";

            rsTable = oSqlSelect.SimpleSelect("select top 1 link from drname");

            if(rsTable.Rows.Count > 0)
            {
                topLink = rsTable.Rows[0]["link"].ToString().Trim();
            }
            else 
            {
                Response.Write("Error: No records in the drname table");
                Response.End();
            }

            return topLink;
        }

        /// <summary>
        /// Reads the filter link named by filtField, plus the login, from html_ed, and passes them
        /// to RSFilt.Execute. The text between the first two colons of its result becomes an IN
        /// list on drname.link.
        /// </summary>
        private void AddFilter(SqlSelect oSqlSelect, StringBuilder where, string filtField, IncFunctions common)
        {           
            System.Data.DataTable rsTable;

            string resultsWhere;

            int intPointer;

            //This Code gets the filter link from the html_ed table
            rsTable = oSqlSelect.SimpleSelect("select " + filtField.Trim() + " as filtField, l_syslogin from html_ed where cd = '" + common.htmlCode + "'");

            if (rsTable.Rows.Count > 0)
            {
                var oRSFilt = new RennoZa.RSFilt();

                resultsWhere = oRSFilt.Execute(common.GetServerString(), common.GetDatabaseString() + ":FAC_CD=L_SYSLOGIN=" + 
                    rsTable.Rows[0]["l_syslogin"].ToString().Trim(), Int32.Parse(rsTable.Rows[0]["filtField"].ToString().Trim()), 4);
                intPointer = resultsWhere.IndexOf(":", 0) + 1;
                // Example: a result of "x:1,2,3:y" gives intPointer 2 and the text "1,2,3", so the
                // condition becomes drname.link in (1,2,3).
                resultsWhere = "(" + resultsWhere.Substring(intPointer, resultsWhere.IndexOf(":", intPointer) - intPointer) + ")";

                where.AppendLine(" and drname.link in " + resultsWhere);
            }
            else
            {
                // Without the html_ed row only the message is written; the search goes on with no
                // link restriction.
                Response.Write("Error: Please setup the filter setting in mellavex");   
            }
        }

        // Function cheecks if this PRP uses a custom search layout
        protected bool UseCustomSearchLayout(ref SqlSelect oSqlSelect)
        {
            // Returns true only when the html_ed row exists and UseCustomSearch is true. Any
            // failure, such as a NULL that Field<bool> cannot convert, falls into the catch and
            // yields false, which keeps the standard layout.
            StringBuilder query = new StringBuilder();
            query.AppendLine("SELECT	    UseCustomSearch");
            query.AppendLine("FROM		html_ed ");
            query.AppendLine("WHERE		cd = '" + System.Configuration.ConfigurationSettings.AppSettings["html_code_mobile"].ToString().Trim() + "' ");

            try
            {
                System.Data.DataTable dtSearch = oSqlSelect.SimpleSelect(query.ToString());

                if (dtSearch.Rows.Count == 0)
                    return false;
                else if (dtSearch.Rows[0].Field<bool>("UseCustomSearch") == true)
                    return true;
                else
                    return false;

            }
            catch
            {
                return false;
            }
        }

        // Function builds a custom search layout for this PRP
        protected void BuildCustomSearchLayout(ref SqlSelect oSqlSelect, ref IncFunctions common)
        {
            // The standard table is hidden but its controls still exist, and BuildWhere still
            // reads them when no custom counterpart is present.
            searchTable.Visible = false;
            CustomSearchLayout.Visible = true;

            // m_sAlert and alternateLanguage are reset here, so the custom layout's own captions
            // replace what ShowSearches collected.
            if (!common.GetLanguageSettings())
            {
                this.alternateLanguage = "0";
                this.m_sAlert = "To further help narrow your search, please enter additional criteria such as ";
            }
            else
            {
                this.alternateLanguage = "1";
                this.m_sAlert = "Para afinar su búsqueda, favor de agregar criterios adicionales como ";
            }

            // Declare the query builder
            StringBuilder query = new StringBuilder();

            // Build the custom search query
            query.AppendLine("SELECT	cf.txt as OptionType,cs.LabelText,cs.Visible as Visible ");
            query.AppendLine("FROM		html_CustomSearch cs ");
            query.AppendLine("    INNER JOIN html_CustomFields cf on cf.link = cs.SearchField ");
            query.AppendLine("WHERE		cs.html_cd = '" + System.Configuration.ConfigurationSettings.AppSettings["html_code_mobile"].ToString().Trim() + "' ");
            // Visible rows come first in PageOrder, and hidden ones follow. Hidden text fields and
            // zip lists are still added, hidden, so BuildWhere can find them. BuildFacilityUDF
            // always adds its row, and the other builders skip hidden rows.
            query.AppendLine("ORDER BY	cs.Visible DESC,cs.PageOrder ");

            // Grab the query
            System.Data.DataTable dtSearchOptions = oSqlSelect.SimpleSelect(query.ToString());
            
            // Table to be placed in the content area
            System.Web.UI.HtmlControls.HtmlTable rtnTable = new System.Web.UI.HtmlControls.HtmlTable();

            // Give it an ID
            rtnTable.ID = "CustomSearchTable";

            // Each row is dispatched by its OptionType text. Captions of the narrowing fields are
            // appended to m_sAlert in layout order.
            foreach (System.Data.DataRow drSearchOption in dtSearchOptions.Rows)
            {
                // Types without a case, such as "Search Button (Specialty)", are ignored here;
                // that type is handled inside BuildSpecialtyDropdown.
                switch (drSearchOption.Field<String>("OptionType"))
                {
                    //Field Search Options
                    case "Disclaimer":
                        BuildDisclaimer(drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Last Name":
                        this.m_sAlert = this.m_sAlert + drSearchOption.Field<String>("LabelText") + ", ";
                        this.BuildTextField(ref rtnTable, "CustlNameSearch", drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "First Name":
                        this.m_sAlert = this.m_sAlert + drSearchOption.Field<String>("LabelText") + ", ";
                        this.BuildTextField(ref rtnTable, "CustfNameSearch", drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Zip Code":
                        this.BuildTextField(ref rtnTable, "CustzipText", drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Zip Code List":
                        this.BuildZipCodeListField(ref rtnTable, "CustZipCodeList", drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"), this.alternateLanguage);
                        break;
                    case "Header":
                        this.BuildHeader(ref rtnTable, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Insurance Accepted":
                        this.m_sAlert = this.m_sAlert + drSearchOption.Field<String>("LabelText") + ", ";
                        this.BuildInsuranceDropdown(ref rtnTable, ref common, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Foreign Language":
                        this.m_sAlert = this.m_sAlert + drSearchOption.Field<String>("LabelText") + ", ";
                        this.BuildLanguageDropdown(ref rtnTable, ref common, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Gender":
                        this.BuildGenderDropdown(ref rtnTable, ref common, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Location":
                        this.m_sAlert = this.m_sAlert + drSearchOption.Field<String>("LabelText") + ", ";
                        this.BuildLocationDropdown(ref rtnTable, ref common, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Special Area of Interest":
                        this.m_sAlert = this.m_sAlert + drSearchOption.Field<String>("LabelText") + ", ";
                        this.BuildSpecialtyAreaOfInterest(ref rtnTable, ref common, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Office Hours":
                        this.BuildOfficeHoursListField(ref rtnTable, "CustofficeHours", drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"), this.alternateLanguage);
                        break;
                    case "Age Range":
                        this.BuildAgeRange(ref rtnTable, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;

                    //Field Custom Options
                    case "Specialty":
                        this.m_sAlert = this.m_sAlert + drSearchOption.Field<String>("LabelText") + ", ";
                        // The whole option table is passed so the specialty row can look for a
                        // visible specialty search button.
                        this.BuildSpecialtyDropdown(ref rtnTable, ref common, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"), dtSearchOptions, this.alternateLanguage);
                        break;
                    case "Date Range":
                        this.BuildDateRange(ref rtnTable, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"), this.alternateLanguage);
                        break;
                    case "Affiliations":
                        this.BuildAffilations(ref rtnTable, ref common, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Medical Group":
                        this.m_sAlert = this.m_sAlert + drSearchOption.Field<String>("LabelText") + ", ";
                        this.BuildMedicalGroup(ref rtnTable, ref common, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Education":
                        this.m_sAlert = this.m_sAlert + drSearchOption.Field<String>("LabelText") + ", ";
                        this.BuildEducation(ref rtnTable, ref common, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Ethnicity":
                        this.m_sAlert = this.m_sAlert + drSearchOption.Field<String>("LabelText") + ", ";
                        this.BuildEthnicity(ref rtnTable, ref common, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Facility UDF":
                        // The Facility UDF builder also receives oSqlSelect because it reads the
                        // facility's udf1 caption itself.
                        this.BuildFacilityUDF(ref rtnTable, ref common, ref oSqlSelect, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;

                    //Field Control Options
                    case "Bottom Text":
                        this.BuildBottomText(drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    // The two button variants differ only in which of the two cells holds the
                    // button, the label column or the value column.
                    case "Search Button (Label Aligned)": // Second row placement
                        this.BuildButtonL(ref rtnTable, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    case "Search Button (Value Aligned)": // First row placement
                        this.BuildButtonV(ref rtnTable, drSearchOption.Field<String>("LabelText"), drSearchOption.Field<Boolean>("Visible"));
                        break;
                    default:
                        break;
                }
            }

            // Added after the loop, so disclaimers and hidden fields already placed in the
            // placeholder render before the table.
            CustomSearchPlaceholder.Controls.Add(rtnTable);

            // Translate the submit button text
            if (this.alternateLanguage != "0")
                CustomSearchSubmit.Text = "Buscar";

            // Remove the last comma from the m_sAlert message
            if (this.m_sAlert.Trim().EndsWith(","))
            {
                // The same ending as in ShowSearches, now using database captions; for example,
                // "Last Name, First Name, Location, " ends as "Last Name, First Name, or
                // Location.".
                this.m_sAlert = this.m_sAlert.Trim().Remove(this.m_sAlert.Trim().Length - 1, 1) + ".";
            }

            // Add the last 'or' to the alert message
            if (!common.GetLanguageSettings())
            {
                if (this.m_sAlert.IndexOf(',', 77) > -1)
                {
                    this.m_sAlert = this.m_sAlert.Insert(this.m_sAlert.LastIndexOf(',') + 1, " or");
                }
            }
            else
            {
                if (this.m_sAlert.IndexOf(',', 69) > -1)
                {
                    this.m_sAlert = this.m_sAlert.Insert(this.m_sAlert.LastIndexOf(',') + 1, " or");
                }
            }
        }

        // Recursive function to find child control
        protected System.Web.UI.Control FindControlRecursive(System.Web.UI.Control rootControl, string controlID)
        {
            // Depth-first search that checks the root before its children. It returns the first
            // control whose ID equals the trimmed controlID, or null when the subtree has none.
            // BuildWhere starts it at CustomSearchPlaceholder, so only custom-layout controls are
            // found.
            if (rootControl.ID == controlID.Trim())
            {
                return rootControl;
            }

            foreach (System.Web.UI.Control controlToSearch in rootControl.Controls)
            {
                System.Web.UI.Control controlToReturn = FindControlRecursive(controlToSearch, controlID);
                if (controlToReturn != null)
                {
                    return controlToReturn;
                }
            }

            return null;
        }

        // Function creates a disclaimer label for the PRP page
        protected void BuildDisclaimer(String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // CRLF line breaks in the text become <br/>, and LabelText is inserted into the page
            // as markup.
            System.Web.UI.WebControls.Literal DisclaimerLabel = new System.Web.UI.WebControls.Literal();
            DisclaimerLabel.Text = "<p class='SearchDisclaimer'>" + LabelText.Replace("\r\n", "<br/>") + "</p>";

            CustomSearchPlaceholder.Controls.Add(DisclaimerLabel);
        }

        protected void BuildBottomText(String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Fills the page's existing BottomLabel instead of adding a control; CRLF becomes
            // <br/>.
            BottomLabel.Text = LabelText.Replace("\r\n", "<br/>");
        }

        // Function creates a search button aligned with the labels
        protected void BuildButtonL(ref System.Web.UI.HtmlControls.HtmlTable customFields, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Hide the default submit button since this one replaces it
            CustomSearchSubmit.Visible = false;

            // The button gets no explicit ID, so ASP.NET numbers it by position. The layout must
            // therefore be rebuilt in the same order on every request for the click to reach
            // CustomSearchSubmit_Click.
            System.Web.UI.WebControls.Button submitBtn = new System.Web.UI.WebControls.Button();
            submitBtn.Click += new System.EventHandler(CustomSearchSubmit_Click);
            submitBtn.Text = LabelText;

            System.Web.UI.HtmlControls.HtmlTableRow trB = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell bcL = new System.Web.UI.HtmlControls.HtmlTableCell();
            bcL.Controls.Add(submitBtn);

            trB.Controls.Add(bcL);

            // An empty second cell keeps the row at two columns, like the field rows.
            bcL = new System.Web.UI.HtmlControls.HtmlTableCell();

            trB.Controls.Add(bcL);

            customFields.Controls.Add(trB);
        }

        protected void BuildButtonV(ref System.Web.UI.HtmlControls.HtmlTable customFields, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Hide the default submit button since this one replaces it
            CustomSearchSubmit.Visible = false;

            System.Web.UI.WebControls.Button submitBtn = new System.Web.UI.WebControls.Button();
            submitBtn.Click += new System.EventHandler(CustomSearchSubmit_Click);
            submitBtn.Text = LabelText;

            System.Web.UI.HtmlControls.HtmlTableRow trB = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell bcR = new System.Web.UI.HtmlControls.HtmlTableCell();

            trB.Controls.Add(bcR);

            bcR = new System.Web.UI.HtmlControls.HtmlTableCell();
            bcR.Controls.Add(submitBtn);
            
            trB.Controls.Add(bcR);

            customFields.Controls.Add(trB);
        }

        // Function creates form input
        protected void BuildTextField(ref System.Web.UI.HtmlControls.HtmlTable customFields, String ID, String LabelText, Boolean Visible)
        {
            // The ID is set before the visibility test, so even a hidden textbox carries the ID
            // that BuildWhere looks for.
            System.Web.UI.WebControls.TextBox textField = new System.Web.UI.WebControls.TextBox();
            textField.ID = @ID;

            // If it cannot be seen, still add it for logic during search though
            if (!Visible)
            {
                // A hidden field goes straight into the placeholder with display:none instead of
                // into the table; an input styled this way still posts its value.
                textField.Attributes["style"] = "display:none;";
                CustomSearchPlaceholder.Controls.Add(textField);
                return;
            }

            System.Web.UI.HtmlControls.HtmlTableRow textRow = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell tdLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal txtLabel = new System.Web.UI.WebControls.Literal();
            txtLabel.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            tdLabel.Controls.Add(txtLabel);
            textRow.Controls.Add(tdLabel);

            System.Web.UI.HtmlControls.HtmlTableCell tdField = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdField.Controls.Add(textField);
            textRow.Controls.Add(tdField);

            customFields.Controls.Add(textRow);
        }

        protected void BuildZipCodeListField(ref System.Web.UI.HtmlControls.HtmlTable customFields, String ID, String LabelText, Boolean Visible, String alternateLanguage)
        {
            // Create radio button list
            System.Web.UI.WebControls.RadioButtonList Distances = new System.Web.UI.WebControls.RadioButtonList();
            Distances.ID = @ID;
            Distances.RepeatDirection = RepeatDirection.Horizontal;

            // Declarefor string used to fill list items
            String strDist = "5 Miles";

            // If it cannot be seen, still add it hidden
            if (!Visible)
            {
                // When hidden, only the radio list is added and no CustradiusText field is
                // created, so BuildWhere falls back to a radius of 5.
                Distances.Attributes["style"] = "display:none;";
                CustomSearchPlaceholder.Controls.Add(Distances);
                return;
            }

            // Table row and cell for for adding
            System.Web.UI.HtmlControls.HtmlTableRow rowOH = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell OHLean = new System.Web.UI.HtmlControls.HtmlTableCell();

            // Add the label
            System.Web.UI.WebControls.Literal OHLabel = new System.Web.UI.WebControls.Literal();
            OHLabel.Text = @"<p class='SearchLabel'>" + LabelText + "</p>";
            OHLean.Controls.Add(OHLabel);
            rowOH.Controls.Add(OHLean);

            // Second cell and add the list
            OHLean = new System.Web.UI.HtmlControls.HtmlTableCell();

            // BuildWhere reads the radius from this hidden field and never from the radio list; it
            // starts at "5" to match the preselected first item.
            System.Web.UI.WebControls.HiddenField hfRadiusText = new System.Web.UI.WebControls.HiddenField();
            hfRadiusText.ID = "CustradiusText";
            hfRadiusText.Value = "5";
            OHLean.Controls.Add(hfRadiusText);

            if (alternateLanguage == "0")
            {
                strDist = "5 Miles";
            }
            else
            {
                strDist = "5 Millas";
            }

            // Item values are the bare numbers 5, 10, 25 and 50; only the captions change with the
            // language.
            System.Web.UI.WebControls.ListItem LItem = new System.Web.UI.WebControls.ListItem(strDist, "5");
            LItem.Attributes["onclick"] = "UpdateRadiusHiddenText(5)";
            LItem.Selected = true;
            Distances.Items.Add(LItem);

            if (alternateLanguage == "0")
            {
                strDist = "10 Miles";
            }
            else
            {
                strDist = "10 Millas";
            }
            LItem = new System.Web.UI.WebControls.ListItem(strDist, "10");
            LItem.Attributes["onclick"] = "UpdateRadiusHiddenText(10)";
            Distances.Items.Add(LItem);

            if (alternateLanguage == "0")
            {
                strDist = "25 Miles";
            }
            else
            {
                strDist = "25 Millas";
            }
            LItem = new System.Web.UI.WebControls.ListItem(strDist, "25");
            LItem.Attributes["onclick"] = "UpdateRadiusHiddenText(25)";
            Distances.Items.Add(LItem);

            if (alternateLanguage == "0")
            {
                strDist = "50 Miles";
            }
            else
            {
                strDist = "50 Millas";
            }
            LItem = new System.Web.UI.WebControls.ListItem(strDist, "50");
            LItem.Attributes["onclick"] = "UpdateRadiusHiddenText(50)";
            Distances.Items.Add(LItem);

            OHLean.Controls.Add(Distances);
            rowOH.Controls.Add(OHLean);

            customFields.Controls.Add(rowOH);
        }

        protected void BuildOfficeHoursListField(ref System.Web.UI.HtmlControls.HtmlTable customFields, String ID, String LabelText, Boolean Visible, String alternateLanguage)
        {
            // Create check box list
            System.Web.UI.WebControls.CheckBoxList CustomOfficeHours = new System.Web.UI.WebControls.CheckBoxList();
            // The ID is assigned before the visibility test, but a hidden list is never added, so
            // BuildWhere then falls back to the standard checkboxes.
            CustomOfficeHours.ID = @ID;
            CustomOfficeHours.RepeatDirection = RepeatDirection.Horizontal;

            // If it cannot be seen, do not add it
            if (!Visible)
                return;

            // Table row and cell for for adding
            System.Web.UI.HtmlControls.HtmlTableRow rowOH = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell OHLean = new System.Web.UI.HtmlControls.HtmlTableCell();

            // Add the label
            System.Web.UI.WebControls.Literal OHLabel = new System.Web.UI.WebControls.Literal();
            OHLabel.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            OHLean.Controls.Add(OHLabel);
            rowOH.Controls.Add(OHLean);

            // Second cell and add the list
            OHLean = new System.Web.UI.HtmlControls.HtmlTableCell();

            // Item values stay English in both languages, but BuildWhere switches on the displayed
            // text, which is why its cases include these Spanish captions.
            if (alternateLanguage == "0")
            {
                System.Web.UI.WebControls.ListItem LItem = new System.Web.UI.WebControls.ListItem("Weekdays", "Weekdays");
                CustomOfficeHours.Items.Add(LItem);

                LItem = new System.Web.UI.WebControls.ListItem("Weekends", "Weekends");
                CustomOfficeHours.Items.Add(LItem);

                LItem = new System.Web.UI.WebControls.ListItem("Evenings", "Evenings");
                CustomOfficeHours.Items.Add(LItem);
            }
            else
            {
                System.Web.UI.WebControls.ListItem LItem = new System.Web.UI.WebControls.ListItem("Lunes a Viernes", "Weekdays");
                CustomOfficeHours.Items.Add(LItem);

                LItem = new System.Web.UI.WebControls.ListItem("Fines de semana", "Weekends");
                CustomOfficeHours.Items.Add(LItem);

                LItem = new System.Web.UI.WebControls.ListItem("Vespertino", "Evenings");
                CustomOfficeHours.Items.Add(LItem);
            }
            OHLean.Controls.Add(CustomOfficeHours);
            rowOH.Controls.Add(OHLean);

            customFields.Controls.Add(rowOH);
        }

        // Function creates header label
        protected void BuildHeader(ref System.Web.UI.HtmlControls.HtmlTable customFields, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            System.Web.UI.HtmlControls.HtmlTableRow headerHeader = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell headerLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal headerString = new System.Web.UI.WebControls.Literal();
            headerString.Text = "<h3 class='SearchHeader'>" + LabelText + "</h3>";

            // ColSpan 2 lets the header span both the label column and the value column.
            headerLabel.ColSpan = 2;
            headerLabel.Controls.Add(headerString);

            headerHeader.Controls.Add(headerLabel);
            
            customFields.Controls.Add(headerHeader);
        }

        // Function creates a dropdown for a list of insurance accepted
        protected void BuildInsuranceDropdown(ref System.Web.UI.HtmlControls.HtmlTable customFields, ref IncFunctions common, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Create dropdown
            System.Web.UI.WebControls.DropDownList insuranceListDD = new System.Web.UI.WebControls.DropDownList();
            // This ID, like every Cust-prefixed ID below, is the key BuildWhere uses to find the
            // control; renaming it on only one side stops that field from being searched.
            insuranceListDD.ID = "CustinsuranceList";

            // Fill the dropdown
            common.CreateDataDropDown("sf_ins", "link", "name", ref insuranceListDD, "inet_acces = 1 and inactive = 0");

            // Unlike ShowSearches, the placeholder text here is fixed per language rather than
            // taken from labelTexts.
            if (!common.GetLanguageSettings())
            {
                insuranceListDD.Items.Insert(0, new ListItem("-- Select An Insurance --", ""));
            }
            else
            {
                insuranceListDD.Items.Insert(0, new ListItem("-- Seleccionar un seguros --", ""));
            }
            System.Web.UI.HtmlControls.HtmlTableRow insuranceRow = new System.Web.UI.HtmlControls.HtmlTableRow();

            System.Web.UI.HtmlControls.HtmlTableCell insuranceSpacerCell = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal insuranceSpacerLabel = new System.Web.UI.WebControls.Literal();
            insuranceSpacerLabel.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            insuranceSpacerCell.Controls.Add(insuranceSpacerLabel);

            insuranceRow.Controls.Add(insuranceSpacerCell);

            System.Web.UI.HtmlControls.HtmlTableCell tdInsuranceListDD = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdInsuranceListDD.Controls.Add(insuranceListDD);

            insuranceRow.Controls.Add(tdInsuranceListDD);

            customFields.Controls.Add(insuranceRow);
        }

        // Function creates a dropdown of the languages available
        protected void BuildLanguageDropdown(ref System.Web.UI.HtmlControls.HtmlTable customFields, ref IncFunctions common, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Create dropdown
            System.Web.UI.WebControls.DropDownList languageListDD = new System.Web.UI.WebControls.DropDownList();
            languageListDD.ID = "CustlanguageList";

            // Fill the dropdown
            if (!common.GetLanguageSettings())
            {
                // The custom language list filters on inet_acces only, so rows with inactive set
                // are listed as well, unlike the standard list.
                common.CreateDataDropDown("lan_tab", "cd", "txt", ref languageListDD, "inet_acces = 1");
                languageListDD.Items.Insert(0, new ListItem("-- Select A Language --", ""));
            }
            else
            {
                common.CreateDataDropDown("lan_tab", "cd", "descript_alt_lang", ref languageListDD, "inet_acces = 1");
                languageListDD.Items.Insert(0, new ListItem("-- Seleccionar un idioma --", ""));
            }

            System.Web.UI.HtmlControls.HtmlTableRow LanguageHeader = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell LanguageLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal LanguageString = new System.Web.UI.WebControls.Literal();
            LanguageString.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            LanguageLabel.Controls.Add(LanguageString);
            LanguageHeader.Controls.Add(LanguageLabel);

            System.Web.UI.HtmlControls.HtmlTableCell tdLanguageListDD = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdLanguageListDD.Controls.Add(languageListDD);
            LanguageHeader.Controls.Add(tdLanguageListDD);

            customFields.Controls.Add(LanguageHeader);          
        }

        // Function creates a dropdown of the gender available
        protected void BuildGenderDropdown(ref System.Web.UI.HtmlControls.HtmlTable customFields, ref IncFunctions common, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Create dropdown
            System.Web.UI.WebControls.DropDownList genderListDD = new System.Web.UI.WebControls.DropDownList();
            genderListDD.ID = "CustgenderList";
            System.Web.UI.WebControls.ListItem genderPlaceholder;

            // Fill the dropdown
            if (!common.GetLanguageSettings())
            {
                // Values are "M" and "F". The placeholder's empty value makes BuildWhere log ''
                // and skip the gender condition.
                genderPlaceholder = new System.Web.UI.WebControls.ListItem("-- Select A Gender --", "");
                genderListDD.Items.Add(genderPlaceholder);

                genderPlaceholder = new System.Web.UI.WebControls.ListItem("Male", "M");
                genderListDD.Items.Add(genderPlaceholder);

                genderPlaceholder = new System.Web.UI.WebControls.ListItem("Female", "F");
                genderListDD.Items.Add(genderPlaceholder);
            }
            else
            {
                // The spaces in the Spanish caption are non-breaking (U+00A0), so the caption
                // stays on one line.
                genderPlaceholder = new System.Web.UI.WebControls.ListItem("-- Selecciona\u00A0un\u00A0género --", "");
                genderListDD.Items.Add(genderPlaceholder);

                genderPlaceholder = new System.Web.UI.WebControls.ListItem("Hombre", "M");
                genderListDD.Items.Add(genderPlaceholder);

                genderPlaceholder = new System.Web.UI.WebControls.ListItem("Mujer", "F");
                genderListDD.Items.Add(genderPlaceholder);
            }

            System.Web.UI.HtmlControls.HtmlTableRow GenderHeader = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell GenderLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal GenderString = new System.Web.UI.WebControls.Literal();
            GenderString.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            GenderLabel.Controls.Add(GenderString);
            GenderHeader.Controls.Add(GenderLabel);

            System.Web.UI.HtmlControls.HtmlTableCell tdGenderListDD = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdGenderListDD.Controls.Add(genderListDD);
            GenderHeader.Controls.Add(tdGenderListDD);

            customFields.Controls.Add(GenderHeader);          
        }

        // Function creates a dropdown of locations available
        protected void BuildLocationDropdown(ref System.Web.UI.HtmlControls.HtmlTable customFields, ref IncFunctions common, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Create dropdown
            System.Web.UI.WebControls.DropDownList locationListDD = new System.Web.UI.WebControls.DropDownList();
            locationListDD.ID = "CustlocList";

            // Fill the dropdown
            common.CreateDataDropDown("loc_tab", "cd", "txt", ref locationListDD, "inet_acces=1 AND inactive=0");
            if (!common.GetLanguageSettings())
            {
                locationListDD.Items.Insert(0, new ListItem("-- Select A Location --", ""));
            }
            else
            {
                locationListDD.Items.Insert(0, new ListItem("-- Seleccionar una ubicación --", ""));
            }

            System.Web.UI.HtmlControls.HtmlTableRow locationHeader = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell locationLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal locationString = new System.Web.UI.WebControls.Literal();
            locationString.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            locationLabel.Controls.Add(locationString);
            locationHeader.Controls.Add(locationLabel);

            System.Web.UI.HtmlControls.HtmlTableCell tdLocationListDD = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdLocationListDD.Controls.Add(locationListDD);
            locationHeader.Controls.Add(tdLocationListDD);

            customFields.Controls.Add(locationHeader);
        }

        // Function builds a dropdown of specialties
        protected void BuildSpecialtyDropdown(ref System.Web.UI.HtmlControls.HtmlTable customFields, ref IncFunctions common, String LabelText, Boolean Visible, System.Data.DataTable searchOptions, String alternateLanguage)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Create dropdown
            System.Web.UI.WebControls.DropDownList specialtyListDD = new System.Web.UI.WebControls.DropDownList();
            // Uses the same filtTabName restriction and display columns as the standard specialty
            // list.
            specialtyListDD.ID = "CustspecSearch";

            String whereClause = " inet_acces = 1 AND inactive = 0 ";

            if (this.filtTabName.Trim().Length > 0)
            {
                whereClause += @"AND spec_tab.cd IN (
    SELECT dr_spec.specialty FROM dr_spec WHERE dr_spec.dr_id IN (
       SELECT drname.dr_id FROM drname WHERE drname.link IN (
          SELECT link FROM " + this.filtTabName + @"))) ";
            }

            // Fill the dropdown
            if (alternateLanguage == "0")
            {
                common.CreateDataDropDown("spec_tab", "cd", "(case when inettxt = '' then txt else inettxt end)", ref specialtyListDD, whereClause);
            }
            else
            {
                common.CreateDataDropDown("spec_tab", "cd", "DESCRIPT_ALT_LANG", ref specialtyListDD, whereClause);
            }

            if (alternateLanguage == "0")
            {
                specialtyListDD.Items.Insert(0, new ListItem("-- Specialty --", ""));
            }
            else
            {
                specialtyListDD.Items.Insert(0, new ListItem("-- Especialidad --", ""));
            }

            System.Web.UI.HtmlControls.HtmlTableRow specialtyHeader = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell specialtyLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal specialtyString = new System.Web.UI.WebControls.Literal();
            specialtyString.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            specialtyLabel.Controls.Add(specialtyString);
            specialtyHeader.Controls.Add(specialtyLabel);

            System.Web.UI.HtmlControls.HtmlTableCell tdspecialtyListDD = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdspecialtyListDD.Controls.Add(specialtyListDD);

            foreach (var drow in searchOptions.Rows)
            {
                // Each visible "Search Button (Specialty)" row adds a submit button beside the
                // dropdown, captioned with that row's LabelText. Such a button appears only when
                // the specialty row itself is visible.
                if (((System.Data.DataRow)drow).Field<string>("OptionType") == "Search Button (Specialty)" && ((System.Data.DataRow)drow).Field<bool>("Visible"))
                {
                    // Create and render the button.
                    System.Web.UI.WebControls.Button customAddBtn = new System.Web.UI.WebControls.Button();
                    customAddBtn.Click += new System.EventHandler(CustomSearchSubmit_Click);
                    customAddBtn.Text = ((System.Data.DataRow)drow).Field<string>("LabelText");
                    
                    tdspecialtyListDD.Controls.Add(customAddBtn);
                }
            }

            specialtyHeader.Controls.Add(tdspecialtyListDD);

            customFields.Controls.Add(specialtyHeader);
        }

        // Function builds date range filter
        protected void BuildDateRange(ref System.Web.UI.HtmlControls.HtmlTable customFields, String LabelText, Boolean Visible, String alternateLanguage)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Builds a two-cell row: the plain caption, then literal HTML with the radio buttons
            // all and range and two date inputs that start disabled.
            System.Web.UI.HtmlControls.HtmlTableRow trRange = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell tdRangeHeader = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal rangeHeader = new System.Web.UI.WebControls.Literal();

            StringBuilder rangeField = new StringBuilder();

            if (alternateLanguage == "0")
            {
                // These are plain HTML inputs rather than server controls, so FindControlRecursive
                // cannot reach them. The radios and calendar links call the client functions named
                // in their attributes.
                rangeField.AppendLine("			<input value='all' name='RadioGroup' type='radio' id='all' onclick='javascript:DisableRange()' checked='checked' />&nbsp;All Dates ");
                rangeField.AppendLine("			<br> ");
                rangeField.AppendLine("			<input value='range' name='RadioGroup' type='radio' id='range' onclick='javascript:EnableRange()' />&nbsp;Between These Dates ");
                rangeField.AppendLine("			<br> ");
                rangeField.AppendLine("			<table> ");
                rangeField.AppendLine("				<tr> ");
                rangeField.AppendLine("					<td>From:</td> ");
                rangeField.AppendLine("					<td><input name='fromDate' type='text' id='CustfromDate' onkeypress='Javascript:ChkDateInput(this, event)' disabled='disabled' maxlength='10' onchange='Javascript:ChkDateValid(this,null,event)' size='10' /> <A onclick=\"setDateField(document.getElementById('fromDate'));top.newWin = window.open('calendar.html', 'cal', 'dependent=yes, width=210, height=230, screenX=200, screenY=300, titlebar=yes')\" "); 
                rangeField.AppendLine("						href='javascript:'><IMG id='fromCal' style='VISIBILITY: hidden' src='calendar.gif' border='0'> ");
                rangeField.AppendLine("						</A> ");     
                rangeField.AppendLine("					</td> ");
                rangeField.AppendLine("				</tr> ");     
                rangeField.AppendLine("				<tr> ");
                rangeField.AppendLine("					<td>To:</td> ");
                rangeField.AppendLine("					<td><input name='toDate' type='text' id='CusttoDate' onkeypress='Javascript:ChkDateInput(this, event)' disabled='disabled' maxlength='10' onchange='Javascript:ChkDateValid(this,null,event)' size='10' /> <A onclick=\"setDateField(document.getElementById('toDate'));top.newWin = window.open('calendar.html', 'cal', 'dependent=yes, width=210, height=230, screenX=200, screenY=300, titlebar=yes')\" "); 
                rangeField.AppendLine("						href='javascript:'><IMG id='toCal' style='VISIBILITY: hidden' src='calendar.gif' border='0'> ");
                rangeField.AppendLine("						</A> ");     
                rangeField.AppendLine("					</td> ");
                rangeField.AppendLine("				</tr> ");
                rangeField.AppendLine("			</table> ");
            }
            else
            {
                rangeField.AppendLine("			<input value='all' name='RadioGroup' type='radio' id='all' onclick='javascript:DisableRange()' checked='checked' />&nbsp;Todas\u00A0las\u00A0fechas ");
                rangeField.AppendLine("			<br> ");
                rangeField.AppendLine("			<input value='range' name='RadioGroup' type='radio' id='range' onclick='javascript:EnableRange()' />&nbsp;Entre\u00A0las\u00A0fechas ");
                rangeField.AppendLine("			<br> ");
                rangeField.AppendLine("			<table> ");
                rangeField.AppendLine("				<tr> ");
                rangeField.AppendLine("					<td>Desde:</td> ");
                rangeField.AppendLine("					<td><input name='fromDate' type='text' id='CustfromDate' onkeypress='Javascript:ChkDateInput(this, event)' disabled='disabled' maxlength='10' onchange='Javascript:ChkDateValid(this,null,event)' size='10' /> <A onclick=\"setDateField(document.getElementById('fromDate'));top.newWin = window.open('calendar.html', 'cal', 'dependent=yes, width=210, height=230, screenX=200, screenY=300, titlebar=yes')\" ");
                rangeField.AppendLine("						href='javascript:'><IMG id='fromCal' style='VISIBILITY: hidden' src='calendar.gif' border='0'> ");
                rangeField.AppendLine("						</A> ");             
                rangeField.AppendLine("					</td> ");
                rangeField.AppendLine("				</tr> ");
                rangeField.AppendLine("				<tr> ");
                rangeField.AppendLine("					<td>a:</td> ");
                rangeField.AppendLine("					<td><input name='toDate' type='text' id='CusttoDate' onkeypress='Javascript:ChkDateInput(this, event)' disabled='disabled' maxlength='10' onchange='Javascript:ChkDateValid(this,null,event)' size='10' /> <A onclick=\"setDateField(document.getElementById('toDate'));top.newWin = window.open('calendar.html', 'cal', 'dependent=yes, width=210, height=230, screenX=200, screenY=300, titlebar=yes')\" ");
                rangeField.AppendLine("						href='javascript:'><IMG id='toCal' style='VISIBILITY: hidden' src='calendar.gif' border='0'> ");
                rangeField.AppendLine("						</A> ");             
                rangeField.AppendLine("					</td> ");
                rangeField.AppendLine("				</tr> ");
                rangeField.AppendLine("			</table> ");
            }
    
            // Unlike the other builders, this caption is not wrapped in a SearchLabel paragraph.
            rangeHeader.Text = LabelText.ToString();
            tdRangeHeader.Controls.Add(rangeHeader);

            trRange.Controls.Add(tdRangeHeader);
            
            rangeHeader = new System.Web.UI.WebControls.Literal();
            rangeHeader.Text = rangeField.ToString();

            System.Web.UI.HtmlControls.HtmlTableCell tdRangeField = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdRangeField.Controls.Add(rangeHeader);

            trRange.Controls.Add(tdRangeField);
            trRange.VAlign = "top";
            customFields.Controls.Add(trRange);
        }

        // Function builds a dropdown of affilations
        protected void BuildAffilations(ref System.Web.UI.HtmlControls.HtmlTable customFields, ref IncFunctions common, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Create dropdown
            System.Web.UI.WebControls.DropDownList affListDD = new System.Web.UI.WebControls.DropDownList();
            affListDD.ID = "CustAffiliation";

            // Fill the dropdown
            common.CreateDataDropDown("hospital", "cd", "txt", ref affListDD, " inet_acces = 1 and inactive = 0 ");
            if (!common.GetLanguageSettings())
            {
                affListDD.Items.Insert(0, new ListItem("-- Affiliation --", ""));
            }
            else
            {
                affListDD.Items.Insert(0, new ListItem("-- Afiliación de hospital --", ""));
            }

            System.Web.UI.HtmlControls.HtmlTableRow affHeader = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell affLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal affString = new System.Web.UI.WebControls.Literal();
            affString.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            affLabel.Controls.Add(affString);
            affHeader.Controls.Add(affLabel);

            System.Web.UI.HtmlControls.HtmlTableCell tdAffListDD = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdAffListDD.Controls.Add(affListDD);

            affHeader.Controls.Add(tdAffListDD);

            customFields.Controls.Add(affHeader);
        }

        // Function builds a dropdown of medical groups
        protected void BuildMedicalGroup(ref System.Web.UI.HtmlControls.HtmlTable customFields, ref IncFunctions common, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Create dropdown
            System.Web.UI.WebControls.DropDownList mgListDD = new System.Web.UI.WebControls.DropDownList();
            mgListDD.ID = "CustmedGroupSearch";

            // Fill the dropdown
            common.CreateDataDropDown("sf_medg", "sf_medg.link", "name", ref mgListDD, " inet_acces = 1 and inactive = 0 ");

            // Two empty-valued placeholders end up at the top: the language-specific one inserted
            // next lands at index 0 and pushes this one to index 1.
            mgListDD.Items.Insert(0, new ListItem("-- " + this.labelTexts["medgrp"] + " --", ""));

            if (!common.GetLanguageSettings())
            {
                mgListDD.Items.Insert(0, new ListItem("-- Medical Group --", ""));
            }
            else
            {
                mgListDD.Items.Insert(0, new ListItem("-- Grupo médico --", ""));
            }

            System.Web.UI.HtmlControls.HtmlTableRow mgHeader = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell mgLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal mgString = new System.Web.UI.WebControls.Literal();
            mgString.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            mgLabel.Controls.Add(mgString);
            mgHeader.Controls.Add(mgLabel);

            System.Web.UI.HtmlControls.HtmlTableCell tdMgListDD = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdMgListDD.Controls.Add(mgListDD);

            mgHeader.Controls.Add(tdMgListDD);

            customFields.Controls.Add(mgHeader);
        }

        // Function builds a dropdown of special interests available
        protected void BuildSpecialtyAreaOfInterest(ref System.Web.UI.HtmlControls.HtmlTable customFields, ref IncFunctions common, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Create dropdown
            System.Web.UI.WebControls.DropDownList aoiListDD = new System.Web.UI.WebControls.DropDownList();
            aoiListDD.ID = "CustinterestSearch";

            String whereClause = " inet_acces = 1 AND inactive = 0 ";

            if (this.filtTabName.Trim().Length > 0)
            {
                whereClause += @"AND exp_tab.cd IN (
    SELECT dr_expert.expertise FROM dr_expert WHERE dr_expert.dr_id IN (
       SELECT drname.dr_id FROM drname WHERE drname.link IN (
          SELECT link FROM " + this.filtTabName + @"))) ";
            }

            // Fill the dropdown
            if (!common.GetLanguageSettings())
            {
                common.CreateDataDropDown("exp_tab", "cd", "txt", ref aoiListDD, whereClause);
            }
            else
            {
                common.CreateDataDropDown("exp_tab", "cd", "descript_alt_lang", ref aoiListDD, whereClause);
            }
            // The placeholder caption comes from labelTexts, which InitializeLableTexts filled
            // during Page_Init.
            aoiListDD.Items.Insert(0, new ListItem("-- " + this.labelTexts["interests"] + " --", ""));

            System.Web.UI.HtmlControls.HtmlTableRow aoiHeader = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell aoiLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal aoiString = new System.Web.UI.WebControls.Literal();
            aoiString.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            aoiLabel.Controls.Add(aoiString);
            aoiHeader.Controls.Add(aoiLabel);

            System.Web.UI.HtmlControls.HtmlTableCell tdaoiListDD = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdaoiListDD.Controls.Add(aoiListDD);

            aoiHeader.Controls.Add(tdaoiListDD);

            customFields.Controls.Add(aoiHeader);
        }

        // Function builds a dropdown of education options
        protected void BuildEducation(ref System.Web.UI.HtmlControls.HtmlTable customFields, ref IncFunctions common, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Create dropdown
            System.Web.UI.WebControls.DropDownList edListDD = new System.Web.UI.WebControls.DropDownList();
            edListDD.ID = "CusteducationSearch";

            // Fill the dropdown
            common.CreateDataDropDown("school", "cd", "txt", ref edListDD, " inet_acces = 1 and inactive = 0 ");

            edListDD.Items.Insert(0, new ListItem("-- " + this.labelTexts["education"] + " --", ""));

            System.Web.UI.HtmlControls.HtmlTableRow edHeader = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell edLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal edString = new System.Web.UI.WebControls.Literal();
            edString.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            edLabel.Controls.Add(edString);
            edHeader.Controls.Add(edLabel);

            System.Web.UI.HtmlControls.HtmlTableCell tdEdListDD = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdEdListDD.Controls.Add(edListDD);

            edHeader.Controls.Add(tdEdListDD);

            customFields.Controls.Add(edHeader);
        }

        // Function builds a dropdown of ethnicities
        protected void BuildEthnicity(ref System.Web.UI.HtmlControls.HtmlTable customFields, ref IncFunctions common, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Create dropdown
            System.Web.UI.WebControls.DropDownList ethListDD = new System.Web.UI.WebControls.DropDownList();
            ethListDD.ID = "CustethnicList";

            // Fill the dropdown
            common.CreateDataDropDown("eth_tab", "cd", "txt", ref ethListDD, " inet_acces = 1 and inactive = 0 ");
            ethListDD.Items.Insert(0, new ListItem("-- " + this.labelTexts["ethnicity"] + " --", ""));

            System.Web.UI.HtmlControls.HtmlTableRow ethHeader = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell ethLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal ethString = new System.Web.UI.WebControls.Literal();
            ethString.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            ethLabel.Controls.Add(ethString);
            ethHeader.Controls.Add(ethLabel);

            System.Web.UI.HtmlControls.HtmlTableCell tdEthListDD = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdEthListDD.Controls.Add(ethListDD);

            ethHeader.Controls.Add(tdEthListDD);

            customFields.Controls.Add(ethHeader);
        }

        // Function builds an age range filter
        protected void BuildAgeRange(ref System.Web.UI.HtmlControls.HtmlTable customFields, String LabelText, Boolean Visible)
        {
            // If it cannot be seen, do not draw it
            if (!Visible)
                return;

            // Header of the control
            System.Web.UI.HtmlControls.HtmlTableRow ageHeader = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell ageLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal ageString = new System.Web.UI.WebControls.Literal();
            ageString.Text = "<p class='SearchLabel'>" + LabelText + "</p>";
            ageLabel.Controls.Add(ageString);
            ageHeader.Controls.Add(ageLabel);
            
            // Textboxes next to header
            System.Web.UI.HtmlControls.HtmlTableCell tdAgeTxt = new System.Web.UI.HtmlControls.HtmlTableCell();
            // MaxLength 3 allows ages up to 999; BuildWhere parses the text with Int32.TryParse
            // and ignores anything else.
            System.Web.UI.WebControls.TextBox fromBox = new System.Web.UI.WebControls.TextBox();
            fromBox.CssClass = "AgeRangeText";
            fromBox.ID = "CustfromRange";
            fromBox.MaxLength = 3;

            tdAgeTxt.Controls.Add(fromBox);

            ageString = new System.Web.UI.WebControls.Literal();
            ageString.Text = " - ";

            tdAgeTxt.Controls.Add(ageString);

            // The same variable is reused for the upper bound, whose ID CusttoRange is what
            // BuildWhere reads.
            fromBox = new System.Web.UI.WebControls.TextBox();
            fromBox.CssClass = "AgeRangeText";
            fromBox.ID = "CusttoRange";
            fromBox.MaxLength = 3;

            tdAgeTxt.Controls.Add(fromBox);

            ageHeader.Controls.Add(tdAgeTxt);

            customFields.Controls.Add(ageHeader);
        }

        // Function builds a dropdown of facility udf 1
        protected void BuildFacilityUDF(ref System.Web.UI.HtmlControls.HtmlTable customFields, ref IncFunctions common, ref SqlSelect oSqlSelect, String LabelText, Boolean Visible)
        {
            // Create dropdown
            System.Web.UI.WebControls.DropDownList facudfListDD = new System.Web.UI.WebControls.DropDownList();
            // Visible is not consulted, so this row is added in every case. When the facility has
            // no udf1 caption, the dropdown has no items and BuildWhere logs ''.
            facudfListDD.ID = "CustfacudfSearch";

            // Fill the dropdown
            System.Data.DataTable rsFacility = oSqlSelect.SimpleSelect("Select udf1 from facility where fac_cd = '" + common.GetFacilitySettings() + "'");
            if (rsFacility.Rows.Count > 0 && rsFacility.Rows[0]["udf1"].ToString().Trim() != "")
            {
                common.CreateDataDropDown("FAC_UDFS1", "cd", "txt", ref facudfListDD, " fac_cd = '" + common.GetFacilitySettings() + "'");
                facudfListDD.Items.Insert(0, new ListItem("-- " + rsFacility.Rows[0]["udf1"].ToString().Trim() + " --", ""));
            }

            System.Web.UI.HtmlControls.HtmlTableRow facudfHeader = new System.Web.UI.HtmlControls.HtmlTableRow();
            System.Web.UI.HtmlControls.HtmlTableCell facudfLabel = new System.Web.UI.HtmlControls.HtmlTableCell();
            System.Web.UI.WebControls.Literal facudfString = new System.Web.UI.WebControls.Literal();
            facudfString.Text = @"<p class='SearchLabel'>" + LabelText + "</p>";
            facudfLabel.Controls.Add(facudfString);
            facudfHeader.Controls.Add(facudfLabel);

            System.Web.UI.HtmlControls.HtmlTableCell tdFacudfListDD = new System.Web.UI.HtmlControls.HtmlTableCell();
            tdFacudfListDD.Controls.Add(facudfListDD);
            
            facudfHeader.Controls.Add(tdFacudfListDD);

            customFields.Controls.Add(facudfHeader);
        }


        /// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		protected override void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			// InitializeComponent has no body; base.OnInit then raises the page's Init event.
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
        /// Builds the doctor query, lets BuildWhere add criteria and log the search, and applies
        /// the drname link filter. It then either stores up to 500 links in Session and redirects,
        /// or registers a script telling the user that nothing matched. With no valid criterion it
        /// returns early, with m_sAlert shown in lblError.
        /// </summary>
        protected void SubmitPage()
        {
            IncFunctions common = new IncFunctions(Request);

            System.Data.DataTable rsTable = new System.Data.DataTable();

            string strEnd = "";
            string strEnd2 = "";

            // Unlike in Page_Init, a failed brand check here returns without writing any output.
            if (!common.CheckSystemBrand())
            {
                return;
            }

            try
            {
                SqlSelect oSqlSelect = new SqlSelect();
                common.CreateSQLObject(ref oSqlSelect);

                StringBuilder Sql = new StringBuilder();

                // distinct removes the duplicates produced by the one-to-many left joins, and top
                // 500 caps the result.
                Sql.AppendLine("select distinct top 500 drname.link from drname ");
                Sql.AppendLine("left join dr_spec on drname.dr_id = dr_spec.dr_id ");
                Sql.AppendLine("left join stfstatu on drname.dr_id = stfstatu.dr_id ");

                string sqlQuery = "select GlobalAddrTypes, FacilityAddrTypes, access_opt from HTML_ED where cd = '" + System.Configuration.ConfigurationSettings.AppSettings["html_code_mobile"].ToString().Trim() + "'";
                System.Data.DataTable addrTypeFilters = oSqlSelect.SimpleSelect(sqlQuery);

                // Set the filterAddress types string
                string filterAddrTypes = "";
                filterAddrTypes = addrTypeFilters.Rows[0]["GlobalAddrTypes"].ToString().Trim();
                if (filterAddrTypes == ",")
                    filterAddrTypes = "";

                // Set the facilityAddress types string
                string facilityAddrTypes = "";
                facilityAddrTypes = addrTypeFilters.Rows[0]["FacilityAddrTypes"].ToString().Trim();
                if (facilityAddrTypes == ",")
                    facilityAddrTypes = "";

                // Get the bool for OrGlobal
                string OrLoc = "";

                if (addrTypeFilters.Rows[0]["access_opt"].ToString().Trim().Length >= 23)
                {
                    OrLoc = addrTypeFilters.Rows[0]["access_opt"].ToString().Trim().Substring(22, 1);
                }
                
                // Final fill strings
                string filterOrGlobal = "";

                //cycles through filter address types and or global per bit settings
                if (filterAddrTypes != "" && OrLoc == "Y")
                {
                    // Same quoting as in BuildWhere, but gated on OrLoc, the 23rd access_opt
                    // character, instead of the 22nd; for example, "A,B," yields " and
                    // address1.sch_type in ('A','B')".
                    filterAddrTypes = filterAddrTypes.Substring(0, filterAddrTypes.Length - 1);
                    filterOrGlobal = "'" + filterAddrTypes + "'";

                    if (filterAddrTypes.IndexOf(",") > 0)
                    {
                        filterOrGlobal = filterOrGlobal.Replace(",", "','");
                    }
                    // addressJoinFilter is copied into the address1 join text right after this,
                    // before BuildWhere runs.
                    this.addressJoinFilter = this.addressJoinFilter + " and address1.sch_type in (" + filterOrGlobal + ")";
                }

                if (facilityAddrTypes != "")
                    filterOrGlobal = facilityAddrTypes.Replace(",", "','");

                // Inner Join Here
                Sql.AppendLine("join address1 on drname.dr_id = address1.dr_id " + this.addressJoinFilter);

                // address1 is an inner join, so a doctor needs at least one address row. The other
                // tables are left joins that matter only when BuildWhere adds conditions on them.
                Sql.AppendLine("left join sf_doci on drname.dr_id = sf_doci.dr_id ");
                Sql.AppendLine("left join train on drname.dr_id = train.dr_id ");
                Sql.AppendLine("left join educate on drname.dr_id = educate.dr_id ");
                Sql.AppendLine("left join dr_expert on drname.dr_id = dr_expert.dr_id ");
				
				// Must use the same version test as the language condition in BuildWhere, which
				// names dr_lan from 4.1 on.
				if (common.GetVersion() >= (float)4.1)
				{
				    Sql.AppendLine("left join dr_lan on drname.dr_id = dr_lan.dr_id ");
				}

                // "1=1" lets every condition BuildWhere appends start with " and"; only referrable
                // addresses are considered.
                StringBuilder where = new StringBuilder(" where address1.referrable = 1 and 1=1 ");

                // An invalid search shows the alert and returns from inside the try, so neither
                // the redirect nor the no-results script runs.
                if (!BuildWhere(oSqlSelect, where, common))
                {
                    this.lblError.Text = this.m_sAlert;
                    return;
                }
                else
                {
                    this.lblError.Text = "";
                }

                // The doctor-link filter is added after validation, so it cannot by itself make a
                // search valid.
                this.AddFilter(oSqlSelect, where, "l_drFilter", common);

                Sql = Sql.Append(where.ToString());

                rsTable = oSqlSelect.SimpleSelect(Sql.ToString());

            }
            catch (Exception exp)
            {
                // On failure the error is logged and rsTable stays the empty table created above,
                // so the user gets the no-results script.
                common.logError("An Error Occurred: " + exp.Message + "<br /><br />" + exp.StackTrace);
            }

            if (rsTable.Rows.Count > 0)
            {
                // The DataTable itself is stored in Session for SearchListing_mobile.aspx;
                // Response.Redirect ends this response.
                Session["searchresults"] = rsTable;
                Response.Redirect("SearchListing_mobile.aspx");
            }
            else
            {
                string access_opt = common.GetPageSettings();

                System.Text.StringBuilder sAlertScript = new System.Text.StringBuilder();
                sAlertScript.AppendLine("window.onload = function(){");
                // The offer to drop the last name appears only when a last name was typed, the
                // form holds some input, and page option 20 is on.
                if (!(string.IsNullOrEmpty(this.lNameSearch.Text)) && !(AllInputsEmpty(this.Form.Controls)) && common.CheckOption(20, ref access_opt))
                {
                    if (!common.GetLanguageSettings())
                    {
                        // Each doubled backslash reaches the browser as one backslash, so the
                        // script sees a line-break escape and an escaped apostrophe that does not
                        // end its single-quoted string.
                        strEnd = "There were no physicians that matched your search criteria.\\r\\nDo you want to run the same search again without a physician\\'s last name?";
                    }
                    else
                    {
                        strEnd = "Los criterios de búsqueda que especificó no devolvieron ningún resultado.\\r\\n¿Quiere volver a buscar sin el nombre del médico?";
                    }
                    sAlertScript.AppendLine("    var clearProviderAndResubmit = confirm('" + strEnd + "');");

                    // If clear and research was chosen resubmit the search with the last name field cleared
                    sAlertScript.AppendLine("    if(clearProviderAndResubmit) {");
                    // These element IDs must match the rendered IDs of lNameSearch, submitBtn and
                    // Form1. Clicking the button posts back to submitBtn_Click with the last name
                    // cleared.
                    sAlertScript.AppendLine("        document.getElementById('lNameSearch').value = '';");
                    sAlertScript.AppendLine("        var button = document.getElementById('submitBtn');");
                    sAlertScript.AppendLine("        button.click();");
                    sAlertScript.AppendLine("    }");
                    sAlertScript.AppendLine("    else {");
                    // Declining still submits the form, which reloads the page with the entered
                    // criteria.
                    sAlertScript.AppendLine("        var theForm = document.getElementById('Form1');");
                    sAlertScript.AppendLine("        theForm.submit();");
                    sAlertScript.AppendLine("    }");
                }
                else
                {
                    if (!common.GetLanguageSettings())
                    {
                        strEnd2 = "There were no physicians that matched your search criteria.\\r\\nPlease modify the values provided and search again.";
                    }
                    else
                    {
                        strEnd2 = "Los criterios de búsqueda que especificó no devolvieron ningún resultado.\\r\\nPor favor intente proporcionando criterios diferentes e iniciar la búsqueda de nuevo.";
                    }
                    sAlertScript.AppendLine("    alert('" + strEnd2 + "');");
                    sAlertScript.AppendLine("    var theForm = document.getElementById('Form1');");
                    sAlertScript.AppendLine("    theForm.submit();");
                }
                sAlertScript.AppendLine("}");

                // With the last argument true, the text is wrapped in script tags; the key
                // noprovidersfound limits the script to one registration per page.
                ClientScript.RegisterStartupScript(this.GetType(), "noprovidersfound", sAlertScript.ToString(), true);
            }
        }

        /// <summary>
        /// Handler for the standard search button. It runs after Page_Init has rebuilt any custom
        /// controls, so BuildWhere can read both sets.
        /// </summary>
        protected void submitBtn_Click(object sender, EventArgs e)
        {
            this.SubmitPage();
        }

        // Function checks to see if the search inputs are empty and shows that a search occurred
        private bool AllInputsEmpty(System.Web.UI.ControlCollection controls)
        {
            // Walks the controls depth-first and returns false as soon as it meets a TextBox with
            // text, a checked CheckBox, or a ListBox or DropDownList whose SelectedIndex is not 0.
            // Controls are picked by the direct base class and exact name of their type, so
            // subclasses of these types are passed over.
            bool empty = true;
            foreach (System.Web.UI.Control control in controls)
            {
                // Recursivly search for textboxes
                if (control.HasControls())
                {
                    // A container takes the result of its children, and a non-empty child stops
                    // the whole walk.
                    empty = AllInputsEmpty(control.Controls);
                    if (!empty)
                    {
                        break;
                    }
                }
                else if(control.GetType().BaseType == typeof(System.Web.UI.WebControls.WebControl) ||
                        control.GetType().BaseType == typeof(System.Web.UI.WebControls.ListControl))
                {
                    switch (control.GetType().Name)
                    {
                        case "TextBox":
                            empty = String.IsNullOrEmpty((control as System.Web.UI.WebControls.TextBox).Text);
                            break;
                        case "CheckBox":
                            empty = !(control as System.Web.UI.WebControls.CheckBox).Checked;
                            break;
                        case "ListBox":
                        case "DropDownList":
                            // Index 0 is the placeholder or No Preference entry, so any other
                            // index counts as input.
                            empty = (control as System.Web.UI.WebControls.ListControl).SelectedIndex == 0;
                            break;
                    }
                }
                if (!empty)
                {
                    break;
                }
            }

            return empty;
        }

        // Button Event for Custom Search Layout
        protected void CustomSearchSubmit_Click(object sender, System.EventArgs e)
        {
            // Shared by the default custom submit button and every button built by BuildButtonL,
            // BuildButtonV and BuildSpecialtyDropdown.
            SubmitPage();
        }
    }
}
