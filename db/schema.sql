-- The database of the program: the tables, procedures and functions its jobs use, in T-SQL.
-- Rows here are the ones the program needs to start; sample data does not belong here.

CREATE TABLE TimeZoneList (
    TimeZoneID int NOT NULL PRIMARY KEY,
    TimeZoneName varchar(60) NULL,
    offsetFromServer int NOT NULL DEFAULT 0
)

CREATE TABLE sysmsl (
    link int IDENTITY(1,1) PRIMARY KEY,
    rptoutfolder varchar(255) NULL,
    rptpath varchar(255) NULL,
    npdbfolder varchar(255) NULL,
    dfphone varchar(20) NULL,
    dfcity varchar(40) NULL,
    zip_def varchar(10) NULL,
    dfstate varchar(2) NULL,
    dfsal varchar(20) NULL,
    dftitle varchar(20) NULL,
    print_fac bit NOT NULL DEFAULT 0,
    groupsp int NOT NULL DEFAULT 0,
    dupresend int NOT NULL DEFAULT 0,
    dupverify int NOT NULL DEFAULT 0,
    adm_1_1 varchar(20) NULL, adm_2_1 varchar(20) NULL, adm_3_1 varchar(20) NULL, adm_4_1 varchar(20) NULL,
    adm_5_1 varchar(20) NULL, adm_6_1 varchar(20) NULL, adm_7_1 varchar(20) NULL, adm_8_1 varchar(20) NULL,
    adm_1_2 varchar(20) NULL, adm_2_2 varchar(20) NULL, adm_3_2 varchar(20) NULL, adm_4_2 varchar(20) NULL,
    adm_5_2 varchar(20) NULL, adm_6_2 varchar(20) NULL, adm_7_2 varchar(20) NULL, adm_8_2 varchar(20) NULL
)

CREATE TABLE sysmsl2 (
    link int IDENTITY(1,1) PRIMARY KEY,
    brand varchar(32) NULL,
    next_cbid int NOT NULL DEFAULT 1,
    NextLetRefNo int NOT NULL DEFAULT 0,
    EmailSubj varchar(255) NULL,
    EmailMess varchar(max) NULL,
    ITPPass varchar(100) NULL,
    ITPPassChanged bit NOT NULL DEFAULT 0,
    exportPath varchar(255) NULL,
    exportHTTPPath varchar(255) NULL,
    min_amt money NULL, min_per money NULL, fc_amt money NULL, fc_grace int NULL, fc_per money NULL, limit money NULL, cycle int NULL
)

CREATE TABLE sysmsl3 (
    link int IDENTITY(1,1) PRIMARY KEY,
    serverTimeZone int NULL,
    encryptSSN bit NOT NULL DEFAULT 0,
    ccowtoken varchar(100) NULL,
    skipFax bit NOT NULL DEFAULT 0,
    bb_acc varchar(20) NULL, bb_min varchar(20) NULL, bb_ins varchar(20) NULL, bb_amt money NULL, bb_days int NULL,
    bb_dunn1 varchar(255) NULL, bb_dunn2 varchar(255) NULL, bb_dunn3 varchar(255) NULL, bb_dunn4 varchar(255) NULL,
    bb_stub bit NOT NULL DEFAULT 0, bb_hcfa bit NOT NULL DEFAULT 0, bb_mfrname bit NOT NULL DEFAULT 0, bb_diag bit NOT NULL DEFAULT 0, bb_insamt bit NOT NULL DEFAULT 0,
    npdbsqlfolder varchar(255) NULL,
    -- the note template (templates.link) of the notes of each subarea
    monitor int NULL, blooduse int NULL, caserev int NULL, claims int NULL, druguse int NULL, incident int NULL, infesurv int NULL, pattick int NULL,
    utlzmgt int NULL, constay int NULL, proc_pat int NULL, admission int NULL, discharge int NULL, consult int NULL, utiladm int NULL, pat_tran int NULL
)

-- The errors of the NPDB ITP program Encode by its exit code
CREATE TABLE npdb_itp_errors (
    code int NOT NULL PRIMARY KEY,
    descript varchar(255) NULL
)

CREATE TABLE Mellavex_Version (
    version varchar(20) NULL,
    license varchar(8000) NULL
)

CREATE TABLE audit (
    link int IDENTITY(1,1) PRIMARY KEY,
    dbf_name varchar(30) NULL,
    dte datetime NULL,
    l_fromtablelink int NULL,
    field_name varchar(60) NULL,
    type char(1) NULL,
    change varchar(max) NULL,
    l_patient varchar(20) NULL,
    dr_id varchar(20) NULL,
    initials varchar(10) NULL,
    m_digest varbinary(64) NULL,
    InstitutionLink int NULL,
    l_syslogin int NULL,
    act varchar(10) NULL,
    trueid varchar(20) NULL
)

CREATE TABLE patient (
    link int IDENTITY(1,1) PRIMARY KEY,
    first_name varchar(40) NULL,
    last_name varchar(40) NULL,
    ss_no varchar(32) NULL,
    title varchar(10) NULL,
    address varchar(60) NULL,
    address2 varchar(60) NULL,
    city varchar(40) NULL,
    state varchar(2) NULL,
    zip varchar(10) NULL,
    phone varchar(15) NULL,
    work_phone varchar(15) NULL,
    work_ext varchar(6) NULL,
    email varchar(100) NULL,
    birthdate datetime NULL,
    gender char(1) NULL,
    lst_md_dt datetime NULL,
    l_drname int NULL,
    i_name varchar(10) NULL,
    notes varchar(max) NULL
)

-- The billing of a patient (the books): the account, its entries, insurance allocations, procedures, appointments
CREATE TABLE patient2 (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_patient int NOT NULL,
    guarantor int NULL,
    credit_type bit NOT NULL DEFAULT 0,
    min_amt money NULL,
    min_per money NULL,
    fc_amt money NULL,
    fc_grace int NULL,
    fc_per money NULL,
    collection bit NOT NULL DEFAULT 0,
    due datetime NULL,
    statement datetime NULL,
    doctor_eye varchar(20) NULL,
    recall_nm1 int NOT NULL DEFAULT 0
)

