using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;

namespace EduShare.Receptor;

// La ventana: espera, pide permiso y muestra lo que se proyecta.
internal sealed class MainForm : Form
{
    private static readonly Color Back = Color.FromArgb(18, 20, 24);
    private static readonly Color Card = Color.FromArgb(30, 34, 41);
    private static readonly Color Fore = Color.White;
    private static readonly Color Accent = Color.FromArgb(59, 130, 246);

    // Quien proyecta mueve el ratón y aparece el botón; a los 3 s se esconde
    // para no tapar el escritorio que se está enseñando.
    private const int HideButtonMs = 3000;

    private readonly string name = Environment.MachineName;
    private readonly Picture picture = new Picture { Dock = DockStyle.Fill, Visible = false };
    private readonly Waiting waiting = new Waiting { Dock = DockStyle.Fill };
    private readonly Panel prompt = new Panel { Visible = false, BackColor = Card };
    private readonly Label promptText = new Label
    {
        ForeColor = Fore,
        TextAlign = ContentAlignment.MiddleCenter,
        Dock = DockStyle.Fill,
    };
    private readonly Button accept = Flat("Aceptar", Accent);
    private readonly Button refuse = Flat("Rechazar", Color.FromArgb(58, 63, 72));
    private readonly Button disconnect = Flat("Desconectar", Color.FromArgb(194, 65, 12));
    private readonly System.Windows.Forms.Timer hideButton = new System.Windows.Forms.Timer { Interval = HideButtonMs };
    private readonly Server server;
    private readonly Beacon? beacon;

    // La pregunta sigue viva mientras el servidor espera: Approve corre en su
    // hilo y no puede tocar la ventana, así que la respuesta llega por aquí.
    private TaskCompletionSource<bool>? asked;

    private bool projecting;
    private Point lastMouse;
    private Rectangle normalBounds;
    private FormWindowState normalState;

