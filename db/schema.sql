-- NorvoRo's own tables, table type and stored procedures in the SQL Server database that DBHelpe
-- connects to. Columns are the ones the controllers read and write.
-- The ERP/WMS/login tables the program only reads are in stubs/SqlServerStandIn/host-tables.sql.

-- BOM register: one row per product code + BOM version (DeliverController)
CREATE TABLE Product_BOM_Master (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    ProductCode NVARCHAR(100) NOT NULL,
    BOMVersion NVARCHAR(100) NOT NULL,
    ProductName NVARCHAR(255) NULL,
    Status INT NOT NULL DEFAULT 0,
    CreateTime DATETIME NULL DEFAULT GETDATE(),
    UpdateTime DATETIME NULL DEFAULT GETDATE()
);
CREATE INDEX IX_Product_BOM_Master_ProductCode ON Product_BOM_Master(ProductCode);

-- Flattened BOM expanded from T_BD_BOM/T_BD_BOMENTRY (DeliverController.cs InsertBomDetail)
CREATE TABLE Product_BOM_Detail (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    ProductCode NVARCHAR(100) NOT NULL,
    BOMVersion NVARCHAR(100) NOT NULL DEFAULT '',
    ParentMaterialId NVARCHAR(100) NULL,
    ChildMaterialId NVARCHAR(100) NOT NULL,
    UsageQty DECIMAL(28,10) NOT NULL DEFAULT 0,
    Level INT NOT NULL DEFAULT 0,
    MaterialName NVARCHAR(255) NULL,
    Spec NVARCHAR(500) NULL,
    Unit NVARCHAR(50) NULL,
    IsVirtual INT NOT NULL DEFAULT 0,
    CreateTime DATETIME NULL DEFAULT GETDATE()
);
CREATE INDEX IX_Product_BOM_Detail_ProductCode ON Product_BOM_Detail(ProductCode);
CREATE INDEX IX_Product_BOM_Detail_Parent ON Product_BOM_Detail(ParentMaterialId);
CREATE INDEX IX_Product_BOM_Detail_Child ON Product_BOM_Detail(ChildMaterialId);

-- Production schedules (DeliverController SaveSchedule, SaveImportedSchedule)
CREATE TABLE Production_Schedule (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    ProductCode NVARCHAR(100) NOT NULL,
    BOMVersion NVARCHAR(100) NOT NULL,
    ProductType NVARCHAR(100) NULL,
    Factory NVARCHAR(100) NULL,
    Region NVARCHAR(100) NULL,
    Country NVARCHAR(100) NULL,
    PlanStartDate DATE NULL,
    PlanEndDate DATE NULL,
    Status NVARCHAR(50) NULL,
    Remark NVARCHAR(1000) NULL,
    CreateUser NVARCHAR(100) NULL,
    CreateTime DATETIME NULL DEFAULT GETDATE(),
    UpdateTime DATETIME NULL DEFAULT GETDATE()
);
CREATE INDEX IX_Production_Schedule_PlanEndDate ON Production_Schedule(PlanEndDate);

-- Daily output of a schedule (DeliverController SaveScheduleDetail)
CREATE TABLE Production_Schedule_Detail (
    ScheduleId INT NOT NULL,
    ProductCode NVARCHAR(100) NULL,
    BOMVersion NVARCHAR(100) NULL,
    PlanDate DATE NOT NULL,
    DailyOutput DECIMAL(18,4) NOT NULL DEFAULT 0
);
CREATE INDEX IX_Production_Schedule_Detail_ScheduleId ON Production_Schedule_Detail(ScheduleId);

-- Daily material requirement per schedule (DeliverController RecalcScheduleRequirement)
CREATE TABLE Material_Requirement (
    ScheduleId INT NOT NULL,
    ProductCode NVARCHAR(100) NULL,
    BOMVersion NVARCHAR(100) NULL,
    ChildMaterialId NVARCHAR(100) NOT NULL,
    MaterialName NVARCHAR(255) NULL,
    Spec NVARCHAR(500) NULL,
    Unit NVARCHAR(50) NULL,
    BOMLevel INT NULL,
    BOMUsageQty DECIMAL(28,10) NULL,
    PlanDate DATE NOT NULL,
    DailyRequirement DECIMAL(28,10) NOT NULL DEFAULT 0
);
CREATE INDEX IX_Material_Requirement_ScheduleId ON Material_Requirement(ScheduleId);
CREATE INDEX IX_Material_Requirement_Child ON Material_Requirement(ChildMaterialId);

