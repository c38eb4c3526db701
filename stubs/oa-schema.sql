-- Stand-in schema of the OA system's MySQL database (tables of the OA product that the program reads/writes through OAConnection); runs on MariaDB, no data rows.
-- Dates are VARCHAR(10) 'yyyy-MM-dd' and times VARCHAR(8) 'HH:mm:ss', as the OA product stores them: the code keeps
-- '1900-00-00' placeholders, compares date fields with '' and with CURDATE(), and expects DATEDIFF to give NULL for
-- text that is not a date. Choice codes (ywzt, jffxdj, jfjz, yt), L/T and prices are text: the code writes '' into
-- them, tests them against '' and '0', and reads them back as text.
-- Table names are case sensitive on Linux: Hrmresource is spelled as the code spells it.

CREATE TABLE IF NOT EXISTS workflow_requestbase (
    REQUESTID   INT           NOT NULL PRIMARY KEY,
    REQUESTNAME VARCHAR(1000) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS workflow_requestlog (
    logid       INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    requestid   INT          NOT NULL,
    nodeid      INT          NULL,
    logtype     CHAR(1)      NULL,
    operatedate VARCHAR(10)  NULL,
    operatetime VARCHAR(8)   NULL,
    KEY idx_requestlog_request (requestid, nodeid)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS Hrmresource (
    ID       INT          NOT NULL PRIMARY KEY,
    lastname VARCHAR(100) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS hrmdepartment (
    id             INT          NOT NULL PRIMARY KEY,
    departmentname VARCHAR(200) NULL,
    supdepid       INT          NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- R&D projects (browse target of formtable_main_23.yfxm)
CREATE TABLE IF NOT EXISTS uf_gxyfxm (
    id   INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    yfxm VARCHAR(200) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- material codes (browse target of formtable_main_23_dt1.wlbmyf)
CREATE TABLE IF NOT EXISTS uf_wlbm (
    id   INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    wlbm VARCHAR(100) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- R&D purchase request, header (lcbh YFCGSQ...)
CREATE TABLE IF NOT EXISTS formtable_main_23 (
    id        INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    requestId INT          NULL,
    lcbh      VARCHAR(100) NULL,
    djbh      VARCHAR(100) NULL,
    sqrq      VARCHAR(10)  NULL,
    sqr       INT          NULL,
    yfxm      INT          NULL,
    yt        VARCHAR(10)  NULL,
    KEY idx_fm23_request (requestId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- R&D purchase request, lines
CREATE TABLE IF NOT EXISTS formtable_main_23_dt1 (
    id       INT           NOT NULL AUTO_INCREMENT PRIMARY KEY,
    mainid   INT           NOT NULL,
    xh       VARCHAR(20)   NULL,
    wlbmyf   INT           NULL,
    wlbmcjd  VARCHAR(100)  NULL,
    wlmc     VARCHAR(500)  NULL,
    wlgg     VARCHAR(500)  NULL,
    sqsl     DECIMAL(15,2) NULL,
    dhrq     VARCHAR(10)   NULL,
    wlbz     VARCHAR(50)   NULL,
    onebj    VARCHAR(50)   NULL,
    onezje   VARCHAR(50)   NULL,
    twobj    VARCHAR(50)   NULL,
    twozje   VARCHAR(50)   NULL,
    gys      VARCHAR(200)  NULL,
    cncgfzr  VARCHAR(100)  NULL,
    yfcgfzr  VARCHAR(100)  NULL,
    ywzt     VARCHAR(10)   NULL,
    jffxdj   VARCHAR(10)   NULL,
    jfjz     VARCHAR(10)   NULL,
    cnjhjfrq VARCHAR(10)   NULL,
    yfjhjfrq VARCHAR(10)   NULL,
    KEY idx_fm23dt1_main (mainid)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- purchase order (transfer) lines: request number + material code of lines already turned into orders
CREATE TABLE IF NOT EXISTS formtable_main_39_dt1 (
    id       INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    mainid   INT          NULL,
    cgsqdjbh VARCHAR(100) NULL,
    wlbm     VARCHAR(100) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- purchasing organisations (browse target of formtable_main_24.sqzz)
CREATE TABLE IF NOT EXISTS uf_cgsqzz (
    id   INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    sqzz VARCHAR(200) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- expense / payment request (djbh = ERP payment request number)
CREATE TABLE IF NOT EXISTS formtable_main_24 (
    id        INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    requestId INT          NULL,
    djbh      VARCHAR(100) NULL,
    szbm      INT          NULL,
    sqzz      INT          NULL,
    KEY idx_fm24_request (requestId)
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;

-- OA department -> ERP department mapping
CREATE TABLE IF NOT EXISTS uf_oa_kingdee_dept (
    id     INT          NOT NULL AUTO_INCREMENT PRIMARY KEY,
    zzmc   VARCHAR(200) NULL,
    oabm   VARCHAR(200) NULL,
    sjbm   VARCHAR(200) NULL,
    jdbmbh VARCHAR(100) NULL,
    jdbmmc VARCHAR(200) NULL
) ENGINE=InnoDB DEFAULT CHARSET=utf8mb4;
