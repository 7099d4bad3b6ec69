-- The two tables that DDCExchangeMB keeps in step, in types that SQL Server and SQLite both take.
CREATE TABLE tblExchangeSensitiveData (
    ItemGUID NVARCHAR(255),
    MailPath NVARCHAR(1000),
    MailboxName NVARCHAR(255),
    ExchangeServer NVARCHAR(255),
    ClassificationType NVARCHAR(1000),
    RiskLevel BIGINT,
    MonetaryValue BIGINT,
    Count BIGINT,
    Compliance NVARCHAR(1000)
);

CREATE TABLE tblExchErrorInfo (
    ClassifierType NVARCHAR(50),
    AgentServer NVARCHAR(255),
    MailPath NVARCHAR(1000),
    ErrorMessage NVARCHAR(2000),
    errorTime NVARCHAR(50),
    Criticality NVARCHAR(50),
    ExchangeServer NVARCHAR(255),
    ProfileId INT,
    ItemGUID NVARCHAR(255),
    Subject NVARCHAR(1000),
    MailboxName NVARCHAR(255),
    ReservedDateTime NVARCHAR(50)
);
