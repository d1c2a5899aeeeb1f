using System;
using FtpComLib;

// Plays the COM host's part, as the FoxPro lines at the top of src/IFtpService.cs do.
// Usage: dotnet run --project examples -- HOST PORT USER PASSWORD
var loFtp    = new FtpService();
var loConfig = loFtp.GetConfig();
loConfig.Host     = args[0];
loConfig.Port     = int.Parse(args[1]);
loConfig.UserName = args[2];
loConfig.Password = args[3];

var loResult = loFtp.Connect();
Console.WriteLine("Connect: " + loResult.Success + " " + loResult.StatusCode + " " + loResult.Message);
Console.WriteLine("Directory: " + loFtp.GetCurrentDirectory());
foreach (IFtpFileInfo loFile in loFtp.ListCurrentDirectory())
    Console.WriteLine(loFile.Name);
loFtp.Disconnect();
