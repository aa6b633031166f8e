// STAND-IN licence server (see RefusingLicenseServer): dotnet run --project stubs/LicenseServer [prefix]
using Fensario.Stubs;

var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8765/";
using var listener = RefusingLicenseServer.Start(prefix);
Console.WriteLine($"Licence-server stand-in on {prefix} — refuses every request. Ctrl+C stops it.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
