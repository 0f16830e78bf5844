using System.Drawing;

namespace MixSwitchBridge.Capture;

/// <summary>
/// Proveedor de fotogramas: OMT, NDI, ventana de vMix (fallback).
/// </summary>
public interface IFrameProvider : IDisposable
{
    /// <summary>
    /// The version is passed by ref so a provider can report which frame it copied; the window
    /// provider never changes it.
    /// </summary>
    CaptureKind Kind { get; }
    /// <summary>false si el software necesario no está instalado.</summary>
    bool IsInstalled { get; }

    /// <param name="stream">Pvw = previsualización; Pgm = programa; Input1..8 = entrada directa del input.</param>
    bool TryAcquire(StreamKind stream);
    /// <summary>
    /// Pairs with TryAcquire for the same stream.
    /// </summary>
    void Release(StreamKind stream);

    /// <summary>
    /// Copia un fotograma al bitmap destino reutilizado, reescalado a su tamaño.
    /// dest es propiedad del que llama; el proveedor la rellena.
    /// </summary>
    bool TryGrab(StreamKind stream, Bitmap dest, ref long version);
}
