using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace PriraLia.Core;

/// File copy over the secure channel: an offer (name + length), the content
/// in chunks, then an end marker.
public static class FileTransfer
{
    public const int ChunkSize = 64 * 1024;

    /// The Desktop, or the user profile when there is no Desktop folder.
    public static string DefaultSaveFolder() =>
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        .Length > 0 ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                    : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// Where received files are saved; the host may replace this. A null
    /// result or a failure falls back to DefaultSaveFolder.
    public static Func<string?>? SaveFolder = DefaultSaveFolder;

    public static void Send(ISecureChannel channel, string path, Action<long, long>? progress = null)
    {
        var info = new FileInfo(path);
        long length = info.Length;
        string name = info.Name;
        byte[] nameBytes = Encoding.UTF8.GetBytes(name);
        var offer = new byte[4 + nameBytes.Length + 8];
        BinaryPrimitives.WriteInt32LittleEndian(offer.AsSpan(0), nameBytes.Length);
        nameBytes.CopyTo(offer.AsSpan(4));
        BinaryPrimitives.WriteInt64LittleEndian(offer.AsSpan(4 + nameBytes.Length), length);
        channel.Send(MessageType.FileOffer, offer);

        using var fs = File.OpenRead(path);
        var buf = new byte[ChunkSize];
        long sent = 0;
        int n;
        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
        {
            channel.Send(MessageType.FileChunk, buf.AsSpan(0, n));
            sent += n;
            progress?.Invoke(sent, length);
        }
        channel.Send(MessageType.FileEnd, []);
    }
}

/// Receiving side of FileTransfer, one file at a time, saved to the save folder.
public sealed class FileReceiver
{
    private FileStream? _fs;
    private string? _tempPath, _name;
    private long _expected, _received;

    public event Action<string>? Completed;            // final path
    public event Action<string, long, long>? Progress; // name, received, expected

    public void OnOffer(byte[] p)
    {
        Abort();
        int nameLen = BinaryPrimitives.ReadInt32LittleEndian(p.AsSpan(0));
        _name = Encoding.UTF8.GetString(p, 4, nameLen);
        _expected = BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(4 + nameLen));
        _received = 0;
        _tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "rd-" + Guid.NewGuid().ToString("N"));
        _fs = File.Create(_tempPath);
    }

    public void OnChunk(byte[] p)
    {
        if (_fs is null) return;
        _fs.Write(p, 0, p.Length);
        _received += p.Length;
        Progress?.Invoke(_name!, _received, _expected);
    }

    public void OnEnd()
    {
        if (_fs is null) return;
        _fs.Dispose();
        _fs = null;

        string saveDir;
        try { saveDir = FileTransfer.SaveFolder?.Invoke() ?? FileTransfer.DefaultSaveFolder(); }
        catch { saveDir = FileTransfer.DefaultSaveFolder(); }
        try { Directory.CreateDirectory(saveDir); } catch { }
        string final = UniquePath(System.IO.Path.Combine(saveDir, SafeName(_name!)));
        try { File.Move(_tempPath!, final); }
        catch
        {
            // Fallback: copy + delete. When that fails too nothing was saved: no Completed.
            try { File.Copy(_tempPath!, final, true); }
            catch (Exception ex) { DiagLog.Write($"file: could not save {_name} in {saveDir} — {ex.Message}"); Abort(); return; }
            try { File.Delete(_tempPath!); } catch { }
        }
        Completed?.Invoke(final);
    }

    /// Drops a file still arriving: closes and deletes its temp file.
    internal void Abort()
    {
        try { _fs?.Dispose(); } catch { }
        _fs = null;
        if (_tempPath is not null)
        {
            try { File.Delete(_tempPath); } catch { }
        }
    }

    private static string SafeName(string name)
    {
        foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return string.IsNullOrWhiteSpace(name) ? "file" : name;
    }

    private static string UniquePath(string path)
    {
        if (!File.Exists(path)) return path;
        string dir = System.IO.Path.GetDirectoryName(path)!, stem = System.IO.Path.GetFileNameWithoutExtension(path),
               ext = System.IO.Path.GetExtension(path);
        for (int i = 1; ; i++)
        {
            string p = System.IO.Path.Combine(dir, $"{stem} ({i}){ext}");
            if (!File.Exists(p)) return p;
        }
    }
}
