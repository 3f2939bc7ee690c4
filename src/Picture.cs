using System.Drawing;
using System.Windows.Forms;

namespace EduShare.Receptor;

// La pantalla del emisor. Se dibuja a mano, como Waiting: el fotograma se escala
// sin deformarse y los toques vuelven en los píxeles del fotograma, no de esta PC.
internal sealed class Picture : Control
{
    // Same values as the 'T' message the server sends back.
    private const int Press = 0;
    private const int Drag = 1;
    private const int Release = 2;

    // The frame arrives on the transmission's thread and is painted on the window's.
    private readonly object gate = new();
    private Image? frame;
    private string? status;
    private bool pressed;

    public Picture()
    {
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw,
            true);
        BackColor = Color.FromArgb(18, 20, 24);
    }

    public event Action<int, int, int>? Touched;

    public string? Status
    {
        get => status;
        set
        {
            status = value;
            Invalidate();
        }
    }

    // Desde el hilo de la transmisión: se queda con el más nuevo y suelta el anterior.
    public void Frame(Image image)
    {
        Image? old;
        lock (gate)
        {
            old = frame;
            frame = image;
        }
        old?.Dispose();
        Repaint();
    }

    public void Clear()
    {
        lock (gate)
        {
            frame?.Dispose();
            frame = null;
        }
        Invalidate();
    }

    private void Repaint()
    {
        if (IsDisposed || !IsHandleCreated)
        {
            return;
        }

        try
        {
            BeginInvoke(new Action(Invalidate));
        }
        catch (InvalidOperationException)
        {
            // Se cerró la ventana mientras llegaba el fotograma.
        }
    }

    // Where a frame of this size is painted: scaled to fit, proportions kept, centered.
    private Rectangle Fit(Size size)
    {
        float scale = Math.Min(
            (float)ClientSize.Width / size.Width,
            (float)ClientSize.Height / size.Height);
        var fitted = new Size((int)(size.Width * scale), (int)(size.Height * scale));
        return new Rectangle(
            (ClientSize.Width - fitted.Width) / 2,
            (ClientSize.Height - fitted.Height) / 2,
            fitted.Width,
            fitted.Height);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        lock (gate)
        {
            if (frame is not null)
            {
                g.DrawImage(frame, Fit(frame.Size));
            }
        }

        if (status is null)
        {
            return;
        }

        // Sobre una franja oscura, para que se lea sobre cualquier imagen.
        const TextFormatFlags flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak;
        int width = Math.Max(1, ClientSize.Width - 80);
        var size = TextRenderer.MeasureText(g, status, Font, new Size(width, int.MaxValue), flags);
        var band = new Rectangle(0, (ClientSize.Height - size.Height) / 2 - 16, ClientSize.Width, size.Height + 32);
        using var shade = new SolidBrush(Color.FromArgb(200, 0, 0, 0));
        g.FillRectangle(shade, band);
        TextRenderer.DrawText(g, status, Font, new Rectangle(40, band.Y + 16, width, size.Height), Color.White, flags);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left)
        {
            pressed = Touch(Press, e.Location);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // The base raises MouseMove, which shows the window's Disconnect button.
        base.OnMouseMove(e);
        if (pressed)
        {
            Touch(Drag, e.Location);
        }
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (pressed && e.Button == MouseButtons.Left)
        {
            pressed = false;
            Touch(Release, e.Location);
        }
    }

    // Raises Touched with the point in the frame's pixels; false over the bars or with no frame.
    private bool Touch(int action, Point at)
    {
        Size size;
        lock (gate)
        {
            if (frame is null)
            {
                return false;
            }
            size = frame.Size;
        }

        var shown = Fit(size);
        if (!shown.Contains(at))
        {
            return false;
        }

        Touched?.Invoke(
            action,
            (at.X - shown.X) * size.Width / shown.Width,
            (at.Y - shown.Y) * size.Height / shown.Height);
        return true;
    }
}
