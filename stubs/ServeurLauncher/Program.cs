// Stand-in of the launcher's web server, for tests and tries (see Serveur.cs).
// Arguments: the port, the data file, the file where the certificate is written as PEM.
var app = await ServeurLauncher.Serveur.DemarrerAsync(int.Parse(args[0]), args[1], args[2]);

await app.WaitForShutdownAsync();
