// Start of the cloud server stand-in (see Ersatz.cs):
//   dotnet run --project stubs/cloud -- --urls http://127.0.0.1:5080 --daten cloud-daten.json
AlroVan.CloudErsatz.Ersatz.Bauen(args).Run();
