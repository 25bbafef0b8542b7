using System.IO.Ports;
using System.Text;
using MarketPos.Domain;

namespace MarketPos.Hardware.Display;

/// <summary>
/// Seri porta bagli 2x20 karakterlik musteri (direk) ekrani. Ekran temizlenir (0x0C) ve
/// 40 karakter yazilir: ilk 20'si ust, kalan 20'si alt satira duser. Ekranlar Turkce
/// harf gostermedigi icin metin ASCII'ye cevrilir.
/// </summary>
public sealed class CustomerDisplay : IDisposable
{
    private const int Width = 20;
    private const byte Clear = 0x0C;

    private readonly SerialPort _port;

    public CustomerDisplay(string portName, int baud)
    {
        // The port is opened only by Open, and Show cannot write until then.
        _port = new SerialPort(portName, baud) { Encoding = Encoding.ASCII };
    }

    public bool IsOpen => _port.IsOpen;

    public void Open() => _port.Open();

    /// <summary>Iki satiri gosterir; her satir 20 karaktere tamamlanir ya da kesilir.</summary>
    public void Show(string line1, string line2)
    {
        // Always 40 characters, so the write is exactly 41 bytes: the clear byte, then both lines.
        var text = Fit(line1) + Fit(line2);
        var bytes = new byte[1 + text.Length];
        bytes[0] = Clear;
        // Ascii leaves only 0x20..0x7E, so each character becomes exactly one byte and the buffer
        // size holds.
        Encoding.ASCII.GetBytes(text, 0, text.Length, bytes, 1);
        _port.Write(bytes, 0, bytes.Length);
    }

    /// <summary>Bos ekran: ortalanmis magaza adi.</summary>
    public void ShowIdle(string storeName)
    {
        var name = Ascii(storeName).Trim();
        if (name.Length > Width) name = name[..Width];
        // Padding to (20 + length) / 2 centres the name: an 8-character name gets 6 leading
        // spaces. An empty name gives a blank top line.
        Show(name.PadLeft((Width + name.Length) / 2), "");
    }

    private static string Fit(string text)
    {
        var ascii = Ascii(text);
        return ascii.Length > Width ? ascii[..Width] : ascii.PadRight(Width);
    }

    /// <summary>Turkce harfler SMS metnindeki gibi ASCII karsiligina, basilamayan karakterler '?'e doner.</summary>
    private static string Ascii(string text) =>
        new(SmsText.ToGsm7(text).Select(ch => ch < 0x20 || ch > 0x7E ? '?' : ch).ToArray());

    public void Dispose() => _port.Dispose();
}