-- Material delivery control per schedule + child material (DeliverController SyncDeliveryFromRequirement,
-- AutoSyncErpStockGlobalCore, CalcStopDateGlobal, SaveDelivery)
CREATE TABLE Material_Delivery (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    ScheduleId INT NOT NULL,
    ProductCode NVARCHAR(100) NULL,
    BOMVersion NVARCHAR(100) NULL,
    ChildMaterialId NVARCHAR(100) NOT NULL,
    MaterialName NVARCHAR(255) NULL,
    BOMLevel INT NULL,
    ProductTypes NVARCHAR(500) NULL,
    Supplier NVARCHAR(400) NULL,
    Purchaser NVARCHAR(100) NULL,
    ExpectedStopDate DATE NULL,
    ExpectedArrivalDate DATE NULL,
    DeliveryRisk NVARCHAR(20) NULL,
    ZhenZeStock DECIMAL(28,10) NULL DEFAULT 0,
    JinJiangStock DECIMAL(28,10) NULL DEFAULT 0,
    ZiYangStock DECIMAL(28,10) NULL DEFAULT 0,
    ERPStockQty DECIMAL(28,10) NULL DEFAULT 0,
    InTransitQty DECIMAL(28,10) NULL DEFAULT 0,
    LineSideStock DECIMAL(28,10) NULL DEFAULT 0,
    MassInTransit DECIMAL(28,10) NULL DEFAULT 0,
    ResearchInTransit DECIMAL(28,10) NULL DEFAULT 0,
    ReceivedQty DECIMAL(28,10) NULL DEFAULT 0,
    AvailableStock DECIMAL(28,10) NULL DEFAULT 0,
    DeliveryProgress NVARCHAR(500) NULL,
    Remark NVARCHAR(1000) NULL,
    CreateTime DATETIME NULL DEFAULT GETDATE(),
    UpdateTime DATETIME NULL DEFAULT GETDATE()
);
CREATE INDEX IX_Material_Delivery_ScheduleId ON Material_Delivery(ScheduleId);
CREATE INDEX IX_Material_Delivery_Child ON Material_Delivery(ChildMaterialId);

-- Arrival batches of a delivery (DeliverController SaveArrivalPlan, ImportBatchArrivalPlan)
CREATE TABLE Arrival_Plan (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    DeliveryId INT NOT NULL,
    BatchNo INT NOT NULL DEFAULT 0,
    ExpectedArrivalDate DATE NULL,
    ActualArrivalDate DATE NULL,
    ArrivalQty DECIMAL(18,4) NOT NULL DEFAULT 0,
    Status NVARCHAR(20) NULL,
    CreateTime DATETIME NULL DEFAULT GETDATE(),
    UpdateTime DATETIME NULL DEFAULT GETDATE()
);
CREATE INDEX IX_Arrival_Plan_DeliveryId ON Arrival_Plan(DeliveryId);

-- Line-side stock per material code (DeliverController SaveProductionDelivery, ImportProductionDelivery)
CREATE TABLE Production_Delivery (
    Id INT IDENTITY(1,1) PRIMARY KEY,
    MaterialCode NVARCHAR(100) NOT NULL,
    MaterialName NVARCHAR(255) NULL,
    LineSideStock DECIMAL(18,4) NOT NULL DEFAULT 0,
    StockDate DATE NULL,
    CreateTime DATETIME NULL DEFAULT GETDATE(),
    UpdateTime DATETIME NULL DEFAULT GETDATE()
);
CREATE INDEX IX_Production_Delivery_MaterialCode ON Production_Delivery(MaterialCode);

