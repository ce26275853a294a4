using System.Collections.Generic;

namespace Fernsteuerung.Agent.Input;

internal readonly record struct KeyDef(ushort ScanCode, bool Extended, ushort VirtualKey);

internal static class KeyMap
{
    // code -> (scan, extended, vk)  — ScanCode 0 = virtual-key-only entry
    public static readonly IReadOnlyDictionary<string, KeyDef> ByCode = Build();

    private static Dictionary<string, KeyDef> Build()
    {
        var map = new Dictionary<string, KeyDef>(System.StringComparer.Ordinal);
        void S(string code, ushort scan, bool extended = false) => map[code] = new KeyDef(scan, extended, 0);
        void V(string code, ushort vk) => map[code] = new KeyDef(0, false, vk);

        // Main block
        S("Escape", 0x01); S("Digit1", 0x02); S("Digit2", 0x03); S("Digit3", 0x04);
        S("Digit4", 0x05); S("Digit5", 0x06); S("Digit6", 0x07); S("Digit7", 0x08);
        S("Digit8", 0x09); S("Digit9", 0x0A); S("Digit0", 0x0B); S("Minus", 0x0C);
        S("Equal", 0x0D); S("Backspace", 0x0E); S("Tab", 0x0F);
        S("KeyQ", 0x10); S("KeyW", 0x11); S("KeyE", 0x12); S("KeyR", 0x13);
        S("KeyT", 0x14); S("KeyY", 0x15); S("KeyU", 0x16); S("KeyI", 0x17);
        S("KeyO", 0x18); S("KeyP", 0x19); S("BracketLeft", 0x1A); S("BracketRight", 0x1B);
        S("Enter", 0x1C); S("ControlLeft", 0x1D);
        S("KeyA", 0x1E); S("KeyS", 0x1F); S("KeyD", 0x20); S("KeyF", 0x21);
        S("KeyG", 0x22); S("KeyH", 0x23); S("KeyJ", 0x24); S("KeyK", 0x25);
        S("KeyL", 0x26); S("Semicolon", 0x27); S("Quote", 0x28); S("Backquote", 0x29);
        S("ShiftLeft", 0x2A); S("Backslash", 0x2B);
        S("KeyZ", 0x2C); S("KeyX", 0x2D); S("KeyC", 0x2E); S("KeyV", 0x2F);
        S("KeyB", 0x30); S("KeyN", 0x31); S("KeyM", 0x32); S("Comma", 0x33);
        S("Period", 0x34); S("Slash", 0x35); S("ShiftRight", 0x36);
        S("AltLeft", 0x38); S("Space", 0x39); S("CapsLock", 0x3A);
        S("IntlBackslash", 0x56); S("IntlRo", 0x73); S("IntlYen", 0x7D);

        // F-keys
        S("F1", 0x3B); S("F2", 0x3C); S("F3", 0x3D); S("F4", 0x3E);
        S("F5", 0x3F); S("F6", 0x40); S("F7", 0x41); S("F8", 0x42);
        S("F9", 0x43); S("F10", 0x44); S("F11", 0x57); S("F12", 0x58);
        S("F13", 0x64); S("F14", 0x65); S("F15", 0x66); S("F16", 0x67);
        S("F17", 0x68); S("F18", 0x69); S("F19", 0x6A); S("F20", 0x6B);
        S("F21", 0x6C); S("F22", 0x6D); S("F23", 0x6E); S("F24", 0x76);

        S("ScrollLock", 0x46);

        // Numpad plane
        S("NumpadMultiply", 0x37); S("NumpadSubtract", 0x4A); S("NumpadAdd", 0x4E);
        S("NumpadDecimal", 0x53);
        S("Numpad7", 0x47); S("Numpad8", 0x48); S("Numpad9", 0x49);
        S("Numpad4", 0x4B); S("Numpad5", 0x4C); S("Numpad6", 0x4D);
        S("Numpad1", 0x4F); S("Numpad2", 0x50); S("Numpad3", 0x51);
        S("Numpad0", 0x52);
        S("NumpadEqual", 0x59);
        S("NumpadEnter", 0x1C, true);
        S("NumpadDivide", 0x35, true);

        // Extended block
        S("ControlRight", 0x1D, true); S("AltRight", 0x38, true);
        S("Home", 0x47, true); S("ArrowUp", 0x48, true); S("PageUp", 0x49, true);
        S("ArrowLeft", 0x4B, true); S("ArrowRight", 0x4D, true);
        S("End", 0x4F, true); S("ArrowDown", 0x50, true); S("PageDown", 0x51, true);
        S("Insert", 0x52, true); S("Delete", 0x53, true);
        S("MetaLeft", 0x5B, true); S("MetaRight", 0x5C, true);
        S("OSLeft", 0x5B, true); S("OSRight", 0x5C, true);
        S("ContextMenu", 0x5D, true);

        // Virtual-key-only (lock keys + media)
        V("NumLock", 0x90);
        V("Pause", 0x13);
        V("PrintScreen", 0x2C);
        V("AudioVolumeMute", 0xAD); V("AudioVolumeDown", 0xAE); V("AudioVolumeUp", 0xAF);
        V("MediaTrackNext", 0xB0); V("MediaTrackPrevious", 0xB1);
        V("MediaStop", 0xB2); V("MediaPlayPause", 0xB3);
        V("BrowserBack", 0xA6); V("BrowserForward", 0xA7);
        V("BrowserRefresh", 0xA8); V("BrowserHome", 0xAC);

        return map;
    }
}
