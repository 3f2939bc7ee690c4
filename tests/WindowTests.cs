/*
 * Tests the single-instance claim and the main window's lifetime. While nobody projects, the
 * beacon answers EDUSHARE?. Once a sender is accepted, it goes quiet. After the window closes,
 * neither the beacon nor the server's port answers.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

namespace EduShare.Receptor.Tests;

public sealed class WindowTests
{
    [Fact]
    public void OnlyOneClaimIsHeldAtATime()
    {
        using (var first = OnlyOne.Claim("EduShareReceptorPrueba"))
        {
            Assert.NotNull(first);
            // A second claim of the same name is refused while the first is held; disposing the
            // first frees the name.
            Assert.Null(OnlyOne.Claim("EduShareReceptorPrueba"));
        }
        using var again = OnlyOne.Claim("EduShareReceptorPrueba");
        Assert.NotNull(again);
    }

    // "EDUSHARE?" or any other datagram to the beacon; null when nothing answers.
    private static string? Ask(UdpClient udp, string request)
    {
        var bytes = Encoding.ASCII.GetBytes(request);
        udp.Send(bytes, bytes.Length, new IPEndPoint(IPAddress.Loopback, Beacon.Port));
        try
        {
            IPEndPoint from = new(IPAddress.Any, 0);
            return Encoding.UTF8.GetString(udp.Receive(ref from));
        }
        catch (SocketException)
        {
            // The 2 s receive timeout turns silence into a SocketException, which is read as no
            // answer.
            return null;
        }
    }

    private static T Field<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    [Fact]
    public void TheWindowIsFoundWhileNobodyProjectsAndGoneWhenClosed()
    {
        MainForm? form = null;
        var shown = new ManualResetEventSlim();
        // The form runs its own message loop on an STA thread, as Windows Forms needs; the test
        // reaches it through Invoke.
        var window = new Thread(() =>
        {
            form = new MainForm();
            form.Shown += (_, _) => shown.Set();
            Application.Run(form);
        });
        window.SetApartmentState(ApartmentState.STA);
        window.Start();
        Assert.True(shown.Wait(TimeSpan.FromSeconds(20)));

        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        udp.Client.ReceiveTimeout = 2000;
        try
        {
            Assert.Equal(
                "EDUSHARE 1 47240 " + Uri.EscapeDataString(Environment.MachineName),
                Ask(udp, "EDUSHARE?"));
            Assert.Null(Ask(udp, "HOLA"));

            using var sender = new Sender("Ana");
            // Aceptar, as the user clicks it once the card asks.
            var accept = Field<Button>(form!, "accept");
            // Polls every 100 ms, for up to about 10 s, until the form's asked field is set,
            // reading the field on the form's thread.
            for (int i = 0; i < 100 && form!.Invoke(() => Field<object?>(form, "asked")) is null; i++)
            {
                Thread.Sleep(100);
            }
            form!.Invoke(accept.PerformClick);
            Assert.Equal("A1", sender.Read());
            Assert.Null(Ask(udp, "EDUSHARE?"));
        }
        finally
        {
            form!.Invoke(form.Close);
            window.Join();
        }

        Assert.Null(Ask(udp, "EDUSHARE?"));
        bool refused = false;
        try
        {
            // With the window closed, the connection must be refused, which shows the server
            // stopped.
            new TcpClient("127.0.0.1", Server.Port).Close();
        }
        catch (SocketException)
        {
            refused = true;
        }
        Assert.True(refused);
    }
}
