using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using AlleNo.Server.Data;
using AlleNo.Shared.Dtos;
using Microsoft.EntityFrameworkCore;

namespace AlleNo.Server.Services;

/// <summary>
/// Wake-on-LAN: startet einen ausgeschalteten PC per „Magic Packet" (6x FF + MAC x16
/// als Broadcast, UDP-Port 9). Wir brauchen nicht exklusiv auf Port 9 zu lauschen —
/// es reicht, einen Broadcast an das Subnetz zu schicken.
///
/// Voraussetzungen wie bei jedem WoL: Wake-on-LAN im BIOS/UEFI aktiv, der
/// Netzwerkadapter darf nach dem Herunterfahren Strom ziehen, und das Signal kommt
/// nur im selben Netz zur Maschine (kein Router-übergreifendes WoL ohne zusätzliche
/// Konfiguration).
/// </summary>
public sealed class WakeOnLanService
{
    /// <summary>
    /// Web defaults match property names case-insensitively, so camelCase JSON maps onto NicDto.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// WoL läuft über den üblichen WoL-Port 9.
    /// </summary>
    private const int WolPort = 9;
    private const int PacketsPerMac = 3;

    private readonly AlleNoDbContext _db;
    private readonly ILogger<WakeOnLanService> _logger;

    public WakeOnLanService(AlleNoDbContext db, ILogger<WakeOnLanService> logger)
    {
        _db = db;
        _logger = logger;
    }

    public async Task<WakeResult> WakeAsync(Guid deviceId)
    {
        // The device is read-only here, so change tracking is skipped.
        var device = await _db.Devices.AsNoTracking()
            .Include(d => d.HardwareInventory)
            .FirstOrDefaultAsync(d => d.Id == deviceId);
        if (device == null)
        {
            return new WakeResult(Success: false, Message: "Dieser PC existiert nicht (mehr).");
        }

        var macs = ExtractMacs(device.HardwareInventory?.NicsJson);
        if (macs.Count == 0)
        {
            return new WakeResult(
                Success: false,
                Message: "Für diesen PC ist noch keine MAC-Adresse bekannt — er muss sich einmal " +
                         "mit Hardware-Inventar gemeldet haben, bevor er geweckt werden kann.");
        }

        // There is always at least the general broadcast target.
        var targets = BuildBroadcastTargets(device.IpAddress);
        try
        {
            using var udp = new UdpClient();
            udp.EnableBroadcast = true;
            foreach (var mac in macs)
            {
                var packet = BuildMagicPacket(mac);
                foreach (var target in targets)
                {
                    // UDP gives no delivery confirmation, so each packet is repeated. The total is
                    // MACs × targets × 3. For example, 2 adapters and 2 targets give 12 sends.
                    for (var i = 0; i < PacketsPerMac; i++)
                    {
                        await udp.SendAsync(packet, new IPEndPoint(target, WolPort));
                    }
                }
            }
        }
        catch (SocketException ex)
        {
            _logger.LogWarning(ex, "Wake-on-LAN für {Hostname} fehlgeschlagen.", device.Hostname);
            return new WakeResult(false, "Das Aufweck-Signal konnte nicht gesendet werden: " + ex.Message);
        }

        _logger.LogInformation("Wake-on-LAN an {Hostname} gesendet ({MacCount} Adapter).", device.Hostname, macs.Count);
        return new WakeResult(
            Success: true,
            Message: $"Aufweck-Signal an „{device.Hostname}“ gesendet. Der PC braucht zum Starten ein bis zwei Minuten " +
                     "und erscheint dann als online. Voraussetzung: Wake-on-LAN ist im BIOS/UEFI und am Netzwerkadapter " +
                     "aktiviert, und der PC hängt per Kabel im Netz.");
    }

    /// <summary>
    /// Holt die bekannten MAC-Adressen aus dem Hardware-Inventar; doppelte oder ungültige verwerfen wir.
    /// </summary>
    internal static IReadOnlyList<byte[]> ExtractMacs(string? nicsJson)
    {
        if (string.IsNullOrWhiteSpace(nicsJson))
        {
            return Array.Empty<byte[]>();
        }

        List<NicDto>? nics;
        try
        {
            nics = JsonSerializer.Deserialize<List<NicDto>>(nicsJson, JsonOpts);
        }
        catch (JsonException)
        {
            // Malformed inventory JSON is treated like no inventory, so the caller reports that no
            // MAC address is known.
            return Array.Empty<byte[]>();
        }

        var result = new List<byte[]>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // JSON "null" deserializes to null and yields an empty list.
        foreach (var nic in nics ?? new List<NicDto>())
        {
            // Duplicates are compared as parsed bytes, so "aa:bb:cc:dd:ee:ff" and
            // "AA-BB-CC-DD-EE-FF" count as one adapter. Invalid entries are skipped silently.
            if (TryParseMac(nic.MacAddress, out var mac) && seen.Add(Convert.ToHexString(mac)))
            {
                result.Add(mac);
            }
        }
        return result;
    }

    /// <summary>Parst eine MAC-Adresse in ihren üblichen Schreibweisen (A1:B2, A1-B2, A1b2...).</summary>
    internal static bool TryParseMac(string? text, out byte[] mac)
    {
        mac = Array.Empty<byte>();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Only colons and hyphens are removed. Dots or inner spaces leave more than 12 characters,
        // and the entry is rejected.
        var hex = text.Replace(":", "").Replace("-", "").Trim();
        if (hex.Length != 12)
        {
            return false;
        }

        try
        {
            // Convert.FromHexString accepts either letter case. Non-hex characters throw
            // FormatException, which counts as invalid.
            mac = Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            return false;
        }

        // 00:00:... ist keine gültige echte Adresse, ff:ff:... ist Broadcast — beides verwerfen.
        return mac.Any(b => b != 0) && mac.Any(b => b != 0xFF);
    }

    /// <summary>Baut ein Magic Packet: 6 Byte 0xFF, dann die MAC-Adresse 16-mal wiederholt.</summary>
    internal static byte[] BuildMagicPacket(byte[] mac)
    {
        // 6 bytes of 0xFF plus 16 × 6 MAC bytes makes 102 bytes. The mac must be exactly 6 bytes,
        // which TryParseMac guarantees.
        var packet = new byte[6 + (16 * 6)];
        packet.AsSpan(0, 6).Fill(0xFF);
        for (var i = 0; i < 16; i++)
        {
            mac.CopyTo(packet, 6 + (i * 6));
        }

        return packet;
    }

    /// <summary>
    /// Zielt ans Subnetz des PCs (erste drei Oktetten + .255) und zusätzlich auf den generellen
    /// 255.255.255.255-Broadcast.
    /// </summary>
    internal static IReadOnlyList<IPAddress> BuildBroadcastTargets(string? lastKnownIp)
    {
        var targets = new List<IPAddress> { IPAddress.Broadcast };
        // IPv6 addresses, or a missing or unreadable last known IP, leave only the general
        // broadcast.
        if (IPAddress.TryParse(lastKnownIp, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = ip.GetAddressBytes();
            bytes[3] = 255;
            var subnet = new IPAddress(bytes);
            // Only an address of the form 255.255.255.x turns into the general broadcast here.
            // Skipping it keeps the same target from being sent twice.
            if (!subnet.Equals(IPAddress.Broadcast))
            {
                targets.Add(subnet);
            }
        }

        return targets;
    }
}
