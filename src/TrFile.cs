using System.Security.Cryptography;

/// <summary>Una voce del manifesto di una cartella: nome (relativo), dimensione, SHA-256.</summary>
internal class TrFile {
    public string Name;
    public long Size;
    public string Sha;
    /// <summary>
    /// The values are stored as given, with no checks.
    /// </summary>
    public TrFile(string n, long s, string h) { Name = n; Size = s; Sha = h; }
}