CREATE TABLE books (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_patient int NOT NULL,
    tsn varchar(20) NULL,
    init_ varchar(5) NULL,
    type varchar(12) NULL,
    desc_ varchar(60) NULL,
    amount money NULL,
    due money NULL,
    idue money NULL,
    ddue money NULL,
    payment money NULL,
    billed datetime NULL,
    serv_date datetime NULL,
    dr_id varchar(20) NULL,
    proc_code varchar(10) NULL,
    hold varchar(1) NULL,
    diag_lst varchar(4) NULL,
    diag1_code varchar(10) NULL,
    diag2_code varchar(10) NULL,
    diag3_code varchar(10) NULL,
    diag4_code varchar(10) NULL
)

CREATE TABLE alocpaym (link int IDENTITY(1,1) PRIMARY KEY, paymtsn varchar(20) NULL, aloc_amt money NULL, ins bit NOT NULL DEFAULT 0)
CREATE TABLE tb_proc (link int IDENTITY(1,1) PRIMARY KEY, cd varchar(10) NOT NULL, proc_type varchar(10) NULL, mfr varchar(40) NULL, hcfa_code varchar(10) NULL)
CREATE TABLE schedule_eye (link int IDENTITY(1,1) PRIMARY KEY, l_patient int NOT NULL, date datetime NULL)

-- The report engine: its variables, the routes between tables, rights and results
CREATE TABLE rs_field (
    link int IDENTITY(1,1) PRIMARY KEY,
    full_name varchar(60) NOT NULL,
    dbf_name varchar(30) NULL,
    command varchar(max) NULL,
    f_name varchar(60) NULL,
    rec_type char(1) NULL,
    hard_filt bit NOT NULL DEFAULT 0,
    help_table varchar(30) NULL,
    sort_command varchar(max) NULL,
    imp_name varchar(60) NULL
)

CREATE TABLE rs_sprel (
    link int IDENTITY(1,1) PRIMARY KEY,
    dbf_name varchar(30) NOT NULL,
    to_dbf varchar(30) NOT NULL,
    sub_dbf varchar(30) NOT NULL,
    link_from varchar(60) NOT NULL,
    link_to varchar(60) NOT NULL,
    ord int NOT NULL DEFAULT 1,
    fac_cd_exists bit NOT NULL DEFAULT 0,
    route varchar(20) NOT NULL DEFAULT ''
)

CREATE TABLE rs_real (
    link int IDENTITY(1,1) PRIMARY KEY,
    descript varchar(100) NULL,
    masterdbf varchar(30) NULL,
    table_name varchar(128) NULL,
    sampleSize int NOT NULL DEFAULT 0,
    l_rs_area int NULL,
    fac_cd varchar(10) NULL,
    runamount int NULL,
    last_run datetime NULL,
    full_name varchar(100) NULL
)

CREATE TABLE rs_filt (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_rs_real int NOT NULL,
    l_rs_field int NULL,
    full_name varchar(60) NULL,
    descript varchar(100) NULL,
    ord int NOT NULL DEFAULT 0,
    operator varchar(20) NOT NULL DEFAULT '',
    dbf_name varchar(30) NULL,
    dbf_name2 varchar(30) NULL,
    p1 varchar(10) NOT NULL DEFAULT '',
    c_action varchar(max) NOT NULL DEFAULT '',
    p2 varchar(10) NOT NULL DEFAULT '',
    operator2 varchar(20) NULL,
    filt_value varchar(255) NOT NULL DEFAULT '',
    filt_value2 varchar(255) NOT NULL DEFAULT '',
    route varchar(20) NOT NULL DEFAULT ''
)

CREATE TABLE rs_list (
    link int IDENTITY(1,1) PRIMARY KEY,
    full_name varchar(60) NULL,
    l_template int NULL,
    recordme char(1) NULL,
    sendEmail bit NOT NULL DEFAULT 0,
    EmailSubj varchar(255) NULL,
    EmailMess varchar(max) NULL,
    EmailVar varchar(60) NULL,
    EmailRoute varchar(20) NULL,
    Email_format varchar(10) NULL,
    pdf_format bit NOT NULL DEFAULT 0,
    filt_var bit NOT NULL DEFAULT 0,
    filters bit NOT NULL DEFAULT 0,
    rtfname varchar(100) NULL,
    C37 varchar(60) NULL,
    C38 varchar(60) NULL,
    C39 varchar(60) NULL,
    C40 varchar(60) NULL,
    C41 varchar(60) NULL,
    C42 varchar(60) NULL,
    gsort1 varchar(60) NULL,
    gsort2 varchar(60) NULL,
    gsort3 varchar(60) NULL,
    page_1 bit NOT NULL DEFAULT 0,
    page_2 bit NOT NULL DEFAULT 0,
    page_3 bit NOT NULL DEFAULT 0,
    maxlist bit NOT NULL DEFAULT 0,
    updown char(1) NULL,
    groupsp bit NOT NULL DEFAULT 0,
    p_subtots bit NOT NULL DEFAULT 0
)

CREATE TABLE template_list (
    link int IDENTITY(1,1) PRIMARY KEY,
    title varchar(100) NULL,
    code varchar(max) NULL
)

-- Flat-file exports: the file (type 1 fixed width, 2 delimited) and its fields
CREATE TABLE exports (
    link int IDENTITY(1,1) PRIMARY KEY,
    full_name varchar(60) NULL,
    type char(1) NULL,
    delimiter varchar(10) NULL,
    out_name varchar(255) NULL,
    addnew bit NOT NULL DEFAULT 1,
    begining varchar(max) NULL,
    ending varchar(max) NULL,
    mellavexConnect bit NOT NULL DEFAULT 0,
    ftpencrypt bit NOT NULL DEFAULT 0,
    filt_var bit NOT NULL DEFAULT 0,
    expSummary varchar(max) NULL
)

CREATE TABLE exp_fiel (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_exports int NOT NULL,
    ord int NOT NULL DEFAULT 0,
    l_rs_field int NULL,
    rsfield varchar(60) NULL,
    full_name varchar(255) NULL,
    len int NOT NULL DEFAULT 0,
    rmod int NOT NULL DEFAULT 0,
    amod varchar(20) NULL,
    vfilter varchar(255) NULL,
    occurs int NOT NULL DEFAULT 0,
    l_maps int NULL,
    convrt varchar(20) NULL,
    f_mat varchar(20) NULL,
    xon bit NOT NULL DEFAULT 0,
    hon bit NOT NULL DEFAULT 0,
    overrideon bit NOT NULL DEFAULT 0,
    osch_type varchar(10) NULL
)

