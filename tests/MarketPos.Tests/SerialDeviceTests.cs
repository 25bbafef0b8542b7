/*
 * Runs the scale reader and the customer display over a serial pseudo-terminal from
 * SerialDeviceStub, which plays the device side: it sends a weight frame or collects the bytes
 * written. Each test polls for up to five seconds for the data to arrive.
 */
using System.Text;
using MarketPos.Hardware.Display;
using MarketPos.Hardware.Scale;
using MarketPos.Stubs;

namespace MarketPos.Tests;

// Through a real serial port (a socat pseudo-terminal); without socat (e.g. on Windows) these return at once.
public class SerialDeviceTests
{
    [Fact]
    public void Scale_StableWeightArrivesThroughThePort()
    {
        if (!SerialDeviceStub.Available) return;
        using var scale = new SerialDeviceStub();
        using var reader = new ScaleReader(scale.PortName, 9600);
        reader.Open();
        scale.SendWeight(1250, stable: true);
        SpinWait.SpinUntil(() => reader.Current is not null, 5000);
        // The stub's frame of 1250 marked stable must parse into the same ScaleReading.
        Assert.Equal(new ScaleReading(1250, true), reader.Current);
    }

    [Fact]
    public void CustomerDisplay_ClearsAndWritesTwoAsciiLines()
    {
        if (!SerialDeviceStub.Available) return;
        using var pole = new SerialDeviceStub();
        using var display = new CustomerDisplay(pole.PortName, 9600);
        display.Open();
        display.Show("Çay 1 kg", "12,50");
        // 41 bytes are one form feed plus two 20-character lines.
        SpinWait.SpinUntil(() => pole.Received.Length >= 41, 5000);
        // The Ç of the first line is expected as a plain C in the ASCII bytes, and each line is
        // right-padded to 20 characters.
        Assert.Equal("\f" + "Cay 1 kg".PadRight(20) + "12,50".PadRight(20), Encoding.ASCII.GetString(pole.Received));
    }
}
