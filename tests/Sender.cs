/*
 * Plays the sender against a Server running on loopback. The constructor connects, negotiates TLS
 * when asked and sends the 'N' name message; tests then Send frames or screen changes and Read the
 * replies as short strings.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace EduShare.Receptor.Tests;

// The sender's side of the protocol, written apart from Transmission's so that a fault in
// the framing shows.
internal sealed class Sender : IDisposable
{
    /// <summary>
    /// The 10 s receive timeout turns a missing reply into an IOException, which Read reports as
    /// null, the same as a close.
    /// </summary>
    private readonly TcpClient client = new("127.0.0.1", Server.Port) { ReceiveTimeout = 10000 };
    private readonly Stream stream;

    public Sender(string name, bool tls = false)
    {
        stream = client.GetStream();
        if (tls)
        {
            // Any certificate is accepted, so the host name given below is never checked against
            // it.
            var secure = new SslStream(stream, false, (_, _, _, _) => true);
            secure.AuthenticateAsClient("EduShare");
            stream = secure;
        }
        Send('N', Encoding.UTF8.GetBytes(name));
    }

    public void Send(char kind, byte[] body, int length = -1)
    {
        // A non-negative length lets the header announce more bytes than are written, which cuts a
        // message short.
        length = length < 0 ? body.Length : length;
        stream.Write([(byte)kind, (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length], 0, 5);
        stream.Write(body, 0, body.Length);
        stream.Flush();
    }

    // "A1", "T0 5 7" and the like; null when the receptor closed.
    public string? Read()
    {
        int kind;
        try
        {
            kind = stream.ReadByte();
        }
        catch (IOException)
        {
            return null;
        }
        if (kind < 0)
        {
            return null;
        }

        var head = Fill(4);
        var body = Fill(Number(head, 0));
        return kind == 'T'
            ? $"T{body[0]} {Number(body, 1)} {Number(body, 5)}"
            : $"{(char)kind}{string.Join(" ", body)}";
    }

    private byte[] Fill(int count)
    {
        var buffer = new byte[count];
        for (int done = 0, read; done < count; done += read)
        {
            read = stream.Read(buffer, done, count - done);
            // Zero bytes means the receptor closed mid-message, which fails the test instead of
            // looping forever.
            Assert.NotEqual(0, read);
        }
        return buffer;
    }

    private static int Number(byte[] bytes, int at) =>
        bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];

    public void Dispose() => client.Close();
}