-- Code maps (a code of the program to the code of another system)
CREATE TABLE maps (
    link int IDENTITY(1,1) PRIMARY KEY,
    full_name varchar(60) NULL
)

-- Letters and their templates
CREATE TABLE rs_let (
    link int IDENTITY(1,1) PRIMARY KEY,
    full_name varchar(60) NULL,
    shortname varchar(20) NULL,
    l_template int NULL,
    l_template_lbl int NULL,
    p_label bit NOT NULL DEFAULT 0,
    labelvars varchar(max) NULL,
    pdf_format bit NOT NULL DEFAULT 0,
    filt_var bit NOT NULL DEFAULT 0,
    saveRTFInDB bit NOT NULL DEFAULT 0,
    sendemail bit NOT NULL DEFAULT 0,
    emailvar varchar(60) NULL,
    emailroute varchar(20) NULL,
    email_format varchar(10) NULL,
    EmailSubj varchar(255) NULL,
    EmailMess varchar(max) NULL,
    faxvar varchar(60) NULL,
    fax_type varchar(20) NULL,
    sortby varchar(60) NULL,
    verletter int NOT NULL DEFAULT 0,
    ident varchar(20) NULL,
    recordme char(1) NULL,
    overoption bit NOT NULL DEFAULT 0,
    autofax bit NOT NULL DEFAULT 0,
    autoelec bit NOT NULL DEFAULT 0,
    coverfl varchar(10) NULL
)

-- The letters of a verification set (rs_let.ident) and the records they verify
CREATE TABLE rs_let2 (
    link int IDENTITY(1,1) PRIMARY KEY,
    ident varchar(20) NULL,
    letter varchar(60) NULL,
    dbf_name varchar(30) NULL,
    type varchar(20) NULL
)

CREATE TABLE verheaders (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_rs_let int NULL,
    header varchar(max) NULL
)

CREATE TABLE verletters (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_rs_let int NULL,
    l_vstatus int NULL,
    l_file_dbf int NULL,
    file_dbf varchar(30) NULL,
    file_cd varchar(10) NULL,
    file_kind varchar(60) NULL,
    file_text varchar(255) NULL,
    fee int NOT NULL DEFAULT 0,
    zip varchar(10) NULL,
    state varchar(2) NULL,
    city varchar(40) NULL,
    addr varchar(60) NULL,
    addr2 varchar(60) NULL,
    letrefno int NULL,
    recordme char(1) NULL,
    dr_id varchar(20) NULL,
    fax varchar(20) NULL,
    seconds varchar(10) NULL,
    faxdate varchar(20) NULL,
    coverfl varchar(10) NULL,
    email varchar(100) NULL,
    send_date datetime NULL,
    fac_cd varchar(10) NULL,
    ver_elec bit NOT NULL DEFAULT 0,
    letter varchar(max) NULL,
    dr_lname varchar(40) NULL,
    dr_fname varchar(40) NULL,
    dr_iname varchar(10) NULL,
    drsuffix varchar(10) NULL,
    drtitle varchar(20) NULL,
    label varchar(max) NULL
)

CREATE TABLE fax_pool (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_rs_let int NULL,
    l_vstatus int NULL,
    l_file_dbf int NULL,
    file_dbf varchar(30) NULL,
    compress char(1) NULL,
    faxno varchar(20) NULL,
    seconds varchar(10) NULL,
    faxdate varchar(20) NULL,
    coverfl varchar(255) NULL,
    sendnm varchar(60) NULL,
    faxsent bit NOT NULL DEFAULT 0,
    letter varchar(max) NULL,
    header varchar(max) NULL,
    fromaddress varchar(100) NULL,
    fileExtn varchar(10) NULL,
    pdfCode varbinary(max) NULL
)

CREATE TABLE letlabels (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_vstatus int NULL,
    dte datetime NULL,
    label varchar(max) NULL
)

CREATE TABLE templates (
    link int IDENTITY(1,1) PRIMARY KEY,
    title varchar(100) NULL,
    type varchar(10) NULL,
    code varchar(max) NULL,
    pdfCode varbinary(max) NULL
)

CREATE TABLE reporter_audit (
    link int IDENTITY(1,1) PRIMARY KEY,
    start_time datetime NULL,
    end_time datetime NULL,
    duration_secs int NULL,
    filter_link int NULL,
    report_type varchar(20) NULL,
    report_link int NULL,
    l_syslogin int NULL,
    error varchar(max) NULL,
    template_name varchar(100) NULL,
    template_size int NULL,
    output_size int NULL
)

CREATE TABLE vstatus (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_rs_real int NULL,
    l_rs_let int NULL,
    status varchar(20) NULL,
    start_date datetime NULL,
    initials varchar(10) NULL,
    NumEmails int NULL,
    NumFaxes int NULL,
    NumLetters int NULL
)

CREATE TABLE ticlet (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NULL,
    file_text varchar(255) NULL,
    letter varchar(100) NULL,
    send_date datetime NULL,
    computer varchar(20) NULL,
    area varchar(10) NULL,
    fac_cd varchar(10) NULL,
    letrefno int NULL,
    type varchar(10) NULL,
    letterContents varchar(max) NULL,
    pdfCode varbinary(max) NULL,
    file_dbf varchar(30) NULL,
    file_cd varchar(10) NULL,
    file_kind varchar(60) NULL,
    l_file_dbf int NULL,
    l_vstatus int NULL,
    ver_elec bit NOT NULL DEFAULT 0,
    v_date1 datetime NULL,
    v_date2 datetime NULL,
    position varchar(60) NULL,
    udf5 varchar(60) NULL,
    recv_date datetime NULL
)

CREATE TABLE applet (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NULL,
    file_text varchar(255) NULL,
    letter varchar(100) NULL,
    send_date datetime NULL,
    computer varchar(20) NULL,
    area varchar(10) NULL,
    fac_cd varchar(10) NULL,
    letrefno int NULL,
    type varchar(10) NULL,
    letterContents varchar(max) NULL,
    pdfCode varbinary(max) NULL,
    file_dbf varchar(30) NULL,
    file_cd varchar(10) NULL,
    file_kind varchar(60) NULL,
    l_file_dbf int NULL,
    l_vstatus int NULL,
    ver_elec bit NOT NULL DEFAULT 0,
    v_date1 datetime NULL,
    v_date2 datetime NULL,
    position varchar(60) NULL,
    udf5 varchar(60) NULL,
    recv_date datetime NULL
)

