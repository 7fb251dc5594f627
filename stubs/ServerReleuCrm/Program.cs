/*
 * STAND-IN: pornește serverul de test care ține locul releului și al CRM-ului.
 * dotnet run --project stubs/ServerReleuCrm -- [--port N] [--token T]
 */
using ClearViewer.Stubs;

int port = 5080;
string token = "token-dev";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    else if (args[i] == "--token") token = args[i + 1];
}
await using var server = await ServerReleuCrm.PornesteAsync(new SetariServer { Port = port, TokenInrolare = token });
Console.WriteLine($"CRM: {server.Adresa}  releu: {server.AdresaReleu}  token de inrolare: {token}");
await server.AsteaptaOprireaAsync();
