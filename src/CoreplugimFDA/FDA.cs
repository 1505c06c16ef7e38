/*
 * Reads and writes a binary image format: an Int32 format code, then width and height, then pixel
 * data. LoadFDA turns any accepted format into floats, while SaveF2F and SaveF2CX write float and
 * two-plane double files that LoadFDA reads back as codes 202 and 204. Both savers first use
 * FileIsAccessible to check that an existing target can be opened exclusively.
 */
using System;
using System.IO;

namespace CoreplugimFDA
{
    class FDA
    {
        /// <summary>
        /// Header: three Int32 values, format code, width, height. Codes 200-204 and 210 are
        /// accepted.
        /// </summary>
        public bool LoadFDA(string fn, ref float[] _IM, ref int WDaTa, ref int HDaTa)
        {
            int i, WHDaTa;
            using BinaryReader br = new BinaryReader(File.Open(fn, FileMode.Open));     // Get the input new volume
            int[] BufferInt = new int[3];
            for (i = 0; i < 3; i++) BufferInt[i] = br.ReadInt32();
            WDaTa = BufferInt[1]; HDaTa = BufferInt[2];
            WHDaTa = WDaTa * HDaTa;
            // Unknown codes return false after the header has been read; the using declaration
            // closes the stream on every exit.
            if (BufferInt[0] < 200 || (BufferInt[0] > 204 && BufferInt[0] != 210))
            {
                return false;
            }
            // Only code 204 holds two planes, stored one after the other.
            if (BufferInt[0] != 204) _IM = new float[WHDaTa]; else _IM = new float[2 * WHDaTa];
            float norm = 255;
            // Byte and Int32 samples are divided by 255, while float and double samples are kept
            // as stored.
            if (BufferInt[0] == 200) for (i = 0; i < WHDaTa; i++) { _IM[i] = br.ReadByte() / norm; }
            if (BufferInt[0] == 201) for (i = 0; i < WHDaTa; i++) { _IM[i] = br.ReadInt32() / norm; }
            if (BufferInt[0] == 202) for (i = 0; i < WHDaTa; i++) { _IM[i] = br.ReadSingle(); }
            if (BufferInt[0] == 203) for (i = 0; i < WHDaTa; i++) { _IM[i] = ((float)br.ReadDouble()); }
            if (BufferInt[0] == 204) for (i = 0; i < 2 * WHDaTa; i++) { _IM[i] = ((float)br.ReadDouble()); }
            if (BufferInt[0] == 210)
            {
                byte[] tb1 = new byte[WHDaTa];
                byte[] tb2 = new byte[WHDaTa];
                byte[] tb3 = new byte[WHDaTa];
                int valb;
                for (i = 0; i < WHDaTa; i++) tb1[i] = br.ReadByte();
                for (i = 0; i < WHDaTa; i++) tb2[i] = br.ReadByte();
                for (i = 0; i < WHDaTa; i++) tb3[i] = br.ReadByte();
                // Code 210 averages three byte planes with integer division before scaling: 10, 20
                // and 31 give 61/3 = 20, then 20/255.
                for (i = 0; i < WHDaTa; i++)
                {
                    valb = tb1[i]+tb2[i]+tb3[i];
                    valb /= 3;
                    _IM[i] = valb / norm;
                }
            }

            return true;
        }
        /// <summary>
        /// Opening with FileShare.None fails while any other handle holds the file, so false means
        /// the file is locked or cannot be opened.
        /// </summary>
        private bool FileIsAccessible(string fn)
        {
            try
            {
                File.Open(fn, FileMode.Open, FileAccess.Read, FileShare.None).Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
        public bool SaveF2F(float[] _OUT, int _W, int _H, string fn)
        {
            // An existing file that cannot be opened exclusively is left untouched; otherwise the
            // file is created or truncated.
            if ((File.Exists(fn)) && (FileIsAccessible(fn) == false)) { Console.WriteLine("File access error."); return false; }
            BinaryWriter bw = new BinaryWriter(File.Open(fn, FileMode.Create));
            int i, WHDaTa;
            bw.Write(202); // Format 202=float
            bw.Write(_W); bw.Write(_H);
            WHDaTa = _W * _H;
            // BinaryWriter stores each value little-endian.
            for (i = 0; i < WHDaTa; i++) bw.Write(_OUT[i]);
            bw.Close();
            return true;

        }
        public bool SaveF2CX(float[] _OUT, int _W, int _H, string fn)
        {
            if ((File.Exists(fn)) && (FileIsAccessible(fn) == false)) { Console.WriteLine("File access error."); return false; }
            int i, WHDaTa;
            BinaryWriter bw = new BinaryWriter(File.Open(fn, FileMode.Create));
            bw.Write(204); // Format 204=complex
            bw.Write(_W); bw.Write(_H);
            WHDaTa = _W * _H;
            WHDaTa *= 2;
            // Each value is widened to double to match the 204 layout LoadFDA reads: 2*W*H values,
            // with the real plane first and then the imaginary plane.
            for (i = 0; i < WHDaTa; i++) bw.Write((double)_OUT[i]);
            bw.Close();
            return true;
        }
    }
}
