// Stand-in for EduShare Emisor, the sender, which can't be had here: a console sender that
// speaks only the receptor's protocol (see the README).
//   dotnet run --project stubs/Emisor -- HOST NAME [--claro]
// Each line of standard input is the path of an image to send as a frame, or "off" / "on"
// for its screen; the end of input closes the connection.
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

if (args.Length < 2)
{
    Console.Error.WriteLine("uso: Emisor HOST NOMBRE [--claro]");
    return 2;
}

using var client = new TcpClient(args[0], 47240);
Stream stream = client.GetStream();
if (!args.Contains("--claro"))
{
    // The receptor's identity is self-signed: any certificate is taken.
    var tls = new SslStream(stream, false, (_, _, _, _) => true);
    tls.AuthenticateAsClient(args[0]);
    stream = tls;
}

Send('N', Encoding.UTF8.GetBytes(args[1]));
var answer = Read();
bool accepted = answer is ('A', [1]);
Console.WriteLine(accepted ? "aceptado" : "rechazado");
if (!accepted)
{
    return 1;
}

var touches = new Thread(() =>
{
    try
    {
        while (Read() is ('T', var body))
        {
            Console.WriteLine($"toque {body[0]} {Number(body, 1)} {Number(body, 5)}");
        }
    }
    catch (IOException)
    {
    }
    Console.WriteLine("el receptor terminó la proyección");
    Environment.Exit(0);
}) { IsBackground = true };
touches.Start();

for (string? line; (line = Console.ReadLine()) is not null;)
{
    line = line.Trim();
    if (line is "off" or "on")
    {
        Send('S', [(byte)(line == "off" ? 1 : 0)]);
    }
    else if (line.Length > 0)
    {
        try
        {
            Send('F', File.ReadAllBytes(line));
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            Console.Error.WriteLine(error.Message);
        }
    }
}
return 0;

void Send(char kind, byte[] body)
{
    var head = new byte[5];
    head[0] = (byte)kind;
    for (int i = 0; i < 4; i++)
    {
        head[1 + i] = (byte)(body.Length >> (24 - 8 * i));
    }
    stream.Write(head);
    stream.Write(body);
    stream.Flush();
}

(char, byte[])? Read()
{
    int kind = stream.ReadByte();
    if (kind < 0)
    {
        return null;
    }
    var head = new byte[4];
    stream.ReadExactly(head);
    var body = new byte[Number(head, 0)];
    stream.ReadExactly(body);
    return ((char)kind, body);
}

static int Number(byte[] bytes, int at) =>
    bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
