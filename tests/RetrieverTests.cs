/*
 * Drives Retriever's two ways of reading a Belgian eID: over PC/SC, against the EidCard process
 * serving files from a temporary folder through vpcd, and over PKCS#11, against a token that
 * stubs/beidpkcs11.sh loads from a folder. xUnit makes a new instance for each test, so each test
 * gets its own folder, and Dispose stops the card, runs the script with no folder and deletes the
 * folder. The PC/SC tests load no token folder, and the PKCS#11 tests start no card.
 */
using System.Diagnostics;
using System.Text;
using PCSC;
using PCSC.Iso7816;
using PeltaZa.Bridgr.Core;

namespace PeltaZa.Bridgr.Tests;

// The card (stubs/EidCard in vpcd's first reader) and the token (stubs/beidpkcs11.sh) are shared by
// the whole machine, so these tests never run at once.
[Collection("Card and token")]
public sealed class RetrieverTests : IDisposable
{
    private const string Reader = "Virtual PCD 00 00";
    private readonly string _folder = Directory.CreateTempSubdirectory("bridgr-eid-").FullName;
    private Process? _card;

    /// <summary>
    /// 300 bytes is more than one READ BINARY can return (256), so the whole photo comes back only
    /// if the reader reads again from offset 256 for the last 44 bytes.
    /// </summary>
    private static readonly byte[] Photo = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>
    /// Each record is a one-byte tag, a one-byte length and the value. The assertions tie tag 1 to
    /// CardNumber, 2 to ChipNumber as hex (AB CD 01 gives ABCD01), 5 to IssuingMunicipality, 7 to
    /// Surname, 8 to FirstNames, 12 to BirthDate and 17 to PhotoHashHex.
    /// </summary>
    private static readonly byte[] IdentityFile = Tlv(
        (1, Encoding.UTF8.GetBytes("592123456789")),
        (2, new byte[] { 0xAB, 0xCD, 0x01 }),
        (3, Encoding.UTF8.GetBytes("01.02.2020")),
        (4, Encoding.UTF8.GetBytes("01.02.2030")),
        (5, Encoding.UTF8.GetBytes("Antwerpen")),
        (6, Encoding.UTF8.GetBytes("85010112345")),
        (7, Encoding.UTF8.GetBytes("Peeters")),
        (8, Encoding.UTF8.GetBytes("Jan Karel")),
        (9, Encoding.UTF8.GetBytes("M")),
        (10, Encoding.UTF8.GetBytes("Belg")),
        (11, Encoding.UTF8.GetBytes("Gent")),
        (12, Encoding.UTF8.GetBytes("01 JAN 1985")),
        (13, Encoding.UTF8.GetBytes("M")),
        (17, new byte[] { 0x12, 0x34 }));

    /// <summary>
    /// Tags 1, 2 and 3 map to AddressStreetAndNumber, AddressZip and AddressMunicipality.
    /// </summary>
    private static readonly byte[] AddressFile = Tlv(
        (1, Encoding.UTF8.GetBytes("Kerkstraat 12")), (2, Encoding.UTF8.GetBytes("1000")),
        (3, Encoding.UTF8.GetBytes("Brussel")));

    [Fact]
    public void Pcsc_reads_the_card_through_the_windows_and_mac_calls()
    {
        LoadToken(null);
        File.WriteAllBytes(Path.Combine(_folder, "4031"), IdentityFile);
        File.WriteAllBytes(Path.Combine(_folder, "4033"), AddressFile);
        File.WriteAllBytes(Path.Combine(_folder, "4035"), Photo);
        // This is the GET CARD DATA answer, bytes 0 to 27. Bytes 0-15 as hex give the serial
        // number, byte 16 gives the comp code, bytes 22-23 read big-endian give 0x0123, and byte
        // 27 gives the lifecycle.
        var cardData = Enumerable.Range(0, 28).Select(i => (byte)i).ToArray();
        cardData[22] = 0x01;
        cardData[23] = 0x23;
        File.WriteAllBytes(Path.Combine(_folder, "carddata"), cardData);
        StartCard();

        // Both calls read the same card, and each must return every value below.
        foreach (var data in new[] { Retriever.ReadIdentityEFOnWin(), Retriever.ReadIdentityEFOnMac() })
        {
            AssertIdentityAndAddress(data);
            Assert.Equal("Antwerpen", data.IssuingMunicipality);
            Assert.Equal("1234", data.PhotoHashHex);
            Assert.Equal(Photo, data.PhotoJpeg);
            Assert.Equal("000102030405060708090A0B0C0D0E0F", data.CardSerialNumber);
            Assert.Equal((byte)16, data.CardCompCode);
            Assert.Equal((ushort)0x0123, data.GlobalOsVersion);
            Assert.Equal((byte)27, data.ApplicationLifecycle);
        }
    }

    [Fact]
    public void Pcsc_with_no_card_in_the_reader_throws()
    {
        LoadToken(null);

        // No card process is started, so the reader is empty; any exception type passes.
        Assert.ThrowsAny<Exception>(() => Retriever.ReadIdentityEFOnWin());
    }

