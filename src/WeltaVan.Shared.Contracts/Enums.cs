/*
 * Declares the shared enumerations for connection state, device identity, sessions, input and wire
 * messages. DeviceCapabilities and SessionPermissions are bit flags with named combinations, while
 * the other enums are plain choices. MessageType numbers are set explicitly in grouped ranges. The
 * other enums number their members by position, so reordering members changes their integer
 * values.
 */
using System;

namespace WeltaVan.Shared.Contracts;

/// <summary>Bağlantı yaşam döngüsü.</summary>
public enum ConnectionState
{
    /// <summary>
    /// Disconnected is value 0, so a field left at its default reads as disconnected.
    /// </summary>
    Disconnected,
    Discovering,
    Connecting,
    Pairing,
    Connected,
    Reconnecting,
    Failed,
    Idle
}

/// <summary>Cihaz kimliği — ne tür bir yüzeyin yönetildiği.</summary>
public enum DeviceKind
{
    /// <summary>
    /// Unknown is 0, the value an unset device kind takes.
    /// </summary>
    Unknown,
    AndroidAgent,
    SamsungTizen,
    LgWebOs,
    WindowsAgent,
    Generic,
    Computer,
    WindowsDevice
}

public enum DeviceType { Unknown, Phone, Tablet, Desktop, Tv }

/// <summary>Eşleşme (pairing) metodu.</summary>
public enum PairingMethod { Pin, QrCode, ManualIp, Usb }

public enum SessionMode { ViewOnly, FullControl, MediaCast }

/// <summary>Agent tarafından desteklenen yetenekler bayrağı.</summary>
[Flags]
public enum DeviceCapabilities
{
    /// <summary>
    /// Each member below takes its own bit, so values combine with | and are tested with HasFlag or
    /// &amp;.
    /// </summary>
    None       = 0,
    ScreenShare = 1 << 0,
    Touch       = 1 << 1,
    Dpad        = 1 << 2,
    TextInput   = 1 << 3,
    SystemKeys  = 1 << 4,
    Volume      = 1 << 5,
    Power       = 1 << 6,
    AppLaunch   = 1 << 7,
    MediaKeys   = 1 << 8,
    Number      = 1 << 9,

    /// <summary>
    /// Bits 0, 1, 3, 4 and 5 give 1 + 2 + 8 + 16 + 32 = 59, with no Dpad, Power or media keys.
    /// </summary>
    FullAndroid = ScreenShare | Touch | TextInput | SystemKeys | Volume,
    /// <summary>
    /// Sums to 1020, which is every capability except ScreenShare and Touch.
    /// </summary>
    TvRemote    = Dpad | TextInput | SystemKeys | Volume | Power | MediaKeys | Number | AppLaunch
}

[Flags]
public enum SessionPermissions
{
    None             = 0,
    ViewScreen       = 1 << 0,
    TouchAndGestures = 1 << 1,
    Keyboard         = 1 << 2,
    Clipboard        = 1 << 3,
    SendFiles        = 1 << 4,
    ReceiveFiles     = 1 << 5,
    Audio            = 1 << 6,
    Microphone       = 1 << 7,
    Screenshot       = 1 << 8,
    ScreenRecord     = 1 << 9,
    AutoReconnect    = 1 << 10,
    /// <summary>
    /// Default is 1 + 2 + 4 + 8 = 15.
    /// </summary>
    Default = ViewScreen | TouchAndGestures | Keyboard | Clipboard,
    /// <summary>
    /// All covers bits 0 to 10, which is 2047, and must be extended when a permission bit is added.
    /// </summary>
    All = ViewScreen | TouchAndGestures | Keyboard | Clipboard | SendFiles | ReceiveFiles | Audio | Microphone | Screenshot | ScreenRecord | AutoReconnect
}

/// <summary>Ekran yönü.</summary>
public enum ScreenOrientation
{
    Portrait,
    Landscape,
    PortraitReversed,
    LandscapeReversed,
    Unknown
}

/// <summary>Video kalite modu.</summary>
public enum QualityMode { Low, Balanced, High, Auto }

/// <summary>Mesaj tipi (Wire).</summary>
public enum MessageType
{
    /// <summary>
    /// Groups start at 1, 20, 40, 60, 80, 100 and 120, with gaps between them. Changing a number
    /// changes how the other side reads the message.
    /// </summary>
    Unknown = 0,

    // ---- Bağlan/Eşleştir ----
    PairingRequest = 1,
    PairingResponse = 2,
    SessionStart = 3,
    SessionStop = 4,
    DeviceInfo = 5,
    ScreenConfiguration = 6,

    // ---- Input ----
    PointerDown = 20,
    PointerMove = 21,
    PointerUp = 22,
    Tap = 23,
    DoubleTap = 24,
    LongPress = 25,
    Swipe = 26,
    Scroll = 27,
    TextInput = 40,
    KeyCommand = 41,
    GlobalAction = 42, // Back, Home, Recents...

    // ---- Clipboard / File ----
    ClipboardUpdate = 60,
    FileTransferStart = 80,
    FileTransferChunk = 81,
    FileTransferComplete = 82,
    FileTransferCancel = 83,
    FileTransferAck = 84,

    // ---- Stream control ----
    QualityChange = 100,
    OrientationChanged = 101,
    VideoConfig = 102,
    VideoFrame = 103,

    // ---- Infra ----
    Heartbeat = 120,
    InputAck = 121,
    ErrorMessage = 122,
    PermissionUpdate = 123
}

/// <summary>Pointer / mouse butonu.</summary>
public enum PointerButton { Left, Right, Middle }

public enum GlobalActionType
{
    Back,
    Home,
    Recents,
    Notifications,
    QuickSettings,
    PowerDialog,
    LockScreen,
    TakeScreenshot,
    ToggleSplitScreen
}

public enum KeyCommandType
{
    Enter,
    Backspace,
    Delete,
    Tab,
    Escape,
    ArrowUp,
    ArrowDown,
    ArrowLeft,
    ArrowRight,
    SelectAll,
    Copy,
    Paste,
    Cut,
    VolumeUp,
    VolumeDown,
    VolumeMute
}

public enum RemoteKey
{
    /// <summary>
    /// Digit0 to Digit9 are consecutive (20 to 29), so Digit0 + n gives the key for digit n.
    /// </summary>
    Up, Down, Left, Right, Ok, Back, Home, Menu,
    VolumeUp, VolumeDown, Mute,
    ChannelUp, ChannelDown,
    Play, Pause, Stop, Rewind, FastForward,
    Power,
    Source,
    Digit0, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9
}

/// <summary>Loglama önemlilik seviyesi.</summary>
public enum LogLevel { Debug, Information, Warning, Error, Critical }
