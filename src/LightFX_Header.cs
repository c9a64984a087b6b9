/*
 * Declares the COM-visible contract for a light controller and the types it passes: result codes,
 * device kinds, action kinds, a flag set of light positions and a colour struct. Callers name a
 * light either by device and light index or by a position mask, and every method returns an
 * LFX_Result. Colours carry their own brightness byte, which ToRealColor folds into the 24-bit
 * colour a light actually shows.
 */
namespace LightFX {
    using System;
    using System.Text;
    using System.Runtime.InteropServices;

    /// <summary>
    /// COM clients find this interface by its fixed Guid, so changing it breaks registered clients.
    /// The dual interface type lets clients bind either by name through IDispatch or directly
    /// through the vtable.
    /// </summary>
    [ComVisible(true)]
    [Guid("DDFB3915-0098-4de9-8857-A64B5A0CB7A7")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ILigthController {
        LFX_Result LFX_Initialize();
        LFX_Result LFX_Release();
        LFX_Result LFX_Reset();
        LFX_Result LFX_Update();
        LFX_Result LFX_UpdateDefault();
        LFX_Result LFX_GetNumDevices(out uint numDevices);
        /// <summary>
        /// Text comes back through an out StringBuilder, with an int size argument passed next to
        /// it.
        /// </summary>
        LFX_Result LFX_GetDeviceDescription(uint devIndex, out StringBuilder devDesc, int devDescSize, out LFX_DeviceType devType);
        LFX_Result LFX_GetNumLights(uint devIndex, out uint numLights);
        LFX_Result LFX_GetLightDescription(uint devIndex, uint lightIndex, out StringBuilder lightDesc, int devDescSize);
        LFX_Result LFX_GetLightLocation(uint devIndex, uint lightIndex, out LFX_Position lightLoc);
        LFX_Result LFX_GetLightColor(uint devIndex, uint lightIndex, out LFX_ColorStruct lightCol);
        LFX_Result LFX_SetLightColor(uint devIndex, uint lightIndex, LFX_ColorStruct lightCol);
        /// <summary>
        /// Position-based calls take a mask of LFX_Position flags instead of a device and light
        /// index. One value can therefore name several locations, such as LFX_All_Left for the nine
        /// left positions.
        /// </summary>
        LFX_Result LFX_Light(LFX_Position locationMask, LFX_ColorStruct lightCol);
        LFX_Result LFX_SetLightActionColor(uint devIndex, uint lightIndex, LFX_ActionEnum actionType, LFX_ColorStruct primaryCol);
        /// <summary>
        /// The Ex variants take a secondary colour in addition to the primary one.
        /// </summary>
        LFX_Result LFX_SetLightActionColorEx(uint devIndex, uint lightIndex, LFX_ActionEnum actionType, LFX_ColorStruct primaryCol, LFX_ColorStruct secondaryCol);
        /// <summary>
        /// Names the light by an ID instead of by its index on the device.
        /// </summary>
        LFX_Result LFX_SetLightActionColorExByID(uint devIndex, uint lightID, LFX_ActionEnum actionType, LFX_ColorStruct primaryCol, LFX_ColorStruct secondaryCol);
        LFX_Result LFX_ActionColor(LFX_Position locationMask, LFX_ActionEnum actionType, LFX_ColorStruct primaryCol);
        LFX_Result LFX_ActionColorEx(LFX_Position locationMask, LFX_ActionEnum actionType, LFX_ColorStruct primaryCol, LFX_ColorStruct secondaryCol);
        /// <summary>
        /// Timing is an int and the action duration a double; CommandParameter carries both, as
        /// Timing and ShortActionDuration.
        /// </summary>
        LFX_Result LFX_SetTiming(int newTiming);
        LFX_Result LFX_GetVersion(out StringBuilder version, int versionSize);
        LFX_Result LFX_SetActionDuration(double duration);
    }

    [ComVisible(true)]
    public enum LFX_ActionEnum : uint {
        Morph = 1,
        Pulse = 2,
        Color = 3,
    };

    [ComVisible(true), Flags]
    public enum LFX_Position : uint { // this enum is a flag,
        LFX_Front_Lower_Left = 1 << 0,
        LFX_Front_Lower_Center = 1 << 1,
        LFX_Front_Lower_Right = 1 << 2,
        LFX_Front_Middle_Left = 1 << 3,
        LFX_Front_Middle_Center = 1 << 4,
        LFX_Front_Middle_Right = 1 << 5,
        LFX_Front_Upper_Left = 1 << 6,
        LFX_Front_Upper_Center = 1 << 7,
        LFX_Front_Upper_Right = 1 << 8,
        LFX_Middle_Lower_Left = 1 << 9,
        LFX_Middle_Lower_Center = 1 << 10,
        LFX_Middle_Lower_Right = 1 << 11,
        LFX_Middle_Middle_Left = 1 << 12,
        LFX_Middle_Middle_Center = 1 << 13,
        LFX_Middle_Middle_Right = 1 << 14,
        LFX_Middle_Upper_Left = 1 << 15,
        LFX_Middle_Upper_Center = 1 << 16,
        LFX_Middle_Upper_Right = 1 << 17,
        LFX_Rear_Lower_Left = 1 << 18,
        LFX_Rear_Lower_Center = 1 << 19,
        LFX_Rear_Lower_Right = 1 << 20,
        LFX_Rear_Middle_Left = 1 << 21,
        LFX_Rear_Middle_Center = 1 << 22,
        LFX_Rear_Middle_Right = 1 << 23,
        LFX_Rear_Upper_Left = 1 << 24,
        LFX_Rear_Upper_Center = 1 << 25,
        LFX_Rear_Upper_Right = 1 << 26,
        /// <summary>
        /// LFX_All sets all 27 bits, giving 0x7FFFFFF. Each named group below selects nine bits:
        /// one column (left or right), one row (upper or lower) or one layer (front or rear).
        /// </summary>
        LFX_All = LFX_Front_Lower_Left | LFX_Front_Lower_Center | LFX_Front_Lower_Right
        | LFX_Front_Middle_Left | LFX_Front_Middle_Center | LFX_Front_Middle_Right
        | LFX_Front_Upper_Left | LFX_Front_Upper_Center | LFX_Front_Upper_Right
        | LFX_Middle_Lower_Left | LFX_Middle_Lower_Center | LFX_Middle_Lower_Right
        | LFX_Middle_Middle_Left | LFX_Middle_Middle_Center | LFX_Middle_Middle_Right
        | LFX_Middle_Upper_Left | LFX_Middle_Upper_Center | LFX_Middle_Upper_Right
        | LFX_Rear_Lower_Left | LFX_Rear_Lower_Center | LFX_Rear_Lower_Right
        | LFX_Rear_Middle_Left | LFX_Rear_Middle_Center | LFX_Rear_Middle_Right
        | LFX_Rear_Upper_Left | LFX_Rear_Upper_Center | LFX_Rear_Upper_Right,
        LFX_All_Right = LFX_Front_Lower_Right | LFX_Front_Middle_Right | LFX_Front_Upper_Right
        | LFX_Middle_Lower_Right | LFX_Middle_Middle_Right | LFX_Middle_Upper_Right
        | LFX_Rear_Lower_Right | LFX_Rear_Middle_Right | LFX_Rear_Upper_Right,
        LFX_All_Left = LFX_Front_Lower_Left | LFX_Front_Middle_Left | LFX_Front_Upper_Left
        | LFX_Middle_Lower_Left | LFX_Middle_Middle_Left | LFX_Middle_Upper_Left
        | LFX_Rear_Lower_Left | LFX_Rear_Middle_Left | LFX_Rear_Upper_Left,
        LFX_All_Upper = LFX_Front_Upper_Left | LFX_Front_Upper_Center | LFX_Front_Upper_Right
        | LFX_Middle_Upper_Left | LFX_Middle_Upper_Center | LFX_Middle_Upper_Right
        | LFX_Rear_Upper_Left | LFX_Rear_Upper_Center | LFX_Rear_Upper_Right,
        LFX_All_Lower = LFX_Front_Lower_Left | LFX_Front_Lower_Center | LFX_Front_Lower_Right
        | LFX_Middle_Lower_Left | LFX_Middle_Lower_Center | LFX_Middle_Lower_Right
        | LFX_Rear_Lower_Left | LFX_Rear_Lower_Center | LFX_Rear_Lower_Right,
        LFX_All_Front = LFX_Front_Lower_Left | LFX_Front_Lower_Center | LFX_Front_Lower_Right
        | LFX_Front_Middle_Left | LFX_Front_Middle_Center | LFX_Front_Middle_Right
        | LFX_Front_Upper_Left | LFX_Front_Upper_Center | LFX_Front_Upper_Right,
        LFX_All_Rear = LFX_Rear_Lower_Left | LFX_Rear_Lower_Center | LFX_Rear_Lower_Right
        | LFX_Rear_Middle_Left | LFX_Rear_Middle_Center | LFX_Rear_Middle_Right
        | LFX_Rear_Upper_Left | LFX_Rear_Upper_Center | LFX_Rear_Upper_Right,
    }

    /// <summary>
    /// A colour with its brightness; brightness 255 shows the colour at full strength.
    /// </summary>
    [ComVisible(true)]
    [StructLayout(LayoutKind.Sequential)]
    public struct LFX_ColorStruct {
        /// <summary>
        /// Sequential layout keeps the declared field order in memory, so the struct is four bytes:
        /// brightness first, then red, green and blue.
        /// </summary>
        public byte brightness;
        public byte red;
        public byte green;
        public byte blue;

        public LFX_ColorStruct(byte brightness, byte red, byte green, byte blue) {
            this.brightness = brightness;
            this.red = red;
            this.green = green;
            this.blue = blue;
        }

        /// <summary>
        /// The colour the light really shows, each channel scaled by brightness / 255, packed as
        /// 0xRRGGBB.
        /// </summary>
        public uint ToRealColor() {
            // Each byte is promoted to int before multiplying, so nothing overflows (at most 255 *
            // 255 = 65025), and the division by 255 truncates. For example, red 200 at brightness
            // 128 gives 25600 / 255 = 100, and brightness 0 turns any colour into 0x000000.
            return (uint)(red * brightness / 255) << 16 | (uint)(green * brightness / 255) << 8 | (uint)(blue * brightness / 255);
        }
    }

    [ComVisible(true)]
    public enum LFX_DeviceType : int {
        /// <summary>
        /// Unknown is 0, so a zero-initialised value reads as an unknown device.
        /// </summary>
        LFX_DevType_Unknown = 0,
        LFX_DevType_Notebook = 1,
        LFX_DevType_Desktop = 2,
        LFX_DevType_Mouse = 3,
        LFX_DevType_Keyboard = 4,
        LFX_DevType_Custom = 5
    };

    [ComVisible(true)]
    public enum LFX_Result : int {
        /// <summary>
        /// Only LFX_Success is zero and every other value marks a distinct failure, so success can
        /// be tested by comparing with 0.
        /// </summary>
        LFX_Success = 0,
        LFX_Failure = 1,
        LFX_Error_NoInit = 2,
        LFX_Error_NoDevs = 3,
        LFX_Error_NoLights = 4,
        LFX_Error_BuffSize = 5
    };
}
