using System.Text;
using System.Text.RegularExpressions;
using PhoneProgrammer.Core;

namespace PhoneProgrammer.Adb;

/// <summary>Telefon-defteri yedeği.</summary>
public sealed class ContactsService
{
    private readonly AdbService _adb;
    public const string HelperPackage = "com.talnotra.contactshelper";
    public const string HelperActivity = HelperPackage + "/.ExportActivity";
    private const string HelperOutput = "/sdcard/Download/tattoo_contacts.vcf";

    public ContactsService(AdbService adb) => _adb = adb;

    public static bool IsXiaomi(string brand, string manufacturer)
        => new[] { brand, manufacturer }.Any(s => Regex.IsMatch(s ?? "", "xiaomi|redmi|poco", RegexOptions.IgnoreCase));

    /// <returns>(xiaomiMı, erişimEngelliMi)</returns>
    public async Task<(bool xiaomi, bool denied)> InspectAsync(string serial, CancellationToken ct = default)
    {
        var brand = await _adb.GetPropAsync(serial, "ro.product.brand", ct);
        var man = await _adb.GetPropAsync(serial, "ro.product.manufacturer", ct);
        var miui = await _adb.GetPropAsync(serial, "ro.miui.ui.version.name", ct);
        // A non-empty MIUI version property marks the device even when brand and manufacturer do
        // not match.
        var xiaomi = IsXiaomi(brand, man) || !string.IsNullOrWhiteSpace(miui);
        bool denied = false;
        // The access probe runs only on Xiaomi-family devices; others always report denied as
        // false.
        if (xiaomi) denied = IsDenied((await _adb.ContentQueryAsync(serial, "content://com.android.contacts/data/phones", "display_name:data1", ct)).Text);
        return (xiaomi, denied);
    }

    private static bool IsDenied(string text)
        => text.Contains("Permission Denial") || text.Contains("SecurityException") || text.Contains("Error while accessing provider");

