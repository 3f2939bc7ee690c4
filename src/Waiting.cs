using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace EduShare.Receptor;

// Lo que se ve sin nadie proyectando. Se dibuja a mano y no con Label: el
// nombre de la máquina, las instrucciones y las direcciones no caben en una
// sola etiqueta sin cambiar el alto a cada momento.
internal sealed class Waiting : Control
{
    private string title = "";
    private string name = "";
    private string[] addresses = [];
    private string? fault;

    /// <summary>
    /// All state setters invalidate, so any change repaints the whole text block.
    /// </summary>
    public Waiting()
    {
        // DoubleBuffer: mover el estado a mitad de pintura se vería como parpadeo.
        SetStyle(
            ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.UserPaint
                | ControlStyles.ResizeRedraw,
            true);
        BackColor = Color.FromArgb(18, 20, 24);
    }

    public string Title
    {
        get => title;
        set
        {
            title = value;
            Invalidate();
        }
    }

    public string MachineName
    {
        get => name;
        set
        {
            name = value;
            Invalidate();
        }
    }

    public string[] Addresses
    {
        get => addresses;
        set
        {
            addresses = value;
            Invalidate();
        }
    }

    public string? Fault
    {
        get => fault;
        set
        {
            fault = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        var muted = Color.FromArgb(180, 186, 196);
        using var body = new Font(Font.FontFamily, Font.Size);
        using var large = new Font("Segoe UI Semibold", Font.Size * 3.2f);
        using var small = new Font("Segoe UI", Font.Size * 1.4f);

        var lines = new (string text, Font font, Color color, int gap)[]
        {
            (text: Title, font: small, color: muted, gap: 8),
            (name, large, Color.White, 18),
            ("En EduShare Emisor (celular, Windows o Linux), elige esta PC en la lista.", body, muted, 6),
            (Addresses.Length > 0
                ? "Si no aparece, conéctate por su dirección: " + string.Join(" · ", Addresses)
                : "Esta PC no tiene red.", body, muted, 18),
            (Fault ?? "", body, Color.FromArgb(248, 113, 113), 0),
        };

        // Se miden con el mismo TextRenderer que pinta, para que el texto no
        // baile cuando cambia de largo.
        const TextFormatFlags flags =
            TextFormatFlags.HorizontalCenter
                | TextFormatFlags.WordBreak;
        // At least 1, since a very narrow window would give a zero or negative width to measure
        // against.
        int width = Math.Max(1, ClientSize.Width - 80);

        var shown = lines
            .Select(l => (l.text, l.font, l.color, l.gap, size: TextRenderer.MeasureText(
                g, l.text, l.font, new Size(width, int.MaxValue), flags)))
            .ToArray();

        // The fault line counts even when empty, so the block shifts little when a fault appears.
        // Example: five 30 px lines plus gaps 8+18+6+18+0 is 200 px.
        int height = shown.Sum(l => l.size.Height) + shown.Sum(l => l.gap);
        // Goes negative when the text is taller than the control; the top is then cut, not the
        // bottom.
        int top = (ClientSize.Height - height) / 2;

        foreach (var line in shown)
        {
            TextRenderer.DrawText(
                g,
                line.text,
                line.font,
                new Rectangle(40, top, width, line.size.Height),
                line.color,
                flags);
            // Each line starts where the previous one's measured height and gap end.
            top += line.size.Height + line.gap;
        }
    }
}
