-- The tables and columns of the dive centre's Access files that MiroRio reads and writes, for the
-- SQLite files that stand in for them (stubs/OleDb). One schema serves every file the ini names:
-- DB1 (guests, check-ins, dives, settings), DB2 (Prefs, STAGIONI), DB3 and NTLLOG.mdb (Log) and
-- NTLAPP_EN.mda (TB_Settings with the Smtp and Ftp values).
-- In CLIENTI and CLIENTICK, ID is a plain column: @@IDENTITY gives the table's own row counter.

CREATE TABLE TB_Settings (
    DCID INTEGER,
    WSAPI_Endpoint TEXT,
    WSAPI_Username TEXT,
    WSAPI_Password TEXT,
    WSAPI_Divebase TEXT,
    WSAPI_LastSyncDt DATETIME,
    OtherPrefs TEXT,
    SmtpHost TEXT,
    SmtpUser TEXT,
    SmtpPwd TEXT,
    FtpHost TEXT,
    FtpUser TEXT,
    FtpPwd TEXT
);

CREATE TABLE CLIENTI (
    ID INTEGER,
    DCID INTEGER,
    tiposogg INTEGER,
    SrcType TEXT,
    SrcID TEXT,
    cognome TEXT,
    nome TEXT,
    nickname TEXT,
    sex TEXT,
    dtnasc DATETIME,
    nazione TEXT,
    language TEXT,
    tel TEXT,
    email TEXT,
    assicura TEXT,
    didabrev TEXT,
    brevetto TEXT,
    livbrev INTEGER,
    nbrev TEXT,
    iddoc TEXT,
    ischeckedin BIT DEFAULT 0,
    dtedit DATETIME,
    rifcheckin INTEGER,
    riflastckin INTEGER,
    WebPassword TEXT,
    CrtImgFilename TEXT,
    DocImgFilename TEXT,
    CliImgFilename TEXT
);

CREATE TABLE CLIENTICK (
    ID INTEGER,
    rifcli INTEGER,
    NScaricoResp INTEGER,
    dtin DATETIME,
    dtout DATETIME,
    tipoatt TEXT,
    room TEXT,
    ndives INTEGER,
    dtlastdive DATETIME,
    WEBEqpData TEXT,
    rifhotel INTEGER,
    riftourop INTEGER
);

CREATE TABLE CLIENTIDOC (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    filename TEXT,
    rifcli INTEGER,
    doctype INTEGER,
    TS DATETIME
);

CREATE TABLE TB_CC (ID INTEGER PRIMARY KEY AUTOINCREMENT, descr TEXT);
CREATE TABLE TB_Languages (ID INTEGER PRIMARY KEY AUTOINCREMENT, descr TEXT);
CREATE TABLE TB_Didattiche (ID INTEGER PRIMARY KEY AUTOINCREMENT, descr TEXT);
CREATE TABLE TB_Brevetti (ID INTEGER PRIMARY KEY AUTOINCREMENT, descr TEXT, livello INTEGER);
CREATE TABLE TB_NProg (yy INTEGER, nextnckin INTEGER);

CREATE TABLE DIVES (ID INTEGER PRIMARY KEY AUTOINCREMENT, dt DATETIME);
CREATE TABLE DIVESDTT (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    TS DATETIME,
    rifDive INTEGER,
    rifcli INTEGER,
    rifSite INTEGER,
    rifstaff INTEGER,
    rifcorso INTEGER,
    ndive INTEGER,
    profmax REAL,
    bot INTEGER,
    air INTEGER,
    isStaff BIT DEFAULT 0
);
CREATE TABLE TB_DiveSites (ID INTEGER PRIMARY KEY AUTOINCREMENT, descr TEXT);
CREATE TABLE ATTIVITA (ID INTEGER PRIMARY KEY AUTOINCREMENT, riflistino INTEGER);
CREATE TABLE LISTINO (ID INTEGER PRIMARY KEY AUTOINCREMENT, descr TEXT);

CREATE TABLE Prefs (RunningCount INTEGER);
CREATE TABLE STAGIONI ([filename] TEXT, IsActive BIT);

CREATE TABLE Log (
    ID INTEGER PRIMARY KEY AUTOINCREMENT,
    SessionID TEXT,
    LogDate DATETIME,
    Level TEXT,
    Caller TEXT,
    Operation TEXT,
    Action TEXT,
    Message TEXT,
    ExtraData TEXT
);