CREATE TABLE pattick (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_patient int NULL,
    l_admit int NULL,
    l_complaint int NULL,
    file_text varchar(255) NULL,
    letter varchar(100) NULL,
    send_date datetime NULL,
    computer varchar(20) NULL,
    area varchar(10) NULL,
    fac_cd varchar(10) NULL,
    letrefno int NULL,
    type varchar(10) NULL,
    letterContents varchar(max) NULL,
    pdfCode varbinary(max) NULL,
    note varchar(max) NULL
)

CREATE TABLE rs_area (
    link int IDENTITY(1,1) PRIMARY KEY,
    dbf_name varchar(30) NOT NULL,
    descript varchar(60) NULL,
    security int NOT NULL DEFAULT 0
)

CREATE TABLE syslogin (
    link int IDENTITY(1,1) PRIMARY KEY,
    initials varchar(10) NULL,
    full_name varchar(60) NULL,
    email varchar(100) NULL,
    levelaccss varchar(100) NULL
)

CREATE TABLE syslogin_fields (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_syslogin int NOT NULL,
    dbf_name varchar(30) NOT NULL,
    field_name varchar(60) NOT NULL,
    r bit NOT NULL DEFAULT 0,
    fac_cd varchar(10) NOT NULL DEFAULT ''
)

CREATE TABLE facaccess (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_syslogin int NOT NULL,
    fac_cd varchar(10) NOT NULL,
    active123 char(1) NULL
)

CREATE TABLE group_users (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_syslogin int NOT NULL,
    l_groups int NOT NULL
)

CREATE TABLE TemporaryRTF (
    link int IDENTITY(1,1) PRIMARY KEY,
    code varchar(max) NULL
)

-- The medical staff
CREATE TABLE drname (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    dr_fname varchar(40) NULL,
    dr_lname varchar(40) NULL,
    drtitle varchar(20) NULL,
    dr_no_ext varchar(20) NULL,
    dr_iname varchar(10) NULL,
    drsuffix varchar(10) NULL,
    email varchar(100) NULL,
    ss_no varchar(32) NULL,
    birthdate datetime NULL,
    gender char(1) NULL,
    ethnic varchar(10) NULL,
    f_lang1 varchar(10) NULL,
    f_lang2 varchar(10) NULL,
    f_lang3 varchar(10) NULL,
    f_lang4 varchar(10) NULL
)

CREATE TABLE stfstatu (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    fac_cd varchar(10) NOT NULL,
    active123 char(1) NULL,
    udf1 varchar(20) NULL,
    l_secfile int NULL,
    secnum varchar(10) NULL,
    ss_no varchar(32) NULL
)

CREATE TABLE cme_speaker (
    link int IDENTITY(1,1) PRIMARY KEY,
    ss_no varchar(32) NULL
)

CREATE TABLE dr_spec (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    spec varchar(60) NULL,
    specialty varchar(10) NULL,
    refer bit NOT NULL DEFAULT 1,
    fac_cd varchar(10) NULL,
    primspec bit NOT NULL DEFAULT 0
)

-- The physician directory web site: its settings (html_ed, one row a directory code) and what it searches
CREATE TABLE html_ed (
    link int IDENTITY(1,1) PRIMARY KEY,
    cd varchar(20) NOT NULL,
    access_opt varchar(60) NULL,
    l_syslogin int NULL,
    l_drfilter int NULL,
    l_searchResultsDr int NULL,
    l_drInfo int NULL,
    PagedResults bit NOT NULL DEFAULT 0,
    PagedResultsSize int NOT NULL DEFAULT 10,
    PagedResultsControls varchar(100) NOT NULL DEFAULT '',
    UsePrintOption bit NOT NULL DEFAULT 0,
    UseEmailOption bit NOT NULL DEFAULT 0,
    GlobalAddrTypes varchar(255) NOT NULL DEFAULT '',
    FacilityAddrTypes varchar(255) NOT NULL DEFAULT '',
    CallbackDisclaimer varchar(max) NOT NULL DEFAULT '',
    CallbackBottom varchar(max) NOT NULL DEFAULT '',
    CallbackCompDisclaimer varchar(max) NOT NULL DEFAULT '',
    contactHeader varchar(255) NOT NULL DEFAULT '',
    callback_opt varchar(60) NOT NULL DEFAULT '',
    l_actionopdr int NULL,
    l_actiongpdr int NULL,
    actionntdr varchar(max) NOT NULL DEFAULT ''
)

CREATE TABLE html_CustomFields (
    link int IDENTITY(1,1) PRIMARY KEY,
    txt varchar(60) NULL
)

CREATE TABLE html_CustomSearch (
    link int IDENTITY(1,1) PRIMARY KEY,
    html_cd varchar(20) NOT NULL,
    SearchField int NOT NULL,
    LabelText varchar(100) NULL,
    Visible bit NOT NULL DEFAULT 1,
    PageOrder int NOT NULL DEFAULT 0
)

CREATE TABLE address1 (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    sch_type varchar(10) NULL,
    loc_code varchar(10) NULL,
    zip varchar(10) NULL,
    referrable bit NOT NULL DEFAULT 1,
    weekend bit NOT NULL DEFAULT 0,
    evenings bit NOT NULL DEFAULT 0,
    mon_hrs varchar(20) NULL,
    tues_hrs varchar(20) NULL,
    wednes_hrs varchar(20) NULL,
    thurs_hrs varchar(20) NULL,
    fri_hrs varchar(20) NULL,
    addr varchar(60) NULL,
    addr2 varchar(60) NULL,
    city varchar(40) NULL,
    state varchar(2) NULL,
    phone varchar(20) NULL
)

CREATE TABLE addrfactyp (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_address1 int NOT NULL,
    cd varchar(10) NOT NULL
)

CREATE TABLE sf_doci (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    l_sf_ins int NULL,
    l_sf_medg int NULL,
    providerno varchar(20) NULL
)

