/*
 * Holds the application's settings as mutable properties with their default values.
 */
using System.Collections.Generic;

namespace MixSwitchBridge.Models;

public sealed class AppSettings
{
    public string Language { get; set; } = "es";
    public string Pin { get; set; } = "";

    /// <summary>
    /// The capture engine only tells "window" apart from any other value.
    /// </summary>
    public string CaptureMode { get; set; } = "auto";
    public string AdapterId { get; set; } = "auto";

    public bool StartWithWindows { get; set; }
    public bool MinimizeToTray { get; set; } = true;

    public int VMixPort { get; set; } = 8088;
    public int BridgePort { get; set; } = 8090;

    /// <summary>
    /// Clamped by the capture loop to 15–30 frames per second.
    /// </summary>
    public int CaptureFps { get; set; } = 22;
    /// <summary>
    /// Passed unchanged to each JPEG encoder as its quality parameter.
    /// </summary>
    public int JpegQuality { get; set; } = 70;
    public double WindowDpiScaleOverride { get; set; }

    public List<string> ForbiddenRules { get; set; } =
        new() { "Stop*", "Close*", "Remove*" };

    public List<string> BlockedIps { get; set; } = new();

    // ---- Protocolo de captura ----
    public string Protocol { get; set; } = "ndi"; // ndi | omt

    // ---- OMT ----
    public string OmtMultiViewMatch { get; set; } = "vMix - Output 2";
    public string OmtAudioMatch { get; set; } = "";
    public string OmtLibraryPath { get; set; } = "";

    // ---- NDI ----
    public string NdiMultiViewMatch { get; set; } = "vMix - Output 2";

    // ---- Multivisor (vMix >= 29) ----
    public CropRect MultiViewPvw { get; set; } = new(0.0, 0.0, 0.5, 0.5);
    public CropRect MultiViewPgm { get; set; } = new(0.5, 0.0, 0.5, 0.5);
    public CropRect MultiViewInputGrid { get; set; } = new(0.0, 0.5, 1.0, 0.5);
    public int MultiViewInputColumns { get; set; } = 4;
    /// <summary>
    /// The default 4 × 2 grid gives eight cells, matching Streams.InputCount.
    /// </summary>
    public int MultiViewInputRows { get; set; } = 2;

    public string NdiAudioMatch { get; set; } = "";

    /// <summary>
    /// Sets the audio hub's output rate; 48000 yields 3840-byte chunks of 20 ms.
    /// </summary>
    public int AudioSampleRate { get; set; } = 48000;
    public int InputTileFps { get; set; } = 6;

    // ---- Ventana ----
    public string WindowTitleContains { get; set; } = "";

    public CropRect WindowPvwRect { get; set; } = new(0.015, 0.09, 0.46, 0.40);
    public CropRect WindowPgmRect { get; set; } = new(0.515, 0.09, 0.46, 0.40);

    public string WindowCaptureMethod { get; set; } = "printwindow";
}
