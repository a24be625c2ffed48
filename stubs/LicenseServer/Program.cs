// Runs the licence-server stand-in (LicenseServer.cs) until Enter: set LicenseServerUrl in
// %APPDATA%\SeldaNex\settings.json to the address printed. It refuses every key.
using var server = new SeldaNex.Stubs.LicenseServerStandIn(args.Length > 0 ? int.Parse(args[0]) : 0);
Console.WriteLine("Licence-server stand-in (always refuses) on " + server.Url);
Console.ReadLine();
