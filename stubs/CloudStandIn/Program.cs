// Stand-in for the cloud services: writes the stored sign-ins under the settings folder, then
// serves the Drive stand-in until stopped.
// Usage: dotnet run --project stubs/CloudStandIn -- <settingsFolder> <port>
using Microsoft.Extensions.Hosting;

CloudStandIn.SignInStandIn.WriteGoogle(args[0]);
CloudStandIn.SignInStandIn.WriteMicrosoft(args[0]);
CloudStandIn.DriveStandIn.Start("http://127.0.0.1:" + args[1]).WaitForShutdown();
