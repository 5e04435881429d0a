// Stand-in for the cloud services: writes the stored sign-ins under the settings folder.
// Usage: dotnet run --project stubs/CloudStandIn -- <settingsFolder> <port>
CloudStandIn.SignInStandIn.WriteMicrosoft(args[0]);
