/*
 * Checks how Picture maps a press from control pixels to frame pixels, calling the protected
 * OnMouseDown by reflection.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace EduShare.Receptor.Tests;

public sealed class PictureTests
{
    [Fact]
    public void APressOverTheFrameIsTouchedInItsPixelsAndOverTheBarIsNot()
    {
        using var picture = new Picture { Size = new Size(200, 200) };
        // 400×100 shown at half size: 200×50, with bars of 75 above and below.
        picture.Frame(new Bitmap(400, 100));
        var touches = new List<string>();
        picture.Touched += (action, x, y) => touches.Add($"{action} {x} {y}");

        var press = typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // At (100,100): x = 100·400/200 = 200 and y = (100−75)·100/50 = 50; the press at y = 20
        // falls in the top bar and adds nothing.
        press.Invoke(picture, [new MouseEventArgs(MouseButtons.Left, 1, 100, 100, 0)]);
        press.Invoke(picture, [new MouseEventArgs(MouseButtons.Left, 1, 100, 20, 0)]);

        Assert.Equal(["0 200 50"], touches);
    }
}
