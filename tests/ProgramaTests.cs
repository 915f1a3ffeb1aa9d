/*
 * Tests the sidecar end to end by starting it as a child process and exchanging one JSON object
 * per line over its standard input and output. Sidecar owns that process and a temporary folder
 * given to it through ZKFP_LECTOR, and writing a file named dedo there is how a test puts a finger
 * on the reader. Every test builds its own Sidecar in a using block, so the process is killed and
 * the folder removed even when an assertion throws. Fingers are seeded random images, and noisy
 * copies of them act as a second capture of the same finger.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Xunit;

/// <summary>
/// Starts the built Programa.exe under mono, the way the caller does, with the stand-in of the
/// reader's SDK (stubs/) on LD_LIBRARY_PATH and a temporary folder as the reader in ZKFP_LECTOR.
/// </summary>
sealed class Sidecar : IDisposable
{
    public readonly Process Proceso;
    /// <summary>
    /// Created by the field initializer before the constructor runs, so the folder exists even with
    /// lector false, and Dispose deletes it in every case.
    /// </summary>
    public readonly string Carpeta = Directory.CreateTempSubdirectory("lector").FullName;

    public Sidecar(bool sdk = true, bool lector = true)
    {
        // The tests run from tests/bin/<configuración>/net10.0/, Programa.exe is built in
        // src/bin/<configuración>/net48/.
        var salida = new DirectoryInfo(AppContext.BaseDirectory);
        // Four Parent steps from tests/bin/<configuración>/net10.0/ reach the root, and
        // salida.Parent.Name is the configuration, so a Debug test run starts the Debug build.
        string raiz = salida.Parent.Parent.Parent.Parent.FullName;
        var psi = new ProcessStartInfo("mono", Path.Combine(raiz, "src", "bin", salida.Parent.Name, "net48", "Programa.exe"))
        { RedirectStandardInput = true, RedirectStandardOutput = true };
        // Both variables are removed first so values inherited from the test runner cannot leak
        // in, which lets sdk false and lector false really start without them.
        psi.Environment.Remove("LD_LIBRARY_PATH");
        psi.Environment.Remove("ZKFP_LECTOR");
        if (sdk) psi.Environment["LD_LIBRARY_PATH"] = Path.Combine(raiz, "stubs");
        if (lector) psi.Environment["ZKFP_LECTOR"] = Carpeta;
        Proceso = Process.Start(psi);
    }

    public void Enviar(string linea) => Proceso.StandardInput.WriteLine(linea);

    public JsonElement Leer()
    {
        // Waiting at most 20 seconds makes a sidecar that never answers fail with "sin respuesta"
        // instead of hanging the test run.
        var linea = Proceso.StandardOutput.ReadLineAsync();
        Assert.True(linea.Wait(20000), "sin respuesta");
        return JsonDocument.Parse(linea.Result).RootElement;
    }

    /// <summary>
    /// Pairs a request with the next output line, which only holds when no earlier reply is still
    /// pending, so Cancelar sends and reads separately.
    /// </summary>
    public JsonElement Pedir(string linea)
    {
        Enviar(linea);
        return Leer();
    }

    /// <summary>
    /// Puts the image on the reader as a finger.
    /// </summary>
    public void Poner(byte[] imagen) => File.WriteAllBytes(Path.Combine(Carpeta, "dedo"), imagen);

    /// <summary>
    /// Puts the image on the reader, captures it and returns the template.
    /// </summary>
    public string Capturar(byte[] imagen)
    {
        Poner(imagen);
        // The id 7 is echoed back and checked below, and timeoutMs 5000 leaves time for the file
        // just written to be picked up.
        var r = Pedir("{\"cmd\":\"capturar\",\"id\":7,\"timeoutMs\":5000}");
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        Assert.Equal(7, r.GetProperty("id").GetInt32());
        return r.GetProperty("plantilla").GetString();
    }

    public void Dispose()
    {
        // Cerrar lets the process exit by itself, so Kill runs only when it is still alive.
        if (!Proceso.HasExited) Proceso.Kill();
        Directory.Delete(Carpeta, true);
    }
}

public class ProgramaTests
{
    /// <summary>
    /// A 300 x 400 grey image of random pixels: one finger per seed.
    /// </summary>
    static byte[] Dedo(int semilla)
    {
        var imagen = new byte[300 * 400];
        new Random(semilla).NextBytes(imagen);
        return imagen;
    }

    /// <summary>
    /// Another capture of the same finger: each pixel moved up to 3 grey levels.
    /// </summary>
    static byte[] Ruido(byte[] imagen, int semilla)
    {
        var r = new Random(semilla);
        var copia = new byte[imagen.Length];
        // r.Next(-3, 4) yields -3 to 3; for example 254 + 3 = 257 clamps to 255, and 1 - 3 = -2
        // clamps to 0.
        for (int i = 0; i < imagen.Length; i++) copia[i] = (byte)Math.Clamp(imagen[i] + r.Next(-3, 4), 0, 255);
        return copia;
    }

    static string Codigo(JsonElement r) => r.GetProperty("codigo").GetString();

    [Fact]
    public void SinSdk()
    {
        using var s = new Sidecar(sdk: false);
        // Without LD_LIBRARY_PATH the sidecar still answers: estado is ok with sin_sdk, while
        // capturar fails with codigo sin_sdk, and both replies echo the id.
        var r = s.Pedir("{\"cmd\":\"estado\",\"id\":1}");
        Assert.True(r.GetProperty("ok").GetBoolean());
        Assert.Equal("sin_sdk", r.GetProperty("estado").GetString());
        Assert.Equal(1, r.GetProperty("id").GetInt32());
        r = s.Pedir("{\"cmd\":\"capturar\",\"id\":2}");
        Assert.Equal("sin_sdk", Codigo(r));
        Assert.Equal(2, r.GetProperty("id").GetInt32());
    }

    [Fact]
    public void Estado()
    {
        using (var s = new Sidecar())
        {
            var r = s.Pedir("{\"cmd\":\"estado\",\"id\":1}");
            Assert.Equal("conectado", r.GetProperty("estado").GetString());
            Assert.Equal(1, r.GetProperty("dispositivos").GetInt32());
        }
        // With no ZKFP_LECTOR, estado reports desconectado.
        using (var s = new Sidecar(lector: false))
            Assert.Equal("desconectado", s.Pedir("{\"cmd\":\"estado\",\"id\":1}").GetProperty("estado").GetString());
    }

    [Fact]
    public void Capturar()
    {
        using (var s = new Sidecar())
        {
            Assert.NotEmpty(Convert.FromBase64String(s.Capturar(Dedo(1))));
            // A finger already captured does not satisfy a new request, so a 300 ms limit ends
            // with codigo tiempo.
            Assert.Equal("tiempo", Codigo(s.Pedir("{\"cmd\":\"capturar\",\"id\":6,\"timeoutMs\":300}")));
        }
        using (var s = new Sidecar(lector: false))
            Assert.Equal("sin_lector", Codigo(s.Pedir("{\"cmd\":\"capturar\",\"id\":1}")));
    }

    [Fact]
    public void Cancelar()
    {
        using var s = new Sidecar();
        // A first answer, so that the answer to the cancel is written without delay.
        s.Pedir("{\"cmd\":\"estado\",\"id\":0}");
        s.Enviar("{\"cmd\":\"capturar\",\"id\":1,\"timeoutMs\":60000}");
        s.Enviar("{\"cmd\":\"cancelar\",\"id\":2}");
        // A capture asked for right after the cancel is not cancelled with the first one.
        s.Enviar("{\"cmd\":\"capturar\",\"id\":3,\"timeoutMs\":5000}");
        // The first two answers may come in either order.
        JsonElement r1 = s.Leer(), r2 = s.Leer();
        // After the swap, r1 is always the capture reply and r2 the cancel reply.
        if (r1.GetProperty("id").GetInt32() == 2) (r1, r2) = (r2, r1);
        Assert.Equal(1, r1.GetProperty("id").GetInt32());
        Assert.Equal("cancelado", Codigo(r1));
        Assert.True(r2.GetProperty("ok").GetBoolean());
        // The finger appears only after the cancel was answered, so request 3 succeeds only if it
        // kept waiting.
        s.Poner(Dedo(1));
        var r3 = s.Leer();
        Assert.Equal(3, r3.GetProperty("id").GetInt32());
        Assert.True(r3.GetProperty("ok").GetBoolean(), r3.ToString());
    }

    [Fact]
    public void Comparar()
    {
        using var s = new Sidecar();
        string a = s.Capturar(Dedo(1)), b = s.Capturar(Ruido(Dedo(1), 2)), c = s.Capturar(Dedo(3));
        // A noisy copy of seed 1 must score above zero, while a different seed scores exactly 0;
        // these requests carry no id.
        Assert.True(s.Pedir($"{{\"cmd\":\"comparar\",\"a\":\"{a}\",\"b\":\"{b}\"}}").GetProperty("puntaje").GetInt32() > 0);
        Assert.Equal(0, s.Pedir($"{{\"cmd\":\"comparar\",\"a\":\"{a}\",\"b\":\"{c}\"}}").GetProperty("puntaje").GetInt32());
    }

    [Fact]
    public void Fusionar()
    {
        using var s = new Sidecar();
        string a = s.Capturar(Dedo(1)), b = s.Capturar(Ruido(Dedo(1), 2)), c = s.Capturar(Ruido(Dedo(1), 3)), d = s.Capturar(Dedo(4));
        var r = s.Pedir($"{{\"cmd\":\"fusionar\",\"plantillas\":[\"{a}\",\"{b}\",\"{c}\"]}}");
        Assert.True(r.GetProperty("ok").GetBoolean(), r.ToString());
        Assert.NotEmpty(Convert.FromBase64String(r.GetProperty("plantilla").GetString()));
        // Three templates give two puntajes, two templates are refused with datos, and a set with
        // another finger gives distinto.
        Assert.Equal(2, r.GetProperty("puntajes").GetArrayLength());
        Assert.Equal("datos", Codigo(s.Pedir($"{{\"cmd\":\"fusionar\",\"plantillas\":[\"{a}\",\"{b}\"]}}")));
        Assert.Equal("distinto", Codigo(s.Pedir($"{{\"cmd\":\"fusionar\",\"plantillas\":[\"{a}\",\"{b}\",\"{d}\"]}}")));
    }

    [Fact]
    public void Cerrar()
    {
        using (var s = new Sidecar())
        {
            Assert.True(s.Pedir("{\"cmd\":\"cerrar\",\"id\":1}").GetProperty("ok").GetBoolean());
            // After answering ok, the process must exit with code 0 within 10 seconds, the same as
            // when its input is closed below.
            Assert.True(s.Proceso.WaitForExit(10000));
            Assert.Equal(0, s.Proceso.ExitCode);
        }
        using (var s = new Sidecar())
        {
            s.Proceso.StandardInput.Close();
            Assert.True(s.Proceso.WaitForExit(10000));
            Assert.Equal(0, s.Proceso.ExitCode);
        }
    }

    [Fact]
    public void Protocolo()
    {
        using var s = new Sidecar();
        Assert.Equal("comando", Codigo(s.Pedir("{\"cmd\":\"volar\",\"id\":1}")));
        // None of these three lines may write an output line, or the next Pedir would read it
        // instead of the reply to id 2.
        s.Enviar("esto no es JSON");
        s.Enviar("");
        s.Enviar("null");
        // A comparar without b fails with codigo falla and still echoes its id.
        var r = s.Pedir("{\"cmd\":\"comparar\",\"id\":2,\"a\":\"AAAA\"}");
        Assert.Equal(2, r.GetProperty("id").GetInt32());
        Assert.Equal("falla", Codigo(r));
    }
}
