/*
 * Reads identity, address, photo and card metadata from a smart card into a BelgianEidData object.
 * Each public entry point first tries a PKCS#11 module, collecting data objects by label, and uses
 * raw PC/SC APDUs only when that attempt returns null. The two entry points differ only in the ISO
 * case used for SELECT commands on the PC/SC path. Both paths share one tag-length-value parser
 * for the identity file, and the PKCS#11 path also parses raw file objects when labelled fields
 * are missing. Any PKCS#11 error yields null, while on the PC/SC path only the address, photo and
 * card-data reads swallow their errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PCSC;
using PCSC.Iso7816;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Pkcs11Interop.HighLevelAPI.Factories;

namespace PeltaZa.Bridgr.Core;

public static class Retriever
{
    /// <summary>
    /// The PKCS#11 result wins whenever it is non-null; otherwise PC/SC runs with Case 4 SELECTs,
    /// and exceptions thrown there are not caught here.
    /// </summary>
    public static BelgianEidData? ReadIdentityEFOnMac()
    {
        return TryReadViaPkcs11() ?? ReadIdentityViaPcscMac();
    }

    /// <summary>
    /// Same order as the Mac entry, but the PC/SC SELECTs are sent as Case 3, carrying no Le byte.
    /// </summary>
    public static BelgianEidData? ReadIdentityEFOnWin()
    {
        return TryReadViaPkcs11() ?? ReadIdentityViaPcscWin();
    }

    /// <summary>
    /// Lit les objets de données exposés par beidpkcs11 via C_GetAttributeValue.
    /// </summary>
    private static BelgianEidData? TryReadViaPkcs11()
    {
        // Any exception from loading the library, opening the session or reading attributes
        // becomes null, so the caller moves on to PC/SC. A missing library or absent token gives
        // null without throwing.
        try
        {
            var libPath = GetPkcs11LibPath();
            if (libPath == null) return null;

            var factories = new Pkcs11InteropFactories();
            // Declared before the session, so the session is disposed first and the library last
            // when the method exits.
            using var pkcs11Library = factories.Pkcs11LibraryFactory
                .LoadPkcs11Library(factories, libPath, AppType.MultiThreaded);

            var slots = pkcs11Library.GetSlotList(SlotsType.WithTokenPresent);
            if (slots.Count == 0) return null;

            // Only the first slot holding a token is read; any other reader with a card is
            // ignored.
            ISlot slot = slots[0];
            using ISession session = slot.OpenSession(SessionType.ReadOnly);

            // 1) Lister tous les objets de données (CKO_DATA)
            var itemsAttr = new List<IObjectAttribute>
            {
                factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, CKO.CKO_DATA)
            };
            // The filter is on class alone, so every data object on the token is returned and
            // later picked out by label.
            var handles = session.FindAllObjects(itemsAttr);

            // Labels are compared case-insensitively, so lookups such as "PHOTO_FILE" match any
            // casing. An object with a repeated label overwrites the earlier one.
            var objects = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var h in handles)
            {
                // Values come back in the order requested, so index 0 is the label and index 1 the
                // value. A missing label becomes the empty-string key, and a missing value becomes
                // an empty array.
                var attrs = session.GetAttributeValue(h, new List<CKA> { CKA.CKA_LABEL, CKA.CKA_VALUE });
                string label = attrs[0].GetValueAsString() ?? string.Empty;
                byte[] value = attrs[1].GetValueAsByteArray() ?? Array.Empty<byte>();
                objects[label] = value;
            }

            // 2) Construire le DTO depuis les objets lus
            var dto = new BelgianEidData
            {
                CardNumber             = GetUtf8(objects, "card_number"),
                ChipNumber             = GetHex(objects, "chip_number"),
                ValidityBeginDate      = GetUtf8(objects, "validity_begin_date"),
                ValidityEndDate        = GetUtf8(objects, "validity_end_date"),
                IssuingMunicipality    = GetUtf8(objects, "issuing_municipality"),
                NationalNumber         = GetUtf8(objects, "national_number"),
                Surname                = GetUtf8(objects, "surname"),
                FirstNames             = GetUtf8(objects, "firstnames"),
                ThirdGivenNameInitial  = GetUtf8(objects, "first_letter_of_third_given_name"),
                Nationality            = GetUtf8(objects, "nationality"),
                BirthPlace             = GetUtf8(objects, "location_of_birth"),
                BirthDate              = GetUtf8(objects, "date_of_birth"),
                Gender                 = GetUtf8(objects, "gender"),
                Nobility               = GetUtf8(objects, "nobility"),
                DocumentType           = GetUtf8(objects, "document_type"),
                SpecialStatus          = GetUtf8(objects, "special_status"),
                PhotoHashHex           = GetHex(objects, "photo_hash"),
                BasicKeyHashHex        = GetHex(objects, "basic_key_hash"),

                AddressStreetAndNumber = GetUtf8(objects, "address_street_and_number"),
                AddressZip             = GetUtf8(objects, "address_zip"),
                AddressMunicipality    = GetUtf8(objects, "address_municipality"),

                // Photo : fichier binaire
                PhotoJpeg              = objects.TryGetValue("PHOTO_FILE", out var photoRaw) || objects.TryGetValue("Photo", out photoRaw) ? photoRaw : null,

                // Card metadata (optionnels)
                AtrHex                 = GetHex(objects, "ATR"),
                CardSerialNumber       = GuessBestString(objects, "carddata_serialnumber"),
                CardCompCode           = GetByte(objects, "carddata_comp_code"),
                CardOsNumber           = GetByte(objects, "carddata_os_number"),
                CardOsVersion          = GetByte(objects, "carddata_os_version"),
                SoftMaskNumber         = GetByte(objects, "carddata_soft_mask_number"),
                SoftMaskVersion        = GetByte(objects, "carddata_soft_mask_version"),
                ApplicationVersion     = GetByte(objects, "carddata_appl_version"),
                GlobalOsVersion        = GetUShortBE(objects, "carddata_glob_os_version"),
                ApplicationInternalVersion = GetByte(objects, "carddata_appl_int_version"),
                Pkcs1Support           = GetByte(objects, "carddata_pkcs1_support"),
                KeyExchangeVersion     = GetByte(objects, "carddata_key_exchange_version"),
                ApplicationLifecycle   = GetByte(objects, "carddata_appl_lifecycle"),
                PinCounter             = GetByte(objects, "carddata_pin_counter"),
            };

            // 3) Fallback : si pas de CARD_NUMBER -> parser le fichier brut DATA_FILE
            if (string.IsNullOrEmpty(dto.CardNumber) && objects.TryGetValue("DATA_FILE", out var dataFile))
            {
                // Runs only when card_number was absent or empty. The merge keeps every non-empty
                // value already read from the labelled objects.
                FillFromIdentityEf(dto, dataFile);
            }

            // 4) Fallback : si pas d'adresse -> parser le fichier brut ADDRESS_FILE
            if (string.IsNullOrEmpty(dto.AddressStreetAndNumber) && objects.TryGetValue("ADDRESS_FILE", out var addressFile))
            {
                // fallback simplifié
                FillFromAddressEf(dto, addressFile);
            }

            return dto;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null only when the label is absent; an empty object gives "". NUL, space, CR and LF
    /// are trimmed from both ends, e.g. bytes 41 42 00 00 give "AB".
    /// </summary>
    private static string? GetUtf8(Dictionary<string, byte[]> dict, string key)
    {
        if (!dict.TryGetValue(key, out var raw)) return null;
        return Encoding.UTF8.GetString(raw).Trim('\0', ' ', '\r', '\n');
    }

    /// <summary>
    /// Produces uppercase hex with no separators, e.g. {0xAB, 0x01} gives "AB01"; an empty array
    /// gives "".
    /// </summary>
    private static string? GetHex(Dictionary<string, byte[]> dict, string key)
    {
        if (!dict.TryGetValue(key, out var raw)) return null;
        return BitConverter.ToString(raw).Replace("-", "");
    }

    /// <summary>
    /// Pour carddata_serialnumber, certains middlewares renvoient un ASCII imprimable.
    /// On essaie UTF-8; si ça contient des non-imprimables, fallback hex.
    /// </summary>
    private static string? GuessBestString(Dictionary<string, byte[]> dict, string key)
    {
        // Only NUL and space are trimmed here. Any remaining character below 32 switches the
        // result to hex of the whole raw array, so {0x01, 0x02} gives "0102" while {0x41, 0x42}
        // gives "AB".
        if (!dict.TryGetValue(key, out var raw)) return null;

        string s = Encoding.UTF8.GetString(raw).Trim('\0', ' ');
        if (s.Any(c => c < 32)) // non-imprimable
            return BitConverter.ToString(raw).Replace("-", "");
        return s;
    }

    /// <summary>
    /// Only the first byte is used and any further bytes are ignored; an empty value gives null.
    /// </summary>
    private static byte? GetByte(Dictionary<string, byte[]> dict, string key)
    {
        if (!dict.TryGetValue(key, out var raw) || raw.Length < 1) return null;
        return raw[0];
    }

    /// <summary>
    /// Big-endian: the first byte is the high byte, so {0x01, 0x02} gives 0x0102 = 258. At least
    /// two bytes are needed, and extra bytes are ignored.
    /// </summary>
    private static ushort? GetUShortBE(Dictionary<string, byte[]> dict, string key)
    {
        if (!dict.TryGetValue(key, out var raw) || raw.Length < 2) return null;
        return (ushort)((raw[0] << 8) | raw[1]);
    }

    /// <summary>
    /// FALLBACK: parse le fichier binaire IdentityFile (tags [tag][len][value])
    /// et complète les champs encore vides.
    /// </summary>
    private static void FillFromIdentityEf(BelgianEidData dto, byte[] ef)
    {
        // The parser returns null only when it threw, and in that case the object is left
        // unchanged.
        var parsed = ParseIdentityEfMinimal(ef);
        if (parsed == null) return;

        // Keeps every value already read from named objects; an empty one counts as missing and
        // takes the parsed value.
        static string? OrParsed(string? value, string? parsed) => string.IsNullOrEmpty(value) ? parsed ?? value : value;
        // Only the identity fields are merged. BasicKeyHashHex, the address fields and the
        // metadata are never set by the identity parser and stay as they were.
        dto.CardNumber = OrParsed(dto.CardNumber, parsed.CardNumber);
        dto.ChipNumber = OrParsed(dto.ChipNumber, parsed.ChipNumber);
        dto.ValidityBeginDate = OrParsed(dto.ValidityBeginDate, parsed.ValidityBeginDate);
        dto.ValidityEndDate = OrParsed(dto.ValidityEndDate, parsed.ValidityEndDate);
        dto.IssuingMunicipality = OrParsed(dto.IssuingMunicipality, parsed.IssuingMunicipality);
        dto.NationalNumber = OrParsed(dto.NationalNumber, parsed.NationalNumber);
        dto.Surname = OrParsed(dto.Surname, parsed.Surname);
        dto.FirstNames = OrParsed(dto.FirstNames, parsed.FirstNames);
        dto.ThirdGivenNameInitial = OrParsed(dto.ThirdGivenNameInitial, parsed.ThirdGivenNameInitial);
        dto.Nationality = OrParsed(dto.Nationality, parsed.Nationality);
        dto.BirthPlace = OrParsed(dto.BirthPlace, parsed.BirthPlace);
        dto.BirthDate = OrParsed(dto.BirthDate, parsed.BirthDate);
        dto.Gender = OrParsed(dto.Gender, parsed.Gender);
        dto.Nobility = OrParsed(dto.Nobility, parsed.Nobility);
        dto.DocumentType = OrParsed(dto.DocumentType, parsed.DocumentType);
        dto.SpecialStatus = OrParsed(dto.SpecialStatus, parsed.SpecialStatus);
        dto.PhotoHashHex = OrParsed(dto.PhotoHashHex, parsed.PhotoHashHex);
    }

    /// <summary>
    /// ADDRESS file raw:
    /// comme sur la carte, des enregistrements [tag][len][value] (1=street&number, 2=zip,
    /// 3=municipality) ; on remplit les champs d'adresse encore vides.
    /// </summary>
    private static void FillFromAddressEf(BelgianEidData dto, byte[] ef)
    {
        // Slots 0 to 2 hold tags 1 to 3. Null means the tag was not seen, which is different from
        // a record with an empty value.
        var fields = new string?[3];
        // The loop continues only while both header bytes and the whole value fit. For example, 02
        // 04 31 30 30 30 sets the zip to "1000" and advances p by 6. A truncated record ends the
        // loop, tags outside 1 to 3 are skipped, and a repeated tag overwrites the earlier one.
        for (int p = 0; p + 2 <= ef.Length && p + 2 + ef[p + 1] <= ef.Length; p += 2 + ef[p + 1])
            if (ef[p] >= 1 && ef[p] <= 3)
                fields[ef[p] - 1] = Encoding.UTF8.GetString(ef, p + 2, ef[p + 1]).Trim();

        // Only fields that are still null or empty get filled, so values from labelled objects
        // take precedence.
        if (fields[0] != null && string.IsNullOrEmpty(dto.AddressStreetAndNumber))
            dto.AddressStreetAndNumber = fields[0];
        if (fields[1] != null && string.IsNullOrEmpty(dto.AddressZip))
            dto.AddressZip = fields[1];
        if (fields[2] != null && string.IsNullOrEmpty(dto.AddressMunicipality))
            dto.AddressMunicipality = fields[2];
    }

    // -------------------------------
    // Parsing IDENTITY_FILE (minimal) pour fallback
    // -------------------------------

    private static BelgianEidData? ParseIdentityEfMinimal(byte[] data)
    {
        var dto = new BelgianEidData();

        int pos = 0;
        try
        {
            // Each record is one tag byte, one length byte (0 to 255), then that many value bytes.
            // The loop needs at least the two header bytes to start a record.
            while (pos + 2 <= data.Length)
            {
                byte tag = data[pos++];
                int len  = data[pos++];

                // A value that runs past the end stops parsing but keeps the fields already
                // filled; it does not return null.
                if (pos + len > data.Length) break;
                byte[] val = new byte[len];
                Buffer.BlockCopy(data, pos, val, 0, len);
                pos += len;

                // A local function, so the bytes are only decoded as UTF-8 for tags that use text.
                string asUtf8() => Encoding.UTF8.GetString(val).Trim();

                // Unknown tags fall through and are skipped, because pos has already moved past
                // them; a repeated tag overwrites the earlier value. For example, 01 03 41 42 43
                // sets CardNumber to "ABC" and leaves pos at 5.
                switch (tag)
                {
                    case 1:  // Card number
                        dto.CardNumber = asUtf8(); break;
                    case 2:  // Chip number
                        dto.ChipNumber = BitConverter.ToString(val).Replace("-", ""); break;
                    case 3:  // Validity begin
                        dto.ValidityBeginDate = asUtf8(); break;
                    case 4:  // Validity end
                        dto.ValidityEndDate = asUtf8(); break;
                    case 5:  // Issuing municipality
                        dto.IssuingMunicipality = asUtf8(); break;
                    case 6:  // Rijksregisterno
                        dto.NationalNumber = asUtf8(); break;
                    case 7:  // Surname
                        dto.Surname = asUtf8(); break;
                    case 8:  // Firstnames
                        dto.FirstNames = asUtf8(); break;
                    case 9:  // 3rd given name initial
                        dto.ThirdGivenNameInitial = asUtf8(); break;
                    case 10: // Nationality
                        dto.Nationality = asUtf8(); break;
                    case 11: // Birthplace
                        dto.BirthPlace = asUtf8(); break;
                    case 12: // Birthdate
                        dto.BirthDate = asUtf8(); break;
                    case 13: // Gender
                        dto.Gender = asUtf8(); break;
                    case 14: // Nobility
                        dto.Nobility = asUtf8(); break;
                    case 15: // Document type
                        dto.DocumentType = asUtf8(); break;
                    case 16: // Special status
                        dto.SpecialStatus = asUtf8(); break;
                    case 17: // Photo hash
                        dto.PhotoHashHex = BitConverter.ToString(val).Replace("-", ""); break;
                }
            }
            // Empty input still returns an object, with every field null; only an exception gives
            // null.
            return dto;
        }
        catch
        {
            return null;
        }
    }

    // ====================== PROPRIÉTÉS ======================

    public class BelgianEidData
    {
        // Identité DATA_FILE
        public string? CardNumber { get; set; }
        public string? ChipNumber { get; set; }
        public string? ValidityBeginDate { get; set; }
        public string? ValidityEndDate { get; set; }
        public string? IssuingMunicipality { get; set; }
        public string? NationalNumber { get; set; }
        public string? Surname { get; set; }
        public string? FirstNames { get; set; }
        public string? ThirdGivenNameInitial { get; set; }
        public string? Nationality { get; set; }
        public string? BirthPlace { get; set; }
        public string? BirthDate { get; set; }
        public string? Gender { get; set; }
        public string? Nobility { get; set; }
        public string? DocumentType { get; set; }
        public string? SpecialStatus { get; set; }
        public string? PhotoHashHex { get; set; }
        public string? BasicKeyHashHex { get; set; }

        // Adresse
        public string? AddressStreetAndNumber { get; set; }
        public string? AddressZip { get; set; }
        public string? AddressMunicipality { get; set; }

        // Image
        public byte[]? PhotoJpeg { get; set; }
        /// <summary>
        /// Recomputed from PhotoJpeg on every read, and null when there is no photo.
        /// </summary>
        public string? PhotoJpegBase64 => PhotoJpeg != null ? Convert.ToBase64String(PhotoJpeg) : null;

        // Card metadata (optionnels)
        public string? AtrHex { get; set; }
        public string? CardSerialNumber { get; set; }
        public byte? CardCompCode { get; set; }
        public byte? CardOsNumber { get; set; }
        public byte? CardOsVersion { get; set; }
        public byte? SoftMaskNumber { get; set; }
        public byte? SoftMaskVersion { get; set; }
        public byte? ApplicationVersion { get; set; }
        public ushort? GlobalOsVersion { get; set; }
        public byte? ApplicationInternalVersion { get; set; }
        public byte? Pkcs1Support { get; set; }
        public byte? KeyExchangeVersion { get; set; }
        public byte? ApplicationLifecycle { get; set; }
        public byte? PinCounter { get; set; }
    }


    /// <summary>
    /// Any status other than 90 00 throws, e.g. 6A 82 gives "APDU Error. SW= 6A82". The PC/SC reads
    /// rely on this exception to abort.
    /// </summary>
    private static void CheckSW(Response resp)
    {
        if (resp.SW1 != 0x90 || resp.SW2 != 0x00)
            throw new Exception($"APDU Error. SW= {resp.SW1:X2}{resp.SW2:X2}");
    }

    // -------------------------------
    // Fallback PC/SC
    // -------------------------------

    private static BelgianEidData? ReadIdentityViaPcscMac()
    {
        return ReadIdentityViaPcsc(IsoCase.Case4Short); // Mac
    }

    private static BelgianEidData? ReadIdentityViaPcscWin()
    {
        return ReadIdentityViaPcsc(IsoCase.Case3Short); // Windows
    }

    private static BelgianEidData? ReadIdentityViaPcsc(IsoCase selectCase)
    {
        // System-scope context, disposed after the reader because it is declared first.
        using var context = ContextFactory.Instance.Establish(SCardScope.System);
        var readers = context.GetReaders();
        if (readers.Length == 0) return null;

        // Only the first reader listed is used.
        var readerName = readers[0];
        using var isoReader = new IsoReader(context, readerName, SCardShareMode.Shared, SCardProtocol.Any, false);

        // Select beID app
        var selectBeIDApp = new CommandApdu(selectCase, isoReader.ActiveProtocol)
        {
            CLA = 0x00,
            INS = 0xA4,
            P1 = 0x04,
            P2 = 0x0C,
            Data = new byte[] { 0xA0, 0x00, 0x00, 0x01, 0x77, 0x50, 0x4B, 0x43, 0x53, 0x2D, 0x31, 0x35 }
        };

        // In a short APDU, Le = 0 means up to 256 response bytes are accepted; only the Case 4
        // variant carries this byte.
        if (selectCase == IsoCase.Case4Short) selectBeIDApp.Le = 0;

        // A failed application select throws out of this method, since nothing here catches it.
        CheckSW(isoReader.Transmit(selectBeIDApp));

        // --- Identity file ---
        var identityEF = SelectAndReadFile(isoReader, selectCase, new byte[] { 0xDF, 0x01, 0x40, 0x31 });
        // An empty or unreadable identity file gives null. A failed select of that file throws
        // instead.
        if (identityEF == null || identityEF.Length == 0) return null;

        // Null here means the parser threw; a truncated file still gives a partly filled object.
        var dto = ParseIdentityEfMinimal(identityEF);
        if (dto == null) return null;

        // --- Address file (optional but helpful) ---
        try
        {
            // The address, photo and card-data reads each have their own try, so a failure leaves
            // only those fields null and keeps the identity data.
            var addressEF = SelectAndReadFile(isoReader, selectCase, new byte[] { 0xDF, 0x01, 0x40, 0x33 });
            if (addressEF != null && addressEF.Length > 0)
            {
                // Parsed inline, with direct assignment, because the object comes straight from
                // the identity parser and has no address yet.
                int p = 0;
                while (p + 2 <= addressEF.Length)
                {
                    byte tag = addressEF[p++];
                    int len  = addressEF[p++];
                    // For a zero-length or overrunning record, p has already moved past the
                    // header. A non-zero tag then skips on to the next two bytes, while a zero
                    // tag, such as trailing 00 00, ends parsing.
                    if (len == 0 || p + len > addressEF.Length)
                    {
                        if (tag != 0) continue;
                        break;
                    }
                    string s = Encoding.UTF8.GetString(addressEF, p, len).Trim();
                    p += len;

                    // tags : 1=street&number, 2=zip, 3=municipality
                    switch (tag)
                    {
                        case 1: dto.AddressStreetAndNumber = s; break;
                        case 2: dto.AddressZip = s; break;
                        case 3: dto.AddressMunicipality = s; break;
                    }
                }
            }
        }
        catch { /* ignore addr read errors */ }

        // --- Photo ---
        try
        {
            // Stored as the raw bytes read from the card, without any check of the image format.
            var photoEF = SelectAndReadFile(isoReader, selectCase, new byte[] { 0xDF, 0x01, 0x40, 0x35 });
            if (photoEF != null && photoEF.Length > 0)
                dto.PhotoJpeg = photoEF;
        }
        catch { /* ignore photo read errors */ }

        // --- Card data metadata ---
        try
        {
            // Case 2 sends no data and expects 0x1C = 28 bytes. The layout below assumes a 16-byte
            // serial, then 12 single bytes, with bytes 22 and 23 forming one big-endian value.
            var cardDataCmd = new CommandApdu(IsoCase.Case2Short, isoReader.ActiveProtocol)
            {
                CLA = 0x80,
                INS = 0xE4,
                P1 = 0x00,
                P2 = 0x00,
                Le = 0x1C // attend 28 bytes
            };

            var cdResp = isoReader.Transmit(cardDataCmd);
            var cdData = cdResp.GetData();
            // A status other than 90 00, or fewer than 28 bytes, leaves all metadata null without
            // throwing.
            if (cdResp.SW1 == 0x90 && cdResp.SW2 == 0x00 && cdData != null && cdData.Length >= 28)
            {
                // ??= fills only null fields. Since the object came from the identity parser they
                // are all null, so every listed field gets set. The serial becomes 32 hex
                // characters taken from bytes 0 to 15.
                dto.CardSerialNumber ??= BitConverter.ToString(cdData, 0, 16).Replace("-", "");
                dto.CardCompCode ??= cdData[16];
                dto.CardOsNumber ??= cdData[17];
                dto.CardOsVersion ??= cdData[18];
                dto.SoftMaskNumber ??= cdData[19];
                dto.SoftMaskVersion ??= cdData[20];
                dto.ApplicationVersion ??= cdData[21];
                // Big-endian, e.g. bytes 0x01 and 0x07 give 263.
                dto.GlobalOsVersion ??= (ushort)((cdData[22] << 8) | cdData[23]);
                dto.ApplicationInternalVersion ??= cdData[24];
                dto.Pkcs1Support ??= cdData[25];
                dto.KeyExchangeVersion ??= cdData[26];
                dto.ApplicationLifecycle ??= cdData[27];

                // pinCounter n'existe pas ici -> laissé null
            }
        }
        catch { /* ignore */ }

        return dto;
    }

    /// <summary>
    /// Selects the file, then reads it in chunks. It throws if the select fails and returns null if
    /// nothing was read.
    /// </summary>
    private static byte[]? SelectAndReadFile(IsoReader isoReader, IsoCase selectCase, byte[] fileId)
    {
        // Select by file id
        var selectCmd = new CommandApdu(selectCase, isoReader.ActiveProtocol)
        {
            CLA = 0x00,
            INS = 0xA4,
            P1 = 0x08,
            P2 = 0x0C,
            Data = fileId
        };

        // Same Le rule as the application select: only Case 4 carries it.
        if (selectCase == IsoCase.Case4Short) selectCmd.Le = 0;

        CheckSW(isoReader.Transmit(selectCmd));

        // Read Binary (chaîne)
        int offset = 0;
        var all = new List<byte>();

        while (true)
        {
            // The offset is split into P1 (high byte) and P2 (low byte), so offset 256 gives P1
            // 0x01 and P2 0x00.
            var read = new CommandApdu(IsoCase.Case2Short, isoReader.ActiveProtocol)
            {
                CLA = 0x00,
                INS = 0xB0,
                P1 = (byte)(offset >> 8),
                P2 = (byte)(offset & 0xFF),
                Le = 0x80 // lire 128 bytes max par lecture
            };

            var resp = isoReader.Transmit(read);
            // An error status ends the read and keeps the bytes gathered so far instead of
            // throwing. A file whose size is an exact multiple of 128 ends here or on empty data.
            if (resp.SW1 != 0x90 || resp.SW2 != 0x00) break;

            var data = resp.GetData() ?? Array.Empty<byte>();
            if (data.Length == 0) break;

            all.AddRange(data);

            // A chunk shorter than 128 bytes is taken as the last one. For example, a 300-byte
            // file is read as 128, 128 and 44 bytes at offsets 0, 128 and 256.
            if (data.Length < 0x80) break; // dernier bloc
            offset += data.Length;
        }

        // Returns null instead of an empty array when no bytes were read.
        return all.Count > 0 ? all.ToArray() : null;
    }

    // -------------------------------
    // PKCS#11 implementation
    // -------------------------------

    private static string? GetPkcs11LibPath()
    {
        // Each OS has one fixed install location. A missing file, or any other OS, gives null, so
        // the PKCS#11 attempt is skipped and PC/SC is used.
        if (OperatingSystem.IsMacOS())
        {
            var p = "/usr/local/lib/libbeidpkcs11.dylib";
            return File.Exists(p) ? p : null;
        }
        if (OperatingSystem.IsWindows())
        {
            var p = @"C:\Program Files\Belgium Identity Card\pkcs11\beidpkcs11.dll";
            return File.Exists(p) ? p : null;
        }
        if (OperatingSystem.IsLinux())
        {
            var p = "/usr/lib/libbeidpkcs11.so";
            return File.Exists(p) ? p : null;
        }
        return null;
    }
}
