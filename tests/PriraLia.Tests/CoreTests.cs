/*
 * Unit tests for the core building blocks: device identity keys and ID formatting, pinned device
 * keys, the PIN lockout gate, saved connections, the encrypted channel, file transfer and the JPEG
 * codec. Each test gets its file paths from TestUtil.TempDir, and reloads from the same path to
 * show that state persists on disk. FileTransfer.SaveFolder is a static delegate. The test that
 * swaps it therefore joins the "SaveFolder" collection, which xUnit runs one test at a time
 * together with SessionTests, and it restores the delegate in finally.
 */
using System.Text;
using PriraLia.Core;
using PriraLia.Core.Security;

namespace PriraLia.Tests;

public class IdentityTests
{
    [Fact]
    public void LoadOrCreate_KeepsTheSameIdentityAcrossLoads()
    {
        // Both loads use the same path. The second must read the key file the first one wrote
        // rather than make a new key, so the device ID and fingerprint match.
        var path = Path.Combine(TestUtil.TempDir(), "identity.key");
        using var first = IdentityKeyStore.LoadOrCreate(path);
        using var second = IdentityKeyStore.LoadOrCreate(path);
        Assert.Equal(first.DeviceId, second.DeviceId);
        Assert.Equal(first.Fingerprint, second.Fingerprint);
        // The ID must be three dash-separated groups of four upper-case letters or digits.
        Assert.Matches("^[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}$", first.DeviceId);
    }

    [Fact]
    public void LoadOrCreate_CorruptKeyFile_ThrowsAndLeavesTheFile()
    {
        var path = Path.Combine(TestUtil.TempDir(), "identity.key");
        using (IdentityKeyStore.LoadOrCreate(path)) { }
        var bytes = File.ReadAllBytes(path);
        // Flipping every bit of the last byte corrupts the stored key. The load must then throw,
        // name the path, and leave the file untouched rather than replace it, which the final byte
        // comparison checks.
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(path, bytes);
        var ex = Assert.Throws<IdentityUnreadableException>(() => IdentityKeyStore.LoadOrCreate(path));
        Assert.Equal(path, ex.Path);
        Assert.Equal(bytes, File.ReadAllBytes(path));
    }

    [Fact]
    public void SignAndVerify_RejectAChangedByte()
    {
        using var id = IdentityKeyStore.LoadOrCreate(Path.Combine(TestUtil.TempDir(), "identity.key"));
        var data = Encoding.UTF8.GetBytes("transcript");
        var sig = id.Sign(data);
        // Verify needs only the public key. Changing one bit of the signed data makes the same
        // signature fail.
        Assert.True(IdentityKeyStore.Verify(id.PublicKey, data, sig));
        data[0] ^= 1;
        Assert.False(IdentityKeyStore.Verify(id.PublicKey, data, sig));
    }

    [Theory]
    [InlineData("7k2m-q93a-p0xd", "7K2MQ93AP0XD")]
    [InlineData(" 7K2M Q93A POXD ", "7K2MQ93AP0XD")]
    [InlineData("IL00-0000-0000", "110000000000")]
    [InlineData("7K2M-Q93A-P0X", null)]
    [InlineData("7K2M-Q93A-P0XD1", null)]
    [InlineData("7K2M-Q93A-P0XU", null)]
    public void NormalizeDeviceId_FoldsLookalikesAndChecksLength(string input, string? expected)
        => Assert.Equal(expected, IdentityKeyStore.NormalizeDeviceId(input));

    /// <summary>
    /// Partial formatting upper-cases what has been typed so far and groups it in fours with
    /// dashes. Input with dots gives null, and so does an L, which normalization would fold but
    /// this does not.
    /// </summary>
    [Theory]
    [InlineData("7k2mq9", "7K2M-Q9")]
    [InlineData("7K2MQ93AP0XD", "7K2M-Q93A-P0XD")]
    [InlineData("192.168.1.5", null)]
    [InlineData("7K2L", null)]
    public void FormatPartialDeviceId_GroupsAsTyped(string input, string? expected)
        => Assert.Equal(expected, IdentityKeyStore.FormatPartialDeviceId(input));
}

