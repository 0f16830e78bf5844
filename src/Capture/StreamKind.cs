/*
 * Numbers the capturable streams: preview, program, then eight direct inputs.
 */
namespace MixSwitchBridge.Capture;

public enum StreamKind
{
    Pvw = 0,
    Pgm = 1,
    Input1 = 2,
    Input2 = 3,
    Input3 = 4,
    Input4 = 5,
    Input5 = 6,
    Input6 = 7,
    Input7 = 8,
    Input8 = 9
}
