using System.Drawing;
using System.Net.Sockets;

namespace EduShare.Receptor;

// Una proyección: la conexión de un emisor ya aceptado, lo que manda y los toques
// que vuelven. Cada mensaje es un byte de tipo, un largo de 4 bytes big-endian y
// ese largo de datos.
internal sealed class Transmission
{
    // A frame larger than this is taken as bad data, not as a reason to run out of memory.
    private const int Largest = 64 * 1024 * 1024;

    private readonly TcpClient client;
    private readonly Stream stream;

    // Touches are written from the window's thread while this one's thread reads.
    private readonly object writing = new();

    // Set when this side ends it, so the broken read that follows is no fault.
    private volatile bool closed;

    public Transmission(TcpClient client, Stream stream, string name)
    {
        this.client = client;
        this.stream = stream;
        Name = name;
    }

    public string Name { get; }

    public Picture? Picture { get; set; }

    public Action<bool>? ScreenChanged { get; set; }

    // Null when the sender closed or this side ended it; else a sentence for the waiting screen.
    public string? Fault { get; private set; }

    public void Touch(int action, int x, int y)
    {
        var body = new byte[9];
        body[0] = (byte)action;
        BigEndian(x, body, 1);
        BigEndian(y, body, 5);
        Send('T', body);
    }

    public void Answer(bool yes) => Send('A', [(byte)(yes ? 1 : 0)]);

    public void Close()
    {
        closed = true;
        // Shutdown first: it is what wakes a read blocked on another thread.
        try
        {
            client.Client.Shutdown(SocketShutdown.Both);
        }
        catch (Exception error) when (error is SocketException or ObjectDisposedException)
        {
            // Ya estaba cerrada.
        }
        stream.Dispose();
        client.Close();
    }

    // Lee hasta que el emisor cierra o algo falla; devuelve lo que la terminó.
    // The first message may already be on its way: it was read while the user was asked.
    public Exception? Run(Task<(char Kind, byte[] Body)?> first)
    {
        try
        {
            for (var message = first.GetAwaiter().GetResult(); message is (var kind, var body); message = Read(stream))
            {
                Handle(kind, body);
            }
            return null;
        }
        catch (Exception error)
        {
            if (!closed)
            {
                Fault = error is InvalidDataException or ArgumentException
                    ? $"No se pudo leer lo que envió «{Name}»."
                    : $"Se perdió la conexión con «{Name}».";
            }
            return error;
        }
    }

    private void Handle(char kind, byte[] body)
    {
        switch (kind)
        {
            case 'F':
                Picture?.Frame(Decode(body));
                break;
            case 'S' when body.Length == 1:
                ScreenChanged?.Invoke(body[0] == 1);
                break;
            default:
                throw new InvalidDataException($"mensaje '{kind}' de {body.Length} bytes");
        }
    }

    // Decoded whole here, so a bad image fails on this thread and not while painting.
    private static Bitmap Decode(byte[] body)
    {
        using var source = Image.FromStream(new MemoryStream(body));
        return new Bitmap(source);
    }

    // Null when the sender closed between two messages.
    public static (char Kind, byte[] Body)? Read(Stream stream)
    {
        int kind = stream.ReadByte();
        if (kind < 0)
        {
            return null;
        }

        var head = Fill(stream, 4);
        int length = head[0] << 24 | head[1] << 16 | head[2] << 8 | head[3];
        if (length is < 0 or > Largest)
        {
            throw new InvalidDataException($"largo {length}");
        }
        return ((char)kind, Fill(stream, length));
    }

    private static byte[] Fill(Stream stream, int count)
    {
        var buffer = new byte[count];
        for (int done = 0; done < count;)
        {
            int read = stream.Read(buffer, done, count - done);
            if (read == 0)
            {
                throw new EndOfStreamException("la conexión se cortó a mitad de un mensaje");
            }
            done += read;
        }
        return buffer;
    }

    private void Send(char kind, byte[] body)
    {
        var message = new byte[5 + body.Length];
        message[0] = (byte)kind;
        BigEndian(body.Length, message, 1);
        body.CopyTo(message, 5);
        try
        {
            lock (writing)
            {
                stream.Write(message, 0, message.Length);
                stream.Flush();
            }
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
            // The reading thread sees the same break and ends the projection.
        }
    }

    private static void BigEndian(int value, byte[] into, int at)
    {
        for (int i = 0; i < 4; i++)
        {
            into[at + i] = (byte)(value >> (24 - 8 * i));
        }
    }
}