public class KnownDevicesTests
{
    [Fact]
    public void RememberedKey_IsKnownAfterReload_AndAnotherKeyIsChanged()
    {
        var path = Path.Combine(TestUtil.TempDir(), "known.dat");
        var key = new byte[] { 1, 2, 3 };
        var store = KnownDevices.Load(path);
        // An unseen device reads as New. After Remember it reads as Known, and with a different
        // key it reads as Changed. The fresh Load in between proves that Remember wrote to disk.
        Assert.Equal(TrustStatus.New, store.Check("TESTDEVICE01", key));
        store.Remember("TESTDEVICE01", key);
        var reloaded = KnownDevices.Load(path);
        Assert.Equal(TrustStatus.Known, reloaded.Check("TESTDEVICE01", key));
        Assert.Equal(TrustStatus.Changed, reloaded.Check("TESTDEVICE01", [9, 9, 9]));
        Assert.False(reloaded.TamperSuspected);
    }

    [Fact]
    public void FlippedByte_IsTamperSuspected_WithNoPins_AndTheFileIsKept()
    {
        var path = Path.Combine(TestUtil.TempDir(), "known.dat");
        KnownDevices.Load(path).Remember("TESTDEVICE02", [1, 2, 3]);
        var bytes = File.ReadAllBytes(path);
        // Flipping the low bit of the last byte is enough for Load to suspect tampering.
        bytes[^1] ^= 0x01;
        File.WriteAllBytes(path, bytes);
        // Redirected to a temp folder for the test's duration and restored in finally, so nothing
        // kept under the store's per-user root reaches the real one.
        var saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"); // the per-user store's root
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestUtil.TempDir());
        try
        {
            var reloaded = KnownDevices.Load(path);
            Assert.True(reloaded.TamperSuspected);
            // When tampering is suspected the earlier pins are dropped, so the device remembered
            // before the corruption reads as New.
            Assert.Equal(TrustStatus.New, reloaded.Check("TESTDEVICE02", [1, 2, 3]));
            reloaded.Remember("TESTDEVICE03", [4, 5, 6]);
            // Remember leaves the tampered file's bytes as they were, yet the next Load of the
            // same path knows the new device. The new pin is therefore kept somewhere other than
            // that file.
            Assert.Equal(bytes, File.ReadAllBytes(path));
            Assert.Equal(TrustStatus.Known, KnownDevices.Load(path).Check("TESTDEVICE03", [4, 5, 6]));
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved); }
    }
}

public class PinGateTests
{
    [Fact]
    public void LocksAtThreshold_DoublesToTheCap_AndSuccessClears()
    {
        var path = Path.Combine(TestUtil.TempDir(), "pin-gate.txt");
        // Threshold 3. Failures one and two don't lock. The third locks for about 30 s and the
        // fourth for about 60 s, and each later failure doubles the time, so after ten failures it
        // sits at the 900 s cap. The lower bounds allow for time passing between the failure and
        // IsLocked.
        var gate = new PinGate(3, path);
        gate.RecordFailure();
        gate.RecordFailure();
        Assert.False(gate.IsLocked(out _));
        gate.RecordFailure();
        Assert.True(gate.IsLocked(out var first));
        Assert.InRange(first.TotalSeconds, 25, 30);
        gate.RecordFailure();
        Assert.True(gate.IsLocked(out var second));
        Assert.InRange(second.TotalSeconds, 55, 60);
        for (int i = 0; i < 6; i++) gate.RecordFailure();
        // A new gate on the same path sees the lock, so the failure count and lock time live in
        // the file.
        Assert.True(new PinGate(3, path).IsLocked(out var capped));
        Assert.InRange(capped.TotalSeconds, 895, 900);
        // Success on the first instance clears the file's state, which a third instance confirms.
        gate.RecordSuccess();
        Assert.False(new PinGate(3, path).IsLocked(out _));
    }
}

