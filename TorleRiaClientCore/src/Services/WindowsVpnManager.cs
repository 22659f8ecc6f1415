/*
 * Manages Windows VPN entries and connections by name through the Remote Access Service (RAS) API
 * and PowerShell. Profile creation runs an Add-VpnConnection script in a hidden PowerShell
 * process. Deletion, existence checks, dialing, status and hang-up go through P/Invoke calls into
 * rasapi32.dll and rasdlg.dll. Disconnect and status checks share one lookup that enumerates
 * active RAS connections and matches the entry name case-insensitively to get a connection handle.
 * The logger is the only instance state. ConnectVpn dials an existing entry by name, such as one
 * made by CreateIkev2VpnProfile, and a handle is only found while that connection is active.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Extensions.Logging;

namespace TorleRia.Client.Core.Services;

/// <summary>
/// Windows VPN connection manager with full RAS API definitions.
/// </summary>
public class WindowsVpnManager
{
    private readonly ILogger<WindowsVpnManager> _logger;

    #region RAS API Constants

    /// <summary>
    /// Character limits for RAS string fields; the struct declarations add one to several of them
    /// to leave room for the terminating null character in fixed-size inline buffers.
    /// </summary>
    private const int RAS_MaxEntryName = 256;
    private const int RAS_MaxDeviceType = 16;
    private const int RAS_MaxDeviceName = 128;
    private const int RAS_MaxPhoneNumber = 128;
    private const int RAS_MaxCallbackNumber = 128;
    private const int PWLEN = 256;
    private const int UNLEN = 256;
    private const int DNLEN = 15;

    /// <summary>
    /// Bit flags for RASENTRY.dwfOptions that can be OR-ed together into one value, e.g.
    /// RASEO_RemoteDefaultGateway | RASEO_RequireDataEncryption gives 0x00001010.
    /// </summary>
    private const uint RASEO_UseCountryAndAreaCodes = 0x00000001;
    private const uint RASEO_UseLogonCredentials = 0x00004000;
    private const uint RASEO_DisableLcpExtensions = 0x00000020;
    private const uint RASEO_SpecificIpAddr = 0x00000002;
    private const uint RASEO_SpecificNameServers = 0x00000004;
    private const uint RASEO_IpHeaderCompression = 0x00000008;
    private const uint RASEO_RemoteDefaultGateway = 0x00000010;
    private const uint RASEO_TerminalBeforeDial = 0x00000040;
    private const uint RASEO_TerminalAfterDial = 0x00000080;
    private const uint RASEO_ModemLights = 0x00000100;
    private const uint RASEO_SwCompression = 0x00000200;
    private const uint RASEO_RequireEncryptedPw = 0x00000400;
    private const uint RASEO_RequireMsEncryptedPw = 0x00000800;
    private const uint RASEO_RequireDataEncryption = 0x00001000;
    private const uint RASEO_NetworkLogon = 0x00002000;
    private const uint RASEO_PromoteAlternates = 0x00008000;
    private const uint RASEO_SecureLocalFiles = 0x00010000;
    private const uint RASEO_RequireEAP = 0x00020000;
    private const uint RASEO_RequirePAP = 0x00040000;
    private const uint RASEO_RequireSPAP = 0x00080000;
    private const uint RASEO_Custom = 0x00100000;
    private const uint RASEO_PreviewPhoneNumber = 0x00200000;
    private const uint RASEO_SharedPhoneNumbers = 0x00800000;
    private const uint RASEO_PreviewUserPw = 0x01000000;
    private const uint RASEO_PreviewDomain = 0x02000000;
    private const uint RASEO_ShowDialingProgress = 0x04000000;
    private const uint RASEO_RequireCHAP = 0x08000000;
    private const uint RASEO_RequireMsCHAP = 0x10000000;
    private const uint RASEO_RequireMsCHAP2 = 0x20000000;
    private const uint RASEO_RequireW95MSCHAP = 0x40000000;
    private const uint RASEO_CustomScript = 0x80000000;

    /// <summary>
    /// Bit flags for RASENTRY.dwfOptions2, a separate 32-bit field, so some bits mean something
    /// else than in dwfOptions: 0x00000010 is the pre-shared key here but the remote default
    /// gateway there.
    /// </summary>
    private const uint RASEO2_UsePreSharedKey = 0x00000010;
    private const uint RASEO2_DisableIKENameEkuCheck = 0x00040000;
    private const uint RASEO2_RequireMachineCertificates = 0x00400000;
    private const uint RASEO2_AutoTriggerCapable = 0x04000000;
    private const uint RASEO2_UsePreSharedKeyForIkev2Initiator = 0x00800000;
    private const uint RASEO2_UsePreSharedKeyForIkev2Responder = 0x01000000;
    private const uint RASEO2_SecureFileAndPrint = 0x00000001;
    private const uint RASEO2_SecureClientForMSNet = 0x00000002;
    private const uint RASEO2_DontNegotiateMultilink = 0x00000004;
    private const uint RASEO2_DontUseRasCredentials = 0x00000008;
    private const uint RASEO2_Internet = 0x00000020;
    private const uint RASEO2_DisableNbtOverIP = 0x00000040;
    private const uint RASEO2_UseGlobalDeviceSettings = 0x00000080;
    private const uint RASEO2_ReconnectIfDropped = 0x00000100;
    private const uint RASEO2_SharePhoneNumbers = 0x00000200;
    private const uint RASEO2_SecureRoutingCompartment = 0x00000400;
    private const uint RASEO2_UseTypicalSettings = 0x00000800;
    private const uint RASEO2_IPv6SpecificNameServers = 0x00001000;
    private const uint RASEO2_IPv6RemoteDefaultGateway = 0x00002000;
    private const uint RASEO2_RegisterIpWithDNS = 0x00004000;
    private const uint RASEO2_UseDNSSuffixForRegistration = 0x00008000;
    private const uint RASEO2_IPv4ExplicitMetric = 0x00010000;
    private const uint RASEO2_IPv6ExplicitMetric = 0x00020000;
    private const uint RASEO2_DisableClassBasedStaticRoute = 0x00080000;
    private const uint RASEO2_SpecificIPv6Addr = 0x00100000;
    private const uint RASEO2_DisableMobility = 0x00200000;
    private const uint RASEO2_CacheCredentials = 0x02000000;
    private const uint RASEO2_IsThirdPartyProfile = 0x08000000;
    private const uint RASEO2_AuthTypeIsOtp = 0x10000000;
    private const uint RASEO2_IsAlwaysOn = 0x20000000;
    private const uint RASEO2_IsPrivateNetwork = 0x40000000;

    /// <summary>
    /// Values for RASENTRY.dwType; unlike the option flags these are exclusive choices, not bits to
    /// combine.
    /// </summary>
    private const int RASET_Phone = 1;
    private const int RASET_Vpn = 2;
    private const int RASET_Direct = 3;
    private const int RASET_Internet = 4;
    private const int RASET_Broadband = 5;

    /// <summary>
    /// Values for RASENTRY.dwVpnStrategy: the Only variants restrict the entry to one tunnel
    /// protocol, the First variants try that protocol before the others.
    /// </summary>
    private const int VS_Default = 0;
    private const int VS_PptpOnly = 1;
    private const int VS_PptpFirst = 2;
    private const int VS_L2tpOnly = 3;
    private const int VS_L2tpFirst = 4;
    private const int VS_SstpOnly = 5;
    private const int VS_SstpFirst = 6;
    private const int VS_Ikev2Only = 7;
    private const int VS_Ikev2First = 8;

    private const int ET_None = 0;
    private const int ET_Require = 1;
    private const int ET_RequireMax = 2;
    private const int ET_Optional = 3;

    /// <summary>
    /// 603 is what RasGetEntryProperties reports when the supplied buffer cannot hold the entry,
    /// which VpnProfileExists reads as proof that the entry exists.
    /// </summary>
    private const uint ERROR_SUCCESS = 0;
    private const uint ERROR_BUFFER_TOO_SMALL = 603;

    #endregion

    #region RAS API Structures

    /// <summary>
    /// Managed mirror of the native RASENTRY. With sequential layout the field order and each
    /// SizeConst fix the native offsets, so adding, removing or resizing a field shifts everything
    /// after it and Windows would read the wrong bytes. ByValTStr strings are inline UTF-16 arrays
    /// of SizeConst characters including the terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RASENTRY
    {
        /// <summary>
        /// Must hold the marshaled size of this struct before it is passed to RAS, which uses it to
        /// tell which version of the layout the caller supplies.
        /// </summary>
        public int dwSize;
        public uint dwfOptions;
        public int dwCountryID;
        public int dwCountryCode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
        public string szAreaCode;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxPhoneNumber + 1)]
        public string szLocalPhoneNumber;
        public int dwAlternateOffset;
        public RASIPADDR ipaddr;
        public RASIPADDR ipaddrDns;
        public RASIPADDR ipaddrDnsAlt;
        public RASIPADDR ipaddrWins;
        public RASIPADDR ipaddrWinsAlt;
        public int dwFrameSize;
        public int dwfNetProtocols;
        public int dwFramingProtocol;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szScript;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szAutodialDll;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szAutodialFunc;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
        public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName)]
        public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32 + 1)]
        public string szX25PadType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 200)]
        public string szX25Address;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 200)]
        public string szX25Facilities;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 200)]
        public string szX25UserData;
        public int dwChannels;
        public int dwReserved1;
        public int dwReserved2;
        public int dwSubEntries;
        public int dwDialMode;
        public int dwDialExtraPercent;
        public int dwDialExtraSampleSeconds;
        public int dwHangUpExtraPercent;
        public int dwHangUpExtraSampleSeconds;
        public int dwIdleDisconnectSeconds;
        public int dwType;
        public int dwEncryptionType;
        public int dwCustomAuthKey;
        public Guid guidId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szCustomDialDll;
        /// <summary>
        /// Takes one of the VS_ values; dwfOptions2 and dwfOptions3 that follow are separate flag
        /// words.
        /// </summary>
        public int dwVpnStrategy;
        public uint dwfOptions2;
        public uint dwfOptions3;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = DNLEN + 1)]
        public string szDnsSuffix;
        public uint dwTcpWindowSize;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPrerequisitePbk;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
        public string szPrerequisiteEntry;
        public uint dwRedialCount;
        public uint dwRedialPause;
        public RASIPV6ADDR ipv6addrDns;
        public RASIPV6ADDR ipv6addrDnsAlt;
        public uint dwIPv4InterfaceMetric;
        public uint dwIPv6InterfaceMetric;
        public RASIPV6ADDR ipv6addr;
        public uint dwIPv6PrefixLength;
        public uint dwNetworkOutageTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szIDi;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szIDr;
        public int fIsImsConfig;
        /// <summary>
        /// Pointer-sized, so the total size of this struct differs between 32-bit and 64-bit
        /// processes.
        /// </summary>
        public IntPtr ImsConfig;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct RASIPADDR
    {
        public byte a, b, c, d;
    }

    /// <summary>
    /// ByValArray embeds the 16 bytes inline in the struct rather than as a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RASIPV6ADDR
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] addr;
    }

    /// <summary>
    /// Options block for RasDialDlg; ConnectVpn fills only dwSize, leaving owner window, flags and
    /// position at zero, and dwError is where the dialog can report a failure code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RASDIALDLG
    {
        public int dwSize;
        public IntPtr hwndOwner;
        public uint dwFlags;
        public int xDlg;
        public int yDlg;
        public uint dwSubEntry;
        public uint dwError;
        public IntPtr reserved;
        public IntPtr reserved2;
    }

    /// <summary>
    /// One active connection as returned by RasEnumConnections; hrasconn is the handle RasHangUp
    /// and RasGetConnectStatus accept, and szEntryName is what GetVpnConnectionHandle matches.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RASCONN
    {
        public int dwSize;
        public IntPtr hrasconn;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxEntryName + 1)]
        public string szEntryName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
        public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
        public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string szPhonebook;
        public int dwSubEntry;
        public Guid guidEntry;
        public uint dwFlags;
        public long luid;
        public Guid guidCorrelationId;
    }

    /// <summary>
    /// Status block filled by RasGetConnectStatus; rasconnstate holds the state code that
    /// IsVpnConnected compares.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct RASCONNSTATUS
    {
        public int dwSize;
        public int rasconnstate;
        public uint dwError;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceType + 1)]
        public string szDeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxDeviceName + 1)]
        public string szDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = RAS_MaxPhoneNumber + 1)]
        public string szPhoneNumber;
        public RASTUNNELENDPOINT localEndPoint;
        public RASTUNNELENDPOINT remoteEndPoint;
        public int rasconnsubstate;
    }

    /// <summary>
    /// Tunnel endpoint with a type tag and a 16-byte buffer, large enough for an IPv6 address.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RASTUNNELENDPOINT
    {
        public uint dwType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] addr;
    }

    #endregion

    #region RAS API P/Invoke Declarations

    /// <summary>
    /// With CharSet.Unicode the runtime binds these imports to the wide-character (W) exports and
    /// passes strings as UTF-16.
    /// </summary>
    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RasSetEntryProperties(
        string lpszPhonebook, string lpszEntry,
        IntPtr lpRasEntry, int dwEntryInfoSize,
        IntPtr lpbDeviceInfo, int dwDeviceInfoSize);

    /// <summary>
    /// Passing IntPtr.Zero with a size of 0 asks only for the required buffer size, which the
    /// function writes back through lpdwEntryInfoSize.
    /// </summary>
    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RasGetEntryProperties(
        string lpszPhonebook, string lpszEntry,
        IntPtr lpRasEntry, ref int lpdwEntryInfoSize,
        IntPtr lpbDeviceInfo, IntPtr lpdwDeviceInfoSize);

    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RasDeleteEntry(string lpszPhonebook, string lpszEntry);

    /// <summary>
    /// [In, Out] makes the marshaler copy the array out and back, so entries Windows fills appear
    /// in the managed array; lpcb is the buffer size in bytes and lpcConnections receives the count
    /// written.
    /// </summary>
    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RasEnumConnections(
        [In, Out] RASCONN[] lprasconn,
        ref int lpcb,
        ref int lpcConnections);

    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RasGetConnectStatus(IntPtr hrasconn, ref RASCONNSTATUS lprasconnstatus);

    [DllImport("rasapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RasHangUp(IntPtr hrasconn);

    /// <summary>
    /// Shows the system dial dialog for an entry and returns true only when the connection was
    /// established.
    /// </summary>
    [DllImport("rasdlg.dll", CharSet = CharSet.Unicode)]
    private static extern bool RasDialDlg(string lpszPhonebook, string lpszEntry,
        string lpszPhoneNumber, ref RASDIALDLG lpInfo);

    #endregion

    public WindowsVpnManager(ILogger<WindowsVpnManager> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Create an IKEv2 VPN profile
    /// </summary>
    public void CreateIkev2VpnProfile(string profileName, string serverAddress)
    {
        _logger.LogInformation("Creating IKEv2 VPN profile: {ProfileName} -> {Server}", profileName, serverAddress);
        try
        {
            // Both values sit inside single-quoted PowerShell literals, where nothing is expanded,
            // after EscapePowerShellLiteral so a quote in a name cannot end the literal early;
            // -Force suppresses confirmation prompts.
            var script = $"Add-VpnConnection -Name '{EscapePowerShellLiteral(profileName)}' -ServerAddress '{EscapePowerShellLiteral(serverAddress)}' -TunnelType IKEv2 -AuthenticationMethod MachineCertificate -EncryptionLevel Maximum -AllUserConnection -Force";
            // -EncodedCommand takes Base64 of the UTF-16LE bytes Encoding.Unicode produces, so the
            // script needs no quoting on the command line; e.g. a script of just A becomes bytes
            // 41 00 and the argument QQA=.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -EncodedCommand {Convert.ToBase64String(Encoding.Unicode.GetBytes(script))}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // Process.Start can return null; then no exit code is checked and the method goes on
            // to log success.
            using var process = Process.Start(psi);
            if (process != null)
            {
                process.WaitForExit();
                // A nonzero exit code is the only failure signal; standard error is read after the
                // process has ended and carried into the exception message.
                if (process.ExitCode != 0)
                {
                    var error = process.StandardError.ReadToEnd();
                    throw new InvalidOperationException($"Failed to create VPN profile. PowerShell error: {error}");
                }
            }
            _logger.LogInformation("VPN profile created successfully");
        }
        catch (Exception ex)
        {
            // Every exception, including the one thrown just above for a nonzero exit, is logged
            // and rewrapped, so callers receive an InvalidOperationException whose inner exception
            // holds the original.
            _logger.LogError(ex, "Failed to create VPN profile");
            throw new InvalidOperationException($"Failed to create VPN profile: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Removes the named entry from the default phonebook, which the null phonebook path selects;
    /// deleting a missing profile counts as success, and other failures are only logged as warnings
    /// while the method returns normally.
    /// </summary>
    public void DeleteVpnProfile(string profileName)
    {
        _logger.LogInformation("Deleting VPN profile: {ProfileName}", profileName);
        var result = RasDeleteEntry(null!, profileName);
        if (result != ERROR_SUCCESS && result != 2) // 2 = not found
        {
            _logger.LogWarning("Failed to delete VPN profile. Error code: {ErrorCode}", result);
        }
        else
        {
            _logger.LogInformation("VPN profile deleted successfully");
        }
    }

    /// <summary>
    /// Dials by entry name through the system dialog, which returns once the dialog closes; false
    /// covers both a user cancel and a failed dial, which this method does not tell apart.
    /// </summary>
    public bool ConnectVpn(string profileName)
    {
        _logger.LogInformation("Connecting to VPN: {ProfileName}", profileName);
        // dwSize must be the marshaled size of RASDIALDLG so the API accepts the block; every
        // other field stays zero.
        var dlgInfo = new RASDIALDLG { dwSize = Marshal.SizeOf(typeof(RASDIALDLG)) };
        bool result = RasDialDlg(null!, profileName, null!, ref dlgInfo);
        if (result)
        {
            _logger.LogInformation("VPN connected successfully");
        }
        else
        {
            _logger.LogWarning("VPN connection was cancelled or failed");
        }
        return result;
    }

    /// <summary>
    /// Hangs up only when an active connection with this entry name is found; otherwise it just
    /// logs that the VPN is not connected, so a repeated call raises no error.
    /// </summary>
    public void DisconnectVpn(string profileName)
    {
        _logger.LogInformation("Disconnecting VPN: {ProfileName}", profileName);
        IntPtr hRasConn = GetVpnConnectionHandle(profileName);
        if (hRasConn != IntPtr.Zero)
        {
            // A failed hang-up is logged as a warning, not thrown.
            uint result = RasHangUp(hRasConn);
            if (result != ERROR_SUCCESS)
            {
                _logger.LogWarning("Failed to disconnect VPN. Error code: {ErrorCode}", result);
            }
            else
            {
                _logger.LogInformation("VPN disconnected successfully");
            }
        }
        else
        {
            _logger.LogInformation("VPN not connected");
        }
    }

    /// <summary>
    /// Requires both a live handle and the connected state; a connection still dialing or
    /// authenticating has a handle but another state code, so it reports false.
    /// </summary>
    public bool IsVpnConnected(string profileName)
    {
        IntPtr hRasConn = GetVpnConnectionHandle(profileName);
        if (hRasConn == IntPtr.Zero)
        {
            return false;
        }

        // dwSize must be set before the call so RAS accepts the status block.
        var status = new RASCONNSTATUS { dwSize = Marshal.SizeOf(typeof(RASCONNSTATUS)) };
        uint result = RasGetConnectStatus(hRasConn, ref status);
        return result == ERROR_SUCCESS && status.rasconnstate == 0x2000; // RASCS_Connected
    }

    public bool VpnProfileExists(string profileName)
    {
        int size = 0;
        // No buffer and size 0: an existing entry yields 603 with the needed size written to size,
        // a missing one yields another error code, so any result other than 0 or 603 counts as
        // absent.
        uint result = RasGetEntryProperties(null!, profileName, IntPtr.Zero, ref size, IntPtr.Zero, IntPtr.Zero);
        return result == ERROR_BUFFER_TOO_SMALL || result == ERROR_SUCCESS;
    }

    /// <summary>
    /// Enumerates active RAS connections into a fixed array of 256 slots and returns the handle of
    /// the first whose entry name matches ignoring case, or IntPtr.Zero when none does.
    /// </summary>
    private IntPtr GetVpnConnectionHandle(string profileName)
    {
        int size = Marshal.SizeOf(typeof(RASCONN));
        int numConnections = 0;
        var connections = new RASCONN[256];
        // Only the first element's dwSize is set; RAS reads it to learn the structure version and
        // element size for the whole array.
        connections[0].dwSize = size;
        // Byte size covering all 256 slots; if more connections are active than fit, the call
        // returns a nonzero code and the method returns IntPtr.Zero.
        int bufferSize = size * connections.Length;

        uint result = RasEnumConnections(connections, ref bufferSize, ref numConnections);
        if (result != ERROR_SUCCESS || numConnections == 0)
        {
            return IntPtr.Zero;
        }

        // Only the first numConnections slots hold data; the rest of the array keeps default
        // values.
        for (int i = 0; i < numConnections; i++)
        {
            if (connections[i].szEntryName.Equals(profileName, StringComparison.OrdinalIgnoreCase))
            {
                return connections[i].hrasconn;
            }
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// Doubles each single-quote character so the text can sit inside a PowerShell single-quoted
    /// string; PowerShell treats the straight quote and the marks U+2018 to U+201B alike, so each
    /// is doubled, e.g. it's becomes it''s. Null and empty input both give an empty string.
    /// </summary>
    private static string EscapePowerShellLiteral(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (ch == '\'' || ch == '\u2018' || ch == '\u2019' || ch == '\u201A' || ch == '\u201B')
            {
                // This extra copy precedes the unconditional append below, producing the doubled
                // pair.
                builder.Append(ch);
            }
            builder.Append(ch);
        }
        return builder.ToString();
    }
}
