/*
 * Checks three rules the jobs depend on: how Program's private ParseArguments splits switches, how
 * LibAfx reads and writes ini files, and which scanner error codes count as hardware errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using LibAfx;
using SAC;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules that SAC's jobs rest on.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ArgumentsSplitAtTheFirstColonAndTheFirstOfASwitchWins()
        {
            Dictionary<string, string> args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // ParseArguments is private and static, so it is reached by reflection and fills the
            // case-insensitive dictionary it is given.
            typeof(SAC.Settings).Assembly.GetType("SAC.Program").GetMethod("ParseArguments", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new[] { "-JOB:print", "-jsonfile:\"C:\\a.json\"", "-job:scan", "-x:", "-mj" }, args });

            // The later "-job:scan" is ignored because "-JOB:print" came first; quotes around a
            // value are stripped, and a switch with an empty value or no colon maps to empty text.
            Assert.Equal("print", args["-job"]);
            Assert.Equal("C:\\a.json", args["-JSONFILE"]);
            Assert.Equal("", args["-x"]);
            Assert.Equal("", args["-mj"]);
            // Five arguments give four keys, because the repeated switch adds no entry.
            Assert.Equal(4, args.Count);
        }

        [Fact]
        public void IniFilesAreReadAndWrittenAsWindowsDoes()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sac-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string ini = Path.Combine(dir, "a.ini");

            // A missing file returns the default.
            Assert.Equal("dflt", Afx.AfxReadIni("Server", "IP", "dflt", ini));
            File.WriteAllText(ini, "[Server]\n;IP=comment\n IP = 10.0.0.1 \n[Other]\nPort=1\n");
            // Section and key match without regard to case, spaces around key and value are
            // trimmed, and the line starting with ";" is skipped.
            Assert.Equal("10.0.0.1", Afx.AfxReadIni("server", "ip", "dflt", ini));
            // A key found only in another section is not found.
            Assert.Equal("dflt", Afx.AfxReadIni("Server", "Port", "dflt", ini));
            Assert.Equal("dflt", Afx.AfxReadIni("None", "Port", "dflt", ini));

            Assert.True(Afx.AfxWriteIni("SERVER", "Port", "80", ini));
            Assert.True(Afx.AfxWriteIni("Server", "ip", "127.0.0.1", ini));
            Assert.True(Afx.AfxWriteIni("New", "Key", "v", ini));
            // "SERVER" matched the existing [Server] header, which keeps its case; the IP line is
            // replaced in place with the caller's "ip", the new Port is added at the end of its
            // section, the comment stays, and a new section goes at the end of the file.
            Assert.Equal("[Server];IP=commentip=127.0.0.1Port=80[Other]Port=1[New]Key=v", File.ReadAllText(ini).Replace("\n", ""));

            string unicode = Path.Combine(dir, "u.ini");
            // A file holding only a UTF-16 byte-order mark; the write keeps that encoding, so
            // non-ASCII text reads back unchanged.
            using (new StreamWriter(unicode, false, Encoding.Unicode)) { }
            Assert.True(Afx.AfxWriteIni("ocr", "LocaleID", "中文", unicode));
            Assert.Equal(Encoding.Unicode, CPublic.GetFileEncoding(unicode));
            Assert.Equal("中文", Afx.AfxReadIni("OCR", "localeid", "", unicode));
            Assert.True(Afx.AfxWriteIni("ocr", "Keys", "k", Path.Combine(dir, "new.ini")));
            // Writing creates a missing file but not a missing folder, in which case it returns
            // false.
            Assert.False(Afx.AfxWriteIni("ocr", "Keys", "k", Path.Combine(dir, "missing", "new.ini")));
        }

        [Fact]
        public void OnlyListedCodesAreHardwareErrors()
        {
            // Points the setting at a copy of the shipped ErrorCode.ini with one extra code
            // appended.
            Settings.m_ScannerErrorCodeIni = Path.Combine(Path.GetTempPath(), "codes-" + Guid.NewGuid().ToString("N") + ".ini");
            File.WriteAllText(Settings.m_ScannerErrorCodeIni, File.ReadAllText(Path.Combine(SacHome.BuildFolder, "ErrorCode.ini")) + "1005=Lamp failure\n");

            // Only a listed code counts; an unlisted code or an empty one does not.
            Assert.True(CPublic.CheckHwError("1005"));
            Assert.False(CPublic.CheckHwError("1006"));
            Assert.False(CPublic.CheckHwError(""));
        }
    }
}
