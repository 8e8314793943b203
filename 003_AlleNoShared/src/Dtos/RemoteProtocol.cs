using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text.Json;

namespace AlleNo.Shared.Dtos;

/// <summary>
/// Rahmen der Fernwartung, gemeinsam für Agent, Relais und Browser (<c>wwwroot/js/remote.js</c>):
/// eine binäre WebSocket-Nachricht je Protokollnachricht, erstes Byte = <see cref="RemoteMessageType"/>,
/// danach die Nutzlast als JSON (Web-Vorgaben) des passenden Records; Text (DesktopChanged, Notice) als
/// JSON-Zeichenkette. Ausnahme Tile: <see cref="TileHeaderLength"/> Bytes Kopf mit X, Y, Breite, Höhe
/// (je uint16, little-endian, in Pixeln von <see cref="RemoteScreenInfo"/>), dahinter das JPEG.
/// Maus: Button 0 = nur Bewegung, 1 links, 2 rechts, 3 Mitte; Wheel in Windows-Einheiten (120 je Raste,
/// positiv = nach oben).
/// </summary>
public static class RemoteProtocol
{
    /// <summary>Kopfzeile, in der der Agent das Beitritts-Geheimnis beim Verbindungsaufbau mitschickt.</summary>
    public const string SecretHeader = "X-AlleNo-Remote-Secret";

    public const int TileHeaderLength = 9;

    public static byte[] Encode(RemoteMessageType type) => [(byte)type];

    public static byte[] Encode<T>(RemoteMessageType type, T payload)
        => [(byte)type, .. JsonSerializer.SerializeToUtf8Bytes(payload, JsonDefaults.Web)];

    public static T? Decode<T>(ReadOnlySpan<byte> message) => JsonSerializer.Deserialize<T>(message[1..], JsonDefaults.Web);

    public static byte[] EncodeTile(int x, int y, int width, int height, ReadOnlySpan<byte> jpeg)
    {
        var message = new byte[TileHeaderLength + jpeg.Length];
        message[0] = (byte)RemoteMessageType.Tile;
        BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(1), (ushort)x);
        BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(3), (ushort)y);
        BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(5), (ushort)width);
        BinaryPrimitives.WriteUInt16LittleEndian(message.AsSpan(7), (ushort)height);
        jpeg.CopyTo(message.AsSpan(TileHeaderLength));
        return message;
    }

    /// <summary>Liest eine ganze Nachricht; null, sobald die Gegenseite schließt.</summary>
    public static async Task<byte[]?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, ct);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }

            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return message.ToArray();
            }
        }
    }
}
