using System;
using System.Diagnostics;
using System.Text;
using AlienLabs.AlienFX.Communication;
using AlienLabs.MasterIOBoard.Communication;
using AlienLabs.Tools.Classes;
using LightFX;

// The calling program's part: the devices are plugged into the stand-in, as the machine would
// have them, then the library finds them, sets lights and sends them.
AlienFXDeviceRepository.Plug(new AlienFXCapableDevice { Description = "Demo chassis", ProductId = "0x0511", DeviceType = DeviceType.Chassis, Model = "DemoChassis", IsPresent = true });
AlienFXDeviceRepository.Plug(new GenericDevice
{
    Description = "Desk strip",
    ProductId = "strip",
    IsPresent = true,
    Lights =
    {
        new LightData { Description = "Strip left", Location = (uint)LFX_Position.LFX_Front_Lower_Left },
        new LightData { Description = "Strip right", Location = (uint)LFX_Position.LFX_Front_Lower_Right },
    },
});
// System type 1 makes the chassis report itself as a desktop when its description is read.
PCSystemTypeReader.SystemType = 1;

LightFXController controller = new LightFXController();
Console.WriteLine($"LFX_Initialize: {controller.LFX_Initialize()}");

controller.LFX_GetNumDevices(out uint numDevices);
for (uint dev = 0; dev < numDevices; ++dev)
{
    controller.LFX_GetDeviceDescription(dev, out StringBuilder description, 255, out LFX_DeviceType type);
    Console.WriteLine($"Device {dev}: {description} ({type})");
    controller.LFX_GetNumLights(dev, out uint numLights);
    for (uint light = 0; light < numLights; ++light)
    {
        controller.LFX_GetLightDescription(dev, light, out StringBuilder lightDescription, 255);
        controller.LFX_GetLightLocation(dev, light, out LFX_Position location);
        controller.LFX_GetLightColor(dev, light, out LFX_ColorStruct color);
        Console.WriteLine($"  Light {light}: {lightDescription}, {location}, colour {color.ToRealColor():X6}");
    }
}

// The colours set by these two calls go out with the LFX_Update just below.
controller.LFX_SetLightColor(0, 0, new LFX_ColorStruct(255, 0, 0, 255));
// LFX_All_Right reaches the strip's front lower right light, so both devices have changed before
// the update.
controller.LFX_Light(LFX_Position.LFX_All_Right, new LFX_ColorStruct(128, 255, 0, 0));
Console.WriteLine($"LFX_Update: {controller.LFX_Update()}");

// The sending thread hands one visualization per changed device to the stand-in.
Stopwatch waited = Stopwatch.StartNew();
// Two sends are expected, one for the chassis and one for the strip. The five second cap ends the
// wait if fewer arrive.
while (CommunicationService.Sent.Count < 2 && waited.ElapsedMilliseconds < 5000)
    System.Threading.Thread.Sleep(10);
foreach ((string productId, VisualizationData data) in CommunicationService.Sent)
{
    Console.WriteLine($"Sent to {productId}: tempo {data.Tempo}, duration {data.ShortActionDuration}");
    data.Packets.ForEach(packet => Console.WriteLine("  " + Convert.ToHexString(packet)));
}

// Release comes last because the sending thread runs in the foreground.
Console.WriteLine($"LFX_Release: {controller.LFX_Release()}");