public class SavedConnectionsTests
{
    [Fact]
    public void AddFindRemove_SurviveReload()
    {
        var path = Path.Combine(TestUtil.TempDir(), "connections.dat");
        var saved = SavedConnections.Load(path);
        saved.AddOrUpdate("7k2m q93a p0xd", "Office", "1234");
        saved.AddOrUpdate("ABCD-EFGH-JKMN", "  ", null);

        var reloaded = SavedConnections.Load(path);
        // Find normalizes its argument as well, so a letter O in the lookup still matches the
        // saved P0XD.
        var office = reloaded.Find("7K2M-Q93A-POXD");
        Assert.NotNull(office);
        Assert.Equal("1234", office!.Pin);
        Assert.Equal("Office  7K2M-Q93A-P0XD  · PIN saved", office.Display);
        // A blank name falls back to the formatted ID. A null PIN leaves the "PIN saved" suffix
        // off the display.
        var unnamed = reloaded.Find("abcdefghjkmn")!;
        Assert.Equal("ABCD-EFGH-JKMN", unnamed.Name);
        Assert.Equal("ABCD-EFGH-JKMN", unnamed.Display);

        reloaded.Remove("7K2MQ93AP0XD");
        Assert.Null(SavedConnections.Load(path).Find("7K2MQ93AP0XD"));
    }

    [Fact]
    public void UnreadableFile_LoadsEmpty()
    {
        var path = Path.Combine(TestUtil.TempDir(), "connections.dat");
        // A file not in the store's sealed format loads as an empty list instead of throwing.
        File.WriteAllText(path, "not sealed");
        Assert.Empty(SavedConnections.Load(path).Entries);
    }
}

public class SecureChannelTests
{
    [Fact]
    public void CarriesMessagesBothWays()
    {
        var (a, b) = TestUtil.ChannelPair();
        a.Send(MessageType.Frame, [1, 2, 3]);
        a.Send(MessageType.Ping, []);
        Assert.True(b.Receive(out var t1, out var p1));
        Assert.Equal(MessageType.Frame, t1);
        Assert.Equal(new byte[] { 1, 2, 3 }, p1);
        Assert.True(b.Receive(out var t2, out var p2));
        Assert.Equal(MessageType.Ping, t2);
        Assert.Empty(p2);
        b.Send(MessageType.Pong, [7]);
        Assert.True(a.Receive(out var t3, out var p3));
        // Traffic flows in the other direction on the same pair too.
        Assert.Equal((MessageType.Pong, 7), (t3, p3[0]));
    }

    [Fact]
    public void FlippedCiphertextByte_FailsReceive()
    {
        var (raw, other) = TestUtil.SocketPair();
        // Both channels use the same key and salt for both directions, so an unchanged frame would
        // open. Only the flipped byte makes this one fail.
        var key = new byte[32];
        byte[] salt = [0, 0, 0, 1];
        var capture = new MemoryStream();
        // Sending into a MemoryStream captures the exact bytes of one sealed frame. They are
        // corrupted and then written into a real socket for the receiver to read.
        new SecureChannel(capture, key, salt, key, salt).Send(MessageType.Frame, [1, 2, 3]);
        var frame = capture.ToArray();
        frame[5] ^= 0x01;
        raw.Write(frame);
        var receiver = new SecureChannel(other, key, salt, key, salt);
        // A frame that fails its check makes Receive return false rather than throw or hand back
        // data.
        Assert.False(receiver.Receive(out _, out _));
    }
}

[Collection("SaveFolder")]
public class FileTransferTests
{
    /// Hands each sent message straight to a FileReceiver.
    sealed class ReceiverChannel(FileReceiver receiver) : ISecureChannel
    {
        /// <summary>
        /// Messages reach the receiver synchronously and in order, so when FileTransfer.Send
        /// returns, the receiver has handled the whole file.
        /// </summary>
        public void Send(MessageType type, ReadOnlySpan<byte> payload)
        {
            var p = payload.ToArray();
            if (type == MessageType.FileOffer) receiver.OnOffer(p);
            else if (type == MessageType.FileChunk) receiver.OnChunk(p);
            else if (type == MessageType.FileEnd) receiver.OnEnd();
        }
        /// <summary>
        /// Only the sending direction is exercised, so Receive is never called.
        /// </summary>
        public bool Receive(out MessageType type, out byte[] payload) => throw new NotSupportedException();
        public void Dispose() { }
    }

