USE DB_NAME;
CREATE TABLE DBVersion (version nvarchar(50));
CREATE TABLE VisitorsPicture (idVisitorsPictures nvarchar(36) PRIMARY KEY, idVisitors nvarchar(50), imageName nvarchar(255), imageBytes image);
CREATE TABLE LprInfoReceived (idLprInfoReceived nvarchar(36) PRIMARY KEY, [date] datetime, plate nvarchar(20), imageName nvarchar(255), imageBytes image, idDevices nvarchar(50));
