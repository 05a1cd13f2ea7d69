// Stand-in for a Belgian eID card in a reader (a device): connects to vpcd, the virtual reader that
// vsmartcard-vpcd adds to pcscd, and answers as the card from the files in FOLDER, named by file id:
// 4031 identity, 4033 address, 4035 photo, and carddata (the answer to GET CARD DATA).
// Usage: EidCard FOLDER [PORT]   (port 35963 is the reader "Virtual PCD 00 00")
using System.Buffers.Binary;
using System.Net.Sockets;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: EidCard FOLDER [PORT]");
    return 2;
}

var folder = args[0];
var port = args.Length > 1 ? int.Parse(args[1]) : 35963;
// T=0 only, two historical bytes.
byte[] atr = { 0x3B, 0x02, 0x14, 0x50 };
byte[] appletAid = { 0xA0, 0x00, 0x00, 0x01, 0x77, 0x50, 0x4B, 0x43, 0x53, 0x2D, 0x31, 0x35 };

while (true)
{
    try
    {
        using var client = new TcpClient("127.0.0.1", port);
        using var stream = client.GetStream();
        Console.WriteLine($"connected to vpcd on port {port}");
        string? selected = null;
        while (true)
        {
            var message = ReadMessage(stream);
            if (message.Length == 1)
            {
                // Control codes: 0 off, 1 on, 2 reset (no reply), 4 send the ATR.
                if (message[0] == 4) WriteMessage(stream, atr);
                else selected = null;
                continue;
            }
            WriteMessage(stream, Answer(message, ref selected));
        }
    }
    catch (Exception e) when (e is SocketException or IOException)
    {
        // pcscd is not (or no longer) there: try again.
        Thread.Sleep(1000);
    }
}

byte[] Answer(byte[] apdu, ref string? selected)
{
    if (apdu.Length < 4) return Sw(0x6D, 0x00);
    byte cla = apdu[0], ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
    // Case 3 and 4 carry Lc and data; a trailing Le of a case-4 command is ignored.
    var data = apdu.Length > 5 && apdu.Length >= 5 + apdu[4] ? apdu[5..(5 + apdu[4])] : Array.Empty<byte>();
    var le = apdu.Length == 5 ? (apdu[4] == 0 ? 256 : apdu[4]) : 256;

    if (cla == 0x00 && ins == 0xA4 && p1 == 0x04)
        return data.SequenceEqual(appletAid) ? Sw(0x90, 0x00) : Sw(0x6A, 0x82);

    if (cla == 0x00 && ins == 0xA4 && p1 == 0x08)
    {
        var name = data.Length == 4 && data[0] == 0xDF && data[1] == 0x01 && data[2] == 0x40
            ? Convert.ToHexString(data, 2, 2) : null;
        if (name == null || !File.Exists(Path.Combine(folder, name))) return Sw(0x6A, 0x82);
        selected = name;
        return Sw(0x90, 0x00);
    }

    if (cla == 0x00 && ins == 0xB0 && selected != null)
    {
        var file = File.ReadAllBytes(Path.Combine(folder, selected));
        var offset = (p1 << 8) | p2;
        if (offset >= file.Length) return Sw(0x6B, 0x00);
        return [.. file.Skip(offset).Take(le), 0x90, 0x00];
    }

    if (cla == 0x80 && ins == 0xE4 && p1 == 0x00 && p2 == 0x00)
    {
        var path = Path.Combine(folder, "carddata");
        return File.Exists(path) ? [.. File.ReadAllBytes(path).Take(le), 0x90, 0x00] : Sw(0x6A, 0x82);
    }

    return Sw(0x6D, 0x00);
}

static byte[] Sw(byte sw1, byte sw2) => new[] { sw1, sw2 };

static byte[] ReadMessage(NetworkStream stream)
{
    var header = new byte[2];
    stream.ReadExactly(header);
    var message = new byte[BinaryPrimitives.ReadUInt16BigEndian(header)];
    stream.ReadExactly(message);
    return message;
}

static void WriteMessage(NetworkStream stream, byte[] payload)
{
    var header = new byte[2];
    BinaryPrimitives.WriteUInt16BigEndian(header, (ushort)payload.Length);
    stream.Write(header);
    stream.Write(payload);
    stream.Flush();
}