CREATE TABLE train (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    cd varchar(10) NULL,
    sch_type varchar(10) NULL,
    fac_cd varchar(10) NOT NULL DEFAULT '',
    fdate datetime NULL,
    tdate datetime NULL,
    position varchar(60) NULL,
    udf5 varchar(60) NULL,
    pict1 varchar(255) NULL
)

CREATE TABLE educate (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    cd varchar(10) NULL,
    sch_type varchar(10) NULL,
    fac_cd varchar(10) NOT NULL DEFAULT '',
    fdate datetime NULL,
    tdate datetime NULL,
    degree varchar(20) NULL,
    pict1 varchar(255) NULL
)

-- The other records a verification letter is sent about: licences, malpractice cover, references, work history
CREATE TABLE credent (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    cd varchar(10) NULL,
    sch_type varchar(10) NULL,
    fac_cd varchar(10) NOT NULL DEFAULT '',
    issue_dt datetime NULL,
    lic_date datetime NULL,
    lic_num varchar(30) NULL,
    pict1 varchar(255) NULL
)

CREATE TABLE carry (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    cd varchar(10) NULL,
    sch_type varchar(10) NULL,
    fac_cd varchar(10) NOT NULL DEFAULT '',
    enroll_dt datetime NULL,
    expdate datetime NULL,
    policy_no varchar(30) NULL,
    cover varchar(60) NULL,
    pict1 varchar(255) NULL
)

CREATE TABLE proref (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    cd varchar(10) NULL,
    sch_type varchar(10) NULL,
    fac_cd varchar(10) NOT NULL DEFAULT '',
    sal varchar(10) NULL,
    fname varchar(40) NULL,
    lname varchar(40) NULL,
    title varchar(20) NULL,
    addr varchar(60) NULL,
    addr2 varchar(60) NULL,
    city varchar(40) NULL,
    state varchar(2) NULL,
    zip varchar(10) NULL,
    email varchar(100) NULL,
    fax varchar(20) NULL,
    autofax bit NOT NULL DEFAULT 0,
    autoemail bit NOT NULL DEFAULT 0
)

CREATE TABLE workhist (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    cd varchar(10) NULL,
    sch_type varchar(10) NULL,
    fac_cd varchar(10) NOT NULL DEFAULT '',
    full_name varchar(60) NULL,
    addr varchar(60) NULL,
    addr2 varchar(60) NULL,
    city varchar(40) NULL,
    state varchar(2) NULL,
    zip varchar(10) NULL,
    email varchar(100) NULL,
    fax varchar(20) NULL,
    autofax bit NOT NULL DEFAULT 0,
    autoemail bit NOT NULL DEFAULT 0,
    from_date datetime NULL,
    to_date datetime NULL
)

CREATE TABLE dr_expert (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    expertise varchar(10) NULL
)

CREATE TABLE dr_lan (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    lan_cd varchar(10) NULL
)

CREATE TABLE zipcodes (
    zip varchar(10) NOT NULL PRIMARY KEY,
    lati float NULL,
    long float NULL
)

CREATE TABLE facility (
    link int IDENTITY(1,1) PRIMARY KEY,
    fac_cd varchar(10) NOT NULL,
    full_name varchar(60) NULL,
    udf1 varchar(20) NULL,
    EmailSubj varchar(255) NULL,
    EmailMess varchar(max) NULL
)

CREATE TABLE msl_hits (
    link int IDENTITY(1,1) PRIMARY KEY,
    dte varchar(10) NULL,
    time varchar(8) NULL,
    page varchar(30) NULL,
    dr_id varchar(20) NULL,
    fac_cd varchar(10) NULL,
    specialty varchar(10) NULL,
    facudf1 varchar(20) NULL,
    location varchar(10) NULL,
    medgroup varchar(10) NULL,
    insurance varchar(10) NULL,
    educate varchar(10) NULL,
    language varchar(10) NULL,
    ethnic varchar(10) NULL,
    gender varchar(10) NULL,
    age1 varchar(10) NULL,
    age2 varchar(10) NULL,
    zip varchar(10) NULL,
    zipradius varchar(10) NULL,
    wends varchar(10) NULL,
    weves varchar(10) NULL,
    wdays varchar(10) NULL,
    interest varchar(10) NULL
)

CREATE TABLE rs_brchr (
    link int IDENTITY(1,1) PRIMARY KEY,
    descript varchar(100) NULL,
    inactive bit NOT NULL DEFAULT 0
)

-- Classes (community education) and their sections; the slots, sessions and referrals are below
CREATE TABLE rf_class (
    link int IDENTITY(1,1) PRIMARY KEY,
    classtitle varchar(60) NULL,
    l_rs_let int NULL
)

CREATE TABLE rf_sectn (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_rf_class int NULL,
    sec_title varchar(60) NULL,
    l_sf_let int NULL,
    l_rs_email int NULL,
    l_rs_conf int NULL
)

-- Meetings and their attendance, and the schedules of the physicians (the calendars)
CREATE TABLE mename (
    link int IDENTITY(1,1) PRIMARY KEY,
    me_date datetime NULL,
    l_meet_grp int NULL
)

CREATE TABLE drmeet (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_mename int NULL,
    dr_id varchar(20) NULL,
    dr_name varchar(60) NULL,
    dte datetime NULL,
    mtitle varchar(60) NULL,
    attn varchar(2) NULL,
    fac_cd varchar(10) NOT NULL DEFAULT ''
)

CREATE TABLE meet_grp (link int IDENTITY(1,1) PRIMARY KEY, txt varchar(60) NULL)
CREATE TABLE mestatus (cd varchar(2) NOT NULL PRIMARY KEY, txt varchar(40) NULL)

-- The attendance of each physician by meeting and status, counted (MEETINGS)
CREATE TABLE hlsmecat (
    dr_id varchar(20) NOT NULL,
    fac_cd varchar(10) NOT NULL DEFAULT '',
    full_name varchar(60) NULL,
    mtitle varchar(60) NULL,
    txt varchar(40) NULL,
    bc char(1) NULL,
    cnt int NOT NULL DEFAULT 0
)

CREATE TABLE er_tab (
    link int IDENTITY(1,1) PRIMARY KEY,
    cd varchar(10) NULL,
    txt varchar(60) NULL
)

