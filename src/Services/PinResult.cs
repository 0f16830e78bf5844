/*
 * Lists three PIN check outcomes: accepted, invalid, or locked out.
 */
using System.Security.Cryptography;

namespace MixSwitchBridge.Services;

public enum PinResult { Ok, Invalid, LockedOut }
