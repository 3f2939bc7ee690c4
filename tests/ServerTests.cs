/*
 * Runs Server on its fixed port over loopback and drives it with Sender. Each test starts its own
 * Server through Serve, and Dispose stops it. Parallel runs are disabled because two tests at once
 * would both try to bind port 47240. Task completion sources carry events from the server's
 * threads back to the test.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography.X509Certificates;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EduShare.Receptor.Tests;

public sealed class ServerTests : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    private readonly Picture picture = new() { Size = new Size(80, 60) };
    private readonly TaskCompletionSource<bool> screenOff = new();
    private readonly TaskCompletionSource<Transmission> ended = new();
    private Server? server;
    /// <summary>
    /// Counts Approve calls; it is incremented atomically because each connection is served on its
    /// own thread.
    /// </summary>
    private int asked;

    // The server as MainForm joins it, with the test answering where the window would.
    private Server Serve(Func<CancellationToken, bool> approve, X509Certificate2? identity = null)
    {
        server = new Server(identity)
        {
            Approve = (_, left) =>
            {
                Interlocked.Increment(ref asked);
                return approve(left);
            },
            Started = t =>
            {
                t.Picture = picture;
                t.ScreenChanged = off => screenOff.TrySetResult(off);
            },
            Ended = (t, _) => ended.TrySetResult(t),
        };
        server.Start();
        return server;
    }

    private static T Wait<T>(Task<T> task)
    {
        Assert.True(task.Wait(Timeout), "no llegó a tiempo");
        return task.Result;
    }

    /// <summary>
    /// A 40×30 frame fits the 80×60 picture at scale 2 and fills it, so the center pixel (40,30)
    /// must be red.
    /// </summary>
    private static byte[] Red()
    {
        using var image = new Bitmap(40, 30);
        using (var g = Graphics.FromImage(image))
        {
            g.Clear(Color.Red);
        }
        using var png = new MemoryStream();
        image.Save(png, ImageFormat.Png);
        return png.ToArray();
    }

    [Fact]
    public void AnAcceptedSenderIsShownAndTouchedUntilDisconnected()
    {
        var projecting = Serve(_ => true);
        using var sender = new Sender("Ana");
        Assert.Equal("A1", sender.Read());

        sender.Send('F', Red());
        sender.Send('S', [1]);
        // Messages are handled in order on one thread, so once the screen change arrives, the
        // frame sent before it is already in the picture.
        Assert.True(Wait(screenOff.Task));
        using (var shown = new Bitmap(80, 60))
        {
            picture.DrawToBitmap(shown, new Rectangle(0, 0, 80, 60));
            Assert.Equal(Color.Red.ToArgb(), shown.GetPixel(40, 30).ToArgb());
        }
        Assert.Equal("Ana", projecting.Current?.Name);
        Assert.False(projecting.Listening);

        projecting.Current!.Touch(0, 5, 7);
        Assert.Equal("T0 5 7", sender.Read());

        projecting.Disconnect();
        // Fault stays null because Close marks the transmission closed before the read breaks.
        // Ended runs after Current is cleared, so the checks below hold.
        Assert.Null(Wait(ended.Task).Fault);
        Assert.Null(sender.Read());
        Assert.Null(projecting.Current);
        Assert.True(projecting.Listening);
    }

    [Fact]
    public void ARefusedSenderIsToldNo()
    {
        Serve(_ => false);
        using var sender = new Sender("Ana");
        Assert.Equal("A0", sender.Read());
        Assert.Null(sender.Read());
    }

    [Fact]
    public void ASenderLeavingMidQuestionCancelsIt()
    {
        var cancelled = new TaskCompletionSource<bool>();
        var question = new TaskCompletionSource<bool>();
        Serve(left =>
        {
            question.SetResult(true);
            // Closing the sender ends the server's read of the first message, which cancels the
            // token Approve waits on.
            cancelled.SetResult(left.WaitHandle.WaitOne(Timeout));
            return false;
        });
        var sender = new Sender("Ana");
        Wait(question.Task);
        sender.Dispose();
        Assert.True(Wait(cancelled.Task));
    }

    [Fact]
    public void ASecondSenderIsRefusedWithoutAskingWhileOneProjects()
    {
        Serve(_ => true);
        using var first = new Sender("Ana");
        Assert.Equal("A1", first.Read());

        using var second = new Sender("Beto");
        // Current is already set when the first sender hears A1, so Take refuses the second before
        // calling Approve, and asked stays at 1.
        Assert.Equal("A0", second.Read());
        Assert.Equal(1, asked);
    }

    [Theory]
    [InlineData("cortada", "Se perdió la conexión con «Ana».")]
    [InlineData("no imagen", "No se pudo leer lo que envió «Ana».")]
    public void ABrokenProjectionLeavesItsFault(string how, string fault)
    {
        Serve(_ => true);
        using (var sender = new Sender("Ana"))
        {
            Assert.Equal("A1", sender.Read());
            // Cut: a frame announced as 100 bytes that stops after 4.
            sender.Send('F', [1, 2, 3, 4], how == "cortada" ? 100 : -1);
        }
        // A cut body ends the read with EndOfStreamException, a lost connection. Four bytes that
        // are no image make Image.FromStream throw ArgumentException, which counts as unreadable
        // data.
        Assert.Equal(fault, Wait(ended.Task).Fault);
        Assert.True(server!.Listening);
    }

    [Fact]
    public void WithAnIdentityTheServerSpeaksTls()
    {
        var identity = new X509Certificate2(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "identity.pfx"), "");
        Serve(_ => true, identity);
        using var sender = new Sender("Ana", tls: true);
        Assert.Equal("A1", sender.Read());
        sender.Send('S', [0]);
        Assert.False(Wait(screenOff.Task));
    }

    public void Dispose()
    {
        // Stop closes the port so the next test can bind it, and it cancels any question still
        // open.
        server?.Stop();
        picture.Dispose();
    }
}