CREATE TABLE ersched (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NULL,
    er_cd varchar(10) NULL,
    dte datetime NULL,
    sttus varchar(10) NULL,
    start_tm varchar(8) NULL,
    end_tm varchar(8) NULL,
    fac_cd varchar(10) NULL
)

CREATE TABLE rf_tick (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_sf_pop int NULL,
    l_on_call int NULL,
    l_drname int NULL,
    oper_init varchar(10) NULL,
    actionop varchar(10) NULL,
    tic_dtet datetime NULL,
    summary1 varchar(255) NULL,
    summary2 varchar(max) NULL,
    summary3 varchar(255) NULL,
    note varchar(max) NULL,
    l_usr_act int NULL,
    l_usr_grp int NULL,
    how_heard varchar(10) NULL,
    l_pop_pat int NULL,
    specialty varchar(10) NULL,
    l_sf_ins int NULL,
    l_sf_docl int NULL,
    app_dtet datetime NULL,
    cr_ref char(1) NULL
)

CREATE TABLE rf_cbhst (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_pop_call int NULL,
    l_pop_pat int NULL,
    l_usr_act int NULL,
    l_usr_init int NULL,
    l_usr_grp int NULL,
    dtet_in datetime NULL,
    cb_type varchar(4) NULL,
    phone varchar(15) NULL,
    notes varchar(max) NULL,
    cb_dtet datetime NULL,
    cb_id int NULL
)

-- The lists of the search form
CREATE TABLE spec_tab (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL, inettxt varchar(60) NOT NULL DEFAULT '', descript_alt_lang varchar(60) NULL, inet_acces bit NOT NULL DEFAULT 1, inactive bit NOT NULL DEFAULT 0)
CREATE TABLE exp_tab (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL, descript_alt_lang varchar(60) NULL, inet_acces bit NOT NULL DEFAULT 1, inactive bit NOT NULL DEFAULT 0)
CREATE TABLE lan_tab (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL, descript_alt_lang varchar(60) NULL, inet_acces bit NOT NULL DEFAULT 1, inactive bit NOT NULL DEFAULT 0)
CREATE TABLE eth_tab (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL, inet_acces bit NOT NULL DEFAULT 1, inactive bit NOT NULL DEFAULT 0)
CREATE TABLE loc_tab (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL, inet_acces bit NOT NULL DEFAULT 1, inactive bit NOT NULL DEFAULT 0)
CREATE TABLE school (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL, inet_acces bit NOT NULL DEFAULT 1, inactive bit NOT NULL DEFAULT 0,
    fac_cd varchar(10) NOT NULL DEFAULT '', addr varchar(60) NULL, addr2 varchar(60) NULL, city varchar(40) NULL, state varchar(2) NULL, zip varchar(10) NULL,
    email varchar(100) NULL, fax varchar(20) NULL, autofax bit NOT NULL DEFAULT 0, autoemail bit NOT NULL DEFAULT 0, ver_elec bit NOT NULL DEFAULT 0, payfee money NULL)
CREATE TABLE hospital (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL, inet_acces bit NOT NULL DEFAULT 1, inactive bit NOT NULL DEFAULT 0,
    fac_cd varchar(10) NOT NULL DEFAULT '', addr varchar(60) NULL, addr2 varchar(60) NULL, city varchar(40) NULL, state varchar(2) NULL, zip varchar(10) NULL,
    email varchar(100) NULL, fax varchar(20) NULL, autofax bit NOT NULL DEFAULT 0, autoemail bit NOT NULL DEFAULT 0, ver_elec bit NOT NULL DEFAULT 0, payfee money NULL)
CREATE TABLE statelic (link int IDENTITY(1,1) PRIMARY KEY, cd varchar(10) NOT NULL, txt varchar(60) NULL,
    addr varchar(60) NULL, addr2 varchar(60) NULL, city varchar(40) NULL, state varchar(2) NULL, zip varchar(10) NULL,
    email varchar(100) NULL, fax varchar(20) NULL, autofax bit NOT NULL DEFAULT 0, autoemail bit NOT NULL DEFAULT 0, ver_elec bit NOT NULL DEFAULT 0, payfee money NULL)
CREATE TABLE insur (link int IDENTITY(1,1) PRIMARY KEY, cd varchar(10) NOT NULL, txt varchar(60) NULL, fac_cd varchar(10) NOT NULL DEFAULT '',
    addr varchar(60) NULL, addr2 varchar(60) NULL, city varchar(40) NULL, state varchar(2) NULL, zip varchar(10) NULL,
    email varchar(100) NULL, fax varchar(20) NULL, autofax bit NOT NULL DEFAULT 0, autoemail bit NOT NULL DEFAULT 0, ver_elec bit NOT NULL DEFAULT 0, payfee money NULL)
CREATE TABLE educ_arr (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL)
CREATE TABLE affi_arr (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL)
CREATE TABLE lic_arr (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL)
CREATE TABLE mal_arr (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL)
CREATE TABLE pro_arr (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL)
CREATE TABLE whs_arr (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL)
CREATE TABLE staname (cd varchar(2) NOT NULL PRIMARY KEY, txt varchar(40) NULL)
CREATE TABLE sf_medg (link int IDENTITY(1,1) PRIMARY KEY, name varchar(60) NULL, inet_acces bit NOT NULL DEFAULT 1, inactive bit NOT NULL DEFAULT 0)
CREATE TABLE sf_ins (link int IDENTITY(1,1) PRIMARY KEY, name varchar(60) NULL, inet_acces bit NOT NULL DEFAULT 1, inactive bit NOT NULL DEFAULT 0)
CREATE TABLE sf_tab (link int IDENTITY(1,1) PRIMARY KEY, id varchar(10) NOT NULL, code varchar(10) NOT NULL, descript varchar(60) NULL, inactive bit NOT NULL DEFAULT 0)

-- The users' sessions, the service log and the patients' records that a merge of two patients moves
CREATE TABLE active_user (
    link int IDENTITY(1,1) PRIMARY KEY,
    loginId varchar(60) NOT NULL,
    sessionVars varchar(max) NOT NULL DEFAULT '',
    tempSessionVars varchar(max) NOT NULL DEFAULT ''
)

CREATE TABLE GARLADORServiceLog (
    link int IDENTITY(1,1) PRIMARY KEY,
    logText varchar(max) NULL,
    logID varchar(20) NULL,
    logSource varchar(40) NULL
)

