// Sustituto (stand-in) del servidor de Drametia. Arranque: dotnet run --project stubs/Drametia.Server
Drametia.Server.ServerApp.Build(args).Run();
