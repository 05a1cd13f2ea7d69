// Stand-in for the NuGet package PCSC (not served here): only the members that this project calls,
// doing the real work through pcsc-lite (libpcsclite.so.1). On 64-bit Linux DWORD and LONG are
// 8 bytes, hence nint and nuint.
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC;

public enum SCardScope { System = 2 }

public enum SCardShareMode { Shared = 2 }

[Flags]
public enum SCardProtocol { T0 = 1, T1 = 2, Any = T0 | T1 }

public class PCSCException : Exception
{
    public PCSCException(string call, nint code)
        : base($"{call} failed: 0x{(uint)code:X8}")
    {
    }
}

public interface ISCardContext : IDisposable
{
    nint Handle { get; }
    string[] GetReaders();
}

public class ContextFactory
{
    public static ContextFactory Instance { get; } = new();

    public ISCardContext Establish(SCardScope scope) => new SCardContext(scope);
}

internal sealed class SCardContext : ISCardContext
{
    private const uint NoReadersAvailable = 0x8010002E;

    public SCardContext(SCardScope scope)
    {
        WinSCard.Check("SCardEstablishContext",
            WinSCard.SCardEstablishContext((nuint)scope, 0, 0, out var handle));
        Handle = handle;
    }

    public nint Handle { get; private set; }

    public string[] GetReaders()
    {
        nuint length = 0;
        var rc = WinSCard.SCardListReaders(Handle, null, null, ref length);
        if ((uint)rc == NoReadersAvailable) return Array.Empty<string>();
        WinSCard.Check("SCardListReaders", rc);

        var buffer = new byte[(int)length];
        rc = WinSCard.SCardListReaders(Handle, null, buffer, ref length);
        if ((uint)rc == NoReadersAvailable) return Array.Empty<string>();
        WinSCard.Check("SCardListReaders", rc);

        // A multi-string: names ended by NUL, the list ended by a second NUL.
        return Encoding.UTF8.GetString(buffer, 0, (int)length)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public void Dispose()
    {
        if (Handle == 0) return;
        WinSCard.SCardReleaseContext(Handle);
        Handle = 0;
    }
}

internal static class WinSCard
{
    /// <summary>
    /// Only pcsc-lite on Linux is loaded here, unlike the real package, which picks winscard.dll on
    /// Windows and the PC/SC framework on macOS.
    /// </summary>
    private const string Library = "libpcsclite.so.1";

    internal static void Check(string call, nint rc)
    {
        if (rc != 0) throw new PCSCException(call, rc);
    }

    [DllImport(Library)]
    internal static extern nint SCardEstablishContext(nuint scope, nint reserved1, nint reserved2, out nint context);

    [DllImport(Library)]
    internal static extern nint SCardReleaseContext(nint context);

    [DllImport(Library)]
    internal static extern nint SCardListReaders(nint context, byte[]? groups, byte[]? readers, ref nuint length);

    [DllImport(Library)]
    internal static extern nint SCardConnect(nint context, string reader, nuint shareMode, nuint preferredProtocols,
        out nint card, out nuint activeProtocol);

    [DllImport(Library)]
    internal static extern nint SCardDisconnect(nint card, nuint disposition);

    [DllImport(Library)]
    internal static extern nint SCardTransmit(nint card, nuint[] sendPci, byte[] sendBuffer, nuint sendLength,
        nint recvPci, byte[] recvBuffer, ref nuint recvLength);
}