CREATE TABLE admit (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_patient int NULL,
    fac_cd varchar(10) NULL,
    adm_dtet datetime NULL,
    pat_id2 varchar(20) NOT NULL DEFAULT '',
    att_phys varchar(20) NULL
)

-- Admission statistics of a physician by period (ADMITHIST)
CREATE TABLE aihis (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    fac_cd varchar(10) NOT NULL DEFAULT '',
    dd datetime NULL,
    ap int NOT NULL DEFAULT 0,
    ao int NOT NULL DEFAULT 0,
    adis int NOT NULL DEFAULT 0,
    aser int NOT NULL DEFAULT 0,
    acon int NOT NULL DEFAULT 0,
    pt_days int NOT NULL DEFAULT 0,
    alos float NOT NULL DEFAULT 0
)

CREATE TABLE proc_pat (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, proc_dtet datetime NULL, proc_code varchar(10) NULL, dr_id varchar(20) NULL, note varchar(max) NULL)
CREATE TABLE utiladm (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, note varchar(max) NULL)
CREATE TABLE caserev (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, l_proc_pat int NULL, note varchar(max) NULL)
CREATE TABLE claims (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, l_proc_pat int NULL, note varchar(max) NULL)
CREATE TABLE incident (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, l_proc_pat int NULL, note varchar(max) NULL)
CREATE TABLE infesurv (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, l_proc_pat int NULL, note varchar(max) NULL)
CREATE TABLE consult (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, l_proc_pat int NULL, note varchar(max) NULL)
CREATE TABLE monitor (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, l_proc_pat int NULL, note varchar(max) NULL)
CREATE TABLE utlzmgt (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, l_proc_pat int NULL, note varchar(max) NULL)
CREATE TABLE druguse (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, l_proc_pat int NULL, note varchar(max) NULL)
CREATE TABLE blooduse (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, l_proc_pat int NULL, note varchar(max) NULL)
CREATE TABLE constay (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, note varchar(max) NULL)
CREATE TABLE pat_tran (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, note varchar(max) NULL)
CREATE TABLE patins (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL)
CREATE TABLE dr_chk (link int IDENTITY(1,1) PRIMARY KEY, l_admit int NULL, l_patient int NULL, dr_id varchar(20) NULL, fac_cd varchar(10) NULL,
    l_chklist int NULL, l_secfile_dept int NULL, secnum varchar(10) NULL, specialty varchar(10) NULL, fdate datetime NULL, tdate datetime NULL,
    last_calc datetime NULL, serviceCalculate datetime NULL, chk_cd varchar(10) NULL, cl1 datetime NULL, cl2 datetime NULL, cl3 datetime NULL, notes varchar(max) NULL)

-- Privileges: the privilege file of a facility (its items and levels of approval), the request of a physician (pvlege) and what was granted
CREATE TABLE pvfile (
    link int IDENTITY(1,1) PRIMARY KEY,
    fac_cd varchar(10) NOT NULL DEFAULT '',
    l_template int NULL,
    p1_text varchar(255) NULL,
    p1_let1 varchar(max) NULL,
    p1_let2 varchar(max) NULL,
    title1 varchar(60) NULL,
    title2 varchar(60) NULL,
    title3 varchar(60) NULL,
    r1 varchar(60) NULL, r2 varchar(60) NULL, r3 varchar(60) NULL, r4 varchar(60) NULL, r5 varchar(60) NULL, r6 varchar(60) NULL, r7 varchar(60) NULL, r8 varchar(60) NULL, r9 varchar(60) NULL,
    s1 datetime NULL, s2 datetime NULL, s3 datetime NULL, s4 datetime NULL, s5 datetime NULL, s6 datetime NULL, s7 datetime NULL, s8 datetime NULL, s9 datetime NULL,
    t1 bit NOT NULL DEFAULT 0, t2 bit NOT NULL DEFAULT 0, t3 bit NOT NULL DEFAULT 0, t4 bit NOT NULL DEFAULT 0, t5 bit NOT NULL DEFAULT 0, t6 bit NOT NULL DEFAULT 0, t7 bit NOT NULL DEFAULT 0, t8 bit NOT NULL DEFAULT 0, t9 bit NOT NULL DEFAULT 0
)

CREATE TABLE pvlege (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_pvfile int NOT NULL,
    dr_id varchar(20) NOT NULL,
    qq0 varchar(255) NULL, qq1 varchar(255) NULL, qq2 varchar(255) NULL, qq3 varchar(255) NULL, qq4 varchar(255) NULL, qq5 varchar(255) NULL, qq6 varchar(255) NULL, qq7 varchar(255) NULL, qq8 varchar(255) NULL, qq9 varchar(255) NULL
)

CREATE TABLE pvitem (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_pvfile int NOT NULL,
    countv int NOT NULL DEFAULT 0,
    cd varchar(10) NULL,
    item_text varchar(max) NULL,
    tier int NOT NULL DEFAULT 0,
    prim bit NOT NULL DEFAULT 0,
    haveans bit NOT NULL DEFAULT 1
)

CREATE TABLE pvgrant (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_pvitem int NOT NULL,
    l_pvlege int NOT NULL,
    req_lne varchar(2) NULL,
    gra_lne varchar(2) NULL,
    mon_lne varchar(10) NULL,
    needed int NULL,
    completed int NULL,
    datemet datetime NULL,
    lifetime int NULL,
    note varchar(max) NULL
)

CREATE TABLE reason (cd varchar(10) NOT NULL PRIMARY KEY, txt varchar(60) NULL)

-- Checklists (an OPPE profile is one): their items, and the answers and figures of each physician
CREATE TABLE chklist (
    link int IDENTITY(1,1) PRIMARY KEY,
    cd varchar(10) NULL,
    sch_type varchar(10) NULL,
    txt varchar(60) NULL,
    f_start1 int NOT NULL DEFAULT 0, due1 int NOT NULL DEFAULT 0,
    f_start2 int NOT NULL DEFAULT 0, due2 int NOT NULL DEFAULT 0,
    f_start3 int NOT NULL DEFAULT 0, due3 int NOT NULL DEFAULT 0
)