    /// <summary>
    /// Rehberi çıkarır. Xiaomi adb'ye izin vermez; bu durumda geçici
    /// <c>com.talnotra.contactshelper</c> yardımcı uygulaması denenir (çekince sonra KALDIRILIR).
    /// Yardımcı da sonuç vermezse durum açık raporlanır — sessizce boş sanılmaz.
    /// </summary>
    public async Task<ContactsResult> PullAsync(string serial, string? helperApkPath, string localVcfPath,
        Func<string, Task>? pullFile, Action<string>? log = null, CancellationToken ct = default)
    {
        // 1) Doğal yol: adb content query (eski cihaz / izin verilmiş cihaz).
        var granted = await _adb.ContentQueryAsync(serial, "content://com.android.contacts/data/phones", "display_name:data1", ct);
        // Only an explicit denial message moves on to the helper; any other output, even empty, is
        // treated as the real contact list.
        if (!IsDenied(granted.Text))
        {
            var content = BuildVcard(granted.Text);
            var n = Regex.Matches(content, "BEGIN:VCARD").Count;
            File.WriteAllText(localVcfPath, content);
            // Zero vCards is reported as Empty rather than a failure; the empty file is still
            // written.
            return n > 0
                ? new(ContactsOutcome.Ok, content, n, $"{n} kişi okundu.", null)
                : new(ContactsOutcome.Empty, "", 0, "Rehber boş görünüyor (0 kişi).", null);
        }

        // Only the brand flag is used, to choose which advice to show if the helper also fails.
        var (xiaomi, _) = await InspectAsync(serial, ct);

        // 2) Helper APK: uygulamanın kendi izniyle rehberi yaz → çek → KALDIR.
        if (helperApkPath != null && File.Exists(helperApkPath))
        {
            try
            {
                // A missing log callback becomes a no-op so the helper never has to check for
                // null.
                var r = await RunHelperAsync(serial, helperApkPath, localVcfPath, pullFile, log ?? (_ => { }), ct);
                // A null result means the helper ran but gave nothing usable; the denial report
                // below follows.
                if (r != null) return r;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { log?.Invoke("Yardımcı uygulama hatası: " + ex.Message); }
        }

        // Xiaomi-family devices get MIUI-specific advice; all others get the generic USB-mode
        // hint.
        return xiaomi
            ? new(ContactsOutcome.HelperMissing, "", 0,
                  "Rehber okunamadı: MIUI/HyperOS adb'ye kişi iznini vermiyor.",
                  "ÇÖZÜM — Geliştirici seçenekleri > 'USB hata ayıklama (Güvenlik ayarları)'nı AÇIN (Mi hesabı + SIM gerekir), sonra tekrar çekin.")
            : new(ContactsOutcome.PermissionDenied, "", 0,
                  "Rehber okunamadı: cihaz adb'ye kişi erişimi vermiyor.",
                  "USB modunu 'Dosya Aktarımı (MTP)' yapıp, izin istenirse 'İzin ver'e dokunun ve tekrar deneyin.");
    }

    /// <summary>Helper akışı: kur → izin ver → export aç → dosya yazılmasını bekle → çek → KALDIR.</summary>
    private async Task<ContactsResult?> RunHelperAsync(string serial, string apk, string localVcfPath,
        Func<string, Task>? pullFile, Action<string> log, CancellationToken ct)
    {
        log("Rehber yardımcısı geçici olarak kuruluyor…");
        var inst = await _adb.InstallApkAsync(serial, apk, ct);
        // Returning null here lets PullAsync pick the device-specific failure message instead of
        // an error.
        if (!inst.Ok) { log("Yardımcı kurulamadı (MIUI onay istemiş olabilir; telefonda 'Kur'a dokunun)."); return null; }

        try
        {
            await _adb.GrantPermissionAsync(serial, HelperPackage, "android.permission.READ_CONTACTS", ct);
            // The old output is deleted first so a file left from an earlier run cannot be
            // mistaken for fresh output by the size check.
            await _adb.RemoveRemoteAsync(serial, HelperOutput, ct);
            await _adb.StartComponentAsync(serial, HelperActivity, ct);

            // Dosya yazımı arka planda — boyutu sabitleşene kadar bekle.
            long last = -1; int stable = 0;
            // Polls at most 40 times at 500 ms, about 20 seconds in all; if the size never
            // settles, the last size seen still decides below.
            for (int i = 0; i < 40; i++)
            {
                await Task.Delay(500, ct);
                var sz = await _adb.RemoteFileSizeAsync(serial, HelperOutput, ct);
                // A size only counts as stable when it is positive and equal to the previous poll;
                // three such polls in a row end the wait early. Any change or a zero/missing size
                // resets the streak, so a file still growing is never taken.
                if (sz > 0 && sz == last) { if (++stable >= 3) break; } else stable = 0;
                last = sz;
            }
            // Zero or negative means the helper never produced the file within the wait, so the
            // caller falls through to the permission-denied report.
            if (last <= 0) { log("Yardımcı rehberi yazamadı (izin reddedilmiş olabilir)."); return null; }

            // Verilen çekme yoluyla ya da adb pull ile yerel klasöre çek.
            if (pullFile != null) await pullFile(HelperOutput);
            else { var pr = await _adb.PullAsync(serial, HelperOutput, Path.GetDirectoryName(localVcfPath)!, ct); if (!pr.Ok) return null; }

            // adb pull into the folder keeps the device file name, so that fresh copy is read, never an
            // earlier backup at the requested path; a caller's own pull may write the requested path.
            var local = pullFile != null && File.Exists(localVcfPath) ? localVcfPath : Path.Combine(Path.GetDirectoryName(localVcfPath)!, "tattoo_contacts.vcf");
            var content = File.Exists(local) ? File.ReadAllText(local) : "";
            if (string.IsNullOrEmpty(content)) return null;
            // Copies into the requested path so callers always find the result at localVcfPath.
            if (local != localVcfPath) File.WriteAllText(localVcfPath, content);

            var n = Regex.Matches(content, "BEGIN:VCARD").Count;
            return n > 0
                ? new(ContactsOutcome.Ok, content, n, $"{n} kişi yardımcı uygulamayla alındı.", null)
                : null;
        }
        finally
        {
            // Her durumda geçici dosyayı ve yardımcı uygulamayı KALDIR.
            // The caller's token may have fired already, so the cleanup runs without it.
            try { await _adb.RemoveRemoteAsync(serial, HelperOutput, CancellationToken.None); } catch { }
            // Cleanup errors are swallowed so they cannot replace the result or exception from the
            // try block; the uninstall runs even when reading failed.
            try { await _adb.UninstallAsync(serial, HelperPackage, CancellationToken.None); } catch { }
            log("Yardımcı uygulama kaldırıldı, geçici dosya temizlendi.");
        }
    }

    /// <summary>
    /// Cihazdaki .vcf dosyası için rehber içe aktarma ekranını açar. Farklı ROM/varyantları
    /// tolere etmek için sıralı denemeler yapılır; denenen zincir ve sonuçları döndürülür.
    /// </summary>
    public async Task<(bool ok, string? how, List<ImportAttempt> attempts)> ImportVcardAsync(
        string serial, string devicePath, CancellationToken ct = default)
    {
        var file = AdbService.ShellQuote("file://" + devicePath);
        var attempts = new List<ImportAttempt>();

        // 1) cmd package resolve-activity ile cihazın bu VIEW isteği için gerçekten hangi
        //    activity'i çalıştıracağını sorgula.
        try
        {
            var rr = await _adb.RunAsync([
                "-s", serial, "shell", "cmd", "package", "resolve-activity", "--brief",
                "-t", "text/x-vcard", "-a", "android.intent.action.VIEW"
            ], ct);
            // Takes the last output line holding a slash, which is the component name in brief
            // output; lines without a slash are skipped.
            var pick = rr.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault(l => l.Contains('/'))?.Trim();
            // Error text that still contains a slash is ignored so it is not passed to am start.
            if (!string.IsNullOrWhiteSpace(pick) && !pick.Contains("Error"))
            {
                var r = await _adb.RunAsync([
                    "-s", serial, "shell", "am", "start", "-n", pick,
                    "-a", "android.intent.action.VIEW", "-t", "text/x-vcard", "-d", file
                ], ct);
                var ok = LaunchedOk(r);
                attempts.Add(new("Varsayılan içe aktarıcı (" + pick + ")", ok, r.Text.Trim()));
                if (ok) return (true, attempts[^1].How, attempts);
            }
        }
        catch { /* resolve-activity desteklenmiyorsa 2. adıma düş */ }

        // 2) Bilinen Android/MIUI rehber içe aktarma Activity'leri — paket adıyla.
        var candidates = new[]
        {
            ("AOSP / MIUI içe aktarma ekranı", "com.android.contacts/com.android.contacts.vcard.ImportVCardActivity"),
            ("Google Rehber içe aktarma", "com.google.android.contacts/com.android.contacts.vcard.ImportVCardActivity"),
            ("MIUI rehber (kısa)", "com.android.contacts/.vcard.ImportVCardActivity"),
        };
        foreach (var (how, comp) in candidates)
        {
            var r = await _adb.RunAsync([
                "-s", serial, "shell", "am", "start", "-n", comp, "-t", "text/x-vcard", "-d", file
            ], ct);
            var ok = LaunchedOk(r);
            attempts.Add(new(how, ok, r.Text.Trim()));
            if (ok) return (true, how, attempts);
        }

        // 3) Bileşen adı tutmazsa genel VIEW niyeti.
        var general = await _adb.RunAsync([
            "-s", serial, "shell", "am", "start", "-a", "android.intent.action.VIEW", "-t", "text/x-vcard", "-d", file
        ], ct);
        var generalOk = LaunchedOk(general);
        attempts.Add(new("Genel VIEW", generalOk, general.Text.Trim()));
        // The returned how is empty when all attempts failed; attempts always lists every try in
        // order.
        return (generalOk, generalOk ? "Genel VIEW" : "", attempts);
    }

    /// <summary>am start çıktısı gerçekten bir Activity'ye yönlendirdi mi (hata yok, yakalanmadı).</summary>
    private static bool LaunchedOk(AdbResult r)
    {
        var t = r.Text;
        if (t.Contains("Error:") || t.Contains("does not exist") || t.Contains("Error type") ||
            t.Contains("Permission Denial") || t.Contains("java.lang.")) return false;
        // Error markers win over everything; otherwise a "Starting" line or a successful exit
        // counts as launched.
        return t.Contains("Starting", StringComparison.OrdinalIgnoreCase) || r.Ok;
    }

    public sealed record ImportAttempt(string How, bool Launched, string Detail);

    /// <summary>Cihazın rehber uygulamasını açar.</summary>
    public Task<AdbResult> OpenContactsAppAsync(string serial, CancellationToken ct = default)
        => _adb.StartComponentAsync(serial, "com.android.contacts/.activities.PeopleActivity", ct);

    /// <summary>
    /// Cihazdaki bilinen klasörlerde dışa aktarılmış .vcf dosyalarını (yeniden eskiye) listeler;
    /// kendi rehber yedeğimiz hariç tutulur.
    /// </summary>
    public async Task<List<string>> FindExportedVcfAsync(string serial, CancellationToken ct = default)
    {
        var r = await _adb.RunAsync([
            "-s", serial, "shell",
            "ls -1t /sdcard/*.vcf /sdcard/Download/*.vcf /sdcard/Contacts/*.vcf /sdcard/MIUI/contacts/*.vcf /sdcard/backups/*.vcf 2>/dev/null"
        ], ct);
        // Keeps only /sdcard .vcf paths, which drops shell noise such as unmatched globs; the ls
        // order is kept, so newest comes first.
        return r.StdOut.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.StartsWith("/sdcard/", StringComparison.OrdinalIgnoreCase)
                        && l.EndsWith(".vcf", StringComparison.OrdinalIgnoreCase)
                        && !l.Contains("TATTOO_rehber.vcf", StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public async Task<(bool ok, int count, string? path)> PullVcfAsync(string serial, string deviceVcf, string destFolder, CancellationToken ct = default)
    {
        Directory.CreateDirectory(destFolder);
        var dest = Path.Combine(destFolder, "contacts.vcf");
        File.Delete(dest); // a copy from an earlier pull must not pass for this one
        var r = await _adb.PullAsync(serial, deviceVcf, dest, ct);
        // A failed pull is ignored if the target file still appeared; otherwise a copy named after
        // the device file is looked for.
        if (!r.Ok && !File.Exists(dest))
        {
            var alt = Path.Combine(destFolder, Path.GetFileName(deviceVcf));
            if (File.Exists(alt)) File.Copy(alt, dest, overwrite: true);
            else return (false, 0, null);
        }
        var txt = File.Exists(dest) ? File.ReadAllText(dest) : "";
        var count = Regex.Matches(txt, "BEGIN:VCARD").Count;
        // Success requires at least one vCard; the path is null when nothing was counted.
        return (count > 0, count, count > 0 ? dest : null);
    }

    /// <summary>content query sonucunu .vcf'ye dök (display_name/data1 sözlük satırlarından).</summary>
    public static string BuildVcard(string contentQuery)
    {
        var sb = new StringBuilder();
        // Each "Row:" chunk is one result row; text before the first row also becomes a chunk but
        // yields no number and is skipped.
        foreach (var line in contentQuery.Split("Row:", StringSplitOptions.RemoveEmptyEntries))
        {
            // The value runs lazily up to the next ", key=" or end of chunk, so names containing
            // commas stay intact unless followed by a key-like word.
            var name = Regex.Match(line, @"display_name=(.*?)(?:,\s+[A-Za-z0-9_]+=|$)").Groups[1].Value.Trim();
            var num = Regex.Match(line, @"\bdata1=(.*?)(?:,\s+[A-Za-z0-9_]+=|$)").Groups[1].Value.Trim();
            // Rows without a number, or with the literal null, produce no card.
            if (string.IsNullOrWhiteSpace(num) || num == "null") continue;
            sb.AppendLine("BEGIN:VCARD");
            sb.AppendLine("VERSION:3.0");
            // When the name is missing the number is used as the display name, e.g.
            // "FN:+905551112233".
            sb.AppendLine("FN:" + (string.IsNullOrWhiteSpace(name) || name == "null" ? num : name));
            sb.AppendLine("TEL;TYPE=CELL:" + num);
            sb.AppendLine("END:VCARD");
        }
        return sb.ToString();
    }
}
