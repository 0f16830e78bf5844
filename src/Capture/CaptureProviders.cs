namespace MixSwitchBridge.Capture;
