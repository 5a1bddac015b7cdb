/*
 * Tests for Actualizador that run against a temporary game folder and an in-memory HTTP handler
 * instead of a network. Escenario holds the shared state: Subir adds entries to the manifest M and
 * serves loose files, EnDisco writes local files, and Nuevo serializes and signs M and returns an
 * updater that trusts that key. Nuevo snapshots the manifest when it is called, so Subir, EnDisco
 * and changes to M have to come before it. Anything changed on the server afterwards is seen by
 * the updater as tampering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace ObdeFen.Pruebas
{
    /// <summary>Hace de servidor de parches: contesta cada URL con sus bytes, o con 404.</summary>
    public class ServidorFalso : HttpMessageHandler
    {
        /// <summary>
        /// Keys are URL paths without the leading slash, such as "archivos/&lt;sha256&gt;",
        /// "paquetes/&lt;sha256&gt;.zip", "manifiesto.json" and "manifiesto.sig".
        /// </summary>
        public readonly Dictionary<string, byte[]> Rutas = new Dictionary<string, byte[]>();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage pedido, CancellationToken ct)
        {
            // Only the path is looked up, so the host in the base address does not matter; unknown
            // paths answer 404.
            return Task.FromResult(Rutas.TryGetValue(pedido.RequestUri.AbsolutePath.TrimStart('/'), out var datos)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(datos) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
        }
    }

    /// <summary>Una carpeta del juego vacía, el servidor falso y una clave P-256 recién hecha.</summary>
    public class Escenario : IDisposable
    {
        public readonly string Raiz = Directory.CreateTempSubdirectory("actualizador").FullName;
        public readonly ServidorFalso Servidor = new ServidorFalso();
        public readonly Manifiesto M = new Manifiesto { Formato = 1, Version = 5, Lanzador = "Lanzador.exe" };
        private readonly ECDsa clave = ECDsa.Create(ECCurve.NamedCurves.nistP256);

        public static byte[] Bytes(string texto) => Encoding.UTF8.GetBytes(texto);

        /// <summary>Lo pone en el manifiesto y, si va suelto, en archivos/&lt;sha256&gt;.</summary>
        public Archivo Subir(string ruta, string texto, string paquete = null)
        {
            var datos = Bytes(texto);
            var a = new Archivo { Ruta = ruta, Sha256 = Actualizador.Sha(datos), Tamano = datos.Length, Paquete = paquete };
            M.Archivos.Add(a);
            // Packaged files are not served loose, so the test itself must publish the zip under
            // "paquetes/".
            if (paquete == null) Servidor.Rutas["archivos/" + a.Sha256] = datos;
            return a;
        }

        public string EnDisco(string ruta, string texto)
        {
            // No folders are created, so the relative path must be in an existing folder, in
            // practice the root.
            var local = Path.Combine(Raiz, ruta);
            File.WriteAllText(local, texto);
            return local;
        }

        /// <summary>Publica el manifiesto (M, o el json dado) firmado y da un actualizador que confía en la clave.</summary>
        public Actualizador Nuevo(string json = null)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(Manifiesto)).WriteObject(ms, M);
                // A custom json replaces the serialized M, but it is still signed below, so it
                // passes the signature check.
                Servidor.Rutas["manifiesto.json"] = json == null ? ms.ToArray() : Bytes(json);
            }
            // The signature covers the exact served bytes, so any later change to
            // "manifiesto.json" makes it invalid.
            Servidor.Rutas["manifiesto.sig"] = Bytes(Convert.ToBase64String(clave.SignData(Servidor.Rutas["manifiesto.json"], HashAlgorithmName.SHA256)));
            var q = clave.ExportParameters(false).Q;
            return new Actualizador(Raiz, "http://parches.local", q.X, q.Y, new HttpClient(Servidor));
        }

        public void Dispose() { clave.Dispose(); Directory.Delete(Raiz, true); }
    }

    public class ActualizadorTests
    {
        [Fact]
        public async Task Revisar_DevuelveLoQueFaltaLoQueSobraYElLanzador()
        {
            using (var e = new Escenario())
            {
                // a.txt matches and is skipped; c.txt has the same length but different content,
                // so the comparison uses the hash.
                e.Subir("a.txt", "igual"); e.EnDisco("a.txt", "igual");
                e.Subir("sub/b.txt", "nuevo");
                e.Subir("c.txt", "12345"); e.EnDisco("c.txt", "54321");
                // The file named in M.Lanzador goes to plan.Lanzador instead of Faltan.
                e.Subir("Lanzador.exe", "lanzador nuevo");
                var exe = e.EnDisco("Lanzador.exe", "lanzador viejo");
                e.EnDisco("viejo.txt", "sobra");
                // viejo.txt exists and is kept for deletion; nada.txt is not on disk and is
                // dropped.
                e.M.Borrar.AddRange(new[] { "viejo.txt", "nada.txt" });

                var plan = await e.Nuevo().Revisar(exe);

                // The missing files keep the manifest's order.
                Assert.Equal(new[] { "sub/b.txt", "c.txt" }, plan.Faltan.Select(a => a.Ruta));
                Assert.Equal(new[] { "viejo.txt" }, plan.Borrar);
                Assert.Equal("Lanzador.exe", plan.Lanzador?.Ruta);

                // Un manifiesto que no trae "borrar" ni "notas" no tiene nada que borrar ni contar.
                plan = await e.Nuevo("{\"formato\": 1, \"version\": 5, \"archivos\": []}").Revisar(null);
                Assert.Empty(plan.Borrar);
                Assert.Empty(plan.Manifiesto.Notas);
            }
        }

        [Fact]
        public async Task Aplicar_BajaSueltosYElPaqueteBorraYAnotaLaVersion()
        {
            using (var e = new Escenario())
            {
                // Los archivos del paquete no se sirven sueltos: solo llegan si se baja el zip.
                var datos = Enumerable.Range(0, 10).ToDictionary(i => $"datos/{i}.dat", i => "dato " + i);
                byte[] zip;
                using (var ms = new MemoryStream())
                {
                    using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                        foreach (var d in datos)
                            using (var s = z.CreateEntry(d.Key).Open()) s.Write(Escenario.Bytes(d.Value));
                    zip = ms.ToArray();
                }
                // The package key is the SHA-256 of the zip itself, the same scheme the manifest
                // uses for loose files.
                var paquete = Actualizador.Sha(zip);
                e.Servidor.Rutas["paquetes/" + paquete + ".zip"] = zip;
                foreach (var d in datos) e.Subir(d.Key, d.Value, paquete);
                e.Subir("a.txt", "suelto"); e.Subir("sub/b.txt", "otro suelto");
                e.EnDisco("viejo.txt", "sobra"); e.M.Borrar.Add("viejo.txt");
                var act = e.Nuevo();
                // A total of -1 shows that the progress callback was never called.
                var avance = (hecho: 0L, total: -1L);
                act.Progreso = (hecho, total) => avance = (hecho, total);

                await act.Aplicar(await act.Revisar(null));

                // This covers both the loose and packaged files, so "sub/b.txt" also checks that
                // Aplicar creates subfolders.
                foreach (var a in e.M.Archivos) Assert.Equal(a.Sha256, Actualizador.ShaArchivo(Path.Combine(e.Raiz, a.Ruta)));
                Assert.False(File.Exists(Path.Combine(e.Raiz, "viejo.txt")));
                // The state file stores the installed version as plain text.
                Assert.Equal("5", File.ReadAllText(Path.Combine(e.Raiz, Actualizador.Estado)));
                // The final report counts the unpacked sizes, not the zip size: 10×6 + 6 + 11 = 77
                // for both values.
                Assert.Equal((e.M.Archivos.Sum(a => a.Tamano), e.M.Archivos.Sum(a => a.Tamano)), avance);
            }
        }

        [Fact]
        public async Task ActualizarseASiMismo_CambiaElExeYLimpiarViejoLoQuita()
        {
            using (var e = new Escenario())
            {
                e.Subir("Lanzador.exe", "lanzador nuevo");
                var exe = e.EnDisco("Lanzador.exe", "lanzador viejo");
                var act = e.Nuevo();

                await act.ActualizarseASiMismo(await act.Revisar(exe), exe);

                Assert.Equal("lanzador nuevo", File.ReadAllText(exe));
                // The previous contents remain under the ".viejo" name until LimpiarViejo removes
                // them.
                Assert.Equal("lanzador viejo", File.ReadAllText(exe + ".viejo"));
                Actualizador.LimpiarViejo(exe);
                Assert.False(File.Exists(exe + ".viejo"));
            }
        }

        /// <summary>
        /// Only relative paths made of non-empty segments separated by "/" are accepted. Dot
        /// segments, segments ending in a space or dot, backslashes, colons and control characters
        /// are all rejected.
        /// </summary>
        [Theory]
        [InlineData("datos/sub/b.dat", true)]
        [InlineData("", false)]
        [InlineData("/a", false)]
        [InlineData("a//b", false)]
        [InlineData("a/./b", false)]
        [InlineData("../a", false)]
        [InlineData("a /b", false)]
        [InlineData("a./b", false)]
        [InlineData("a\\b", false)]
        [InlineData("c:a", false)]
        [InlineData("a\tb", false)]
        public void RutaValida_AceptaSoloRutasRelativasLimpias(string ruta, bool valida)
        {
            Assert.Equal(valida, Actualizador.RutaValida(ruta));
        }

        [Theory]
        [InlineData("firma")]
        [InlineData("version")]
        [InlineData("formato")]
        [InlineData("ruta")]
        public async Task Revisar_RechazaLoQueNoDebeInstalar(string caso)
        {
            using (var e = new Escenario())
            {
                e.Subir(caso == "ruta" ? "../fuera.txt" : "a.txt", "x");
                // A local state of 6 is newer than the manifest's version 5, so installing it
                // would be a downgrade.
                if (caso == "version") e.EnDisco(Actualizador.Estado, "6");
                if (caso == "formato") e.M.Formato = 2;
                var act = e.Nuevo();
                // Appending one byte after signing breaks the signature.
                if (caso == "firma") e.Servidor.Rutas["manifiesto.json"] = e.Servidor.Rutas["manifiesto.json"].Append((byte)' ').ToArray();

                await Assert.ThrowsAsync<ErrorActualizador>(() => act.Revisar(null));
            }
        }

        [Fact]
        public async Task Aplicar_ArchivoQueLlegaMalNoCambiaLaVersion()
        {
            using (var e = new Escenario())
            {
                var a = e.Subir("a.txt", "bueno");
                // "malo!" has the same five-byte length as "bueno", so only the hash check can
                // reject it.
                e.Servidor.Rutas["archivos/" + a.Sha256] = Escenario.Bytes("malo!");
                e.EnDisco(Actualizador.Estado, "4");
                var act = e.Nuevo();

                await Assert.ThrowsAsync<ErrorActualizador>(async () => await act.Aplicar(await act.Revisar(null)));
                // The failed download must leave the previous version number untouched.
                Assert.Equal("4", File.ReadAllText(Path.Combine(e.Raiz, Actualizador.Estado)));
            }
        }
    }
}