CREATE TABLE chklist_items (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_chklist int NOT NULL,
    item_order int NOT NULL DEFAULT 0,
    item_col_order int NOT NULL DEFAULT 0,
    calculate bit NOT NULL DEFAULT 0,
    output_type int NOT NULL DEFAULT 0,
    measure_type varchar(10) NULL,
    l_rs_real_num int NULL,
    l_rs_real_denom int NULL,
    num_date_field varchar(60) NULL,
    denom_date_field varchar(60) NULL,
    variable varchar(60) NULL,
    variable_denom varchar(60) NULL,
    variable_desc varchar(60) NULL,
    topnum int NULL,
    sum_num bit NOT NULL DEFAULT 0,
    sum_denom bit NOT NULL DEFAULT 0
)

CREATE TABLE dr_chk_items (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_dr_chk int NOT NULL,
    l_chklist_items int NOT NULL,
    number_response float NULL,
    date_response datetime NULL,
    txt varchar(255) NULL,
    grpCD varchar(60) NULL,
    debug varchar(max) NULL,
    added_list varchar(max) NULL,
    added_list_denom varchar(max) NULL,
    removed_list varchar(max) NULL,
    removed_list_denom varchar(max) NULL
)
CREATE TABLE complaint (link int IDENTITY(1,1) PRIMARY KEY, l_patient int NULL, l_complainant int NULL)
CREATE TABLE mb_memaf (link int IDENTITY(1,1) PRIMARY KEY, l_sf_pop int NULL)
CREATE TABLE mb_memct (link int IDENTITY(1,1) PRIMARY KEY, l_sf_pop int NULL)
CREATE TABLE mb_memdr (link int IDENTITY(1,1) PRIMARY KEY, l_sf_pop int NULL)
CREATE TABLE mb_memin (link int IDENTITY(1,1) PRIMARY KEY, l_sf_pop int NULL)
CREATE TABLE mb_mempg (link int IDENTITY(1,1) PRIMARY KEY, l_patient int NULL)
CREATE TABLE mb_serv (link int IDENTITY(1,1) PRIMARY KEY, l_sf_pop int NULL)
CREATE TABLE patmedrec (link int IDENTITY(1,1) PRIMARY KEY, l_patient int NULL)
CREATE TABLE rf_sess (link int IDENTITY(1,1) PRIMARY KEY, l_sf_pop int NULL,
    refer_dt datetime NULL, l_let_call int NULL, l_let_pat int NULL, call_sent bit NOT NULL DEFAULT 0)
CREATE TABLE rf_sslot (link int IDENTITY(1,1) PRIMARY KEY, l_sf_pop int NULL,
    l_rf_sectn int NULL, enroll_dt datetime NULL, lettersent bit NOT NULL DEFAULT 0, emailSent bit NOT NULL DEFAULT 0, confSent bit NOT NULL DEFAULT 0, date_conf_sent datetime NULL)
CREATE TABLE sf_hist (link int IDENTITY(1,1) PRIMARY KEY, l_patient int NULL)
CREATE TABLE sf_rela (link int IDENTITY(1,1) PRIMARY KEY, l_patient int NULL, l_patient_2 int NULL)
CREATE TABLE visitor (link int IDENTITY(1,1) PRIMARY KEY, l_patient int NULL)
CREATE TABLE rf_ref (link int IDENTITY(1,1) PRIMARY KEY, l_pop_call int NULL, l_pop_pat int NULL,
    l_rf_sess int NULL, l_rf_class int NULL, lettersent bit NOT NULL DEFAULT 0)

INSERT INTO TimeZoneList (TimeZoneID, TimeZoneName, offsetFromServer) VALUES (1, 'Server time', 0)
INSERT INTO sysmsl (rptoutfolder) VALUES ('')
INSERT INTO sysmsl2 (ITPPassChanged) VALUES (0)
INSERT INTO sysmsl3 (serverTimeZone, encryptSSN) VALUES (1, 0)
INSERT INTO rs_real (descript, masterdbf) VALUES ('Physician directory', 'DRNAME')
INSERT INTO html_ed (cd, access_opt, callback_opt, l_drfilter) VALUES ('WEB', 'YYYYYYYYYYYYYYYYNNNN', 'YYYYYY', 1)
INSERT INTO html_ed (cd, access_opt, callback_opt, l_drfilter) VALUES ('MOBILE', 'YYYYYYYYYYYYYYYYNNNN', 'YYYYYY', 1)
GO

-- Runs an INSERT statement and returns the key of the new row.
CREATE PROCEDURE Insert_record @inSQLString varchar(8000)
AS
BEGIN
    SET NOCOUNT ON
    EXEC (@inSQLString)
    RETURN @@IDENTITY
END
GO

-- Reserves inQuantity numbers of the counter inFieldName (a column of sysmsl2) and gives back the last of them.
CREATE PROCEDURE NextIncrement @inFieldName varchar(30), @inQuantity varchar(10)
AS
BEGIN
    SET NOCOUNT ON
    EXEC ('UPDATE sysmsl2 SET ' + @inFieldName + ' = ' + @inFieldName + ' + ' + @inQuantity)
    EXEC ('SELECT ' + @inFieldName + ' FROM sysmsl2')
END
GO

-- The due date of an item (section and column) of a checklist, in the checklist of one physician.
CREATE FUNCTION dbo.checkduedate(@l_dr_chk int, @cd varchar(10), @item_order int, @item_col_order int) RETURNS datetime
AS
BEGIN
    RETURN (SELECT max(dci.date_response) FROM dr_chk_items dci JOIN chklist_items ci ON ci.link = dci.l_chklist_items JOIN chklist c ON c.link = ci.l_chklist
            WHERE dci.l_dr_chk = @l_dr_chk AND c.cd = @cd AND ci.item_order = @item_order AND ci.item_col_order = @item_col_order)
END
GO

-- The server's time moved to the time zone of the installation.
CREATE FUNCTION dbo.GetTimeZoneDate() RETURNS datetime
AS
BEGIN
    RETURN (SELECT dateadd(hh, isnull(max(offsetFromServer), 0), getdate()) FROM TimeZoneList JOIN sysmsl3 ON TimeZoneID = serverTimeZone)
END
GO

-- The SHA-1 of a text, the digest kept with each audit row.
CREATE FUNCTION dbo.Sha1ExtendedHash(@input varchar(max)) RETURNS varbinary(20)
AS
BEGIN
    RETURN HASHBYTES('SHA1', @input)
END
GO