-- Page usage counter per month (Common/WmsCommonFunction.cs UpUserCount)
CREATE TABLE T_Oth_DevelopmentInfo (
    FYear INT NOT NULL,
    FMonth INT NOT NULL,
    FNumber NVARCHAR(50) NOT NULL,
    FName NVARCHAR(255) NULL,
    FCount INT NOT NULL DEFAULT 0
);
CREATE INDEX IX_T_Oth_DevelopmentInfo_FNumber ON T_Oth_DevelopmentInfo(FNumber);
GO

-- Table-valued parameter of the two procedures: OA purchase request numbers (djbh)
-- (ProcurementController BuildPoDateMapBySp / BuildReceiveDateMapBySp)
CREATE TYPE dbo.Utf8DjbhList AS TABLE (
    djbh NVARCHAR(100)
);
GO

-- First ERP purchase order date per OA purchase request number.
-- Link as in ProcurementController GetProcurementBoardList: T_PUR_POORDERENTRY.FSRCBILLNO holds the request numbers,
-- separated by ',' '，' or ' '; only audited (FSTATUS 40), undeleted orders count.
-- The separators are turned into ',' and the list wrapped in commas, so the match is exact.
CREATE PROCEDURE dbo.SP_GetPoFirstDateByDjbhList
    @DjbhList dbo.Utf8DjbhList READONLY
AS
BEGIN
    SET NOCOUNT ON;
    SELECT L.djbh, MIN(PO.FDATE) AS firstPoDate
    FROM @DjbhList L
    INNER JOIN T_PUR_POORDERENTRY POE
        ON (',' + REPLACE(REPLACE(POE.FSRCBILLNO, N'，', ','), ' ', ',') + ',') LIKE ('%,' + L.djbh + ',%')
    INNER JOIN T_PUR_POORDER PO ON PO.FINTERID = POE.FINTERID
    WHERE ISNULL(PO.FDELETED, 0) = 0
      AND ISNULL(POE.FDELETED, 0) = 0
      AND PO.FSTATUS = 40
    GROUP BY L.djbh
    ORDER BY L.djbh
END
GO

-- First receipt date per OA purchase request number and receipt entry id (FENTRYID).
-- Link as in ProcurementController GetProcurementBoardList: request number -> T_PUR_POORDERENTRY.FSRCBILLNO ->
-- T_PUR_POORDER.FBILLNO = T_PUR_RECEIVEENTRY.FORDERBILLNO -> T_PUR_RECEIVE; only audited
-- (FSTATUS 40), undeleted orders and receipts count. The caller keys the result by djbh + "_" + FENTRYID
-- and matches it against the OA line number xh, as GetProcurementBoardList matches rnEntryId with xh.
CREATE PROCEDURE dbo.SP_GetReceiveFirstDateByDjbhList
    @DjbhList dbo.Utf8DjbhList READONLY
AS
BEGIN
    SET NOCOUNT ON;
    SELECT L.djbh, RNE.FENTRYID, MIN(RN.FDATE) AS firstReceiveDate
    FROM @DjbhList L
    INNER JOIN T_PUR_POORDERENTRY POE
        ON (',' + REPLACE(REPLACE(POE.FSRCBILLNO, N'，', ','), ' ', ',') + ',') LIKE ('%,' + L.djbh + ',%')
    INNER JOIN T_PUR_POORDER PO ON PO.FINTERID = POE.FINTERID
    INNER JOIN T_PUR_RECEIVEENTRY RNE ON RNE.FORDERBILLNO = PO.FBILLNO
    INNER JOIN T_PUR_RECEIVE RN ON RN.FINTERID = RNE.FINTERID
    WHERE ISNULL(PO.FDELETED, 0) = 0
      AND ISNULL(POE.FDELETED, 0) = 0
      AND PO.FSTATUS = 40
      AND ISNULL(RN.FDELETED, 0) = 0
      AND ISNULL(RNE.FDELETED, 0) = 0
      AND RN.FSTATUS = 40
    GROUP BY L.djbh, RNE.FENTRYID
    ORDER BY L.djbh, RNE.FENTRYID
END
GO
