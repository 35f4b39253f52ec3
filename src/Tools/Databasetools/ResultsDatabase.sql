-- Tables of the results database that GetParamValueFromDB and GetUnitStatusFromDB read.
CREATE TABLE viewParameterResult (TesterID NVARCHAR(50), SerialID NVARCHAR(50), NodeName NVARCHAR(100),
    ParamName NVARCHAR(100), NumResult FLOAT, LastVisit INT);
CREATE TABLE viewSessionUnitInfov2 (UUT_SN NVARCHAR(50), TesterID NVARCHAR(50), GlobalResult NVARCHAR(20), LastVisit INT);
