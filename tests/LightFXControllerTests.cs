using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using AlienLabs.AlienFX.Communication;
using AlienLabs.AlienFX.Tools.Classes;
using AlienLabs.MasterIOBoard.Communication;
using AlienLabs.Tools;
using AlienLabs.Tools.Classes;
using LightFX;
using Xunit;

// The stand-ins' state is shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LightFX.Tests
{
    public class LightFXControllerTests : IDisposable
    {
        private static readonly LFX_ColorStruct Red = new LFX_ColorStruct(255, 255, 0, 0);
        private static readonly LFX_ColorStruct Green = new LFX_ColorStruct(255, 0, 255, 0);
        private static readonly LFX_ColorStruct Blue = new LFX_ColorStruct(255, 0, 0, 255);

        private readonly LightFXController controller;

        public LightFXControllerTests()
        {
            // Unplugs whatever an earlier test left in the shared device list. The repository is
            // disposed straight after, so it stops receiving plug events.
            using (AlienFXDeviceRepository _repository = ObjectFactory.NewAlienFXDeviceRepository())
                _repository.AllDevices.ForEach(AlienFXDeviceRepository.Unplug);
            // No recorded sends, instant sends, API access on, and system type 0, which the device
            // test reads as an unknown type.
            CommunicationService.ClearSent();
            CommunicationService.SendMilliseconds = 0;
            ApplicationSettings.EnableAPIAccess = true;
            PCSystemTypeReader.SystemType = 0;
            // Built after the reset, so it starts uninitialized and sees only the devices this
            // test plugs.
            this.controller = new LightFXController();
        }

        // The sending thread is a foreground thread: every test ends with LFX_Release.
        public void Dispose()
        {
            this.controller.LFX_Release();
        }

        /// <summary>
        /// The model names the resource assembly loaded from the program folder. DemoChassis is the
        /// sample; another name gives the chassis different lights and limits.
        /// </summary>
        private static AlienFXCapableDevice Chassis(string model = "DemoChassis")
        {
            return new AlienFXCapableDevice { Description = "Demo chassis", ProductId = "0x0511", DeviceType = DeviceType.Chassis, Model = model, IsPresent = true };
        }

        /// <summary>
        /// The strip's lights come from its own list. Left and right locations let zone tests reach
        /// each one separately.
        /// </summary>
        private static GenericDevice Strip()
        {
            return new GenericDevice
            {
                Description = "Desk strip",
                ProductId = "strip",
                IsPresent = true,
                Lights =
                {
                    new LightData { Description = "Strip left", Location = (uint)LFX_Position.LFX_Front_Lower_Left },
                    new LightData { Description = "Strip right", Location = (uint)LFX_Position.LFX_Front_Lower_Right },
                },
            };
        }

        /// <summary>
        /// Devices are plugged first, so they are in the list when the controller starts.
        /// </summary>
        private void Initialize(params AlienFXCapableDevice[] devices)
        {
            Array.ForEach(devices, AlienFXDeviceRepository.Plug);
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_Initialize());
        }

        private LFX_ColorStruct ColorOf(uint devIndex, uint lightIndex)
        {
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_GetLightColor(devIndex, lightIndex, out LFX_ColorStruct _color));
            return _color;
        }

        // Updates, then polls what the stand-in recorded until it holds count visualizations.
        private List<(string ProductId, VisualizationData Data)> UpdateAndWaitForSent(int count)
        {
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_Update());
            Stopwatch _waited = Stopwatch.StartNew();
            // Sent is copied afresh on each pass. The five second cap keeps a missing send from
            // hanging the test; the asserts that follow then fail on the count.
            while (CommunicationService.Sent.Count < count && _waited.ElapsedMilliseconds < 5000)
                Thread.Sleep(5);
            return CommunicationService.Sent;
        }

        private static string[] Packets(VisualizationData data)
        {
            return data.Packets.Select(Convert.ToHexString).ToArray();
        }

        [Fact]
        public void Session_StartsAndDisablesTheController_AndReleaseLetsASendFinish_ThenCallsAnswerNoInit()
        {
            AlienFXDeviceRepository.Plug(Chassis());
            AlienFXDeviceRepository.Plug(Strip());
            // Before LFX_Initialize the controller answers LFX_Error_NoInit even with devices
            // plugged.
            Assert.Equal(LFX_Result.LFX_Error_NoInit, this.controller.LFX_GetNumDevices(out _));

            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_Initialize());
            // Initializing is expected to tell the program that normally drives the lights to let
            // go of them.
            Assert.True(ControllerStatusEventManager.ControllerDisabled);

            // Released while the first of two devices' visualizations is out, the second still goes.
            CommunicationService.SendMilliseconds = 100;
            // With each send sleeping 100 milliseconds, UpdateAndWaitForSent(1) returns while the
            // second device's send is still asleep.
            this.controller.LFX_Light(LFX_Position.LFX_All, Red);
            this.UpdateAndWaitForSent(1);
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_Release());
            Assert.Equal(2, CommunicationService.Sent.Count);
            // Release hands the lights back and leaves the controller uninitialized again.
            Assert.False(ControllerStatusEventManager.ControllerDisabled);
            Assert.Equal(LFX_Result.LFX_Error_NoInit, this.controller.LFX_GetNumDevices(out _));
        }

        [Fact]
        public void Initialize_WithApiAccessOff_FailsWithoutTouchingDevices()
        {
            AlienFXDeviceRepository.Plug(Chassis());
            ApplicationSettings.EnableAPIAccess = false;

            // With access off, initializing fails, and the controller is neither disabled nor
            // initialized.
            Assert.Equal(LFX_Result.LFX_Failure, this.controller.LFX_Initialize());
            Assert.False(ControllerStatusEventManager.ControllerDisabled);
            Assert.Equal(LFX_Result.LFX_Error_NoInit, this.controller.LFX_GetNumDevices(out _));
        }

        [Fact]
        public void Initialize_WithNoPresentDevice_AnswersNoDevs()
        {
            AlienFXCapableDevice _absent = Chassis();
            _absent.IsPresent = false;
            AlienFXDeviceRepository.Plug(_absent);

            // A device that is listed but not present does not count, which leaves none.
            Assert.Equal(LFX_Result.LFX_Error_NoDevs, this.controller.LFX_Initialize());
        }

        [Fact]
        public void Devices_CountsPresentOnes_AndDescribesEachType()
        {
            AlienFXCapableDevice _absent = Chassis();
            _absent.IsPresent = false;
            AlienFXCapableDevice _mouse = new AlienFXCapableDevice { Description = "Mouse", ProductId = "mouse", DeviceType = DeviceType.Mouse, IsPresent = true };
            AlienFXCapableDevice _keyboard = new AlienFXCapableDevice { Description = "Keyboard", ProductId = "keyboard", DeviceType = DeviceType.Keyboard, IsPresent = true };
            // The absent chassis is skipped, so the present devices take indexes 0 to 3: chassis,
            // strip, mouse, keyboard.
            this.Initialize(_absent, Chassis(), Strip(), _mouse, _keyboard);

            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_GetNumDevices(out uint _count));
            Assert.Equal(4u, _count);

            LFX_DeviceType TypeOf(uint devIndex)
            {
                Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_GetDeviceDescription(devIndex, out _, 255, out LFX_DeviceType _type));
                return _type;
            }
            // The chassis type follows the machine type on each call: system type 0 gives unknown,
            // 1 desktop and 2 notebook.
            Assert.Equal(LFX_DeviceType.LFX_DevType_Unknown, TypeOf(0));
            PCSystemTypeReader.SystemType = 1;
            Assert.Equal(LFX_DeviceType.LFX_DevType_Desktop, TypeOf(0));
            PCSystemTypeReader.SystemType = 2;
            Assert.Equal(LFX_DeviceType.LFX_DevType_Notebook, TypeOf(0));
            // The strip is a GenericDevice, whose constructor sets DeviceType.Custom.
            Assert.Equal(LFX_DeviceType.LFX_DevType_Custom, TypeOf(1));
            Assert.Equal(LFX_DeviceType.LFX_DevType_Mouse, TypeOf(2));
            Assert.Equal(LFX_DeviceType.LFX_DevType_Keyboard, TypeOf(3));

            // "Demo chassis" has 12 characters. A size of 12 is enough and 11 answers
            // LFX_Error_BuffSize, so no room for a terminator is needed.
            this.controller.LFX_GetDeviceDescription(0, out StringBuilder _description, 12, out _);
            Assert.Equal("Demo chassis", _description.ToString());
            Assert.Equal(LFX_Result.LFX_Error_BuffSize, this.controller.LFX_GetDeviceDescription(0, out _, 11, out _));
            // Index 4 is one past the four present devices.
            Assert.Equal(LFX_Result.LFX_Failure, this.controller.LFX_GetDeviceDescription(4, out _, 255, out _));
        }

        [Fact]
        public void Lights_ComeFromTheModelInIndexOrder_AndFromGenericDevices()
        {
            this.Initialize(Chassis(), Strip());

            string DescriptionOf(uint devIndex, uint lightIndex)
            {
                Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_GetLightDescription(devIndex, lightIndex, out StringBuilder _description, 255));
                return _description.ToString();
            }
            this.controller.LFX_GetNumLights(0, out uint _chassisLights);
            // The chassis lights and their descriptions come from the DemoChassis model assembly,
            // in light index order.
            Assert.Equal(new[] { "Keyboard", "Left speaker", "Right speaker", "Logo" }, Enumerable.Range(0, (int)_chassisLights).Select(i => DescriptionOf(0, (uint)i)));
            this.controller.LFX_GetLightLocation(0, 3, out LFX_Position _logo);
            Assert.Equal(LFX_Position.LFX_Middle_Upper_Center, _logo);

            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_GetNumLights(1, out uint _stripLights));
            Assert.Equal(2u, _stripLights);
            Assert.Equal("Strip right", DescriptionOf(1, 1));
            this.controller.LFX_GetLightLocation(1, 1, out LFX_Position _right);
            Assert.Equal(LFX_Position.LFX_Front_Lower_Right, _right);
            // A light nobody has set reads back as the default colour struct.
            Assert.Equal(new LFX_ColorStruct(), this.ColorOf(1, 1));

            // The strip has only lights 0 and 1.
            Assert.Equal(LFX_Result.LFX_Error_NoLights, this.controller.LFX_GetLightColor(1, 2, out _));
        }

        [Fact]
        public void OneLight_IsSetByIndexOrById_AndReadBack()
        {
            this.Initialize(Chassis(), Strip());

            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_SetLightColor(0, 0, Red));
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_SetLightActionColor(0, 1, LFX_ActionEnum.Pulse, Green));
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_SetLightActionColorEx(1, 0, LFX_ActionEnum.Color, Blue, Red));
            // This call works by ID, not index: ID 6 is expected to set chassis light 3, as
            // ColorOf(0, 3) reads back below.
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_SetLightActionColorExByID(0, 6, LFX_ActionEnum.Morph, Green, Blue));
            Assert.Equal(new[] { Red, Green, Blue, Green }, new[] { this.ColorOf(0, 0), this.ColorOf(0, 1), this.ColorOf(1, 0), this.ColorOf(0, 3) });

            // No chassis light is expected to carry ID 2, so this call fails.
            Assert.Equal(LFX_Result.LFX_Failure, this.controller.LFX_SetLightActionColorExByID(0, 2, LFX_ActionEnum.Color, Red, Red));
        }

        [Fact]
        public void Zones_SetEveryLightOverlappingTheMask_OnEveryDevice()
        {
            this.Initialize(Chassis(), Strip());

            // LFX_All_Left overlaps the left speaker and the strip's front lower left light. It
            // does not overlap the keyboard light, which keeps its default colour.
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_Light(LFX_Position.LFX_All_Left, Red));
            Assert.Equal(new[] { new LFX_ColorStruct(), Red, Red }, new[] { this.ColorOf(0, 0), this.ColorOf(0, 1), this.ColorOf(1, 0) });
            this.controller.LFX_ActionColor(LFX_Position.LFX_Front_Lower_Right, LFX_ActionEnum.Pulse, Green);
            // Front lower right reaches only strip light 1, and front lower center only the
            // chassis keyboard light.
            this.controller.LFX_ActionColorEx(LFX_Position.LFX_Front_Lower_Center, LFX_ActionEnum.Morph, Blue, Red);
            Assert.Equal(new[] { Green, Blue }, new[] { this.ColorOf(1, 1), this.ColorOf(0, 0) });

            // After LFX_Reset, lights on both devices read (255, 0, 0, 0), unlike the all-zero
            // default of a light that was never set.
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_Reset());
            Assert.Equal(new LFX_ColorStruct(255, 0, 0, 0), this.ColorOf(0, 3));
            Assert.Equal(new LFX_ColorStruct(255, 0, 0, 0), this.ColorOf(1, 1));

            // No light on either device lies in rear upper right, so nothing is set and
            // LFX_Error_NoLights comes back.
            Assert.Equal(LFX_Result.LFX_Error_NoLights, this.controller.LFX_Light(LFX_Position.LFX_Rear_Upper_Right, Red));
        }

        [Fact]
        public void Update_SendsChangedDevicesOnly_GroupingLightsSetAlike_AndDroppingMorphForCustomDevices()
        {
            this.Initialize(Chassis(), Strip());
            this.controller.LFX_SetLightColor(0, 0, Red);
            this.controller.LFX_SetLightColor(0, 1, Red);
            this.controller.LFX_SetLightActionColor(0, 2, LFX_ActionEnum.Pulse, Blue);

            (string _productId, VisualizationData _data) = Assert.Single(this.UpdateAndWaitForSent(1));
            // Only the chassis changed, so the strip gets no visualization.
            Assert.Equal("0x0511", _productId);
            // Packet 01 is action 03 (Color), primary FF0000, under one mask, 0x0A, for the two
            // lights set to Red. Packet 02 is action 02 (Pulse), mask 0x10, primary 0000FF. Packet
            // 03 is Color with zero colours for the chassis light left unset.
            Assert.Equal(new[] { "01030000000AFF0000000000", "0202000000100000FF000000", "030300000040000000000000" }, Packets(_data));

            // An update with no change in between sends nothing, so the next one sent is the strip's.
            this.controller.LFX_Update();
            // Morph on a custom device is expected to go out as Color. Both Green strip lights
            // then share one packet: action 03, mask 0x02, primary 00FF00.
            this.controller.LFX_SetLightActionColor(1, 0, LFX_ActionEnum.Morph, Green);
            this.controller.LFX_SetLightColor(1, 1, Green);
            List<(string ProductId, VisualizationData Data)> _sent = this.UpdateAndWaitForSent(2);
            Assert.Equal(2, _sent.Count);
            // Sent is cumulative, so index 1 is the second send overall.
            Assert.Equal("strip", _sent[1].ProductId);
            Assert.Equal(new[] { "01030000000200FF00000000" }, Packets(_sent[1].Data));

            // Null equals null; a light never equals null.
            PhysicalLed _none = null;
            Assert.True(_none == null);
            Assert.True(_none != new PhysicalLed(0, "", 0));
        }

        [Fact]
        public void Update_SendsAnAllZonesCommandAsOnePacket_AndAPseudoDeviceWithItsEnabler()
        {
            AlienFXPseudoDevice _pseudo = new AlienFXPseudoDevice { Description = "Pseudo", ProductId = "pseudo", DeviceType = DeviceType.Keyboard, Model = "DemoChassis", IsPresent = true };
            AlienFXPseudoDeviceEnabler _enabler = new AlienFXPseudoDeviceEnabler { Description = "Enabler", ProductId = "enabler", DeviceType = DeviceType.Chassis, Model = "DemoChassis", IsPresent = true, PseudoDevice = _pseudo };
            // Both devices use the DemoChassis model, and the enabler names the pseudo device as
            // its own.
            this.Initialize(_pseudo, _enabler);
            this.controller.LFX_ActionColor(LFX_Position.LFX_All, LFX_ActionEnum.Morph, Red);

            (string _productId, VisualizationData _data) = this.UpdateAndWaitForSent(1)[0];
            // One visualization under the enabler's product ID carries one packet per device:
            // index 01 and 02, action 01 (Morph), mask 0x5A, primary FF0000.
            Assert.Equal("enabler", _productId);
            Assert.Equal(new[] { "01010000005AFF0000000000", "02010000005AFF0000000000" }, Packets(_data));
        }

        [Fact]
        public void Timing_IsClampedToTheModelsRange_AndSentWithTheNextUpdate()
        {
            this.Initialize(Chassis());

            // The model is expected to allow tempos from 100 to 1000. 50 is raised to 100 and 5000
            // lowered to 1000, each sent as Tempo with the next update.
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_SetTiming(50));
            // A light change comes before each update, since an update with nothing changed sends
            // nothing.
            this.controller.LFX_SetLightColor(0, 0, Red);
            Assert.Equal(100, this.UpdateAndWaitForSent(1)[0].Data.Tempo);
            this.controller.LFX_SetTiming(5000);
            this.controller.LFX_SetLightColor(0, 0, Blue);
            Assert.Equal(1000, this.UpdateAndWaitForSent(2)[1].Data.Tempo);
        }

        [Fact]
        public void Timing_FailsWhereTheModelDoesNotSupportTempo()
        {
            // This test assembly embeds a ModelData.xml whose model does not support tempo.
            this.Initialize(Chassis(typeof(LightFXControllerTests).Assembly.GetName().Name), Strip());

            Assert.Equal(LFX_Result.LFX_Failure, this.controller.LFX_SetTiming(500));
        }

        [Fact]
        public void ActionDuration_IsClampedAndSentWithTheNextUpdate()
        {
            this.Initialize(Chassis());

            // The duration is expected to stay between 0.2 and 3.0. So 0.05 goes out as 0.2 and 10
            // as 3.0 in ShortActionDuration.
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_SetActionDuration(0.05));
            this.controller.LFX_SetLightColor(0, 0, Red);
            Assert.Equal(0.2, this.UpdateAndWaitForSent(1)[0].Data.ShortActionDuration);
            this.controller.LFX_SetActionDuration(10);
            this.controller.LFX_SetLightColor(0, 0, Blue);
            Assert.Equal(3.0, this.UpdateAndWaitForSent(2)[1].Data.ShortActionDuration);
        }

        [Fact]
        public void Version_Is2200_AndNeedsRoomForIt()
        {
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_GetVersion(out StringBuilder _version, 7));
            Assert.Equal("2.2.0.0", _version.ToString());
            Assert.Equal(LFX_Result.LFX_Error_BuffSize, this.controller.LFX_GetVersion(out _, 6));
        }

        [Fact]
        public void HotPlug_ReloadsTheDevicesAndTheirLights()
        {
            AlienFXCapableDevice _chassis = Chassis();
            this.Initialize(_chassis);

            // Plugging after LFX_Initialize raises DevicesAddedRemoved on every open repository.
            // The new count and the strip's lights are expected without another LFX_Initialize.
            AlienFXDeviceRepository.Plug(Strip());
            Assert.Equal(LFX_Result.LFX_Success, this.controller.LFX_GetNumDevices(out uint _count));
            Assert.Equal(2u, _count);
            this.controller.LFX_GetNumLights(1, out uint _lights);
            Assert.Equal(2u, _lights);

            // With the chassis unplugged, the strip moves to index 0.
            AlienFXDeviceRepository.Unplug(_chassis);
            this.controller.LFX_GetNumDevices(out _count);
            Assert.Equal(1u, _count);
            this.controller.LFX_GetDeviceDescription(0, out StringBuilder _description, 255, out _);
            Assert.Equal("Desk strip", _description.ToString());
        }
    }
}
