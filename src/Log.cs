namespace EduShare.Receptor;

// Un registro simple en %TEMP%.
internal static class Log
{
    public static readonly string Path = System.IO.Path.Combine(
        System.IO.Path.GetTempPath(),
        "EduShareReceptor.log");

    public static void Note(string text)
    {
        try
        {
            // Each call opens and appends, so lines from the beacon thread and the window don't
            // share a stream. Only IOException is caught.
            System.IO.File.AppendAllText(
                Path,
                $"{DateTime.Now:s} {text}{Environment.NewLine}");
        }
        catch (System.IO.IOException)
        {
            // Si no se puede escribir en %TEMP%, seguir funcionando importa más.
        }
    }
}
