namespace MarketPos.Hardware.Detection;

/// <summary>USB uretici/urun kimligi (VID/PID).</summary>
public readonly record struct UsbIdentity(int VendorId, int ProductId)
{
    /// <summary>
    /// Uses four-digit upper-case hex to match instance IDs: 0x403 and 0x6001 give
    /// "VID_0403&amp;PID_6001".
    /// </summary>
    public override string ToString() => $"VID_{VendorId:X4}&PID_{ProductId:X4}";
}

/// <summary>USB arayuz sinifi ve alt sinifi (<c>Class_02&amp;SubClass_02</c>).</summary>
public readonly record struct UsbInterfaceClass(int Class, int SubClass);
