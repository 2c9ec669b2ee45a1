// Stands in for: the Cyrafen control-plane and update server process. Runs ControlPlaneStandIn with standin-data.json
// and the certificate that setup.sh made, on https://0.0.0.0:443 unless URLs are given as arguments.
using System.Security.Cryptography.X509Certificates;
using NorbeVio.Stubs.ControlPlane;

var urls = args.Length > 0 ? args : ["https://0.0.0.0:443"];
using var certificate = X509Certificate2.CreateFromPemFile("/etc/norbevio-standin/localhost.crt", "/etc/norbevio-standin/localhost.key");
await using var standIn = await ControlPlaneStandIn.StartAsync(urls, Path.Combine(AppContext.BaseDirectory, "standin-data.json"), certificate);
Console.WriteLine($"Cyrafen control-plane stand-in listening on {string.Join(", ", urls)}. Ctrl+C stops it.");
await standIn.WaitForShutdownAsync();
