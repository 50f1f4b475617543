/*
 * Tests ContactsService on top of AdbService, with phones written per test. "props" drives the
 * Xiaomi detection. "contacts" holds the name|number book. An empty "contacts-denied" file makes
 * the direct read of the book fail. "activities" lists the components that can be started. Paths
 * under "sdcard/" become files on the phone. The tests cover the direct backup and the helper-APK
 * backup, whose cleanup must happen even on cancellation, as well as the advice given without a
 * helper, importing by trying vCard screens in order, finding exported .vcf files, and pulling one
 * back.
 */
namespace PhoneProgrammer.Adb.Tests;

/// <summary>ContactsService jobs through AdbService and the adb stand-in, on phones each test writes.</summary>
public sealed class ContactsServiceTests : IDisposable
{
    private const string Samsung = "ro.product.model=SM-A525F\nro.product.brand=samsung\nro.product.manufacturer=samsung\n";
    /// <summary>
    /// Unlike the Samsung props, this set also carries the ro.miui.ui.version.name property.
    /// </summary>
    private const string Redmi = "ro.product.model=Redmi Note 12\nro.product.brand=Redmi\nro.product.manufacturer=Xiaomi\nro.miui.ui.version.name=V140\n";
    private const string ThreeContacts = "Ayşe Yılmaz|+90 532 418 27 65\nMehmet Demir|+90 505 713 90 12\nEczane Merkez|0212 245 61 30\n";
    private readonly StubPhones _phones = new();
    /// <summary>
    /// The trace is recorded but not checked in these tests.
    /// </summary>
    private readonly AdbService _adb = new(new RecordingTrace());
    private readonly ContactsService _contacts;
    private readonly string _out = Directory.CreateTempSubdirectory("contacts-out-").FullName;

    /// <summary>
    /// The service shares the AdbService that the assertions use to inspect the phone afterwards.
    /// </summary>
    public ContactsServiceTests() => _contacts = new ContactsService(_adb);

    public void Dispose()
    {
        _phones.Dispose();
        Directory.Delete(_out, recursive: true);
    }

    [Fact]
    public async Task InspectAsync_DetectsXiaomiAndDenial()
    {
        _phones.Add("redmi", ("props", Redmi), ("contacts-denied", ""));
        _phones.Add("samsung", ("props", Samsung));
        // This phone's brand and manufacturer are not Xiaomi, but it has the MIUI property, so
        // detection looks at more than the brand.
        _phones.Add("miui", ("props", "ro.product.brand=generic\nro.miui.ui.version.name=V14\n"));

        // Each tuple holds Xiaomi detection first and denial of the contacts read second, as the
        // three phones show.
        Assert.Equal((true, true), await _contacts.InspectAsync("redmi"));
        Assert.Equal((false, false), await _contacts.InspectAsync("samsung"));
        Assert.Equal((true, false), await _contacts.InspectAsync("miui"));
    }

    [Fact]
    public async Task PullAsync_ReadsBookDirectly()
    {
        _phones.Add("samsung", ("props", Samsung), ("contacts", ThreeContacts));
        var vcf = Path.Combine(_out, "book.vcf");

        // A null helper path is enough when the book can be read directly. The result carries both
        // the count and the vCard text that was written to the file.
        var r = await _contacts.PullAsync("samsung", null, vcf, null);

        Assert.Equal((ContactsOutcome.Ok, 3), (r.Outcome, r.Count));
        var text = File.ReadAllText(vcf);
        Assert.Equal(r.Vcf, text);
        Assert.Contains("FN:Ayşe Yılmaz", text);
        // A number that has no + prefix is still written as a CELL telephone entry.
        Assert.Contains("TEL;TYPE=CELL:0212 245 61 30", text);
    }

    [Fact]
    public async Task PullAsync_EmptyBook()
    {
        // A phone without a "contacts" file has an empty book, which is reported as Empty with
        // count 0 rather than as a failure.
        _phones.Add("samsung", ("props", Samsung));

        var r = await _contacts.PullAsync("samsung", null, Path.Combine(_out, "book.vcf"), null);

        Assert.Equal((ContactsOutcome.Empty, 0), (r.Outcome, r.Count));
    }

