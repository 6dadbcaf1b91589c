namespace ElmeRo;

public sealed partial class Updater
{
    /// <summary>Jeden blok do <paramref name="path"/>; częściowa kopia (.part) zostaje na następny start.</summary>
    private async Task DownloadChunkAsync(ChunkEntry chunk, string path, Action<long> onBytes, CancellationToken cancel)
    {
        var part = path + ".part";
        // Częściowej kopii nie da się dokończyć albo blok się nie zgadza - jeszcze raz od zera.
        if (!await FetchPartAsync(chunk, part, onBytes, cancel))
        {
            File.Delete(part);
            if (!await FetchPartAsync(chunk, part, onBytes, cancel))
                throw new InvalidDataException("Pobrany blok " + chunk.Sha256 + " nie zgadza się z sumą kontrolną.");
        }
        File.Move(part, path, overwrite: true);
    }
}
