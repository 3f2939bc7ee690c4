using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EduShare.Receptor;

// Su identidad TLS.
//
// Se crea una sola vez y se guarda en el almacén del usuario, para que el
// receptor se presente con la misma identidad en cada arranque.
internal static class Identity
{
    private const string Friendly = "EduShare Receptor";

    public static X509Certificate2 Get()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);

        foreach (var cert in store.Certificates)
        {
            // A match without its private key can't serve TLS, so it doesn't count and a new
            // identity is created.
            if (cert.FriendlyName == Friendly && cert.HasPrivateKey)
            {
                return cert;
            }
        }

        // P-256 with SHA-256. The validity runs from the Unix epoch, so a skewed local clock
        // doesn't make the certificate look not yet valid.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=EduShare", key, HashAlgorithmName.SHA256);
        using var created = request.CreateSelfSigned(
            DateTimeOffset.UnixEpoch,
            new DateTimeOffset(2100, 1, 1, 0, 0, 0, TimeSpan.Zero));

        // La clave generada en memoria no se guarda: por eso la identidad pasa
        // por PFX y se vuelve a cargar con los flags que la dejan persistida.
        var pfx = created.Export(X509ContentType.Pfx);
        // UserKeySet keeps the key in the user's profile, matching the CurrentUser store it is
        // added to.
        var identity = new X509Certificate2(
            pfx,
            (string?)null,
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
        identity.FriendlyName = Friendly;

        // Added with the friendly name already set, so the search above finds it on the next
        // start.
        store.Add(identity);
        Log.Note("identidad nueva");
        return identity;
    }
}
