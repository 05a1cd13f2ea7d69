// Stand-in for the NuGet package PCSC.Iso7816 (not served here): only the members that this project
// calls. APDUs go out as ISO 7816-4 short cases 2, 3 and 4 through pcsc-lite.
using System;
using System.Collections.Generic;

namespace PCSC.Iso7816;

public enum IsoCase { Case2Short = 1, Case3Short = 2, Case4Short = 3 }

public class CommandApdu
{
    private readonly IsoCase _case;

    // The protocol is taken as the real package takes it; short APDUs look the same under T=0 and T=1.
    public CommandApdu(IsoCase isoCase, SCardProtocol protocol) => _case = isoCase;

    public byte CLA { get; set; }
    public byte INS { get; set; }
    public byte P1 { get; set; }
    public byte P2 { get; set; }
    public byte[]? Data { get; set; }

    /// <summary>Expected response length; 0 and 256 both go out as the byte 00.</summary>
    public int Le { get; set; }

    internal byte[] ToArray()
    {
        var apdu = new List<byte> { CLA, INS, P1, P2 };
        if (_case is IsoCase.Case3Short or IsoCase.Case4Short)
        {
            var data = Data ?? Array.Empty<byte>();
            apdu.Add((byte)data.Length);
            apdu.AddRange(data);
        }
        if (_case is IsoCase.Case2Short or IsoCase.Case4Short)
            apdu.Add((byte)Le);
        return apdu.ToArray();
    }
}

public class Response
{
    private readonly byte[] _data;

    public Response(byte[] raw)
    {
        if (raw.Length < 2) throw new ArgumentException("A response holds at least SW1 SW2.", nameof(raw));
        _data = raw[..^2];
        SW1 = raw[^2];
        SW2 = raw[^1];
    }

    public byte SW1 { get; }
    public byte SW2 { get; }

    public byte[] GetData() => _data;
}

public class IsoReader : IDisposable
{
    private readonly ISCardContext _context;
    private readonly bool _releaseContextOnDispose;
    private nint _card;

    public IsoReader(ISCardContext context, string readerName, SCardShareMode mode, SCardProtocol protocol,
        bool releaseContextOnDispose)
    {
        _context = context;
        _releaseContextOnDispose = releaseContextOnDispose;
        WinSCard.Check("SCardConnect", WinSCard.SCardConnect(context.Handle, readerName, (nuint)mode,
            (nuint)protocol, out _card, out var active));
        ActiveProtocol = (SCardProtocol)active;
    }

    public SCardProtocol ActiveProtocol { get; }

    public Response Transmit(CommandApdu command)
    {
        var apdu = command.ToArray();
        var sendPci = new nuint[] { (nuint)ActiveProtocol, (nuint)(2 * IntPtr.Size) };
        var buffer = new byte[258];
        var length = (nuint)buffer.Length;
        WinSCard.Check("SCardTransmit",
            WinSCard.SCardTransmit(_card, sendPci, apdu, (nuint)apdu.Length, 0, buffer, ref length));
        return new Response(buffer[..(int)length]);
    }

    public void Dispose()
    {
        if (_card != 0) WinSCard.SCardDisconnect(_card, 0);
        _card = 0;
        if (_releaseContextOnDispose) _context.Dispose();
    }
}
