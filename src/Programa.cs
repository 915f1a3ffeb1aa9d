/*
 * Runs a line-based JSON request and response loop over standard input and output that drives a
 * fingerprint reader through the native SDK. Main reads each line, dispatches on "cmd" and answers
 * through Responder, except for capture, which runs on a background thread and answers later. The
 * SDK init flag, device handle, cache handle and image size are shared static state guarded by
 * Candado, while the cancel flag is volatile and set without a lock. Iniciar must succeed before
 * Abrir, matching or merging can run, and Cerrar releases everything when the loop ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Sidecar del lector de huellas.
///
/// Recibe líneas JSON por la entrada estándar (una petición por línea) y
/// responde líneas JSON por la salida estándar:
///   { "cmd": "estado" }                       -> { "estado": "conectado", "dispositivos": 1 }
///   { "cmd": "capturar", "timeoutMs": 15000 } -> { "plantilla": "<base64>" }
///   { "cmd": "cancelar" }                     -> {}
///   { "cmd": "comparar", "a": "<b64>", "b": "<b64>" } -> { "puntaje": 55 }
///   { "cmd": "fusionar", "plantillas": ["<b64>", "<b64>", "<b64>"] } -> { "plantilla": "<b64>" }
///   { "cmd": "cerrar" }                       -> {}
/// Toda respuesta lleva el mismo "id" de la petición cuando lo hay.
/// </summary>
static class Programa
{
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 characters, a limit that applies both to parsing requests and to
    /// serializing responses, and base64 templates count against it.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 1 << 20 };
    /// <summary>
    /// Every command that touches SDK state takes this lock, whether it runs on the main loop or on
    /// the capture thread.
    /// </summary>
    static readonly object Candado = new object();
    /// <summary>
    /// UTF-8 without a byte-order mark, so the first line carries no prefix, and AutoFlush sends
    /// each response to the reading process at once.
    /// </summary>
    static readonly TextWriter Salida = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

    /// <summary>
    /// Capacity in bytes of the buffers given to the SDK for a captured or merged template; results
    /// are trimmed to the length the SDK reports.
    /// </summary>
    const int TAM_PLANTILLA = 2048;

    static bool iniciado;
    /// <summary>
    /// Set only when the library cannot be loaded or bound, after which Iniciar stops retrying; a
    /// failing init code leaves it false, so the next command tries again.
    /// </summary>
    static bool sinSdk;
    static string detalleSdk = "";
    static IntPtr dispositivo = IntPtr.Zero;
    static IntPtr db = IntPtr.Zero;
    /// <summary>
    /// Read from the device in Abrir, and their product sizes the image buffer for each capture.
    /// </summary>
    static int ancho;
    static int alto;

    /// <summary>
    /// Volatile because the main loop writes it and the capture thread reads it without taking
    /// Candado.
    /// </summary>
    static volatile bool cancelar;
    /// <summary>
    /// The most recent capture thread, kept so that Capturar can join it.
    /// </summary>
    static Thread captura;

    // ---------------------------------------------------------------- I/O

    static void Responder(object id, Dictionary<string, object> r)
    {
        // A request without an id gets null here, which is serialized as a JSON null.
        r["id"] = id;
        string linea = Json.Serialize(r);
        // The capture thread and the main loop both write, so the lock keeps two responses from
        // interleaving within one line.
        lock (Salida) Salida.WriteLine(linea);
    }

    static Dictionary<string, object> Ok()
    {
        return new Dictionary<string, object> { {"ok", true} };
    }

    static Dictionary<string, object> Error(string codigo, string mensaje)
    {
        return new Dictionary<string, object> { {"ok", false}, {"codigo", codigo}, {"error", mensaje} };
    }

    // ---------------------------------------------------------------- SDK

    static bool Iniciar()
    {
        if (iniciado) return true;
        if (sinSdk) return false;
        try
        {
            int r = ZkFingerprintNative.ZKFPM_Init();
            // Both OK and 1 are accepted as success, and any other code is stored in detalleSdk
            // for Estado to report.
            if (r != ZkFingerprintNative.OK && r != 1)
            {
                detalleSdk = "ZKFPM_Init=" + r;
                return false;
            }
            iniciado = true;
            // The cache handle that DBMatch and DBMerge need is created right after a successful
            // init.
            db = ZkFingerprintNative.ZKFPM_DBInit();
            return true;
        }
        catch (DllNotFoundException)
        {
            // These three load and binding failures last for the whole process, because sinSdk
            // makes every later Iniciar return false at once.
            sinSdk = true; detalleSdk = "No se encontró libzkfp.dll (instala el ZKFinger SDK de ZKTeco)";
        }
        catch (EntryPointNotFoundException e)
        {
            sinSdk = true; detalleSdk = "libzkfp.dll no es compatible: " + e.Message;
        }
        catch (BadImageFormatException)
        {
            sinSdk = true; detalleSdk = "libzkfp.dll es de otra arquitectura (32/64 bits)";
        }
        return false;
    }

    static int Entero(byte[] b)
    {
        // Reads four bytes as a little-endian int, so {0x20, 0x01, 0, 0} gives 0x20 | 0x100 = 288.
        return b[0] | (b[1] << 8) | (b[2] << 16) | (b[3] << 24);
    }

    static bool Abrir()
    {
        // An open handle is reused, and only device index 0 is ever opened.
        if (dispositivo != IntPtr.Zero) return true;
        if (!Iniciar() || ZkFingerprintNative.ZKFPM_GetDeviceCount() <= 0) return false;
        dispositivo = ZkFingerprintNative.ZKFPM_OpenDevice(0);
        if (dispositivo == IntPtr.Zero) return false;
        byte[] v = new byte[4];
        int n = 4;
        ZkFingerprintNative.ZKFPM_GetParameters(dispositivo, ZkFingerprintNative.PARAM_IMAGEWIDTH, v, ref n);
        ancho = Entero(v);
        // n is passed by ref and may have been changed by the previous call, so it is reset to the
        // buffer size first.
        n = 4;
        ZkFingerprintNative.ZKFPM_GetParameters(dispositivo, ZkFingerprintNative.PARAM_IMAGEHEIGHT, v, ref n);
        alto = Entero(v);
        return true;
    }

    /// <summary>
    /// Releases the device, then the cache, then the SDK. Errors are ignored so shutdown always
    /// finishes. Candado is held, so a capture in progress ends before its device is released.
    /// </summary>
    static void Cerrar()
    {
        lock (Candado)
        {
            try
            {
                if (dispositivo != IntPtr.Zero) { ZkFingerprintNative.ZKFPM_CloseDevice(dispositivo); dispositivo = IntPtr.Zero; }
                if (db != IntPtr.Zero) { ZkFingerprintNative.ZKFPM_DBFree(db); db = IntPtr.Zero; }
                if (iniciado) { ZkFingerprintNative.ZKFPM_Terminate(); iniciado = false; }
            }
            catch { }
        }
    }

    // ----------------------------------------------------------- comandos

    static Dictionary<string, object> Estado()
    {
        lock (Candado)
        {
            // An SDK that is absent or not initialized is still answered with ok true plus a
            // state, so callers can poll without treating it as an error.
            if (!Iniciar())
                return new Dictionary<string, object> { {"ok", true}, {"estado", sinSdk ? "sin_sdk" : "desconectado"}, {"detalle", detalleSdk} };

            int n = ZkFingerprintNative.ZKFPM_GetDeviceCount();
            // When no reader is counted, the stale handle is closed so that Abrir opens a fresh
            // one after the reader is reconnected.
            if (n <= 0 && dispositivo != IntPtr.Zero) { ZkFingerprintNative.ZKFPM_CloseDevice(dispositivo); dispositivo = IntPtr.Zero; }
            var r = Ok();
            r["estado"] = n > 0 ? "conectado" : "desconectado";
            r["dispositivos"] = n;
            return r;
        }
    }

    /// <summary>
    /// This does not wait for the finger: the answer comes later from the capture thread, under
    /// the same id. That keeps the main loop free to read "cancelar". The thread holds Candado for
    /// the whole wait, so estado, comparar and fusionar block until the capture ends.
    /// </summary>
    static void Capturar(object id, int timeoutMs)
    {
        // Cleared before the thread starts, so a cancel sent earlier does not stop this capture. A
        // capture still running when it was sent is first waited for, so that it sees the cancel.
        if (cancelar && captura != null) captura.Join();
        cancelar = false;
        captura = new Thread(() =>
        {
            Dictionary<string, object> r;
            try
            {
                lock (Candado)
                {
                    if (!Abrir())
                    {
                        Responder(id, Error(sinSdk ? "sin_sdk" : "sin_lector", sinSdk ? detalleSdk : "Lector de huellas no conectado"));
                        return;
                    }
                    // Math.Max keeps the buffer at least one byte long if the width or height was
                    // read as zero.
                    byte[] imagen = new byte[Math.Max(1, ancho * alto)];
                    byte[] plantilla = new byte[TAM_PLANTILLA];
                    DateTime limite = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                    // This is the answer that stands if the deadline passes without a read.
                    r = Error("tiempo", "No se detectó el dedo");

                    // With timeoutMs 15000 the loop tries about every 100 ms plus the time of the
                    // call, so at most about 150 attempts, and it checks the cancel flag on each
                    // pass.
                    while (DateTime.UtcNow < limite && !cancelar)
                    {
                        int tam = TAM_PLANTILLA;
                        int hr = ZkFingerprintNative.ZKFPM_AcquireFingerprint(dispositivo, imagen, imagen.Length, plantilla, ref tam);
                        // Only success with a positive length ends the loop, and every other code
                        // is retried until the deadline.
                        if (hr == ZkFingerprintNative.OK && tam > 0)
                        {
                            byte[] salida = new byte[tam];
                            Array.Copy(plantilla, salida, tam);
                            r = Ok();
                            r["plantilla"] = Convert.ToBase64String(salida);
                            Array.Clear(imagen, 0, imagen.Length);
                            break;
                        }
                        Thread.Sleep(100);
                    }
                    // The flag is checked however the loop ended, so a cancel that arrives just
                    // after a read also yields "cancelado".
                    if (cancelar) r = Error("cancelado", "Captura cancelada");
                }
            }
            catch (Exception e) { r = Error("falla", e.GetType().Name); }
            // This send happens after Candado is released, while the no-device answer above is
            // sent inside it.
            Responder(id, r);
        });
        captura.IsBackground = true;
        captura.Start();
    }

    static byte[] B64(object o)
    {
        // Malformed base64 throws FormatException, which Main turns into a "falla" answer.
        return Convert.FromBase64String(Convert.ToString(o));
    }

    static Dictionary<string, object> Fusionar(object[] ts)
    {
        lock (Candado)
        {
            if (!Iniciar()) return Error("sin_sdk", detalleSdk);
            if (ts == null || ts.Length != 3) return Error("datos", "Se necesitan 3 capturas");

            byte[] t1 = B64(ts[0]), t2 = B64(ts[1]), t3 = B64(ts[2]);
            // Only the first template is scored against the second and third, and a score of 0 or
            // less for either rejects the set.
            int p12 = ZkFingerprintNative.ZKFPM_DBMatch(db, t1, t1.Length, t2, t2.Length);
            int p13 = ZkFingerprintNative.ZKFPM_DBMatch(db, t1, t1.Length, t3, t3.Length);
            if (p12 <= 0 || p13 <= 0)
            {
                var e = Error("distinto", "Las capturas no son del mismo dedo");
                e["puntajes"] = new int[] { p12, p13 };
                return e;
            }

            byte[] fusionada = new byte[TAM_PLANTILLA];
            int tam = TAM_PLANTILLA;
            int hr = ZkFingerprintNative.ZKFPM_DBMerge(db, t1, t2, t3, fusionada, ref tam);
            if (hr != ZkFingerprintNative.OK || tam <= 0)
                return Error("fusion", "No se pudo unir las capturas (" + hr + ")");

            // The result is trimmed to the merged length that the SDK reports in tam.
            byte[] resultado = new byte[tam];
            Array.Copy(fusionada, resultado, tam);

            var r = Ok();
            r["plantilla"] = Convert.ToBase64String(resultado);
            r["puntajes"] = new int[] { p12, p13 };
            return r;
        }
    }

    static Dictionary<string, object> Comparar(object a, object b)
    {
        lock (Candado)
        {
            if (!Iniciar()) return Error("sin_sdk", detalleSdk);
            byte[] bytesA = B64(a), bytesB = B64(b);
            var r = Ok();
            // Negative results are clamped, so the caller never sees a score below 0.
            r["puntaje"] = Math.Max(0, ZkFingerprintNative.ZKFPM_DBMatch(db, bytesA, bytesA.Length, bytesB, bytesB.Length));
            return r;
        }
    }

    // -------------------------------------------------------------- main

    static int Main()
    {
        var entrada = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
        string linea;
        // ReadLine returns null when standard input closes, which ends the loop.
        while ((linea = entrada.ReadLine()) != null)
        {
            Dictionary<string, object> req;
            // A line that is not valid JSON, or that is empty or null, gets no answer, since no id
            // can be read from it.
            try { req = Json.Deserialize<Dictionary<string, object>>(linea); }
            catch { continue; }
            if (req == null) continue;

            object id = req.ContainsKey("id") ? req["id"] : null;
            string cmd = req.ContainsKey("cmd") ? Convert.ToString(req["cmd"]) : "";

            try
            {
                switch (cmd)
                {
                    case "estado":
                        Responder(id, Estado());
                        break;

                    case "capturar":
                        // When timeoutMs is absent it defaults to 15000 ms, and Convert.ToInt32
                        // accepts a number or a numeric string.
                        Capturar(id, req.ContainsKey("timeoutMs") ? Convert.ToInt32(req["timeoutMs"]) : 15000);
                        break;

                    case "cancelar":
                        // Only the flag is set here; a running capture sees it within one poll and
                        // sends its own "cancelado" under the capture's id, so two responses
                        // result.
                        cancelar = true;
                        Responder(id, Ok());
                        break;

                    case "fusionar":
                        // JavaScriptSerializer turns a JSON array held as object into an
                        // ArrayList, and any other value throws InvalidCastException, which
                        // becomes "falla".
                        Responder(id, Fusionar(req.ContainsKey("plantillas") ? ((ArrayList)req["plantillas"]).ToArray() : null));
                        break;

                    case "comparar":
                        // A missing "a" or "b" throws KeyNotFoundException, which becomes "falla".
                        Responder(id, Comparar(req["a"], req["b"]));
                        break;

                    case "cerrar":
                        // The cancel comes before Cerrar so a running capture leaves its loop and
                        // frees Candado; otherwise Cerrar would wait until that capture's timeout.
                        cancelar = true;
                        Cerrar();
                        Responder(id, Ok());
                        // Returning ends the process, so any lines after "cerrar" are never read.
                        return 0;

                    default:
                        // A request without "cmd" reads as an empty string and lands here.
                        Responder(id, Error("comando", "Comando desconocido"));
                        break;
                }
            }
            catch (Exception e)
            {
                // Only the exception type name is sent, not its message.
                Responder(id, Error("falla", e.GetType().Name));
            }
        }
        // The same shutdown runs when input ends without a "cerrar".
        cancelar = true;
        Cerrar();
        return 0;
    }
}
