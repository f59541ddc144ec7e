// Stand-in for the engine-pack download host: serves one file on 127.0.0.1 until Enter is pressed.
// Usage: PackServer <file> [port]. Prints the url, size and SHA-256 that packs.json needs.
using System.Security.Cryptography;
using ZenriTra.Stubs;

if (args.Length < 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("usage: PackServer <file> [port]");
    return 2;
}

using var server = new PackServer(args[0], args.Length > 1 ? int.Parse(args[1]) : 8787);
using (var file = File.OpenRead(args[0]))
{
    Console.WriteLine($"url       {server.Url}");
    Console.WriteLine($"sizeBytes {file.Length}");
    Console.WriteLine($"sha256    {Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant()}");
}
Console.WriteLine("Serving; press Enter to stop.");
Console.ReadLine();
return 0;