    [Fact]
    public async Task PullAsync_DeniedPhoneUsesHelperAndRemovesIt()
    {
        _phones.Add("redmi", ("props", Redmi), ("contacts", ThreeContacts), ("contacts-denied", ""));
        var vcf = Path.Combine(_out, "book.vcf");
        File.WriteAllText(vcf, "BEGIN:VCARD\nVERSION:3.0\nFN:Eski Kayıt\nEND:VCARD\n"); // an earlier backup at the same path
        var log = new List<string>();

        // The book is denied here, so the backup goes through the helper APK, and progress lines
        // go to log.Add.
        var r = await _contacts.PullAsync("redmi", Path.Combine(ToolScan.OwnToolsDir, "contactshelper.apk"), vcf, null, log.Add);

        Assert.Equal((ContactsOutcome.Ok, 3), (r.Outcome, r.Count));
        // The vCard already at the path does not prevent the backup; the file afterwards holds the
        // contacts read through the helper.
        Assert.Contains("FN:Mehmet Demir", File.ReadAllText(vcf));
        // After the backup the helper package is uninstalled, and its temporary file in
        // /sdcard/Download no longer exists.
        Assert.DoesNotContain(ContactsService.HelperPackage, (await _adb.ListPackagesAsync("redmi")).Select(p => p.PackageName));
        Assert.Equal(-1, await _adb.RemoteFileSizeAsync("redmi", "/sdcard/Download/tattoo_contacts.vcf"));
        // Exactly two progress lines, in this order: one before the helper is installed and one
        // after the cleanup.
        Assert.Equal(new[] { "Rehber yardımcısı geçici olarak kuruluyor…", "Yardımcı uygulama kaldırıldı, geçici dosya temizlendi." }, log);
    }

    [Fact]
    public async Task PullAsync_CancelledWhileWaitingStillRemovesHelper()
    {
        // An empty book: the helper writes an empty file, so the wait for its output runs until the token fires.
        _phones.Add("redmi", ("props", Redmi), ("contacts-denied", ""));
        // The 3-second token is the only thing that ends the wait for the helper's output.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));

        // Record.ExceptionAsync swallows whatever the cancelled PullAsync throws, because this
        // test checks only the cleanup that follows.
        await Record.ExceptionAsync(() => _contacts.PullAsync("redmi", Path.Combine(ToolScan.OwnToolsDir, "contactshelper.apk"),
            Path.Combine(_out, "book.vcf"), null, ct: cts.Token));

        Assert.DoesNotContain(ContactsService.HelperPackage, (await _adb.ListPackagesAsync("redmi")).Select(p => p.PackageName));
        Assert.Equal(-1, await _adb.RemoteFileSizeAsync("redmi", "/sdcard/Download/tattoo_contacts.vcf"));
    }

    [Fact]
    public async Task PullAsync_DeniedWithoutHelperGivesAdvice()
    {
        _phones.Add("redmi", ("props", Redmi), ("contacts", ThreeContacts), ("contacts-denied", ""));
        _phones.Add("samsung", ("props", Samsung), ("contacts", ThreeContacts), ("contacts-denied", ""));

        // On a Xiaomi phone with no helper path, the outcome is HelperMissing, with a message that
        // mentions MIUI.
        var xiaomi = await _contacts.PullAsync("redmi", null, Path.Combine(_out, "a.vcf"), null);
        // On a non-Xiaomi phone, a helper path that does not exist ends in PermissionDenied
        // instead, with Detail advising MTP.
        var other = await _contacts.PullAsync("samsung", Path.Combine(_out, "missing.apk"), Path.Combine(_out, "b.vcf"), null);

        Assert.Equal((ContactsOutcome.HelperMissing, 0), (xiaomi.Outcome, xiaomi.Count));
        Assert.Contains("MIUI", xiaomi.Message);
        Assert.Equal((ContactsOutcome.PermissionDenied, 0), (other.Outcome, other.Count));
        Assert.Contains("MTP", other.Detail);
    }

    [Fact]
    public async Task ImportVcardAsync_LaunchesResolvedImporterFirst()
    {
        // Each "activities" line is a component that can be started, optionally followed by a MIME
        // type it resolves for.
        _phones.Add("redmi", ("props", Redmi), ("activities", "com.android.contacts/.vcard.ImportVCardActivity text/x-vcard\n"));

        var (ok, how, attempts) = await _contacts.ImportVcardAsync("redmi", "/sdcard/Download/book.vcf");

        Assert.True(ok);
        Assert.Equal("Varsayılan içe aktarıcı (com.android.contacts/.vcard.ImportVCardActivity)", how);
        Assert.Contains("dat=file:///sdcard/Download/book.vcf", Assert.Single(attempts).Detail);
    }

