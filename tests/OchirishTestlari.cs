/*
 * Runs the installed uninstaller under mono as a child process and checks what it removes and what
 * it leaves. The constructor builds a fresh tree under a unique root: an install folder holding a
 * copy of the assembly that defines Umumiy plus a nested file, Mono registry key folders, and data
 * folders. Ishlat starts the exe with HOME and TMPDIR pointed into that tree and returns its exit
 * code. Tests expect 0 when run from the install folder and 2 when run elsewhere or with --bajar
 * on a subfolder. Processes started by Boshlash are killed and the root is deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using LorriTo;
using Xunit;

namespace LorriTo.Tests
{
    /// <summary>
    /// Ochirish.exe is run end to end with mono, as its users run it, under a fresh HOME and
    /// TMPDIR, with stubs/ (ole32 and cmd.exe stand-ins) on LD_LIBRARY_PATH and PATH.
    /// </summary>
    public class OchirishTestlari : IDisposable
    {
        /// <summary>
        /// Gives each test instance its own root, so tests cannot see each other's files.
        /// </summary>
        private readonly string ildiz = Path.Combine(Path.GetTempPath(), "ochirish-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the sleeping processes from Boshlash so Dispose can kill them even when an
        /// assertion fails first.
        /// </summary>
        private readonly List<Process> jarayonlar = new List<Process>();
        private string Uy { get { return Path.Combine(ildiz, "uy"); } }
        private string Tmp { get { return Path.Combine(ildiz, "tmp"); } }
        private string Papka { get { return Path.Combine(Uy, ".local", "share", "Programs", Umumiy.Kalit); } }
        private string AppData { get { return Path.Combine(Uy, ".config"); } }
        /// <summary>
        /// These key folders are created up front, so a silent run from the install folder must
        /// remove them and any other run must leave them.
        /// </summary>
        private string[] Kalitlar { get { return new[] { Kalit(Umumiy.Reyestr), Kalit(Umumiy.Sxema) }; } }
        private string[] Malumot
        {
            get
            {
                // These data folders are created up front and must all be gone after a successful
                // silent run.
                return new[] { Path.Combine(AppData, "DorraTec"), Path.Combine(AppData, "uz.dorratec", "dorratec"),
                    Path.Combine(Tmp, "DorraTec-yangilanish") };
            }
        }

        public OchirishTestlari()
        {
            Directory.CreateDirectory(Tmp);
            Directory.CreateDirectory(Path.Combine(Papka, "ichki"));
            File.WriteAllText(Path.Combine(Papka, "ichki", "fayl.txt"), "x");
            // The uninstaller must run from inside Papka, so the assembly is copied there under
            // Umumiy.OchirishExe.
            File.Copy(typeof(Umumiy).Assembly.Location, Path.Combine(Papka, Umumiy.OchirishExe));
            foreach (string p in Kalitlar) Directory.CreateDirectory(p);
            foreach (string p in Malumot) Directory.CreateDirectory(p);
        }

        /// <summary>
        /// Errors are ignored here because a process may already have exited or the tree may
        /// already be gone.
        /// </summary>
        public void Dispose()
        {
            foreach (Process p in jarayonlar)
            {
                try { p.Kill(); } catch { }
            }
            try { Directory.Delete(ildiz, true); } catch { }
        }

        // Mono keeps HKCU under $HOME/.mono/registry, a key being a folder of its lower-cased path.
        private string Kalit(string yol)
        {
            // For example, a key path "A\B" becomes Uy/.mono/registry/CurrentUser/a/b.
            return Path.Combine(Uy, ".mono", "registry", "CurrentUser", yol.Replace('\\', '/').ToLowerInvariant());
        }

        private int Ishlat(string exe, params string[] args)
        {
            // Walks up from the test's base directory to the first ancestor that contains a stubs
            // folder.
            string stubs = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs);
            stubs = Path.Combine(stubs, "stubs");
            // Only the exe path is quoted; arguments are joined with plain spaces, so callers
            // quote any argument that contains spaces.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args))
            { UseShellExecute = false, WorkingDirectory = Uy };
            psi.EnvironmentVariables["HOME"] = Uy;
            psi.EnvironmentVariables["TMPDIR"] = Tmp;
            psi.EnvironmentVariables["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = stubs;
            // Removing the XDG variables makes data and config folders resolve under HOME, which
            // is where Papka and AppData point.
            psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
            psi.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            using (Process p = Process.Start(psi))
            {
                // A 60-second limit makes a hung uninstaller fail the test instead of blocking the
                // run.
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        private int JimOchir()
        {
            return Ishlat(Path.Combine(Papka, Umumiy.OchirishExe), "/S");
        }

        // The second stage runs after the first process has exited, so its results are polled.
        private static bool Kut(Func<bool> shart)
        {
            // Polls up to 100 times, 200 ms apart (about 20 s), then returns a final check.
            for (int i = 0; i < 100 && !shart(); i++) Thread.Sleep(200);
            return shart();
        }

        private Process Boshlash(string papka)
        {
            Directory.CreateDirectory(papka);
            string exe = Path.Combine(papka, Umumiy.ExeNomi);
            // A copy of sleep named Umumiy.ExeNomi gives a running process whose executable lies
            // inside the given folder.
            File.Copy("/bin/sleep", exe);
            Process p = Process.Start(new ProcessStartInfo(exe, "600") { UseShellExecute = false });
            jarayonlar.Add(p);
            return p;
        }

        [Fact]
        public void JimOchirishHammasiniOladi()
        {
            Assert.Equal(0, JimOchir());
            // Registry keys and data folders are checked right after exit; only folder removal is
            // polled.
            foreach (string p in Kalitlar) Assert.False(Directory.Exists(p), p);
            foreach (string p in Malumot) Assert.False(Directory.Exists(p), p);
            // The parent folder must go as well once its only child has been removed.
            Assert.False(Directory.Exists(Path.Combine(AppData, "uz.dorratec")));
            Assert.True(Kut(() => !Directory.Exists(Papka)), "o'rnatish papkasi qoldi");
            // the temp copy that ran the second stage deletes itself through cmd.exe
            Assert.True(Kut(() => Directory.GetFiles(Tmp, "kt-ochirish-*.exe").Length == 0), "temp nusxa qoldi");
        }

        [Fact]
        public void PapkadanTashqaridaIshlamaydi()
        {
            // a sibling named like the install folder with a letter more is outside too
            foreach (string boshqa in new[] { Path.Combine(Uy, "boshqa"), Papka + "X" })
            {
                Directory.CreateDirectory(boshqa);
                File.Copy(Path.Combine(Papka, Umumiy.OchirishExe), Path.Combine(boshqa, Umumiy.OchirishExe));
                // Each copy run outside Papka must exit with 2.
                Assert.Equal(2, Ishlat(Path.Combine(boshqa, Umumiy.OchirishExe), "/S"));
            }
            // These checks run after both outside runs, so neither run may have touched keys, data
            // or the install folder.
            foreach (string p in Kalitlar) Assert.True(Directory.Exists(p), p);
            foreach (string p in Malumot) Assert.True(Directory.Exists(p), p);
            Assert.True(File.Exists(Path.Combine(Papka, "ichki", "fayl.txt")));
        }

        [Fact]
        public void BajarFaqatPapkaningOziniOchiradi()
        {
            string ichki = Path.Combine(Papka, "ichki");
            // The argument points at a folder inside Papka rather than Papka itself, and the run
            // must refuse it with 2.
            Assert.Equal(2, Ishlat(Path.Combine(Papka, Umumiy.OchirishExe), "--bajar", "\"" + ichki + "\"", "/S"));
            Assert.True(File.Exists(Path.Combine(ichki, "fayl.txt")));
        }

        [Fact]
        public void BoshqaMalumotBorOtaPapkaQoladi()
        {
            string boshqa = Path.Combine(AppData, "uz.dorratec", "boshqa");
            Directory.CreateDirectory(boshqa);
            // Because the parent folder still holds another child, only the dorratec child may be
            // removed.
            Assert.Equal(0, JimOchir());
            Assert.False(Directory.Exists(Path.Combine(AppData, "uz.dorratec", "dorratec")));
            Assert.True(Directory.Exists(boshqa));
        }

        [Fact]
        public void FaqatPapkadagiIlovaYopiladi()
        {
            Process ilova = Boshlash(Papka);
            Process tashqi = Boshlash(Path.Combine(Uy, "boshqa"));
            Assert.Equal(0, JimOchir());
            Assert.True(ilova.WaitForExit(5000), "ilova yopilmadi");
            // The process started outside Papka must still be running after the uninstall.
            Assert.False(tashqi.HasExited);
        }

        [Fact]
        public void FaqatIlovaYorligiOchiriladi()
        {
            // Under Mono the Start menu folder is "", so PuskYorligi lies in the working folder (Uy).
            string stol = Path.Combine(Uy, "Desktop", Path.GetFileName(Umumiy.StolYorligi));
            string pusk = Path.Combine(Uy, Path.GetFileName(Umumiy.PuskYorligi));
            Directory.CreateDirectory(Path.GetDirectoryName(stol));
            // Each shortcut file's text is its target path; only the one whose target lies in
            // Papka may be deleted.
            File.WriteAllText(stol, Path.Combine(Papka, Umumiy.ExeNomi));
            File.WriteAllText(pusk, Path.Combine(Uy, "boshqa", Umumiy.ExeNomi));
            Assert.Equal(0, JimOchir());
            Assert.False(File.Exists(stol));
            Assert.True(File.Exists(pusk));
        }
    }
}
