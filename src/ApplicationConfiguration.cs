using System.Windows.Forms;

namespace EduShare.Receptor;

// .NET 6 y posteriores generan esta clase para Windows Forms; net48 no, así que
// va escrita: estilos visuales y el dibujo de texto de GDI, no el compatible.
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
