using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

// Every run rewrites the one settings file next to the program, so runs must not overlap.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConsoleApp1.Tests
{
    public class ProgramTests : IDisposable
    {
        static readonly string Bin = AppContext.BaseDirectory;
        static readonly string Par = Path.Combine(Bin, "ConsoleApp1PAR.xml");
        readonly string dir = Directory.CreateTempSubdirectory("fda").FullName;
        string Out => Path.Combine(dir, "out.fda");
        string Prev => Path.Combine(dir, "prev.fda");

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // Writes the shipped settings, with the given tags changed, next to the program.
        void Settings(params (string tag, string value)[] set)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(Bin, "BasePAR.xml"));
            foreach (var (tag, value) in set.Prepend(("OUTPREV", Prev)).Prepend(("OUT", Out)))
                ((XmlElement)doc.GetElementsByTagName(tag)[0]).SetAttribute("Value", value);
            doc.Save(Par);
        }

        // Starts the built program as its users do, from the folder the shipped relative paths
        // are taken from, and returns what it printed.
        static string Exec()
        {
            var psi = new ProcessStartInfo("dotnet", "ConsoleApp1.dll") { WorkingDirectory = Bin, RedirectStandardOutput = true };
            using var p = Process.Start(psi);
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }

        string Run(params (string tag, string value)[] set)
        {
            Settings(set);
            return Exec();
        }

        string Write(int code, int w, int h, Action<BinaryWriter> body)
        {
            string fn = Path.Combine(dir, "in" + code + ".fda");
            using (var bw = new BinaryWriter(File.Create(fn)))
            {
                bw.Write(code); bw.Write(w); bw.Write(h);
                body(bw);
            }
            return fn;
        }

        // Reads an output file: format 202 as floats, 204 as two planes of doubles.
        static float[] Read(string fn, int code, int w, int h)
        {
            using var br = new BinaryReader(File.OpenRead(fn));
            Assert.Equal(new[] { code, w, h }, new[] { br.ReadInt32(), br.ReadInt32(), br.ReadInt32() });
            int n = code == 204 ? 2 * w * h : w * h;
            var v = new float[n];
            for (int i = 0; i < n; i++) v[i] = code == 204 ? (float)br.ReadDouble() : br.ReadSingle();
            Assert.Equal(br.BaseStream.Length, br.BaseStream.Position);
            return v;
        }

        static void Near(float[] expected, float[] actual, double tol = 1e-4)
        {
            Assert.Equal(expected.Length, actual.Length);
            for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], tol);
        }

        // The model negates its input, so after OUTnorm each pixel v becomes min + max - v.
        static float[] Inverted(float[] v)
        {
            float mn = v.Min(), mx = v.Max();
            return v.Select(a => mn + mx - a).ToArray();
        }

        // The shipped 48x32 byte sample, as the program reads it.
        static float[] Sample()
        {
            return File.ReadAllBytes(Path.Combine(Bin, "data", "sample.fda")).Skip(12).Select(b => b / 255f).ToArray();
        }

        static float[] Normalized(float[] v)
        {
            float mn = v.Min(), mx = v.Max();
            return v.Select(a => (a - mn) / (mx - mn)).ToArray();
        }

        [Fact]
        public void ByteImage_OnCpuThreads_IsInvertedOntoInputRange()
        {
            string text = Run(("CPUonly", "true"), ("ONNXCPUThreadNumber", "2"));
            var v = Sample();
            Near(Inverted(v), Read(Out, 202, 48, 32));
            Near(Normalized(v).Select(a => -a).ToArray(), Read(Prev, 202, 48, 32));
            Assert.Contains("Output data finalization.", text);
            Assert.Contains("Operation completed.", text);
            Assert.DoesNotContain("GPU unavailable.", text);

            // The input file is closed once read, so the output can replace it.
            string fn = Path.Combine(dir, "in.fda");
            File.Copy(Path.Combine(Bin, "data", "sample.fda"), fn);
            Assert.DoesNotContain("File access error.", Run(("IN", fn), ("OUT", fn)));
            Near(Inverted(v), Read(fn, 202, 48, 32));
        }

        [Theory]
        [InlineData(201)]
        [InlineData(202)]
        [InlineData(203)]
        [InlineData(210)]
        public void InputFormats_AreReadRight(int code)
        {
            int w = 20, h = 18, n = w * h;
            var v = new float[n];
            string fn = Write(code, w, h, bw =>
            {
                for (int i = 0; i < n; i++)
                {
                    int a = (i * 37) % 251;
                    if (code == 201) { bw.Write(a * 3 - 200); v[i] = (a * 3 - 200) / 255f; }
                    if (code == 202) { bw.Write(a * 0.01f); v[i] = a * 0.01f; }
                    if (code == 203) { bw.Write(a * 0.01); v[i] = (float)(a * 0.01); }
                }
                // Three byte planes, averaged with integer division.
                if (code == 210)
                {
                    for (int p = 0; p < 3; p++)
                        for (int i = 0; i < n; i++) bw.Write((byte)((i * (p + 3)) % 256));
                    for (int i = 0; i < n; i++) v[i] = ((i * 3) % 256 + (i * 4) % 256 + (i * 5) % 256) / 3 / 255f;
                }
            });
            Run(("IN", fn));
            Near(Inverted(v), Read(Out, 202, w, h));
        }

        [Fact]
        public void ComplexImage_WithoutGpu_BothPlanesMappedByFactorDyn()
        {
            int w = 20, h = 18, n = w * h;
            var re = Enumerable.Range(0, n).Select(i => (float)(Math.Sin(i * 0.3) + i % 7)).ToArray();
            var im = Enumerable.Range(0, n).Select(i => (float)(Math.Cos(i * 0.2) * 3)).ToArray();
            string fn = Write(204, w, h, bw =>
            {
                foreach (float a in re.Concat(im)) bw.Write((double)a);
            });
            string text = Run(("IN", fn), ("INCX", "true"), ("OUTCX", "true"), ("FactorDyn", "2"), ("CPUonly", "false"));
            Assert.Contains("GPU unavailable.", text);
            // Each plane is normalized to 0..1 on its own, negated, then mapped as v * 2 - 1.
            var expected = Normalized(re).Concat(Normalized(im)).Select(a => -a * 2 - 1).ToArray();
            Near(expected, Read(Out, 204, w, h));

            // A real output is mapped onto the range of the real plane alone.
            Run(("IN", fn), ("INCX", "true"));
            var o = Read(Out, 202, w, h);
            Assert.Equal(re.Min(), o.Min(), 1e-4);
            Assert.Equal(re.Max(), o.Max(), 1e-4);
        }

        [Fact]
        public void RealImage_ComplexOutput_WritesBothPlanes()
        {
            // The real network output fills the first plane; the second stays 0 before OUTnorm.
            Run(("OUTCX", "true"));
            var expected = Normalized(Sample()).Select(a => -a - 0.5f).Concat(Enumerable.Repeat(-0.5f, 48 * 32)).ToArray();
            Near(expected, Read(Out, 204, 48, 32));
        }

        [Fact]
        public void NormPatch_MapsEachPatchBack_AndRobustClipsOutlier()
        {
            // Every 20x20 patch holds all five levels 0.5..0.9; one dark outlier sits at (0,0).
            int w = 40, h = 40;
            var v = new float[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) v[y * w + x] = 0.5f + ((x + 2 * y) % 5) * 0.1f;
            v[0] = 0;
            string fn = Write(202, w, h, bw =>
            {
                foreach (float a in v) bw.Write(a);
            });
            var n = Normalized(v);
            float low = n[2 * w + 1];

            Run(("IN", fn), ("ONNXW", "20"), ("NormPatch", "true"), ("OUTnorm", "false"));
            var o = Read(Out, 202, w, h);
            // A patch's negated output is mapped back onto its own range: 2 * min - v.
            Assert.Equal(2 * low - n[30 * w + 31], o[30 * w + 31], 1e-4);
            Assert.Equal(0, o[0], 1e-4);

            Run(("IN", fn), ("ONNXW", "20"), ("NormPatch", "true"), ("NormPatchRobust", "true"), ("OUTnorm", "false"));
            o = Read(Out, 202, w, h);
            // The outlier is cut off, so the patch minimum rises to the next level (within one
            // histogram bin) and the outlier is clamped to it.
            Assert.InRange(o[0], low - 1 / 255f, low);
            Assert.Equal(2 * low - n[30 * w + 31], o[30 * w + 31], 1e-4);
        }

        [Fact]
        public void ShuffledPasses_PrintProgress_AndWritePreview()
        {
            string text = Run(("PatchModeStratifiedNb", "3"), ("PatchModeShuffle", "true"), ("ShowPreview", "true"), ("PatchModePreviewInterval", "7"), ("OUTnorm", "false"));
            var lines = text.Split('\n').Where(l => l.Contains(" process patch ")).ToArray();
            // 140 patches a pass on the 48x32 sample, one line every 7.
            Assert.Equal(60, lines.Length);
            Assert.Contains("Pass 2 of 3 process patch 140 of 140", text);
            var v = Sample();
            var expected = Normalized(v).Select(a => -a).ToArray();
            Near(expected, Read(Prev, 202, 48, 32));
            Near(expected, Read(Out, 202, 48, 32));
        }

        [Fact]
        public void Errors_StopBeforeWritingOutput()
        {
            File.Delete(Par);
            Assert.Equal("", Exec());
            Assert.False(File.Exists(Path.Combine(Bin, "out.fda")));

            string fn = Write(205, 20, 18, bw => bw.Write(new byte[20 * 18 * 4]));
            Assert.Contains("Input data wrong format.", Run(("IN", fn)));

            fn = Write(202, 20, 18, bw =>
            {
                for (int i = 0; i < 20 * 18; i++) bw.Write(0.3f);
            });
            Assert.Contains("Input data dynamic error.", Run(("IN", fn)));

            // Without the Stratified mode nothing is written into the output, which stays flat.
            Assert.Contains("Output dynamic error.", Run(("PatchMode", "None")));
            Assert.False(File.Exists(Out));
        }
    }
}
