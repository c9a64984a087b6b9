// Stand-in for the vendor's packet library: turns one light command into the bytes sent to the
// device. The layout is this stand-in's own: packet index, action, the zone mask (4 bytes, high
// byte first), then red, green and blue of the primary and of the secondary colour.
namespace AlienLabs.AlienFX.Tools {
    using System.Collections.Generic;
    using System.Globalization;

    public enum ActionEnum : byte {
        Morph = 1,
        Pulse = 2,
        Color = 3
    }

    public class PacketConverter {
        /// <summary>
        /// The controller passes 0 and true for the two reserved arguments; the packet carries
        /// neither.
        /// </summary>
        public List<byte[]> ConvertToByteArray(ActionEnum action, byte packetIndex, int reserved, uint zoneMask, string primaryHex, string secondaryHex, bool reservedFlag) {
            uint primary = uint.Parse(primaryHex, NumberStyles.HexNumber);
            uint secondary = uint.Parse(secondaryHex, NumberStyles.HexNumber);
            byte[] packet = {
                packetIndex, (byte)action,
                (byte)(zoneMask >> 24), (byte)(zoneMask >> 16), (byte)(zoneMask >> 8), (byte)zoneMask,
                (byte)(primary >> 16), (byte)(primary >> 8), (byte)primary,
                (byte)(secondary >> 16), (byte)(secondary >> 8), (byte)secondary
            };
            return new List<byte[]> { packet };
        }
    }
}
