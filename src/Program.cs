using System.Windows.Forms;

namespace EduShare.Receptor;

internal static class Program
{
    /// <summary>
    /// Three parts, major.minor.build; empty if the assembly has no version.
    /// </summary>
    public static string Version { get; } =
        typeof(Program).Assembly.GetName().Version?.ToString(3) ?? "";

    [STAThread]
    private static void Main()
    {
        // Null means another receptor already holds the claim; this one exits without a window.
        // The using releases it at exit.
        using var one = OnlyOne.Claim("EduShareReceptor");
        if (one is null)
        {
            return;
        }

        ApplicationConfiguration.Initialize();

        // Sin esto, un fallo al dibujar un fotograma cierra el programa de golpe
        // y no queda más rastro que "se cerró solo".
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // With CatchException, window-thread faults come here and the program keeps running.
        Application.ThreadException += (_, e) => Explain(e.Exception);
        // Faults on other threads only get logged and shown; the process still ends.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception error)
            {
                Explain(error);
            }
        };

        Application.Run(new MainForm());
    }

    private static void Explain(Exception error)
    {
        // Logged first, so the detail survives even if the message box fails.
        Log.Note(error.ToString());
        try
        {
            MessageBox.Show(
                $"Algo falló en EduShare Receptor.\n\n{error.GetBaseException().Message}\n\n"
                + $"El detalle quedó en {Log.Path}.",
                "EduShare Receptor " + Version,
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
        catch (Exception)
        {
            // Si ya no hay escritorio donde mostrarlo, el registro alcanza.
        }
    }
}
