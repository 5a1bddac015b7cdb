/*
 * Keeps a game folder in step with a signed manifest fetched from a server. LeerManifiesto fetches
 * the manifest and its signature, checks the signature against the P-256 key held in x and y, and
 * only then parses the JSON. Revisar compares each listed file with the disk to build a Plan.
 * Aplicar downloads what is missing, as a zip package or as loose files addressed by hash, deletes
 * the listed files, and writes the new version to the state file last. Every manifest path goes
 * through RutaLocal before touching disk, and the launcher executable is replaced separately by
 * ActualizarseASiMismo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ObdeFen
{
    /// <summary>Un archivo del juego, tal como viene en el manifiesto.</summary>
    [DataContract]
    public class Archivo
    {
        [DataMember(Name = "ruta")]   public string Ruta;
        /// <summary>
        /// Must be lowercase hex, because it is compared as text with the "x2" output of Sha and
        /// ShaArchivo.
        /// </summary>
        [DataMember(Name = "sha256")] public string Sha256;
        /// <summary>
        /// Used as a cheap mismatch check in Revisar before hashing, and as the progress weight in
        /// Aplicar.
        /// </summary>
        [DataMember(Name = "tamano")] public long Tamano;
        /// <summary>
        /// Files sharing a non-null value are grouped in Aplicar, and the value becomes the zip
        /// name under "paquetes/".
        /// </summary>
        [DataMember(Name = "paquete")] public string Paquete; // null si va suelto
    }

    [DataContract]
    public class Nota
    {
        [DataMember(Name = "version")] public int Version;
        [DataMember(Name = "fecha")]   public string Fecha;
        [DataMember(Name = "texto")]   public string Texto;
    }

    /// <summary>El manifiesto firmado: archivos, paquetes y notas de parche.</summary>
    [DataContract]
    public class Manifiesto
    {
        /// <summary>
        /// LeerManifiesto accepts only 1 here; any other value aborts before anything is compared.
        /// </summary>
        [DataMember(Name = "formato")]  public int Formato;
        /// <summary>
        /// Revisar compares this with the local state file, and Aplicar writes it there when it
        /// finishes.
        /// </summary>
        [DataMember(Name = "version")]  public int Version;
        [DataMember(Name = "fecha")]    public string Fecha;
        [DataMember(Name = "juego")]    public string Juego;
        /// <summary>
        /// The Archivos entry with exactly this path skips the normal comparison and is checked
        /// against the running executable instead.
        /// </summary>
        [DataMember(Name = "lanzador")] public string Lanzador;
        [DataMember(Name = "archivos")] public List<Archivo> Archivos = new List<Archivo>();
        [DataMember(Name = "borrar")]   public List<string> Borrar = new List<string>();
        [DataMember(Name = "notas")]    public List<Nota> Notas = new List<Nota>();

        // The serializer skips the initializers above, so a list the manifest omits starts empty here.
        [OnDeserializing] private void Iniciar(StreamingContext _) { Archivos = new List<Archivo>(); Borrar = new List<string>(); Notas = new List<Nota>(); }
    }

    /// <summary>Lo que falta bajar, después de comparar el manifiesto con lo que ya tienes.</summary>
    public class Plan
    {
        public Manifiesto Manifiesto;
        public int VersionLocal;
        /// <summary>
        /// Files whose disk copy is absent, has a different size, or has a different hash.
        /// </summary>
        public List<Archivo> Faltan = new List<Archivo>();
        public Archivo Lanzador; // si el .exe no coincide, el actualizador se baja a sí mismo
        public List<string> Borrar = new List<string>();
        /// <summary>
        /// Recomputed on every read from the manifest sizes of Faltan only, so the launcher is not
        /// counted.
        /// </summary>
        public long Bytes => Faltan.Sum(a => a.Tamano);
    }

    public class ErrorActualizador : Exception
    {
        public ErrorActualizador(string mensaje) : base(mensaje) { }
    }

    public class Actualizador
    {
        /// <summary>
        /// Sits under the game root and holds the installed version as plain integer text.
        /// </summary>
        public const string Estado = "parches-version.txt";
        /// <summary>
        /// Example: a package group with 9 missing files is fetched file by file, and one with 10
        /// or more is fetched as a single zip.
        /// </summary>
        private const int MinimoPaquete = 10; // si faltan menos que esto de un paquete, van sueltos
        /// <summary>
        /// Backslash is rejected so that '/' is the only separator, which RutaLocal converts for
        /// the platform.
        /// </summary>
        private static readonly char[] Prohibidos = "<>:\"|?*\\".ToCharArray();

        private readonly string raiz, servidor;
        private readonly byte[] x, y;
        private readonly HttpClient http;

        /// <summary>
        /// All three callbacks default to no-ops, so callers need only set the ones they use.
        /// </summary>
        public Action<string> Registro = _ => { };
        public Action<long, long> Progreso = (_, __) => { };   // aplicado / total
        public Action<long, long> Descarga = (_, __) => { };   // del archivo que se está bajando

        public Actualizador(string raiz, string servidor, byte[] x, byte[] y, HttpClient http)
        {
            // The root is normalised so that the prefix check in RutaLocal compares two full
            // paths.
            this.raiz = Path.GetFullPath(raiz);
            this.servidor = servidor.EndsWith("/") ? servidor : servidor + "/";
            this.x = x; this.y = y; this.http = http;
        }

        // ---- Seguridad -------------------------------------------------------

        public static bool RutaValida(string ruta)
        {
            // Rejects empty segments ("a//b", a trailing slash), dot segments, names ending in a
            // space or dot that Windows would trim, reserved characters and control characters.
            // Example: "datos/../x" fails on "..".
            if (string.IsNullOrEmpty(ruta) || ruta.StartsWith("/")) return false;
            foreach (var p in ruta.Split('/'))
                if (p.Length == 0 || p == "." || p == ".." || p.EndsWith(" ") || p.EndsWith(".")
                    || p.IndexOfAny(Prohibidos) >= 0 || p.Any(c => c < 32)) return false;
            return true;
        }

        /// <summary>Convierte una ruta del manifiesto a una ruta del disco. No sale de la carpeta del juego.</summary>
        public string RutaLocal(string ruta)
        {
            if (!RutaValida(ruta)) throw new ErrorActualizador("El servidor mandó una ruta inválida: " + ruta);
            var local = Path.GetFullPath(Path.Combine(raiz, ruta.Replace('/', Path.DirectorySeparatorChar)));
            // The separator is appended so that a sibling folder fails: with root C:\Juego,
            // C:\Juego2\a does not match. The root itself also fails.
            if (!local.StartsWith(raiz + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ErrorActualizador("El servidor mandó una ruta fuera de la carpeta del juego: " + ruta);
            return local;
        }

        /// <summary>
        /// Expects a 64-byte r||s signature. Malformed base64 or a wrong length returns false
        /// instead of throwing.
        /// </summary>
        public bool FirmaValida(byte[] datos, string firmaB64)
        {
            byte[] firma;
            // Trim removes a trailing newline from the .sig file.
            try { firma = Convert.FromBase64String(firmaB64.Trim()); }
            catch (FormatException) { return false; }
            if (firma.Length != 64) return false;
            var pub = new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = x, Y = y } };
            using (var ecdsa = ECDsa.Create(pub))
                return ecdsa.VerifyData(datos, firma, HashAlgorithmName.SHA256);
        }

        public static string Sha(byte[] datos)
        {
            using (var h = SHA256.Create())
                return string.Concat(h.ComputeHash(datos).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// Hashes from a stream, so large game files are never loaded whole.
        /// </summary>
        public static string ShaArchivo(string ruta)
        {
            using (var h = SHA256.Create())
            using (var f = File.OpenRead(ruta))
                return string.Concat(h.ComputeHash(f).Select(b => b.ToString("x2")));
        }

        // ---- Estado local ----------------------------------------------------

        public int VersionLocal()
        {
            // A missing or unreadable state file counts as version 0, so every file is then
            // compared.
            try { return int.Parse(File.ReadAllText(Path.Combine(raiz, Estado)).Trim()); }
            catch { return 0; }
        }

        public async Task<Manifiesto> LeerManifiesto()
        {
            byte[] datos = null; string firma = null;
            // Up to three tries, two seconds apart, when the signature fails. Network errors from
            // the two fetches propagate at once without a retry.
            for (int intento = 0; intento < 3; intento++)
            {
                datos = await http.GetByteArrayAsync(servidor + "manifiesto.json");
                firma = await http.GetStringAsync(servidor + "manifiesto.sig");
                if (FirmaValida(datos, firma)) break;
                if (intento == 2) throw new ErrorActualizador("La firma de los parches no es válida: no se instaló nada. Avísale a Tomás.");
                await Task.Delay(2000);
            }
            Manifiesto m;
            using (var ms = new MemoryStream(datos))
                m = (Manifiesto)new DataContractJsonSerializer(typeof(Manifiesto)).ReadObject(ms);
            if (m.Formato != 1) throw new ErrorActualizador("Este actualizador es antiguo: bájalo de nuevo desde la página.");
            return m;
        }

        public async Task<Plan> Revisar(string exePropio)
        {
            var m = await LeerManifiesto();
            var p = new Plan { Manifiesto = m, VersionLocal = VersionLocal() };
            // Only a downgrade is refused. With equal versions the files are still compared, which
            // repairs damaged ones.
            if (m.Version < p.VersionLocal)
                throw new ErrorActualizador($"El servidor ofrece la versión {m.Version} y tú tienes la {p.VersionLocal}: no se baja nada.");
            foreach (var a in m.Archivos)
            {
                // When exePropio is null the launcher is never replaced. It is never added to
                // Faltan.
                if (a.Ruta == m.Lanzador) { if (exePropio != null && ShaArchivo(exePropio) != a.Sha256) p.Lanzador = a; continue; }
                var local = RutaLocal(a.Ruta);
                var fi = new FileInfo(local);
                // The || short-circuits, so a file is hashed only when it exists and its size
                // matches.
                if (!fi.Exists || fi.Length != a.Tamano || ShaArchivo(local) != a.Sha256) p.Faltan.Add(a);
            }
            foreach (var r in m.Borrar)
                if (File.Exists(RutaLocal(r))) p.Borrar.Add(r);
            return p;
        }

        // ---- Descarga --------------------------------------------------------

        private static void Escribir(string destino, byte[] datos)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(destino));
            // Writing to a sibling temp file first means an interrupted write leaves the old file
            // intact.
            var tmp = destino + ".descarga";
            File.WriteAllBytes(tmp, datos);
            // The read-only attribute is cleared because File.Delete fails on read-only files.
            if (File.Exists(destino)) { File.SetAttributes(destino, FileAttributes.Normal); File.Delete(destino); }
            File.Move(tmp, destino);
        }

        private async Task<byte[]> Bajar(string url, string sha)
        {
            // Three attempts in all. A hash mismatch or an HttpRequestException on the first two
            // attempts waits 1500 ms, then 3000 ms, and retries. On the third attempt an error
            // propagates.
            for (int intento = 0; ; intento++)
            {
                try
                {
                    var datos = await BajarConAvance(url);
                    if (Sha(datos) == sha) return datos;
                    if (intento == 2) throw new ErrorActualizador("Un archivo llegó dañado: " + url);
                }
                catch (HttpRequestException) when (intento < 2) { }
                await Task.Delay(1500 * (intento + 1));
            }
        }

        private async Task<byte[]> BajarConAvance(string url)
        {
            // ResponseHeadersRead lets the body be streamed in chunks so Descarga can report
            // progress.
            using (var r = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                // A non-success status throws HttpRequestException, which Bajar treats as
                // retryable.
                r.EnsureSuccessStatusCode();
                // When Content-Length is absent, total stays 0 and is passed to Descarga as it is.
                long total = r.Content.Headers.ContentLength ?? 0, hecho = 0;
                using (var s = await r.Content.ReadAsStreamAsync())
                using (var ms = new MemoryStream(total > 0 && total < int.MaxValue ? (int)total : 0))
                {
                    var buf = new byte[81920];
                    Descarga(0, total);
                    int n;
                    while ((n = await s.ReadAsync(buf, 0, buf.Length)) > 0)
                    {
                        ms.Write(buf, 0, n);
                        Descarga(hecho += n, total);
                    }
                    return ms.ToArray();
                }
            }
        }

        /// <summary>Baja y verifica todo lo del plan. No toca el estado local hasta que sale redondo.</summary>
        public async Task Aplicar(Plan plan)
        {
            long total = plan.Bytes, hecho = 0;
            // Progress counts manifest sizes, not downloaded zip bytes.
            Progreso(0, total);
            // The null key collects every loose file into a single group.
            foreach (var grupo in plan.Faltan.GroupBy(a => a.Paquete))
            {
                var lista = grupo.ToList();
                if (grupo.Key != null && lista.Count >= MinimoPaquete)
                {
                    Registro($"Bajando un paquete de {lista.Count} archivos");
                    var zip = await Bajar(servidor + "paquetes/" + grupo.Key + ".zip", grupo.Key);
                    using (var paquete = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                    {
                        // Grouping first keeps duplicate entry names in the zip from making
                        // ToDictionary throw, and the first duplicate wins.
                        var entradas = paquete.Entries.GroupBy(e => e.FullName).ToDictionary(g => g.Key, g => g.First());
                        foreach (var a in lista)
                        {
                            // An abort here leaves earlier files already written but the state
                            // file untouched. The next Revisar finds those files by hash and skips
                            // them.
                            if (!entradas.TryGetValue(a.Ruta, out var e)) throw new ErrorActualizador("Al paquete le falta " + a.Ruta);
                            byte[] datos;
                            using (var s = e.Open()) using (var ms = new MemoryStream()) { s.CopyTo(ms); datos = ms.ToArray(); }
                            // Every entry is checked again against its own manifest hash.
                            if (Sha(datos) != a.Sha256) throw new ErrorActualizador("Archivo dañado en el paquete: " + a.Ruta);
                            Escribir(RutaLocal(a.Ruta), datos);
                            Progreso(hecho += a.Tamano, total);
                        }
                    }
                }
                else
                {
                    foreach (var a in lista)
                    {
                        Registro($"Bajando {a.Ruta}");
                        var destino = RutaLocal(a.Ruta);
                        var datos = await Bajar(servidor + "archivos/" + a.Sha256, a.Sha256);
                        Escribir(destino, datos);
                        Progreso(hecho += a.Tamano, total);
                    }
                }
            }
            // Deletions run only after every download has succeeded.
            foreach (var b in plan.Borrar)
            {
                var f = RutaLocal(b);
                File.SetAttributes(f, FileAttributes.Normal);
                File.Delete(f);
                Registro("Borrado " + b);
            }
            // Written last, so the recorded version advances only after a run with no error.
            File.WriteAllText(Path.Combine(raiz, Estado), plan.Manifiesto.Version.ToString());
        }

        /// <summary>El .exe estaba viejo: se baja, se pone al lado y se cambia por el otro.</summary>
        public async Task ActualizarseASiMismo(Plan plan, string exePropio)
        {
            var datos = await Bajar(servidor + "archivos/" + plan.Lanzador.Sha256, plan.Lanzador.Sha256);
            var nuevo = exePropio + ".nuevo";
            var viejo = exePropio + ".viejo";
            File.WriteAllBytes(nuevo, datos);
            if (File.Exists(viejo)) File.Delete(viejo);
            File.Move(exePropio, viejo); // Windows deja renombrar un .exe en ejecución
            try { File.Move(nuevo, exePropio); }
            catch { File.Move(viejo, exePropio); throw; }
        }

        public static void LimpiarViejo(string exePropio)
        {
            // Errors are swallowed, so a file that is still in use is simply left for a later run.
            try { if (File.Exists(exePropio + ".viejo")) File.Delete(exePropio + ".viejo"); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