    [Fact]
    public void Pkcs11_token_objects_fill_the_fields()
    {
        // Each key becomes a file of that name in the token folder. The leading space, the
        // trailing NULs and the newline must be trimmed away, since the expected names have none.
        var objects = new Dictionary<string, byte[]>
        {
            ["surname"] = Encoding.UTF8.GetBytes(" Peeters\0\0"),
            ["firstnames"] = Encoding.UTF8.GetBytes("Jan Karel\n"),
            ["card_number"] = Encoding.UTF8.GetBytes("592123456789"),
            ["chip_number"] = new byte[] { 0xAB, 0xCD, 0x01 },
            ["photo_hash"] = new byte[] { 0x12, 0x34 },
            ["carddata_os_version"] = new byte[] { 0x07 },
            ["carddata_glob_os_version"] = new byte[] { 0x01, 0x23 },
            ["PHOTO_FILE"] = Photo,
        };
        foreach (var (label, value) in objects)
            File.WriteAllBytes(Path.Combine(_folder, label), value);
        LoadToken(_folder);

        var data = Retriever.ReadIdentityEFOnWin();

        Assert.NotNull(data);
        Assert.Equal("Peeters", data.Surname);
        Assert.Equal("Jan Karel", data.FirstNames);
        Assert.Equal("592123456789", data.CardNumber);
        Assert.Equal("ABCD01", data.ChipNumber);
        Assert.Equal("1234", data.PhotoHashHex);
        Assert.Equal((byte)7, data.CardOsVersion);
        Assert.Equal((ushort)0x0123, data.GlobalOsVersion);
        Assert.Equal(Photo, data.PhotoJpeg);
    }

    /// <summary>
    /// Only the raw TLV files are present, so the fields must be parsed from them, as on the card.
    /// </summary>
    [Fact]
    public void Pkcs11_token_with_only_raw_files_fills_identity_and_address_from_them()
    {
        File.WriteAllBytes(Path.Combine(_folder, "DATA_FILE"), IdentityFile);
        File.WriteAllBytes(Path.Combine(_folder, "ADDRESS_FILE"), AddressFile);
        LoadToken(_folder);

        AssertIdentityAndAddress(Retriever.ReadIdentityEFOnMac());
    }

    // The fields of IdentityFile and of the address Kerkstraat 12, 1000 Brussel.
    private static void AssertIdentityAndAddress([System.Diagnostics.CodeAnalysis.NotNull] Retriever.BelgianEidData? data)
    {
        Assert.NotNull(data);
        Assert.Equal("592123456789", data.CardNumber);
        Assert.Equal("ABCD01", data.ChipNumber);
        Assert.Equal("Peeters", data.Surname);
        Assert.Equal("Jan Karel", data.FirstNames);
        Assert.Equal("01 JAN 1985", data.BirthDate);
        Assert.Equal("Kerkstraat 12", data.AddressStreetAndNumber);
        Assert.Equal("1000", data.AddressZip);
        Assert.Equal("Brussel", data.AddressMunicipality);
    }

    /// <summary>
    /// Killing the whole tree reaches the process that the dotnet host runs. Waiting makes sure it
    /// is gone before the next test starts its own card.
    /// </summary>
    public void Dispose()
    {
        if (_card != null)
        {
            _card.Kill(entireProcessTree: true);
            _card.WaitForExit();
        }
        LoadToken(null);
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// For example, (9, "M") gives 09 01 4D. The length is one byte, so every value here stays
    /// under 256 bytes.
    /// </summary>
    private static byte[] Tlv(params (byte Tag, byte[] Value)[] records) =>
        records.SelectMany(r => new[] { r.Tag, (byte)r.Value.Length }.Concat(r.Value)).ToArray();

    private static void LoadToken(string? folder)
    {
        var script = Path.Combine(RepositoryRoot, "stubs", "beidpkcs11.sh");
        using var process = Process.Start("bash", folder == null ? new[] { script } : new[] { script, folder });
        process.WaitForExit();
        // A failing script stops the test here rather than later, inside Retriever.
        Assert.Equal(0, process.ExitCode);
    }

    // Starts the card on _folder and waits until pcscd sees it in the first reader.
    private void StartCard()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "EidCard.dll"));
        start.ArgumentList.Add(_folder);
        _card = Process.Start(start)!;
        // Connecting throws PCSCException until pcscd sees the card in the reader. After 20
        // seconds the filter turns false, and the last exception ends the test.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (true)
        {
            try
            {
                using var context = ContextFactory.Instance.Establish(SCardScope.System);
                using var reader = new IsoReader(context, Reader, SCardShareMode.Shared, SCardProtocol.Any, false);
                return;
            }
            catch (PCSCException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }
        }
    }

    internal static string RepositoryRoot
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the build output to the folder that holds the solution file. If no
            // folder has it, Parent becomes null at the root and the loop throws.
            while (!File.Exists(Path.Combine(directory.FullName, "PeltaZa.Bridgr.slnx")))
                directory = directory.Parent!;
            return directory.FullName;
        }
    }
}
