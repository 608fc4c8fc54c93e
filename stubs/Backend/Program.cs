/*
 * Stand-in for the app's REST backend, which cannot be had here. Runs on its own with
 * dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
 */
Backend.StandInBackend.Create(args).Run();
