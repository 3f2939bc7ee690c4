using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EduShare.Receptor;

// La baliza que deja que los emisores encuentren este receptor en la red local.
// A "EDUSHARE?" responde con el puerto de proyección y el nombre de esta PC, así
// la lista del emisor enseña pantallas con nombre.
internal sealed class Beacon : IDisposable
{
    /// <summary>
    /// Senders must broadcast discovery requests to this UDP port.
    /// </summary>
    public const int Port = 47241;

    private static readonly string Ask = "EDUSHARE?";

    private readonly UdpClient udp;

    // Se contesta solo mientras este receptor escucha: proyectar es de uno a la
    // vez, y anunciarse a quien se conectaría solo le traería un rechazo.
    private readonly Func<bool> listening;

    private readonly string name;

    public Beacon(Func<bool> listening, string name)
    {
        this.listening = listening;
        this.name = name;
        udp = Open();
    }

    // SO_REUSEADDR corre antes del bind: que dos receptores en una misma máquina
    // no se roben el puerto entre sí.
    private static UdpClient Open()
    {
        var client = new UdpClient { EnableBroadcast = true };
        client.Client.SetSocketOption(
            SocketOptionLevel.Socket,
            SocketOptionName.ReuseAddress,
            true);
        client.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
        return client;
    }

    // Hilo aparte: Receive bloquea, y el formulario no puede esperar aquí.
    public void Start()
    {
        var thread = new Thread(() =>
        {
            // Built once per thread: the port and the escaped name don't change while it runs.
            // Escaping keeps a name with spaces as one token of the reply.
            var answer = Encoding.UTF8.GetBytes(
                $"EDUSHARE 1 {Server.Port} {Uri.EscapeDataString(name)}");

            while (true)
            {
                IPEndPoint from = new(IPAddress.Any, 0);
                byte[] request;
                try
                {
                    // Dispose on the socket unblocks this call with ObjectDisposedException, which
                    // is the only way this loop ends.
                    request = udp.Receive(ref from);
                }
                catch (ObjectDisposedException)
                {
                    return; // Salimos del programa.
                }
                catch (SocketException)
                {
                    continue;
                }

                // Checked per request, not at start, because the server's state changes while the
                // beacon runs.
                if (!listening())
                {
                    continue; // Alguien proyecta: que la lista no te ofrezca.
                }

                // Trim lets a request with a trailing newline or spaces still match.
                if (Encoding.ASCII.GetString(request).Trim() != Ask)
                {
                    continue; // Un UDP cualquiera que llegó a este puerto.
                }

                try
                {
                    udp.Send(answer, answer.Length, from);
                }
                catch (SocketException)
                {
                    // El emisor se fue entre su pregunta y esta respuesta: que no
                    // tumbe esta baliza, que sirve para todos.
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        })
        {
            // Background, so a blocked Receive never keeps the process alive after the window
            // closes.
            IsBackground = true,
            Name = "baliza",
        };
        thread.Start();
    }

    public void Dispose()
    {
        udp.Dispose();
    }
}
