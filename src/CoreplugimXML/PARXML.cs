/*
 * Loads the program's settings from an XML file beside the executable, named after it with
 * "PAR.xml" appended. Init builds that path and must run before Read. Read parses the file only
 * when its last write time differs from the time recorded at the last successful read, which
 * starts as the construction time. Each property takes the Value attribute of the first element
 * with its tag name; a missing tag or attribute gives an empty string, so numbers default to 0 and
 * flags to false.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace CoreplugimXML
{
    class PARXML
    {
        public string fnIN { get; set; }
        public string fnOUTPREV { get; set; }
        public string fnOUT { get; set; }
        public string procExecute { get; set; }
        public int Axe { get; set; }
        public int Plane { get; set; }
        public string ONNXmodel { get; set; }
        public string ONNXlayeronename { get; set; }
        public int ONNXW { get; set; }
        public int ONNXH { get; set; }
        public string PatchMode { get; set; }
        public bool PatchModeShuffle { get; set; }
        public int PatchModePreviewInterval { get; set; }
        public bool ShowPreview { get; set; }
        public int PatchModeStratifiedNb { get; set; }
        public int SizeNoZone { get; set; }
        public bool NormPatch { get; set; }
        public bool NormPatchRobust { get; set; }
        public bool INCX { get; set; }
        public bool OUTCX { get; set; }
        public double FactorDyn { get; set; }
        public bool CPUonly { get; set; }
        public bool OUTnorm { get; set; }
        public int ONNXCPUThreadNumber { get; set; }

        /// <summary>
        /// Reused for every load; each Load replaces its content.
        /// </summary>
        private XmlDocument doc = new XmlDocument();

        private string fn = null;
        private FileStream fs;
        /// <summary>
        /// TimeFileOld holds the write time of the last parsed file; starting at construction time
        /// lets the first Read parse a file with any other timestamp.
        /// </summary>
        private DateTime TimeFile, TimeFileOld;
        private bool isupdate;

        public PARXML()
        {
            isupdate = false;
            TimeFile = System.DateTime.Now;
            TimeFileOld = System.DateTime.Now;
        }
        public bool Init()
        {
            // GetCommandLineArgs()[0] is the program path; its name without extension prefixes the
            // file, so a program named Tool reads ToolPAR.xml.
            string exename = Path.GetFileNameWithoutExtension(System.Environment.GetCommandLineArgs()[0]);
            fn = System.Environment.GetCommandLineArgs()[0];
            // The settings file sits in the program's own folder, whatever the path separator.
            fn = Path.GetDirectoryName(Path.GetFullPath(fn));
            fn = Path.Combine(fn, exename + "PAR.xml");
            return true;
        }
        public bool Read()
        {
            TimeFile = GetFileDate(fn);
            // A file that cannot be opened exclusively is skipped, and Read returns false.
            if ((TimeFile.Ticks != TimeFileOld.Ticks) && (FileIsAccessible(fn))) // Lecture tentee a chaque startup
            {
                try
                {
                    fs = new FileStream(fn, FileMode.Open, FileAccess.Read);
                    // A null resolver stops the loader from fetching external resources such as
                    // DTDs.
                    doc.XmlResolver = null;
                    doc.Load(fs);

                    fnIN = GetStrFromTagAttribute(doc, "IN", "Value");
                    fnOUTPREV = GetStrFromTagAttribute(doc, "OUTPREV", "Value");
                    fnOUT = GetStrFromTagAttribute(doc, "OUT", "Value");
                    procExecute = GetStrFromTagAttribute(doc, "procExecute", "Value");
                    Axe = GetIntFromTagAttribute(doc, "Axe3D", "Value");
                    Plane = GetIntFromTagAttribute(doc, "Plan3D", "Value");

                    ONNXmodel = GetStrFromTagAttribute(doc, "ONNXmodel", "Value");
                    ONNXlayeronename = GetStrFromTagAttribute(doc, "ONNXlayeronename", "Value");
                    ONNXCPUThreadNumber = GetIntFromTagAttribute(doc, "ONNXCPUThreadNumber", "Value");
                    ONNXW = GetIntFromTagAttribute(doc, "ONNXW", "Value");
                    ONNXH = GetIntFromTagAttribute(doc, "ONNXH", "Value");
                    PatchMode = GetStrFromTagAttribute(doc, "PatchMode", "Value");
                    PatchModeShuffle = GetBoolFromTagAttribute(doc, "PatchModeShuffle", "Value");
                    ShowPreview = GetBoolFromTagAttribute(doc, "ShowPreview", "Value");
                    PatchModePreviewInterval = GetIntFromTagAttribute(doc, "PatchModePreviewInterval", "Value");
                    PatchModeStratifiedNb = GetIntFromTagAttribute(doc, "PatchModeStratifiedNb", "Value");
                    SizeNoZone = GetIntFromTagAttribute(doc, "SizeNoZone", "Value");
                    NormPatch = GetBoolFromTagAttribute(doc, "NormPatch", "Value");
                    NormPatchRobust = GetBoolFromTagAttribute(doc, "NormPatchRobust", "Value");
                    INCX = GetBoolFromTagAttribute(doc, "INCX", "Value");
                    OUTCX = GetBoolFromTagAttribute(doc, "OUTCX", "Value");
                    FactorDyn = GetDoubleFromTagAttribute(doc, "FactorDyn", "Value");
                    CPUonly = GetBoolFromTagAttribute(doc, "CPUonly", "Value");
                    OUTnorm = GetBoolFromTagAttribute(doc, "OUTnorm", "Value");

                    // The time is recorded only after every value has been read, so a failed parse
                    // is tried again on the next call.
                    TimeFileOld = TimeFile;
                    isupdate = true;
                    fs.Close();
                }
                catch (Exception) { isupdate = false; fs.Close(); }
            }
            else isupdate = false;
            return isupdate;
        }
        private string GetAttribute(XmlNode elem, string AttributeName)
        {
            // Any failure, including a null node when the tag is absent, is caught and gives an
            // empty string.
            string value = "";
            try
            {
                XmlAttributeCollection elemAttrCol = elem.Attributes;
                if (elemAttrCol[AttributeName] != null) value = elemAttrCol[AttributeName].Value;
            }
            catch (Exception) { }

            return value;
        }
        private string GetStrFromTagAttribute(XmlDocument doc, string TagName, string AttributeName = "Value")
        {
            return GetAttribute(doc.GetElementsByTagName(TagName)[0], AttributeName);
        }
        private int GetIntFromTagAttribute(XmlDocument doc, string TagName, string AttributeName = "Value")
        {
            int Value = 0;
            // TryParse uses the current culture and leaves 0 when the text is not an integer.
            int.TryParse(GetStrFromTagAttribute(doc, TagName, AttributeName), out Value);
            return Value;
        }
        private double GetDoubleFromTagAttribute(XmlDocument doc, string TagName, string AttributeName = "Value")
        {
            double Value = 0.0;
            // Invariant culture makes the dot the decimal separator whatever the system locale;
            // text that cannot be parsed gives 0.
            double.TryParse(GetStrFromTagAttribute(doc, TagName, AttributeName), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out Value);
            return Value;
        }
        private bool GetBoolFromTagAttribute(XmlDocument doc, string TagName, string AttributeName = "Value")
        {
            // Only the exact lowercase text "true" counts; "True" or "1" give false.
            if (GetStrFromTagAttribute(doc, TagName, AttributeName) == "true") return true; else return false;
        }
        /// <summary>
        /// Falls back to the current time if the write time cannot be read.
        /// </summary>
        private System.DateTime GetFileDate(string fn)
        {
            FileInfo finfo = new FileInfo(fn);
            try
            {
                return finfo.LastWriteTime;
            }
            catch (Exception) { }
            return System.DateTime.Now;
        }
        /// <summary>
        /// Uses the same exclusive-open test as FDA and returns false on any exception.
        /// </summary>
        private bool FileIsAccessible(string fn)
        {
            try
            {
                FileInfo finfo = new FileInfo(fn);
                finfo.Open(FileMode.Open, FileAccess.Read, FileShare.None).Close();
            }
            catch (Exception) { return false; }
            return true;
        }
    }
}
