-- SignFlow schema (SQL Server)
CREATE TABLE sfwForm (
    FormID NVARCHAR(20) NOT NULL,
    FormName NVARCHAR(50),
    PRIMARY KEY (FormID)
);
CREATE TABLE sfwLevel (
    FormID NVARCHAR(20) NOT NULL,
    LevelID INT NOT NULL,
    PRIMARY KEY (FormID, LevelID)
);
CREATE TABLE sfwLevelPassUsers (
    FormID NVARCHAR(20) NOT NULL,
    LevelID INT NOT NULL,
    payCode NVARCHAR(20) NOT NULL,
    PRIMARY KEY (FormID, LevelID, payCode)
);
CREATE TABLE sfwLevelDecideUsers (
    FormID NVARCHAR(20) NOT NULL,
    LevelID INT NOT NULL,
    payCode NVARCHAR(20) NOT NULL,
    PRIMARY KEY (FormID, LevelID, payCode)
);
CREATE TABLE sfwLevelPassUsersDync (
    FormID NVARCHAR(20) NOT NULL,
    LevelID INT NOT NULL,
    FormPK NVARCHAR(50) NOT NULL,
    UserID NVARCHAR(20) NOT NULL,
    DyncFlag CHAR(1),
    PRIMARY KEY (FormID, LevelID, FormPK, UserID)
);
CREATE TABLE sfwRecMain (
    FormID NVARCHAR(20) NOT NULL,
    FormPK NVARCHAR(50) NOT NULL,
    CurrentLevelID INT,
    UserID INT,
    UserName NVARCHAR(50),
    FormNumber NVARCHAR(50),
    Descript NVARCHAR(200),
    SendDate DATETIME,
    MailToFirstLevelFlag CHAR(1),
    FinishFlag CHAR(1),
    sfwSuperTime DATETIME,
    sfwSuperID INT,
    sfwSuperName NVARCHAR(50),
    PRIMARY KEY (FormID, FormPK)
);
CREATE TABLE sfwRecTop (
    CaseID INT NOT NULL,
    SNo SMALLINT NOT NULL,
    FormID NVARCHAR(20) NOT NULL,
    FormPK NVARCHAR(50) NOT NULL,
    PRIMARY KEY (CaseID, SNo)
);
CREATE TABLE sfwRecDtlLog (
    FormID NVARCHAR(20) NOT NULL,
    FormPK NVARCHAR(50) NOT NULL,
    SNo SMALLINT NOT NULL,
    PRIMARY KEY (FormID, FormPK, SNo)
);
CREATE TABLE sfwConfirmable (
    CaseID INT NOT NULL,
    FormID NVARCHAR(20) NOT NULL,
    FormPK NVARCHAR(50) NOT NULL,
    UserID INT,
    UserName NVARCHAR(50),
    FormNumber NVARCHAR(50),
    Descript NVARCHAR(200),
    SendDate DATETIME,
    sfwSuperTime DATETIME,
    sfwSuperID INT,
    sfwSuperName NVARCHAR(50),
    PRIMARY KEY (CaseID, FormID, FormPK)
);
CREATE TABLE sfwConfirmableBak (
    CaseID INT NOT NULL,
    FormID NVARCHAR(20) NOT NULL,
    FormPK NVARCHAR(50) NOT NULL,
    FormID_To NVARCHAR(20),
    FormPK_To NVARCHAR(50),
    UserID INT,
    UserName NVARCHAR(50),
    FormNumber NVARCHAR(50),
    Descript NVARCHAR(200),
    SendDate DATETIME,
    sfwSuperTime DATETIME,
    sfwSuperID INT,
    sfwSuperName NVARCHAR(50),
    PRIMARY KEY (CaseID, FormID, FormPK)
);
CREATE TABLE sfwPayable (
    CaseID INT NOT NULL,
    FormID NVARCHAR(20) NOT NULL,
    FormPK NVARCHAR(50) NOT NULL,
    UserID INT,
    UserName NVARCHAR(50),
    FormNumber NVARCHAR(50),
    Descript NVARCHAR(200),
    SendDate DATETIME,
    sfwSuperTime DATETIME,
    sfwSuperID INT,
    sfwSuperName NVARCHAR(50),
    PRIMARY KEY (CaseID, FormID, FormPK)
);
CREATE TABLE sfwPayableUsers (
    payCode NVARCHAR(20) NOT NULL,
    PRIMARY KEY (payCode)
);
CREATE TABLE sysBaseUser (
    PK_usrNo INT NOT NULL,
    payCode NVARCHAR(20),
    PRIMARY KEY (PK_usrNo)
);
CREATE TABLE basPayName (
    payCode NVARCHAR(20) NOT NULL,
    payName NVARCHAR(50),
    payKind CHAR(1),
    payEMail NVARCHAR(100),
    PRIMARY KEY (payCode)
);
CREATE TABLE codDepMgr (
    dptCode NVARCHAR(20) NOT NULL,
    payCode NVARCHAR(20) NOT NULL,
    PRIMARY KEY (dptCode, payCode)
);
CREATE TABLE codControlPlanPN (
    codCodeVer SMALLINT NOT NULL,
    plnPlanCode NVARCHAR(20) NOT NULL,
    PRIMARY KEY (codCodeVer, plnPlanCode)
);
CREATE TABLE codPlanDtlPN (
    codCodeVer SMALLINT NOT NULL,
    plnPlanCode NVARCHAR(20) NOT NULL,
    plnPrjPMCode NVARCHAR(20),
    PRIMARY KEY (codCodeVer, plnPlanCode)
);
