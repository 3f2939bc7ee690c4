namespace EduShare.Receptor;

// Un solo receptor por usuario: el primero toma un archivo en %TEMP% y lo
// bloquea hasta salir. Ni un Mutex con nombre ni FileShare.None se respetan
// entre procesos bajo Mono; FileStream.Lock sí.
internal static class OnlyOne
{
    // Null when another receptor holds it; disposing gives it up, and so does the process ending.
    public static IDisposable? Claim(string name)
    {
        FileStream? file = null;
        try
        {
            file = new FileStream(
                Path.Combine(Path.GetTempPath(), name + ".lock"),
                FileMode.OpenOrCreate,
                FileAccess.ReadWrite,
                FileShare.None);
            file.Lock(0, 1);
            return file;
        }
        catch (IOException)
        {
            file?.Dispose();
            return null;
        }
    }
}