    [Fact]
    public async Task ImportVcardAsync_TriesKnownScreensInOrder()
    {
        _phones.Add("pixel", ("props", "ro.product.brand=google\n"), ("activities", "com.google.android.contacts/com.android.contacts.vcard.ImportVCardActivity\n"));

        var (ok, how, attempts) = await _contacts.ImportVcardAsync("pixel", "/sdcard/book.vcf");

        Assert.True(ok);
        Assert.Equal("Google Rehber içe aktarma", how);
        // The first known screen fails and the second one launches; attempts stop after the first
        // success.
        Assert.Equal(new[] { ("AOSP / MIUI içe aktarma ekranı", false), ("Google Rehber içe aktarma", true) },
            attempts.Select(a => (a.How, a.Launched)));
    }

    [Fact]
    public async Task ImportVcardAsync_NoImporterListsEveryAttempt()
    {
        _phones.Add("samsung", ("props", Samsung));

        var (ok, how, attempts) = await _contacts.ImportVcardAsync("samsung", "/sdcard/book.vcf");

        Assert.False(ok);
        Assert.Equal("", how);
        // With nothing to start, all four known screens are tried in this order, none is launched,
        // and the description is the empty string.
        Assert.Equal(new[] { "AOSP / MIUI içe aktarma ekranı", "Google Rehber içe aktarma", "MIUI rehber (kısa)", "Genel VIEW" },
            attempts.Select(a => a.How));
        Assert.DoesNotContain(attempts, a => a.Launched);
    }

    [Fact]
    public async Task OpenContactsAppAsync_StartsPeopleActivity()
    {
        _phones.Add("samsung", ("props", Samsung), ("activities", "com.android.contacts/.activities.PeopleActivity\n"));

        var r = await _contacts.OpenContactsAppAsync("samsung");

        Assert.True(r.Ok);
        // The result's stdout names the started component after "cmp=".
        Assert.Contains("cmp=com.android.contacts/.activities.PeopleActivity", r.StdOut);
    }

    [Fact]
    public async Task FindExportedVcfAsync_ListsNewestFirstWithoutOwnBackup()
    {
        // Of these four files, only old.vcf and new.vcf are expected back: TATTOO_rehber.vcf is
        // left out as the program's own backup, and notes.txt is not a .vcf.
        var dir = _phones.Add("samsung", ("props", Samsung), ("sdcard/Download/old.vcf", "x"), ("sdcard/Contacts/new.vcf", "x"),
            ("sdcard/TATTOO_rehber.vcf", "x"), ("sdcard/Download/notes.txt", "x"));
        // Dating old.vcf three days back makes new.vcf the newest, so the expected order tests the
        // sort by modification time.
        File.SetLastWriteTime(Path.Combine(dir, "sdcard/Download/old.vcf"), DateTime.Now.AddDays(-3));

        var found = await _contacts.FindExportedVcfAsync("samsung");

        Assert.Equal(new[] { "/sdcard/Contacts/new.vcf", "/sdcard/Download/old.vcf" }, found);
    }

    [Fact]
    public async Task PullVcfAsync_CountsCards()
    {
        _phones.Add("samsung", ("props", Samsung),
            ("sdcard/Download/export.vcf", "BEGIN:VCARD\nVERSION:3.0\nFN:A\nEND:VCARD\nBEGIN:VCARD\nVERSION:3.0\nFN:B\nEND:VCARD\n"));
        var dest = Path.Combine(_out, "pulled");

        // The pull lands in dest as contacts.vcf, and the count is the number of cards in it, here
        // 2. A missing remote file gives (false, 0, null).
        Assert.Equal((true, 2, Path.Combine(dest, "contacts.vcf")), await _contacts.PullVcfAsync("samsung", "/sdcard/Download/export.vcf", dest));
        Assert.Equal((false, 0, (string?)null), await _contacts.PullVcfAsync("samsung", "/sdcard/Download/none.vcf", dest));
    }
}
