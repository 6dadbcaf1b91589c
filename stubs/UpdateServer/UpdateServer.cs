// Stand-in for the game's update server: publishes a folder as a manifest and 1 MiB blocks
// over HTTP on a loopback address, answers Range requests and prints one line per request.
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ElmeRo.Stubs;

public sealed class UpdateServer : IDisposable
{
    private const int BlockSize = 1 << 20;
    private readonly HttpListener listener = new();
    private readonly Dictionary<string, (string File, long Offset, int Size)> blocks = new(StringComparer.OrdinalIgnoreCase);
    private readonly string basePath;
    private readonly TextWriter log;

    public Manifest Manifest { get; }

    public UpdateServer(string prefix, string folder, string version, TextWriter log,
        string? launcher = null, string? launcherVersion = null, string? prereqs = null)
    {
        this.log = TextWriter.Synchronized(log);
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        Manifest = new Manifest { Version = version, Prereqs = prereqs, LauncherVersion = launcherVersion };
        if (launcher is not null) Manifest.Launcher = Publish(launcher, Path.GetFileName(launcher));
        foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            Manifest.Files.Add(Publish(file, file.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/')));
        basePath = new Uri(prefix).AbsolutePath;
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Cuts a file into blocks and remembers where each block lies.</summary>
    private FileEntry Publish(string file, string path)
    {
        var entry = new FileEntry { Path = path, Sha256 = Updater.HashFile(file) };
        using var reader = new BinaryReader(File.OpenRead(file));
        using var sha = SHA256.Create();
        for (byte[] block; (block = reader.ReadBytes(BlockSize)).Length > 0;)
        {
            var hash = BitConverter.ToString(sha.ComputeHash(block)).Replace("-", "").ToLowerInvariant();
            if (!blocks.ContainsKey(hash)) blocks[hash] = (file, entry.Size, block.Length);
            entry.Chunks.Add(new ChunkEntry { Sha256 = hash, Size = block.Length });
            entry.Size += block.Length;
        }
        return entry;
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }   // stopped
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        var range = request.Headers["Range"];
        var name = request.Url!.AbsolutePath.Substring(basePath.Length);
        try
        {
            if (name == "manifest.json")
                Send(response, Encoding.UTF8.GetBytes(Manifest.ToJson()), "application/json");
            else if (name.StartsWith("blobs/") && blocks.TryGetValue(name.Substring(6), out var block))
            {
                // Only the form the launcher sends: "bytes=N-".
                var from = range is null ? 0 : long.Parse(range.Substring(6).TrimEnd('-'));
                if (from >= block.Size)
                {
                    response.StatusCode = 416;
                    response.AddHeader("Content-Range", $"bytes */{block.Size}");
                }
                else
                {
                    using var reader = new BinaryReader(File.OpenRead(block.File));
                    reader.BaseStream.Position = block.Offset + from;
                    if (range is not null)
                    {
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", $"bytes {from}-{block.Size - 1}/{block.Size}");
                    }
                    Send(response, reader.ReadBytes((int)(block.Size - from)), "application/octet-stream");
                }
            }
            else response.StatusCode = 404;
        }
        finally
        {
            log.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}{(range is null ? "" : " " + range)} {response.StatusCode}");
            response.Close();
        }
    }

    private static void Send(HttpListenerResponse response, byte[] body, string type)
    {
        response.ContentType = type;
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }

    public void Dispose() => listener.Close();

    public static void Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("UpdateServer.exe <prefiks url> <folder gry> <wersja> [--launcher <exe> <wersja>] [--prereqs <ścieżka w folderze>]");
            Environment.Exit(2);
        }
        string? Option(string name, int at = 1)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + at < args.Length ? args[i + at] : null;
        }
        using var server = new UpdateServer(args[0], args[1], args[2], Console.Out,
            Option("--launcher"), Option("--launcher", 2), Option("--prereqs"));
        Console.WriteLine($"Wersja {args[2]}: {server.Manifest.Files.Count} plików pod {args[0]}manifest.json");
        Thread.Sleep(Timeout.Infinite);
    }
}