    // Mientras se proyecta, que Windows no apague la pantalla ni suspenda el equipo.
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint state);

    private const uint Continuous = 0x80000000;
    /// <summary>
    /// Continuous together with the system-required and display-required bits. Setting Continuous
    /// alone later clears both.
    /// </summary>
    private const uint KeepAwake = Continuous | 0x00000001 | 0x00000002;

    public MainForm()
    {
        Text = $"EduShare Receptor {Program.Version}";

        // La misma imagen que el ícono del ejecutable, no la genérica de .NET.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        BackColor = Back;
        ForeColor = Fore;
        Font = new Font("Segoe UI", 11f);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(LogicalToDeviceUnits(880), LogicalToDeviceUnits(560));
        MinimumSize = new Size(LogicalToDeviceUnits(560), LogicalToDeviceUnits(400));
        KeyPreview = true;

        waiting.Title = "EduShare Receptor";
        waiting.MachineName = name;
        waiting.Font = Font;
        picture.Font = new Font("Segoe UI", 16f);

        // The server may have no current transmission, so a stray touch is dropped.
        picture.Touched += (action, x, y) => server?.Current?.Touch(action, x, y);
        picture.MouseMove += (_, e) =>
        {
            // Windows can raise MouseMove without real movement, which would keep the button
            // visible forever.
            if (e.Location == lastMouse)
            {
                return;
            }

            lastMouse = e.Location;
            ShowButton();
        };

        // Los dos al pie de la tarjeta.
        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(12),
            BackColor = Card,
        };
        buttons.Controls.AddRange([accept, refuse]);

        prompt.Controls.Add(promptText);
        prompt.Controls.Add(buttons);
        promptText.Font = new Font("Segoe UI", 14f);

        accept.Click += (_, _) => Answer(true);
        refuse.Click += (_, _) => Answer(false);

        disconnect.Visible = false;
        disconnect.Click += (_, _) => server?.Disconnect();

        hideButton.Tick += (_, _) =>
        {
            hideButton.Stop();
            disconnect.Visible = false;
        };

        Controls.Add(disconnect);
        Controls.Add(prompt);
        Controls.Add(picture);
        Controls.Add(waiting);
        Resize += (_, _) => Place();

        KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Escape)
            {
                return;
            }

            // A pending question takes priority: Esc refuses it before it would end a projection.
            if (asked is not null)
            {
                Answer(false);
            }
            else if (projecting)
            {
                server?.Disconnect();
            }
        };

        // The identity may be null; the window still opens.
        IdentityOrNull(out var identity);
        server = new Server(identity)
        {
            Approve = Approve,

            Started = t =>
            {
                t.Picture = picture;

                // Llega en el hilo de la transmisión, no en el de Windows Forms:
                // la etiqueta solo se toca desde la ventana.
                t.ScreenChanged = off => OnWindow(() => picture.Status = off
                    ? $"La pantalla de {t.Name} está apagada."
                    : null);

                OnWindow(() => Project(t.Name));
            },

            Ended = (t, _) => OnWindow(() =>
            {
                // By the time this runs on the window thread, a new sender may already be
                // projecting; tearing down would hide its picture.
                if (server.Current is not null)
                {
                    return; // Otro emisor alcanzó a tomarse la pantalla.
                }
                picture.Clear();
                waiting.Fault = t.Fault;
                Idle();
            }),
        };

        // Si el puerto está ocupado la ventana igual abre, solo que sin baliza.
        try
        {
            beacon = new Beacon(() => server.Listening, name);
        }
        catch (SocketException error)
        {
            Log.Note($"sin baliza en {Beacon.Port}: {error.SocketErrorCode}");
        }

        Shown += (_, _) =>
        {
            beacon?.Start();
            server.Start();
        };

        waiting.Addresses = Addresses();
        NetworkChange.NetworkAddressChanged += (_, _) =>
            OnWindow(() => waiting.Addresses = Addresses());

        FormClosing += (_, _) =>
        {
            // Read before Stop, since stopping can end the transmission and change the projection
            // state.
            bool was = projecting;
            server.Stop();
            beacon?.Dispose();
            if (was)
            {
                // Un momento para que la transmisión termine de cerrarse.
                Thread.Sleep(300);
            }
            // Gives the display and sleep back to Windows even if Idle never ran.
            SetThreadExecutionState(Continuous);
        };

        Log.Note("receptor " + Program.Version + " abierto como " + name);
    }

    private static void IdentityOrNull(out X509Certificate2? identity)
    {
        try
        {
            identity = Identity.Get();
        }
        catch (Exception error) when (
            error is System.Security.Cryptography.CryptographicException
                or UnauthorizedAccessException
                or NotImplementedException)
        {
            // Sin almacén de usuario, o bajo Mono, que no sabe crearla, no hay
            // identidad para el TLS; la ventana abre igual.
            Log.Note("sin identidad para TLS: " + error.Message);
            identity = null;
        }
    }

    // ---- pintura -------------------------------------------------------

    // Mono's Windows Forms lacks Control.LogicalToDeviceUnits (and DeviceDpi): logical pixels at
    // 96 DPI to device pixels, at the screen's DPI, which is this form's. Read once, like
    // DeviceDpi, since Place runs at every mouse move while projecting.
    private readonly float dpi = ScreenDpi();

    private int LogicalToDeviceUnits(int value) => (int)Math.Round(value * dpi / 96.0);

    private static float ScreenDpi()
    {
        using var screen = Graphics.FromHwnd(IntPtr.Zero);
        return screen.DpiX;
    }

    private static Button Flat(string text, Color back)
    {
        var button = new Button
        {
            Text = text,
            BackColor = back,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            Padding = new Padding(18, 8, 18, 8),
            Margin = new Padding(8, 0, 0, 0),
            Font = new Font("Segoe UI Semibold", 12f),
            Cursor = Cursors.Hand,
        };
        button.FlatAppearance.BorderSize = 0;
        return button;
    }

    private void Place()
    {
        int width = Math.Min(ClientSize.Width - LogicalToDeviceUnits(40), LogicalToDeviceUnits(560));
        int height = LogicalToDeviceUnits(200);
        prompt.Bounds = new Rectangle(
            (ClientSize.Width - width) / 2,
            (ClientSize.Height - height) / 2,
            width,
            height);

        // El botón de desconectar, arriba a la derecha.
        disconnect.Location = new Point(
            ClientSize.Width - disconnect.Width - LogicalToDeviceUnits(24),
            LogicalToDeviceUnits(24));
    }

    // ---- pedir permiso --------------------------------------------------

    // En el hilo del emisor: espera la respuesta que da el usuario aquí.
    private bool Approve(string who, CancellationToken left)
    {
        // Continuations run asynchronously so completing the answer from a click doesn't run the
        // waiting code on the window thread.
        var answer = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);

        OnWindow(() => Ask(who, answer));

        // Si el emisor se va con la pregunta a medias, se deja de esperar.
        using var registration = left.Register(() => answer.TrySetResult(false));
        // Blocks the sender's thread, never the window's, until a click, Esc or the sender
        // leaving.
        bool accepted = answer.Task.Result;
        OnWindow(() =>
        {
            // Closes the prompt only if it still belongs to this question; a newer one already
            // shown stays open.
            if (ReferenceEquals(asked, answer))
            {
                EndAsk();
            }
        });
        return accepted;
    }

    private void Ask(string who, TaskCompletionSource<bool> answer)
    {
        // The sender left before this reached the window thread.
        if (answer.Task.IsCompleted)
        {
            return; // Se fue mientras llegaba aquí y ya no hay quien espere.
        }

        asked = answer;
        promptText.Text = $"«{who}» quiere proyectar en esta pantalla.";
        prompt.Visible = true;
        prompt.BringToFront();
        Place();

        // Que aparezca aunque la ventana esté minimizada o tapada.
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        TopMost = true;
        Activate();
        accept.Focus();
    }

    private void Answer(bool yes)
    {
        // TrySetResult because cancellation may already have answered false.
        asked?.TrySetResult(yes);
        EndAsk();
    }

    private void EndAsk()
    {
        asked = null;
        prompt.Visible = false;
        // While projecting, the window must stay on top.
        if (!projecting)
        {
            TopMost = false;
        }
    }

    // ---- proyectar ------------------------------------------------------

    private void Project(string who)
    {
        picture.Status = null;
        waiting.Fault = null;
        picture.Visible = true;
        picture.BringToFront();
        disconnect.BringToFront();

        if (!projecting)
        {
            projecting = true;
            normalState = WindowState;
            // When maximized or minimized, Bounds isn't the size to return to; RestoreBounds is.
            normalBounds = WindowState == FormWindowState.Normal
                ? Bounds
                : RestoreBounds;

            FormBorderStyle = FormBorderStyle.None;
            // Set to Normal first: a maximized window would ignore the new full-screen bounds.
            WindowState = FormWindowState.Normal;
            Bounds = Screen.FromControl(this).Bounds;

            // Encima de todo mientras dure, y sin que la pantalla se apague.
            TopMost = true;
            Activate();
            SetThreadExecutionState(KeepAwake);
        }

        Text = $"{who} · EduShare Receptor";
        ShowButton();
        Log.Note("proyecta " + who);
    }

    private void Idle()
    {
        picture.Visible = false;
        disconnect.Visible = false;
        Text = $"EduShare Receptor {Program.Version}";

        if (!projecting)
        {
            return;
        }

        projecting = false;
        TopMost = false;
        FormBorderStyle = FormBorderStyle.Sizable;
        // Bounds are restored before the state, so a maximized window returns maximized over the
        // right normal size.
        Bounds = normalBounds;
        WindowState = normalState;

        SetThreadExecutionState(Continuous);
    }

    private void ShowButton()
    {
        if (!projecting)
        {
            return;
        }

        Place();
        disconnect.Visible = true;
        disconnect.BringToFront();
        // Stop then Start restarts the 3 s count at every movement.
        hideButton.Stop();
        hideButton.Start();
    }

    // ---- red ------------------------------------------------------------

    private static string[] Addresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(nic =>
                nic.OperationalStatus == OperationalStatus.Up
                && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(nic => nic.GetIPProperties().UnicastAddresses
                .Select(unicast => new { nic, unicast }))
            .Where(candidate =>
                candidate.unicast.Address.AddressFamily == AddressFamily.InterNetwork
                && !candidate.unicast.Address.ToString().StartsWith("169.254."))
            .Select(candidate => candidate.unicast.Address.ToString())
            .Distinct()
            .ToArray();

    // A la ventana, sin importar de qué hilo venga: el formulario no puede
    // tocarse más que desde el hilo que lo creó.
    private void OnWindow(Action action)
    {
        // After closing there is no window thread to run on; the action is dropped.
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        try
        {
            BeginInvoke(action);
        }
        catch (InvalidOperationException)
        {
            // Cerró entre el chequeo y el envío.
        }
    }
}
