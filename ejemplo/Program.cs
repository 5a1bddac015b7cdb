// Ejemplo: lo que hace un lanzador con ActualizadorLib. Uso: ejemplo <carpeta del juego> <servidor> <clave>
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ObdeFen.Ejemplo
{
    public static class Programa
    {
        public static async Task<int> Main(string[] args)
        {
            var exePropio = Environment.ProcessPath;
            // Deletes the copy that a previous self-update left beside the executable under the
            // ".viejo" suffix, so it has to run before any new update could create another one.
            Actualizador.LimpiarViejo(exePropio);
            var clave = Convert.FromBase64String(args[2]); // Q.X seguido de Q.Y
            // The 64 decoded bytes are split in half, 32 per coordinate, which matches a P-256
            // public key; the other arguments are the game folder and the server base address.
            var act = new Actualizador(args[0], args[1], clave.Take(32).ToArray(), clave.Skip(32).ToArray(), new HttpClient())
            {
                Registro = Console.WriteLine,
                Progreso = (hecho, total) => Console.WriteLine($"{hecho}/{total}")
            };
            try
            {
                var plan = await act.Revisar(exePropio);
                foreach (var n in plan.Manifiesto.Notas) Console.WriteLine($"Versión {n.Version} ({n.Fecha}): {n.Texto}");
                Console.WriteLine($"Se bajan {plan.Faltan.Count} archivos ({plan.Bytes} bytes) y se borran {plan.Borrar.Count}.");
                // A plan with a new launcher only swaps the executable and exits without calling
                // Aplicar, so the rest of the files are installed by the new launcher on its next
                // run.
                if (plan.Lanzador != null)
                {
                    await act.ActualizarseASiMismo(plan, exePropio);
                    Console.WriteLine("Se cambió el actualizador por uno nuevo: ábrelo otra vez.");
                    return 0;
                }
                await act.Aplicar(plan);
                Console.WriteLine($"Instalada la versión {plan.Manifiesto.Version}.");
                return 0;
            }
            catch (Exception e) when (e is ErrorActualizador || e is HttpRequestException)
            {
                // Only updater errors and HTTP failures become exit code 1; any other exception
                // propagates.
                Console.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
