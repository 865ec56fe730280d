/*
 * Uninstalls the per-user app in two phases, both run by this same executable. Without "--bajar",
 * Main checks that it runs from inside Umumiy.Papka and asks for confirmation unless "/S" or
 * "--jim" is given. It then closes the running app and removes the shortcuts, the HKCU uninstall
 * and protocol keys and the per-user data folders. Last, it copies itself to the temp folder and
 * starts that copy with "--bajar" and the folder path. The copy, in PapkaniOchir, deletes the
 * folder after the original has exited, then has cmd delete the copy itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LorriTo
{
    internal static class Dastur
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // 1) Temp nusxa: asl fayl o'zini o'chira olmaydi — papkani olib, o'zini keyin o'chiramiz
            bool jim = Umumiy.Bormi(args, "/S", "--jim");
            // This match is exact and case-sensitive, and the folder path must follow it: for
            // {"--bajar", "C:\A", "/S"} it finds index 0 and the folder is "C:\A", while a
            // trailing "--bajar" with nothing after it falls through to the normal flow.
            int bi = Array.FindIndex(args, a => a == "--bajar");
            if (bi >= 0 && bi + 1 < args.Length)
                return PapkaniOchir(args[bi + 1], jim);

            Application.EnableVisualStyles();

            // 2) faqat o'rnatilgan ilova ichidan ishlaydi — boshqa joydagi nusxani tashlab yuboramiz
            string papka = Path.GetDirectoryName(Application.ExecutablePath);
            // The folder itself or any subfolder of it passes, so a copy placed anywhere else ends
            // here with exit code 2 before touching anything.
            if (!Umumiy.Ichidami(papka, Umumiy.Papka))
            {
                if (!jim) MessageBox.Show("Bu fayl faqat o'rnatilgan ilova papkasidan ishlaydi.",
                    Umumiy.Nomi, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 2;
            }

            // 3) so'rash ("/S" bilan jim)
            if (!jim)
            {
                // Button2 (No) is the default, so pressing Enter declines; any result other than
                // Yes, closing the box included, returns 1 with nothing changed.
                DialogResult so = MessageBox.Show(
                    "«" + Umumiy.Nomi + "» ilovasi shu kompyuterdan o'chirilsinmi?\n\n" +
                    "Kirilgan hisob ham shu kompyuterdan chiqariladi (saytdagi hisobingizga tegilmaydi).",
                    Umumiy.Nomi, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (so != DialogResult.Yes) return 1;
            }

            // 4) ilova yopiq bo'lishi shart — aks holda fayllarni o'chira olmaymiz
            Umumiy.IlovaniYop(papka);

            // 5) yorliqlar
            Umumiy.YorliqOchir(Umumiy.PuskYorligi, papka);
            // Each shortcut is deleted only when its target lies inside the install folder, so a
            // missing or retargeted shortcut is left in place.
            Umumiy.YorliqOchir(Umumiy.StolYorligi, papka);

            // 6) reyestr: «Dasturlarni o'zgartirish/olib tashlash» ro'yxatidan va protokol sxemasidan
            //    olib tashlash. HKCU — administrator huquqisiz.
            try { Registry.CurrentUser.DeleteSubKeyTree(Umumiy.Reyestr, false); } catch { }
            // With false, a missing key raises no error; other failures are swallowed so the
            // remaining steps still run.
            try { Registry.CurrentUser.DeleteSubKeyTree(Umumiy.Sxema, false); } catch { }

            // 7) foydalanuvchi ma'lumoti
            MalumotniOchir();

            // 8) papkani o'chirish — tashqi nusxa ichidan (o'zini ham o'chira olishi uchun)
            try
            {
                // Eight hex characters from a fresh Guid give each run its own file name, so a
                // copy still running from an earlier attempt is not overwritten.
                string tmp = Path.Combine(Path.GetTempPath(),
                    "kt-ochirish-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
                File.Copy(Application.ExecutablePath, tmp, true);
                // The folder is quoted so spaces survive, and "/S" is forwarded to keep the second
                // phase silent; Main returns right after the start, and this process exiting
                // releases its lock on the folder.
                Process.Start(new ProcessStartInfo(tmp,
                    "--bajar \"" + papka + "\"" + (jim ? " /S" : ""))
                { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
            }
            catch (Exception ex)
            {
                if (!jim) MessageBox.Show("Papkani o'chirib bo'lmadi: " + ex.Message + "\n\n" +
                    "Uni qo'lda o'chiring:\n" + papka, Umumiy.Nomi, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            // 0 here means the deleting copy was started, not that the folder is already gone.
            return 0;
        }

        /// <summary>
        /// Each of the three folders is deleted recursively in its own try, so a failure on one
        /// does not stop the others.
        /// </summary>
        private static void MalumotniOchir()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string[] papkalar = new string[]
            {
                Path.Combine(appData, "DorraTec"),
                Path.Combine(appData, "uz.dorratec", "dorratec"),
                Path.Combine(Path.GetTempPath(), "DorraTec-yangilanish")
            };
            foreach (string p in papkalar)
            {
                try { if (Directory.Exists(p)) Directory.Delete(p, true); }
                catch { }
            }
            try
            {
                // bo'sh qolgan bo'lsa, yuqoridagi papkani ham olib tashlaymiz
                string uk = Path.Combine(appData, "uz.dorratec");
                // The parent is removed only when empty, so other data under uz.dorratec survives.
                if (Directory.Exists(uk) && Directory.GetFileSystemEntries(uk).Length == 0)
                    Directory.Delete(uk);
            }
            catch { }
        }

        /// <summary>
        /// Requiring each path to contain the other accepts only the install folder itself, so a
        /// subfolder or an unrelated path returns 2 before anything is deleted.
        /// </summary>
        private static int PapkaniOchir(string papka, bool jim)
        {
            // faqat ilova papkasining o'zini o'chiramiz
            if (!Umumiy.Ichidami(papka, Umumiy.Papka) || !Umumiy.Ichidami(Umumiy.Papka, papka))
                return 2;
            bool ok = false;
            // Up to 40 tries, 250 ms apart, give the original process about ten seconds to exit
            // and unlock its files.
            for (int urinish = 0; urinish < 40 && !ok; urinish++)
            {
                try
                {
                    if (Directory.Exists(papka))
                    {
                        // Attributes are reset first because a recursive delete fails on read-only
                        // files.
                        foreach (string f in Directory.GetFiles(papka, "*", SearchOption.AllDirectories))
                            File.SetAttributes(f, FileAttributes.Normal);
                        Directory.Delete(papka, true);
                    }
                    // A folder that is already missing also counts as success.
                    ok = true;
                }
                catch { Thread.Sleep(250); }
            }
            if (!jim)
            {
                // The second phase returned from Main before visual styles were enabled, so they
                // are enabled here before the message box.
                Application.EnableVisualStyles();
                MessageBox.Show(ok
                    ? "«" + Umumiy.Nomi + "» o'chirildi."
                    : "Ba'zi fayllar o'chmadi. Papkani qo'lda o'chiring:\n" + papka,
                    Umumiy.Nomi, MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            // o'zini: ping bilan kutib, cmd orqali o'chiramiz
            try
            {
                // A running exe cannot delete itself, so cmd pings localhost three times, about
                // two seconds, letting this process exit before "del /f" removes the file.
                Process.Start(new ProcessStartInfo("cmd.exe",
                    "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + Application.ExecutablePath + "\"")
                { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            }
            catch { }
            return ok ? 0 : 1;
        }
    }
}
