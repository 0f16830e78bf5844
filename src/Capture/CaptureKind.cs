namespace MixSwitchBridge.Capture;

public enum CaptureKind
{
    /// <summary>
    /// Zero is None, so a default-initialized CaptureKind means no provider.
    /// </summary>
    None = 0,
    Omt = 1,
    Ndi = 2,
    /// <summary>Fallback por ventana: recorta el cuadro en vivo de la ventana de vMix (PW_CLIENTONLY).</summary>
    Window = 3
}
