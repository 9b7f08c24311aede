/*
 * Builds a save state, runs the launcher in a pseudo-terminal with stubs first on PATH, answers
 * its prompts, and checks that the file is rewritten uncompressed with only three bytes changed,
 * for both raw and zlib bodies.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using Xunit;

public class ProgramTests
{
    // Runs the built program in a pseudo-terminal, as a person does, on a state made here.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PatchesStateAndStartsEmulator(bool compressed)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var header = new byte[24];
        // Varied, non-zero bytes make any stray write show up in the final compare.
        for (int i = 0; i < header.Length; i++) header[i] = (byte)(i + 1);
        var data = new byte[600000];
        for (int i = 0; i < data.Length; i++) data[i] = (byte)(i % 251);
        "WRAM"u8.CopyTo(data.AsSpan(100));
        var body = data;
        if (compressed)
        {
            var zipped = new MemoryStream();
            // Disposing the zlib stream before ToArray flushes its trailer into the buffer.
            using (var z = new ZLibStream(zipped, CompressionLevel.Optimal)) z.Write(data);
            body = zipped.ToArray();
        }
        File.WriteAllBytes(Path.Combine(dir, "nsmb.ds9"), State(header, data.Length, compressed ? body.Length : -1, body));

        var program = Path.Combine(AppContext.BaseDirectory, "nsmblaunch.dll");
        // With -e, script returns the child's exit code; /dev/null discards the typescript.
        var psi = new ProcessStartInfo("script", ["-qec", $"dotnet '{program}'", "/dev/null"])
        {
            WorkingDirectory = dir,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        psi.Environment["PATH"] = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs")) + ":" + psi.Environment["PATH"];
        var output = new StringBuilder();
        using var run = Process.Start(psi)!;
        // Output arrives on another thread, so every use of the builder is locked.
        run.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        run.BeginOutputReadLine();
        try
        {
            // "x" must be rejected with a retry prompt before 7 is taken as the world.
            Answer("World number?", "x");
            Answer("Bad format, try again", "7");
            Answer("Level number?", "2");
            Answer("Area number?", "11");
            Answer("desmume.exe: loading slot 9 state nsmb.ds9 for nsmb.nds", "k");
            Assert.True(run.WaitForExit(30000), output.ToString());
        }
        finally
        {
            run.Kill(true);
        }
        Assert.Equal(0, run.ExitCode);
        // Offsets count from the start of the uncompressed body, and the expected compressed size
        // is -1 even for zlib input.
        data[112 + 547352] = 7;
        data[112 + 547348] = 2;
        data[112 + 560954] = 11;
        Assert.Equal(State(header, data.Length, -1, data), File.ReadAllBytes(Path.Combine(dir, "nsmb.ds9")));

        void Answer(string prompt, string answer)
        {
            var deadline = DateTime.Now.AddSeconds(30);
            // The search covers all output so far, so each prompt's text must differ from the
            // earlier ones.
            while (!Shown(prompt))
            {
                Assert.True(DateTime.Now < deadline, $"no \"{prompt}\" in:\n{output}");
                Thread.Sleep(50);
            }
            run.StandardInput.Write(answer + "\n");
            run.StandardInput.Flush();
        }

        bool Shown(string text)
        {
            lock (output) return output.ToString().Contains(text);
        }
    }

    /// <summary>
    /// The layout is header, uncompressed size, compressed size or -1, then body, with the ints in
    /// machine byte order.
    /// </summary>
    static byte[] State(byte[] header, int size, int compressedSize, byte[] body) =>
        [.. header, .. BitConverter.GetBytes(size), .. BitConverter.GetBytes(compressedSize), .. body];
}