    [Fact]
    public void Send_LandsInSaveFolder_WithClashAndUnsafeNamesHandled_AndAFailedSaveUnreported()
    {
        var src = TestUtil.TempDir();
        var dest = TestUtil.TempDir();
        var saved = FileTransfer.SaveFolder;
        FileTransfer.SaveFolder = () => dest;
        try
        {
            // The content is two whole chunks plus ten bytes, so a final short piece must still
            // reassemble exactly. The byte comparison on the second copy checks this.
            var content = new byte[FileTransfer.ChunkSize * 2 + 10];
            new Random(1).NextBytes(content);
            var file = Path.Combine(src, "report.bin");
            File.WriteAllBytes(file, content);
            var paths = new List<string>();
            var receiver = new FileReceiver();
            receiver.Completed += paths.Add;
            var channel = new ReceiverChannel(receiver);
            FileTransfer.Send(channel, file);
            FileTransfer.Send(channel, file);
            // Sending the same name again doesn't overwrite the first file: " (1)" is added before
            // the extension.
            Assert.Equal([Path.Combine(dest, "report.bin"), Path.Combine(dest, "report (1).bin")], paths);
            Assert.Equal(content, File.ReadAllBytes(paths[1]));

            // A hand-made offer with a relative path and zero length, followed at once by End. The
            // slashes become underscores, so the file stays inside the save folder.
            receiver.OnOffer(Offer("../evil/name.txt", 0));
            receiver.OnEnd();
            Assert.Equal(Path.Combine(dest, ".._evil_name.txt"), paths[2]);

            FileTransfer.SaveFolder = () => file; // a file, so nothing can be saved in it
            FileTransfer.Send(channel, file);
            // A save that fails raises no Completed event, so the list stays at the three earlier
            // paths.
            Assert.Equal(3, paths.Count);
        }
        finally { FileTransfer.SaveFolder = saved; }
    }

    /// <summary>
    /// Builds an offer payload: a 4-byte name length, the UTF-8 name, then an 8-byte file length,
    /// both in BitConverter's machine byte order. For "../evil/name.txt", 16 bytes, that is 4 + 16
    /// + 8 = 28 bytes.
    /// </summary>
    static byte[] Offer(string name, long length)
    {
        var n = Encoding.UTF8.GetBytes(name);
        var p = new byte[4 + n.Length + 8];
        BitConverter.TryWriteBytes(p.AsSpan(0), n.Length);
        n.CopyTo(p, 4);
        BitConverter.TryWriteBytes(p.AsSpan(4 + n.Length), length);
        return p;
    }
}

public class JpegCodecTests
{
    [Fact]
    public void EncodeThenDecode_KeepsSizeAndColour()
    {
        var frame = new FrameBuffer(64, 48);
        // Every pixel is set to blue 200, green 100, red 30 and full alpha, in BGRA order.
        for (int i = 0; i < frame.Bgra.Length; i += 4)
            (frame.Bgra[i], frame.Bgra[i + 1], frame.Bgra[i + 2], frame.Bgra[i + 3]) = ((byte)200, (byte)100, (byte)30, (byte)255);
        using var encoder = new JpegFrameEncoder(90);
        using var decoder = new JpegFrameDecoder();
        var back = decoder.Decode(encoder.Encode(frame));
        Assert.Equal((64, 48), (back.Width, back.Height));
        // Byte offset of the pixel at row 24, column 32, near the centre: (24 × 64 + 32) × 4 =
        // 6272. Each channel may drift by up to 10 through the lossy quality-90 round trip.
        int mid = (24 * 64 + 32) * 4;
        Assert.InRange(back.Bgra[mid], 190, 210);
        Assert.InRange(back.Bgra[mid + 1], 90, 110);
        Assert.InRange(back.Bgra[mid + 2], 20, 40);
    }
}
