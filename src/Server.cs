using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EduShare.Receptor;

// Recibe las proyecciones en TCP 47240, el puerto que anuncia la baliza. Cada
// emisor dice su nombre, se le pregunta al usuario y, si acepta y nadie más
// proyecta, lo que manda se muestra hasta que una de las dos partes cierra.
internal sealed class Server
{
    public const int Port = 47240;

    private readonly X509Certificate2? identity;

    // Cancelled by Stop, so the questions still open end at once.
    private readonly CancellationTokenSource stopping = new();

    private volatile TcpListener? listener;
    private Transmission? current;

    public Server(X509Certificate2? identity)
    {
        this.identity = identity;
    }

    // On the connection's thread; the token is cancelled when that sender leaves or the server
    // stops.
    public Func<string, CancellationToken, bool> Approve { get; set; } = (_, _) => false;

    public Action<Transmission>? Started { get; set; }

    // The exception that ended it, or null when the sender closed or this side ended it.
    public Action<Transmission, Exception?>? Ended { get; set; }

    public Transmission? Current => current;

    public bool Listening => listener is not null && current is null;

    public void Start()
    {
        var accepting = new TcpListener(IPAddress.Any, Port);
        try
        {
            accepting.Start();
        }
        catch (SocketException error)
        {
            // Como con la baliza: la ventana abre igual, solo que nadie puede proyectar.
            Log.Note($"sin servidor en {Port}: {error.SocketErrorCode}");
            return;
        }

        listener = accepting;
        // Background, like every thread here, so none keeps the process alive after the window.
        new Thread(() => Accept(accepting)) { IsBackground = true, Name = "servidor" }.Start();
    }

    public void Disconnect() => current?.Close();

    public void Stop()
    {
        listener?.Stop();
        listener = null;
        stopping.Cancel();
        Disconnect();
    }

    private void Accept(TcpListener accepting)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = accepting.AcceptTcpClient();
            }
            catch (Exception error) when (
                error is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                return; // Stop cerró el puerto.
            }

            new Thread(() => Serve(client)) { IsBackground = true, Name = "emisor" }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        Stream stream;
        Transmission t;
        try
        {
            stream = Secure(client);
            if (Transmission.Read(stream) is not ('N', var name))
            {
                throw new InvalidDataException("no dijo su nombre");
            }
            t = new Transmission(client, stream, Encoding.UTF8.GetString(name));
        }
        catch (Exception error)
        {
            Log.Note("conexión descartada: " + error.Message);
            client.Close();
            return;
        }

        // The next message is read while the user is asked: that read ending is how a sender
        // leaving mid-question is noticed.
        var first = Task.Run(() => Transmission.Read(stream));
        var left = new CancellationTokenSource();
        using var stop = stopping.Token.Register(left.Cancel);
        first.ContinueWith(read =>
        {
            if (read.IsFaulted || read.Result is null)
            {
                left.Cancel();
            }
        });

        if (!Take(t, left.Token))
        {
            Log.Note("rechazado " + t.Name);
            t.Answer(false);
            t.Close();
            return;
        }

        t.Answer(true);
        Started?.Invoke(t);
        var end = t.Run(first);
        current = null;
        t.Close();
        Log.Note($"terminó {t.Name}: {(t.Fault is null ? "sin falla" : end?.Message)}");
        Ended?.Invoke(t, end);
    }

    // Mientras alguien proyecta, el no es inmediato y sin preguntar.
    private bool Take(Transmission t, CancellationToken left) =>
        current is null
            && Approve(t.Name, left)
            && !stopping.IsCancellationRequested
            // Another sender may have been accepted while this one was asked.
            && Interlocked.CompareExchange(ref current, t, null) is null;

    // Sin identidad (bajo Mono no se puede crear) los mismos mensajes van en claro.
    private Stream Secure(TcpClient client)
    {
        if (identity is null)
        {
            return client.GetStream();
        }

        var tls = new SslStream(client.GetStream());
        tls.AuthenticateAsServer(identity);
        return tls;
    }
}
