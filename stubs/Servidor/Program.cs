// Sustituto (stand-in) del servidor de parches, que estas máquinas no tienen. Arma el manifiesto de
// una carpeta de la versión, lo firma con una clave P-256 hecha al arrancar y lo sirve, con sus
// archivos y paquetes, en http://127.0.0.1:<puerto>/. Uso: Servidor <carpeta> <base.json> <puerto>
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace ObdeFen.Servidor
{
    public static class Programa
    {
        public static void Main(string[] args)
        {
            var carpeta = Path.GetFullPath(args[0]);
            var serializador = new DataContractJsonSerializer(typeof(Manifiesto));
            Manifiesto m;
            using (var f = File.OpenRead(args[1])) m = (Manifiesto)serializador.ReadObject(f);
            m.Archivos = new List<Archivo>();
            var rutas = new Dictionary<string, byte[]>();
            foreach (var f in Directory.GetFiles(carpeta, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var datos = File.ReadAllBytes(f);
                var a = new Archivo { Ruta = Path.GetRelativePath(carpeta, f).Replace(Path.DirectorySeparatorChar, '/'), Sha256 = Actualizador.Sha(datos), Tamano = datos.Length };
                m.Archivos.Add(a);
                rutas["archivos/" + a.Sha256] = datos;
            }
            // Each top-level subfolder is one package: a zip whose key is its own SHA-256. Its files
            // are still served loose, for when only a few of them are missing.
            foreach (var grupo in m.Archivos.Where(a => a.Ruta.Contains('/')).GroupBy(a => a.Ruta.Split('/')[0]))
            {
                byte[] zip;
                using (var ms = new MemoryStream())
                {
                    using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
                        foreach (var a in grupo)
                            using (var s = z.CreateEntry(a.Ruta).Open()) s.Write(rutas["archivos/" + a.Sha256]);
                    zip = ms.ToArray();
                }
                var clave = Actualizador.Sha(zip);
                foreach (var a in grupo) a.Paquete = clave;
                rutas["paquetes/" + clave + ".zip"] = zip;
            }
            using (var ms = new MemoryStream()) { serializador.WriteObject(ms, m); rutas["manifiesto.json"] = ms.ToArray(); }
            using (var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                // SignData gives the 64-byte r||s form that FirmaValida expects.
                rutas["manifiesto.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(ecdsa.SignData(rutas["manifiesto.json"], HashAlgorithmName.SHA256)));
                var q = ecdsa.ExportParameters(false).Q;
                Console.WriteLine("clave: " + Convert.ToBase64String(q.X.Concat(q.Y).ToArray()));
            }
            var oyente = new HttpListener();
            oyente.Prefixes.Add($"http://127.0.0.1:{int.Parse(args[2])}/");
            oyente.Start();
            while (true)
            {
                var c = oyente.GetContext();
                var ruta = c.Request.Url.AbsolutePath.TrimStart('/');
                Console.WriteLine(ruta);
                if (!rutas.TryGetValue(ruta, out var datos)) { c.Response.StatusCode = 404; datos = new byte[0]; }
                c.Response.ContentLength64 = datos.Length;
                c.Response.OutputStream.Write(datos);
                c.Response.Close();
            }
        }
    }
}
