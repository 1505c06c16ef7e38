/*
 * Runs an ONNX image-to-image network over a 2D image by cutting it into overlapping square
 * patches and blending the results. Main reads settings through PARXML, loads the image with FDA
 * and scales each input plane to 0..1. In the "Stratified" patch mode it then visits a jittered
 * grid of patches several times, runs each through Inference or InferenceCX, and adds the central
 * part of every prediction with a radial weight. Dividing by the summed weights gives the blended
 * image, which can be rescaled before FDA writes it; NormPatch or NormPatchRobust, paired with
 * StandPatch, can normalize each patch around inference.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using CoreplugimFDA;
using CoreplugimXML;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace ConsoleApp1
{
    class Program
    {
        /// <summary>
        /// Any failed step prints a message and returns without writing output; the settings must
        /// load first because every later step reads them.
        /// </summary>
        static void Main(string[] args)
        {
            int x, y, z, zx;
            FDA fda = new FDA();
            // Read returns false when the settings file is unreadable or unchanged since
            // construction, and the program stops before touching any data.
            PARXML part = new PARXML(); part.Init(); if (part.Read() == false) return;

            // OMP_NUM_THREADS is set here, before any ONNX session is created below; a failure to
            // set it is reported and ignored.
            if (part.CPUonly && part.ONNXCPUThreadNumber > 0)
            {
                try { System.Environment.SetEnvironmentVariable("OMP_NUM_THREADS", part.ONNXCPUThreadNumber.ToString()); } catch (Exception) { Console.WriteLine("OpenMP not accessible."); }
            }

            // Load data 
            int WDaTa = 0, HDaTa = 0;
            float[] INData = new float[1];
            string PatchMode = part.PatchMode;
            int PatchModeStratifiedNb = part.PatchModeStratifiedNb;
            // LoadFDA replaces INData and sets width and height; complex input relies on a
            // two-plane file (format 204) so that INData holds 2*WHDaTa values.
            if (fda.LoadFDA(part.fnIN, ref INData, ref WDaTa, ref HDaTa) == false) { Console.WriteLine("Input data wrong format."); return; }
            // Data parameters
            int WHDaTa = WDaTa * HDaTa, WWHDaTa = WHDaTa;
            // With a complex input or output, every buffer sized WWHDaTa holds the real plane
            // followed by the imaginary plane, each WHDaTa long.
            if (part.INCX || part.OUTCX) WWHDaTa *= 2;
            // Prepare memory for output
            float[] OUTT = new float[WWHDaTa];
            for (x = 0; x < WWHDaTa; x++) OUTT[x] = 0;
            Console.WriteLine("Input data preparation.");
            // Normalize input data to 0 1 range
            float INDatamax = INData[0];
            float INDatamin = INData[0];
            // Min and max come from the first plane only; a flat plane is rejected because
            // dividing by a zero range would give NaN or infinity.
            for (x = 0; x < WHDaTa; x++)
            {
                if (INData[x] > INDatamax) INDatamax = INData[x];
                if (INData[x] < INDatamin) INDatamin = INData[x];
            }
            float INDatadynamic = INDatamax - INDatamin;
            if (INDatadynamic <= 0)
            {
                Console.WriteLine("Input data dynamic error.");
                return;
            }
            // Example: values 10..100 give min 10 and dynamic 90, so 55 becomes 0.5.
            for (x = 0; x < WHDaTa; x++) INData[x] = (INData[x] - INDatamin) / INDatadynamic;
            // OUTnorm maps a real output back onto the range of the first plane.
            float INDataminRE = INDatamin, INDatadynamicRE = INDatadynamic;
            if (part.INCX)
            {
                // The second plane gets its own min and max, so both planes end up in 0..1
                // independently.
                INDatamax = INData[WHDaTa];
                INDatamin = INData[WHDaTa];
                for (x = WHDaTa; x < WWHDaTa; x++)
                {
                    if (INData[x] > INDatamax) INDatamax = INData[x];
                    if (INData[x] < INDatamin) INDatamin = INData[x];
                }
                INDatadynamic = INDatamax - INDatamin;
                if (INDatadynamic <= 0)
                {
                    Console.WriteLine("Input data dynamic error.");
                    return;
                }
                for (x = WHDaTa; x < WWHDaTa; x++) INData[x] = (INData[x] - INDatamin) / INDatadynamic;
            }
            // Load AI network
            Console.WriteLine("Load ONNX network.");
            // ONNXW sets both patch width and height, and each patch buffer doubles when its side
            // is complex, matching the plane layout of the image buffers.
            int Ws = part.ONNXW, Hs = Ws;
            int WHs = Ws * Hs, WWHs = WHs, WWHsOUT = WHs;
            if (part.INCX) WWHs *= 2;
            if (part.OUTCX) WWHsOUT *= 2;
            string Layer1Name = part.ONNXlayeronename;
            int DeviceId = 0;
            var sessionOptions = new SessionOptions();
            sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
            // A CPU session is built first; if the CUDA provider cannot be attached, the exception
            // is caught and that CPU session stays in use.
            InferenceSession session = new InferenceSession(part.ONNXmodel, sessionOptions);
            if (part.CPUonly == false)
            {
                try
                {
                    sessionOptions.ExecutionMode = ExecutionMode.ORT_PARALLEL;
                    sessionOptions.AppendExecutionProvider_CUDA(DeviceId);
                    session = new InferenceSession(part.ONNXmodel, SessionOptions.MakeSessionOptionWithCudaProvider(DeviceId));
                }
                catch (Exception) { Console.WriteLine("GPU unavailable."); }
            }
            // INPUTS and OUTPUTS are reused for every patch, so each inference overwrites the
            // previous one.
            float[] INPUTS = new float[WWHs];
            float[] OUTPUTS = new float[WWHsOUT];
            Stopwatch timer = new Stopwatch();
            timer.Start();
            // Main loop
            if (PatchMode == "Stratified")
            {
                // Only this mode runs inference; any other PatchMode value leaves OUTT at its
                // zeros.
                int i, j, px, py, idxpass, nbpatch = 0;
                Random random = new Random();
                // Step 1 : create stratified patch mesh
                for (y = -Hs / 2; y < HDaTa + Hs / 6; y+=(Hs/3))
                {
                    // Grid origins step by a third of the patch size from half a patch before the
                    // image to just past its end. Example: HDaTa 100 and Hs 30 give y = -15, -5,
                    // ..., 95, twelve rows.
                    for (x = -Ws / 2; x < WDaTa + Ws / 6; x += (Ws / 3))
                    {
                        // This pass only counts positions to size patchx and patchy, so the second
                        // pass must walk the identical grid.
                        nbpatch++;
                    }
                }
                int[] patchx = new int[nbpatch];
                int[] patchy = new int[nbpatch];
                nbpatch = 0;
                for (y = -Hs / 2; y < HDaTa + Hs / 6; y += (Hs / 3))
                {
                    for (x = -Ws / 2; x < WDaTa + Ws / 6; x += (Ws / 3))
                    {
                        // Each origin is jittered by 0..Ws/3-1 and 0..Hs/3-1, drawn once here and
                        // reused by every pass.
                        px = random.Next(Ws / 3);
                        py = random.Next(Hs / 3);
                        patchy[nbpatch] = y + py;
                        patchx[nbpatch] = x + px;
                        nbpatch++;
                    }
                }
                // Shuffle swaps x and y at the same indices, so each origin stays intact and only
                // the visiting order changes.
                if (part.PatchModeShuffle) Shuffle(ref patchx, ref patchy, nbpatch);
                float[] CumOUT = new float[WHDaTa];
                float[] CumOUTMask = new float[WHDaTa];
                // CumOUT -1 marks a pixel no patch has written yet, and the first plane of OUTT
                // starts as a copy of the normalized input.
                for (i = 0; i < WHDaTa; i++)
                {
                    CumOUT[i] = -1;
                    OUTT[i] = INData[i];
                }
                // CumOUTMask holds the weight 1 - r²/Ws², clamped at 0, in patch layout, so only
                // its first Ws*Hs entries are used and the image must hold at least that many
                // pixels. Example: Ws 30 gives 1 at the centre, 0.75 at the middle of an edge and
                // 0.5 in a corner.
                for (y = 0; y < Hs; y++)
                    for (x = 0; x < Ws; x++)
                    {
                        CumOUTMask[y * Ws + x] = (((y - Hs / 2) * (y - Hs / 2)) + (x - Ws / 2) * (x - Ws / 2));
                        CumOUTMask[y * Ws + x] = ((Ws * Ws) - CumOUTMask[y * Ws + x]) / (Ws * Ws);
                        if (CumOUTMask[y * Ws + x] < 0) CumOUTMask[y * Ws + x] = 0;
                    }
                // Every pass reuses the same origins, adding more weighted predictions at the same
                // places.
                for (idxpass = 0; idxpass < PatchModeStratifiedNb; idxpass++)
                {
                    i = 0;
                    for (j = 0; j < nbpatch; j++) // Selection of patch in the mesh
                    {
                        px = patchx[j]; py = patchy[j];
                        // Source rows and columns are mirrored at the edges: with HDaTa 100, row
                        // 103 reads 96 and row -5 reads 5. Only one reflection is applied, so the
                        // overshoot has to stay below the image size.
                        for (y = 0; y < Hs; y++)
                        {
                            z = y + py;
                            if (z >= HDaTa) z = 2 * HDaTa - z - 1;
                            if (z < 0) z = -z;
                            for (x = 0; x < Ws; x++)
                            {
                                zx = x + px;
                                if (zx >= WDaTa) zx = 2 * WDaTa - zx - 1;
                                if (zx < 0) zx = -zx;
                                INPUTS[y * Ws + x] = INData[z * WDaTa + zx];
                                if (part.INCX) INPUTS[WHs + y * Ws + x] = INData[WHDaTa + z * WDaTa + zx];
                            }
                        }
                        // minval and maxval carry the patch range from the normalizer to
                        // StandPatch; they stay 0 when NormPatch is off.
                        float minval = 0, maxval = 0;
                        if (part.NormPatch)
                        {
                            if (part.NormPatchRobust) NormPatchRobust(Ws, Hs, ref INPUTS, ref minval, ref maxval);
                            else NormPatch(Ws, Hs, ref INPUTS, ref minval, ref maxval);
                        }
                        // The real path feeds only the first plane, while InferenceCX feeds both
                        // planes and, when OUTCX is set, returns two output planes.
                        if (part.INCX == false) Inference(session, Layer1Name, Ws, Hs, INPUTS, ref OUTPUTS);
                        else InferenceCX(session, Layer1Name, Ws, Hs, INPUTS, ref OUTPUTS, part.OUTCX);
                        // Restores the first output plane to the range of the input patch.
                        if (part.NormPatch) StandPatch(Ws, Hs, minval, maxval, ref OUTPUTS);
                        // Only the central two thirds of each prediction are kept: with Hs 30,
                        // rows 5 to 24. Target pixels outside the image are skipped rather than
                        // mirrored.
                        for (y = (Hs / 6); y < Hs - (Hs / 6); y++)
                            for (x = (Ws / 6); x < Ws - (Ws / 6); x++)
                            {
                                z = y + py;
                                zx = x + px;

                                // The first write to a pixel assigns instead of adding, which
                                // replaces both the input copy and the -1 marker. Later writes add
                                // value times weight, and add the weight to CumOUT.
                                if (zx >= 0 && z >= 0 && zx < WDaTa && z < HDaTa) if (CumOUT[z * WDaTa + zx] < 0)
                                    {
                                        OUTT[z * WDaTa + zx] = CumOUTMask[y * Ws + x] * OUTPUTS[y * Ws + x];
                                        if (part.OUTCX) OUTT[WHDaTa + z * WDaTa + zx] = CumOUTMask[y * Ws + x] * OUTPUTS[WHs + y * Ws + x];
                                        CumOUT[z * WDaTa + zx] = CumOUTMask[y * Ws + x];
                                    }
                                    else
                                    {
                                        OUTT[z * WDaTa + zx] += CumOUTMask[y * Ws + x] * OUTPUTS[y * Ws + x];
                                        if (part.OUTCX) OUTT[WHDaTa + z * WDaTa + zx] += CumOUTMask[y * Ws + x] * OUTPUTS[WHs + y * Ws + x];
                                        CumOUT[z * WDaTa + zx] += CumOUTMask[y * Ws + x];
                                    }
                            }
                        // i counts patches within the current pass, so progress lines and previews
                        // repeat every PatchModePreviewInterval patches of each pass.
                        if (i == 0) Console.WriteLine("Pass " + idxpass.ToString() + " of " + PatchModeStratifiedNb.ToString());
                        i++;
                        if (i % part.PatchModePreviewInterval == 0)
                        {
                            Console.WriteLine("Pass " + idxpass.ToString() + " of " + PatchModeStratifiedNb.ToString() + " process patch " + i.ToString() + " of " + nbpatch.ToString());
                            if (part.ShowPreview)
                            {
                                if (part.OUTCX == false)
                                {
                                    // The preview divides by the weights gathered so far, leaves
                                    // pixels with no positive weight as they are, and overwrites
                                    // fnOUTPREV each time.
                                    float[] preview = new float[WHDaTa];
                                    for (x = 0; x < WHDaTa; x++) { preview[x] = OUTT[x]; if (CumOUT[x] > 0) preview[x] /= CumOUT[x]; }
                                    fda.SaveF2F(preview, WDaTa, HDaTa, part.fnOUTPREV);
                                }
                                else
                                {
                                    float[] preview = new float[WWHDaTa];
                                    for (x = 0; x < WHDaTa; x++) { preview[x] = OUTT[x]; if (CumOUT[x] > 0) preview[x] /= CumOUT[x]; }
                                    for (x = WHDaTa; x < WWHDaTa; x++) { preview[x] = OUTT[x]; if (CumOUT[x - WHDaTa] > 0) preview[x] /= CumOUT[x - WHDaTa]; }
                                    fda.SaveF2CX(preview, WDaTa, HDaTa, part.fnOUTPREV);
                                }
                            }
                        }
                    }
                }
                Console.WriteLine("Normalization.");
                // Dividing by the summed weights gives a weighted mean. Example: outputs 0.4 with
                // weight 1 and 0.7 with weight 0.5 add up to 0.75 over 1.5, giving 0.5.
                for (i = 0; i < WHDaTa; i++) if (CumOUT[i] != 0) OUTT[i] /= CumOUT[i];
                // The second plane is divided by the weights of the first, since both planes were
                // accumulated with the same weights.
                if (part.OUTCX) for (i = WHDaTa; i < WWHDaTa; i++) if (CumOUT[i - WHDaTa] != 0) OUTT[i] /= CumOUT[i - WHDaTa];
                // The finished blend is also written to the preview file, before any rescaling.
                if (part.OUTCX == false) fda.SaveF2F(OUTT, WDaTa, HDaTa, part.fnOUTPREV);
                else fda.SaveF2CX(OUTT, WDaTa, HDaTa, part.fnOUTPREV);
            }
            // Renormalize to 0 at max output dynamic(optional)
            if (part.OUTnorm)
            {
                // A real output is stretched to 0..1 and then mapped onto the original range of
                // the first input plane. Example: input min 10 and range 90 turn an output of 0.5
                // into 55.
                if (part.OUTCX == false)
                {
                    Console.WriteLine("Output data finalization.");
                    float OUTTmax = OUTT[0];
                    float OUTTmin = OUTT[0];
                    for (x = 0; x < WHDaTa; x++)
                    {
                        if (OUTTmin > OUTT[x]) OUTTmin = OUTT[x];
                        if (OUTTmax < OUTT[x]) OUTTmax = OUTT[x];
                    }
                    float OUTTmaxmindynamic = OUTTmax - OUTTmin;
                    // A constant output has no range to stretch, so the program returns and
                    // nothing is saved.
                    if (OUTTmaxmindynamic <= 0)
                    {
                        Console.WriteLine("Output dynamic error.");
                        return;
                    }
                    for (x = 0; x < WWHDaTa; x++) OUTT[x] = (OUTT[x] - OUTTmin) / OUTTmaxmindynamic;
                    for (x = 0; x < WWHDaTa; x++) OUTT[x] = INDataminRE + OUTT[x] * INDatadynamicRE;
                }
                else
                {
                    // A complex output is scaled by FactorDyn and centred on zero: with FactorDyn
                    // 2, 0..1 becomes -1..1.
                    float factor = (float)part.FactorDyn;
                    float decal = factor / 2;
                    for (x = 0; x < WWHDaTa; x++) OUTT[x] = OUTT[x] * factor - decal;
                }
            }
            // End of operations
            timer.Stop();
            Console.WriteLine("Execution time: " + timer.Elapsed.TotalMilliseconds.ToString() + "ms.");
            // The final result goes to fnOUT as format 202 for real output or 204 for complex
            // output.
            if (part.OUTCX == false) fda.SaveF2F(OUTT, WDaTa, HDaTa, part.fnOUT);
            else fda.SaveF2CX(OUTT, WDaTa, HDaTa, part.fnOUT);
            Console.WriteLine("Operation completed.");
        }
        /// <summary>
        /// Copies the patch into the tensor, runs the session with that single named input, and
        /// copies the first W*H values of the flattened first output into OUT; the results are
        /// disposed once copied.
        /// </summary>
        private static void Inference(InferenceSession session, string nameLayer1, int W, int H, float[] IN, ref float[] OUT)
        {
            int newsize = W * H;
            int x, y, cpt;
            var intensor = new DenseTensor<float>(new[] { 1, W, H, 1 });
            for (y = 0; y < H; y++)
                for (x = 0; x < W; x++) intensor[0, y, x] = IN[y * W + x];

            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(nameLayer1, intensor)
            };
            IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = session.Run(inputs);
            float[] outvals = results.First().AsEnumerable<float>().ToArray();
            results.Dispose();
            for (cpt = 0; cpt < newsize; cpt++)
            {
                OUT[cpt] = outvals[cpt];
            }
        }
        /// <summary>
        /// Puts the two input planes into channels 0 and 1 of the last tensor axis. Complex output
        /// is read as interleaved pairs: outvals a0, b0, a1 give OUT[0] = a0, OUT[newsize] = b0,
        /// OUT[1] = a1. Otherwise the first W*H values are copied.
        /// </summary>
        private static void InferenceCX(InferenceSession session, string nameLayer1, int W, int H, float[] IN, ref float[] OUT, bool OUTCX = true)
        {
            int newsize = W * H;
            int x, y, cpt;
            var intensor = new DenseTensor<float>(new[] { 2, W, H, 2 });
            for (y = 0; y < H; y++)
                for (x = 0; x < W; x++) intensor[0, y, x, 0] = IN[y * W + x];
            for (y = 0; y < H; y++)
                for (x = 0; x < W; x++) intensor[0, y, x, 1] = IN[newsize + y * W + x];
            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(nameLayer1, intensor)
            };
            IDisposableReadOnlyCollection<DisposableNamedOnnxValue> results = session.Run(inputs);
            float[] outvals = results.First().AsEnumerable<float>().ToArray();
            results.Dispose();
            cpt = 0;
            if (OUTCX)
            {
                for (y = 0; y < newsize; y++)
                {
                    OUT[y] = outvals[cpt]; cpt++;
                    OUT[y + newsize] = outvals[cpt]; cpt++;
                }
            }
            else
            {
                for (y = 0; y < newsize; y++) OUT[y] = outvals[y];
            }
        }
        /// <summary>
        /// Scales the first W*H values to 0..1 by their own min and max and returns that range
        /// through inmin and inmax for StandPatch. A flat patch returns false and is left
        /// unchanged, though its range is still returned.
        /// </summary>
        private static bool NormPatch(int W, int H, ref float[] IN, ref float inmin, ref float inmax)
        {
            int newsize = W * H;
            inmax = IN[0];
            inmin = IN[0];
            int i;
            for (i = 0; i < newsize; i++)
            {
                if (inmin > IN[i]) inmin = IN[i];
                if (inmax < IN[i]) inmax = IN[i];
            }
            float dyn = inmax - inmin;
            if (dyn <= 0) return false;
            for (i = 0; i < newsize; i++) IN[i] = (IN[i] - inmin) / dyn;
            return true;
        }
        /// <summary>
        /// Works like NormPatch but ignores outliers: values go into 256 bins over min..max, about
        /// pourc of them (0.5% by default) are cut from each end, and the rest are scaled to 0..1
        /// with clamping. It always returns true; a flat patch leaves coef at 0, so every value
        /// becomes 0.
        /// </summary>
        private static bool NormPatchRobust(int W, int H, ref float[] IN, ref float inmin, ref float inmax, double pourc = 0.005)
        {
            int newsize = W * H;
            inmax = IN[0];
            inmin = IN[0];
            int i;
            for (i = 0; i < newsize; i++)
            {
                if (inmin > IN[i]) inmin = IN[i];
                if (inmax < IN[i]) inmax = IN[i];
            }
            float coef = 0;
            if (inmin != inmax) coef = 255f / (inmax - inmin);
            // Histogram compression to 8 bits (0 - 255) 
            if (pourc > 0 && (inmax != inmin))
            {
                int[] Hist = new int[256];
                for (i = 0; i < 256; i++) Hist[i] = 0;
                float maxdataold, mindataold, maxdata, mindata, val2;
                int sum = 0, idx = 0, val;
                int ncpt = 0;
                maxdata = inmax; mindata = inmin;
                for (i = 0; i < newsize; i++)
                {
                    val2 = coef * (IN[i] - inmin);
                    val = (int)val2;
                    if (val < 0) val = 0;
                    if (val > 255) val = 255;
                    Hist[val]++;
                    ncpt++;
                }
                maxdataold = maxdata; mindataold = mindata;
                maxdata = mindata;
                if (pourc > 0)
                {
                    // Example: 1024 values give thr 5, and the walk stops at the first bin where
                    // the running count reaches 5; bin idx maps back to min + idx*(max-min)/255.
                    // Below 200 values thr is 0, neither walk moves, and the full range is kept.
                    int thr = (int)(pourc * ncpt);
                    idx = -1; sum = 0;
                    while ((sum < thr) && (idx < 256))
                    {
                        idx++; sum += Hist[idx];
                    }
                    if (idx > 0) { inmin = mindataold + (idx * (maxdataold - mindataold)) / 255; }
                }
                if (pourc > 0)
                {
                    int thr = (int)(pourc * ncpt);
                    // The same walk runs down from the top bin to set the upper limit.
                    idx = 256; sum = 0;
                    while ((sum < thr) && (idx >= 0))
                    {
                        idx--; sum += Hist[idx];
                    }
                    if (idx < 255) { inmax = mindataold + (idx * (maxdataold - mindataold)) / 255; }
                }
                // If both limits land on one value, the upper limit moves one bin up, so coef
                // below stays finite.
                if (inmax == inmin) inmax = mindataold + (idx + 1) * (maxdataold - mindataold) / 255;
                coef = 255f / (inmax - inmin);
            }
            // Apply histogram compression
            for (i = 0; i < newsize; i++)
            {
                float val = ((coef * (IN[i] - inmin)) / 255);
                if (val < 0) val = 0; if (val > 1) val = 1;
                IN[i] = val;
            }
            return true;
        }
        /// <summary>
        /// Reverses NormPatch on the first W*H values: 0.5 with range 20..60 becomes 40. It returns
        /// false and leaves IN unchanged when the range is not positive.
        /// </summary>
        private static bool StandPatch(int W, int H, float inmin, float inmax, ref float[] IN)
        {
            int newsize = W * H, i;
            float dyn = inmax - inmin;
            if (dyn <= 0) return false;
            for (i = 0; i < newsize; i++) IN[i] = (IN[i] * dyn) + inmin;
            return true;
        }
        /// <summary>
        /// Fisher–Yates shuffle of the first n entries; every swap is applied to both arrays so the
        /// pairs stay aligned. Each call draws from a new Random.
        /// </summary>
        private static void Shuffle(ref int[] I, ref int[] I2, int n)
        {
            Random rand = new Random();
            int i, j;
            int aux;
            for (i = 0; i < n; i++)
            {
                j = rand.Next(n - i);
                aux = I[j + i];
                I[j + i] = I[i];
                I[i] = aux;
                aux = I2[j + i];
                I2[j + i] = I2[i];
                I2[i] = aux;
            }
        }
    }
}
