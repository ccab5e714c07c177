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
    groupsp int NOT NULL DEFAULT 0
)

CREATE TABLE sysmsl2 (
    link int IDENTITY(1,1) PRIMARY KEY,
    EmailSubj varchar(255) NULL,
    EmailMess varchar(max) NULL,
    ITPPass varchar(100) NULL,
    ITPPassChanged bit NOT NULL DEFAULT 0
)

CREATE TABLE sysmsl3 (
    link int IDENTITY(1,1) PRIMARY KEY,
    serverTimeZone int NULL,
    encryptSSN bit NOT NULL DEFAULT 0,
    ccowtoken varchar(100) NULL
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
    initials varchar(10) NULL
)

CREATE TABLE patient (
    link int IDENTITY(1,1) PRIMARY KEY,
    first_name varchar(40) NULL,
    last_name varchar(40) NULL,
    ss_no varchar(32) NULL
)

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
    sort_command varchar(max) NULL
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
    last_run datetime NULL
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
    NumEmails int NULL
)

CREATE TABLE ticlet (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NULL,
    file_text varchar(255) NULL,
    letter varchar(100) NULL,
    send_date datetime NULL,
    computer varchar(20) NULL,
    area varchar(10) NULL,
    fac_cd varchar(10) NULL
)

CREATE TABLE applet (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NULL,
    file_text varchar(255) NULL,
    letter varchar(100) NULL,
    send_date datetime NULL,
    computer varchar(20) NULL,
    area varchar(10) NULL,
    fac_cd varchar(10) NULL
)

CREATE TABLE pattick (
    link int IDENTITY(1,1) PRIMARY KEY,
    l_patient int NULL,
    l_complaint int NULL,
    file_text varchar(255) NULL,
    letter varchar(100) NULL,
    send_date datetime NULL,
    computer varchar(20) NULL,
    area varchar(10) NULL,
    fac_cd varchar(10) NULL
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
    email varchar(100) NULL,
    ss_no varchar(32) NULL
)

CREATE TABLE stfstatu (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    fac_cd varchar(10) NOT NULL,
    active123 char(1) NULL
)

CREATE TABLE dr_spec (
    link int IDENTITY(1,1) PRIMARY KEY,
    dr_id varchar(20) NOT NULL,
    spec varchar(60) NULL,
    fac_cd varchar(10) NULL
)

INSERT INTO TimeZoneList (TimeZoneID, TimeZoneName, offsetFromServer) VALUES (1, 'Server time', 0)
INSERT INTO sysmsl (rptoutfolder) VALUES ('')
INSERT INTO sysmsl2 (ITPPassChanged) VALUES (0)
INSERT INTO sysmsl3 (serverTimeZone, encryptSSN) VALUES (1, 0)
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

-- The server's time moved to the time zone of the installation.
CREATE FUNCTION dbo.GetTimeZoneDate() RETURNS datetime
AS
BEGIN
    RETURN (SELECT dateadd(hh, isnull(max(offsetFromServer), 0), getdate()) FROM TimeZoneList JOIN sysmsl3 ON TimeZoneID = serverTimeZone)
END
GO
