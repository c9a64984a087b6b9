/*
 * Keeps an in-memory model of the lights on every present device, lets callers change colours and
 * actions on that model, and sends the changes to the hardware on a background thread.
 * LFX_Initialize fills the device list, reads tempo limits and each device's light layout from
 * model resources, then starts the consumer thread. The setters change the model and flag the
 * device in modifiedDevice. LFX_Update snapshots only the flagged devices, queues the snapshot
 * with a tick count and signals the consumer, which turns each device's lights into packets.
 * LFX_Release stops the consumer before disposing the communication service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Xml;
using AlienLabs.AlienFX.Tools;
using AlienLabs.AlienFX.Tools.Classes;
using AlienLabs.MasterIOBoard.Communication;
using AlienLabs.AlienFX.ModelResources.Domain;
using AlienLabs.AlienFX.Communication;
using AlienLabs.Tools;
using AlienLabs.Tools.Classes;

namespace LightFX
{
    /// <summary>
    /// Exposed to COM through automation dispatch with a fixed Guid. The only locks are the
    /// commandQueue monitor and the deviceLeds monitor taken while the layout is reloaded and when
    /// stale commands are dropped.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDispatch), 
    ComVisible(true), 
    Guid("8B082B18-A6E1-4298-930A-0FCAE616D1AA")]
    public class LightFXController : ILigthController
    {
        /// <summary>
        /// Runs once, when the type is first used; any exception is swallowed so that a failed
        /// refresh cannot make the type initializer, and so the whole class, unusable.
        /// </summary>
        static LightFXController()
        {
            try
            {
                ThirdPartyPartnersHelper.RefreshThirdPartyPartners(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The parameterless form is the one a COM client reaches; it both toggles the controller
        /// status and honours the application's API-access setting.
        /// </summary>
        public LightFXController() : this(true, true) { }

        /// <summary>
        /// disableControler decides whether LFX_Initialize disables and LFX_Release re-enables the
        /// controller status manager; readEnableAPIAccessValue decides whether LFX_Initialize
        /// checks the API-access setting at all.
        /// </summary>
        public LightFXController(bool disableControler, bool readEnableAPIAccessValue)
        {
            this.affectControlerStatus = disableControler;
            this.shouldReadEnableAPIAccess = readEnableAPIAccessValue;
        }

        public LFX_Result LFX_Initialize()
        {
            try
            {
                // When the gate is on and the setting is off, the call fails before any device or
                // thread is touched.
                if (shouldReadEnableAPIAccess)
                    if (!ApplicationSettings.EnableAPIAccess)
                        return LFX_Result.LFX_Failure;

                // connectedDevices has to be filled before readDevicesLeds, which walks it. Tempo
                // data is read here so that the min and max clamps used by LFX_SetTiming are in
                // place before the first update.
                this.connectedDevices = this.getAllConnectedDevices();
                readTempoRelatedData();

                // Both events are subscribed before the device count is checked. A call that
                // returns LFX_Error_NoDevs therefore still rebuilds the lists when devices appear
                // later.
                this.deviceRepository.DevicesChanged += new DevicesChangedEventHandler(deviceRepositoryDevicesChanged);
                this.deviceRepository.DevicesAddedRemoved += new DevicesChangedEventHandler(deviceRepositoryDevicesChanged);

                if (this.connectedDevices.Count == 0)
                    return LFX_Result.LFX_Error_NoDevs;

                // This is false when no device's layout loaded or when the deviceLeds lock could
                // not be taken within five seconds.
                if (!this.readDevicesLeds())
                    return LFX_Result.LFX_Failure;

                // The stored flag is what checkBasicConditions tests on every later call.
                this.connected = this.communicationService.ConnectIfNeeded();

                if (this.affectControlerStatus)
                    this.controllerStatusManager.Disable();

                // Commands left over from an earlier session are dropped before the consumer
                // thread is started.
                this.commandQueue.Clear();
                this._threadSendCommand = new Thread(new ThreadStart(this.consumeQueue));
                this._threadSendCommand.Start();
            }
            catch
            {
                // Any exception in the steps above ends in LFX_Error_NoDevs, even if some of them,
                // such as the event subscriptions, have already taken effect.
                this.connected = false;
            }

            if (!this.connected)
                return LFX_Result.LFX_Error_NoDevs;

            return LFX_Result.LFX_Success;
        }

        public LFX_Result LFX_Release()
        {
            this.deviceRepository.Dispose();

            this.continueRunning = false;
            // Clearing the run flag alone would leave the consumer blocked on its wait, so the
            // event is signalled to let it see the flag and exit. A command already being sent is
            // finished before the communication service is disposed.
            this.threadSendCommandWait.Set();
            if (this._threadSendCommand != null)
                this._threadSendCommand.Join();
            this.communicationService.Dispose();

            if (this.affectControlerStatus)
                this.controllerStatusManager.Enable();

            // With deviceLeds empty, checkBasicConditions returns LFX_Error_NoInit, so every later
            // query or setter fails until the layout is loaded again.
            this.deviceLeds.Clear();
            this.modifiedDevice.Clear();

            return LFX_Result.LFX_Success;
        }

        public LFX_Result LFX_Reset()
        {
            // Only the model changes here; nothing reaches the hardware until LFX_Update. The
            // colour value is the same fixed value the overloads pass as the default secondary
            // colour.
            return this.LFX_Light(LFX_Position.LFX_All, new LFX_ColorStruct(255, 0, 0, 0));
        }

        public LFX_Result LFX_Update()
        {
            LFX_Result resultCode = this.checkBasicConditions();
            if (resultCode != LFX_Result.LFX_Success)
                return resultCode;

            // The snapshot holds copies because getCommandList empties the lists it is given.
            // Taking it clears the modified flags, so each change is queued by exactly one update.
            Dictionary<string, List<PhysicalLed>> _devicesLeds = getDeviceLedsCopy();
            // This waits up to five seconds for the consumer to release the queue and fails if it
            // cannot get it.
            if (!Monitor.TryEnter(commandQueue, 5000))
                return LFX_Result.LFX_Failure;
            // Timing, duration and the all-lights flag are captured now, so later setter calls do
            // not change a command already queued. If nothing was modified, the snapshot is empty
            // and the consumer sends nothing for it.
            CommandParameter _command = new CommandParameter(_devicesLeds, Environment.TickCount, this.allLedsCommandUsed, this.timing, this.shortActionDuration);
            commandQueue.Enqueue(_command);
            Monitor.Exit(commandQueue);
            // This wakes the consumer if it is waiting; if it is busy, the event stays set for its
            // next wait.
            this.threadSendCommandWait.Set();

            return LFX_Result.LFX_Success;
        }

        public LFX_Result LFX_UpdateDefault()
        {
            // Always reports failure; there is no default-state update.
            return LFX_Result.LFX_Failure;
        }

        #region Functions various
        public LFX_Result LFX_GetNumDevices(out uint numDevices)
        {
            // The out value stays zero on every failure path.
            numDevices = 0;
            LFX_Result resultCode = this.checkBasicConditions();
            if (resultCode != LFX_Result.LFX_Success)
                return resultCode;

            numDevices = (uint)connectedDevices.Count;
            return LFX_Result.LFX_Success;
        }

        public LFX_Result LFX_GetDeviceDescription(uint devIndex, out StringBuilder devDesc, int devDescSize, out LFX_DeviceType devType)
        {
            devDesc = new StringBuilder("");
            devType = LFX_DeviceType.LFX_DevType_Unknown;

            LFX_Result resultCode = this.checkDeviceConditions(devIndex);
            if (resultCode != LFX_Result.LFX_Success)
                return resultCode;

            String _desc = connectedDevices[(int)devIndex].Description;
            // The description length is compared against the caller's size. A 12-character
            // description with a size of 10 gives LFX_Error_BuffSize and an empty builder, while a
            // size equal to the length succeeds.
            if (devDescSize < _desc.Length)
                return LFX_Result.LFX_Error_BuffSize;

            devDesc = new StringBuilder(_desc);
            devType = getDeviceType(devIndex);
            return LFX_Result.LFX_Success;
        }

        public LFX_Result LFX_GetNumLights(uint devIndex, out uint numLights)
        {
            numLights = 0;

            LFX_Result resultCode = this.checkDeviceConditions(devIndex);
            if (resultCode != LFX_Result.LFX_Success)
                return resultCode;

            // The count is looked up by product id. Devices that share a product id share one list
            // in deviceLeds.
            numLights = (uint)deviceLeds[connectedDevices[(int)devIndex].ProductId].Count;
            return LFX_Result.LFX_Success;
        }
        #endregion

        #region Functions regarding lights light
        public LFX_Result LFX_GetLightDescription(uint devIndex, uint lightIndex, out StringBuilder lightDesc, int devDescSize)
        {
            // lightIndex is a position in the device's list. For layouts read from model
            // resources, that position was set by each entry's LedIndex.
            lightDesc = new StringBuilder("");
            PhysicalLed _led;
            LFX_Result resultCode = this.checkLightConditions(devIndex, lightIndex, out _led);
            if (resultCode != LFX_Result.LFX_Success || _led == null)
                return resultCode;

            String _desc = _led.Description;
            if (devDescSize < _desc.Length)
                return LFX_Result.LFX_Error_BuffSize;

            lightDesc = new StringBuilder(_desc);
            return LFX_Result.LFX_Success;
        }

        public LFX_Result LFX_GetLightLocation(uint devIndex, uint lightIndex, out LFX_Position lightLoc)
        {
            lightLoc = LFX_Position.LFX_All;
            PhysicalLed _led;
            LFX_Result resultCode = this.checkLightConditions(devIndex, lightIndex, out _led);
            if (resultCode != LFX_Result.LFX_Success || _led == null)
                return resultCode;

            // The light's Position bitmask is returned as an LFX_Position. On failure the out
            // value stays LFX_All.
            lightLoc = (LFX_Position)_led.Position;
            return LFX_Result.LFX_Success;
        }

        public LFX_Result LFX_GetLightColor(uint devIndex, uint lightIndex, out LFX_ColorStruct lightCol)
        {
            lightCol = new LFX_ColorStruct();
            PhysicalLed _led;
            LFX_Result resultCode = this.checkLightConditions(devIndex, lightIndex, out _led);
            if (resultCode != LFX_Result.LFX_Success || _led == null)
                return resultCode;

            // This is the value last written to the model, not a value read back from the device.
            lightCol = _led.PrimaryColor;
            return LFX_Result.LFX_Success;
        }

        public LFX_Result LFX_SetLightColor(uint devIndex, uint lightIndex, LFX_ColorStruct lightCol)
        {
            // A plain colour is the Color action with the fixed default secondary colour.
            return this.LFX_SetLightActionColorEx(devIndex, lightIndex, LFX_ActionEnum.Color, lightCol, new LFX_ColorStruct(255, 0, 0, 0));
        }

        /// <summary>
        /// Simple color 
        /// </summary>
        /// <param name="locationMask">Location of the zone to update</param>
        /// <param name="lightCol">Color</param>
        /// <returns>Success or failure</returns>
        public LFX_Result LFX_Light(LFX_Position locationMask, LFX_ColorStruct lightCol)
        {
            // An LFX_All mask also sets allLedsCommandUsed in LFX_ActionColorEx, which changes how
            // the next update builds its packets.
            return this.LFX_ActionColorEx(locationMask, LFX_ActionEnum.Color, lightCol, new LFX_ColorStruct(255, 0, 0, 0));
        }
        #endregion

        #region Functions regarding actions
        public LFX_Result LFX_SetLightActionColor(uint devIndex, uint lightIndex, LFX_ActionEnum actionType, LFX_ColorStruct primaryCol)
        {
            return this.LFX_SetLightActionColorEx(devIndex, lightIndex, actionType, primaryCol, new LFX_ColorStruct(255, 0, 0, 0));
        }

        public LFX_Result LFX_SetLightActionColorEx(uint devIndex, uint lightIndex, LFX_ActionEnum actionType, LFX_ColorStruct primaryCol, LFX_ColorStruct secondaryCol)
        {
            PhysicalLed _led;
            LFX_Result resultCode = this.checkLightConditions(devIndex, lightIndex, out _led);
            if (resultCode != LFX_Result.LFX_Success || _led == null)
                return resultCode;

            // Per-light calls clear the instance-wide flag, so the next update groups lights by
            // matching settings instead of sending one mask for all lights. A per-light call made
            // after an LFX_All call overrides that call's flag before the update captures it.
            this.allLedsCommandUsed = false;
            String _productId = connectedDevices[(int)devIndex].ProductId;
            this.setData(_led, actionType, primaryCol, secondaryCol);
            // The change is only in the model; LFX_Update sends it.
            this.modifiedDevice[_productId] = true;

            return LFX_Result.LFX_Success;
        }

        public LFX_Result LFX_SetLightActionColorExByID(uint devIndex, uint lightID, LFX_ActionEnum actionType, LFX_ColorStruct primaryCol, LFX_ColorStruct secondaryCol)
        {
            PhysicalLed _led;
            // The lookup is by each light's ID rather than by list position, and fails when no
            // light of that device has the ID.
            LFX_Result resultCode = this.checkLightConditionsByID(devIndex, lightID, out _led);
            if (resultCode != LFX_Result.LFX_Success || _led == null)
                return resultCode;

            this.allLedsCommandUsed = false;
            String _productId = connectedDevices[(int)devIndex].ProductId;
            this.setData(_led, actionType, primaryCol, secondaryCol);
            this.modifiedDevice[_productId] = true;

            return LFX_Result.LFX_Success;
        }

        /// <summary>
        /// Action color
        /// </summary>
        /// <param name="locationMask">Location of the zone to update</param>
        /// <param name="actionType">Action to update</param>
        /// <param name="primaryCol">Primary color to set</param>
        /// <returns>Success or failure</returns>
        public LFX_Result LFX_ActionColor(LFX_Position locationMask, LFX_ActionEnum actionType, LFX_ColorStruct primaryCol)
        {
            return this.LFX_ActionColorEx(locationMask, actionType, primaryCol, new LFX_ColorStruct(255, 0, 0, 0));
        }

        /// <summary>
        /// Action color
        /// </summary>
        /// <param name="locationMask">Location of the zone to update</param>
        /// <param name="actionType">Action to update</param>
        /// <param name="primaryCol">Primary color to set</param>
        /// <param name="secondaryCol">Secondary color to set</param>
        /// <returns>Success or failure</returns>
        public LFX_Result LFX_ActionColorEx(LFX_Position locationMask, LFX_ActionEnum actionType, LFX_ColorStruct primaryCol, LFX_ColorStruct secondaryCol)
        {
            LFX_Result resultCode = this.checkBasicConditions();
            if (resultCode != LFX_Result.LFX_Success)
                return resultCode;

            bool found = false;
            // The flag is overwritten on each call, so the last position or per-light call before
            // LFX_Update decides which packet mode is used.
            this.allLedsCommandUsed = (locationMask == LFX_Position.LFX_All);
            this.connectedDevices.ForEach((AlienFXCapableDevice device) =>
                {
                    // The non-short-circuit |= visits every device and stays true once any device
                    // had a matching light. When no light on any device matches, the result is
                    // LFX_Error_NoLights.
                    found |= this.setLFXActionColorExData(device, locationMask, actionType, primaryCol, secondaryCol);
                });

            return found ? LFX_Result.LFX_Success : LFX_Result.LFX_Error_NoLights;
        }
        #endregion

        public LFX_Result LFX_SetTiming(int newTiming)
        {
            // Values are clamped to the range [minTiming, maxTiming]. With min 100 and max 1000, a
            // request of 50 stores 100 and a request of 5000 stores 1000. With the defaults of 200
            // and 200, any request stores 200.
            if (this.supportTempo)
            {
                if (this.minTiming > newTiming)
                    this.timing = this.minTiming;
                else
                {
                    timing = (this.maxTiming < newTiming) ? this.maxTiming : newTiming;
                }

            }
            // When tempo is unsupported, timing is left unchanged and the call fails.
            return this.supportTempo ? LFX_Result.LFX_Success : LFX_Result.LFX_Failure;
        }

        public LFX_Result LFX_SetActionDuration(double duration)
        {
            // Values are clamped to the range [0.2, 3.0]: 0.1 gives 0.2, 5 gives 3.0 and 1.5 is
            // kept. NaN fails both comparisons and is stored as it is. The value is used from the
            // next LFX_Update on.
            if (minDuration > duration)
                shortActionDuration = minDuration;
            else
            {
                shortActionDuration = (maxDuration < duration) ? maxDuration : duration;
            }
            return LFX_Result.LFX_Success;
        }

        public LFX_Result LFX_GetVersion(out StringBuilder version, int versionSize)
        {
            version = new StringBuilder("");
            // The version string is seven characters, so a size of 6 gives LFX_Error_BuffSize and
            // 7 succeeds.
            if (versionSize < apiVersion.Length)
                return LFX_Result.LFX_Error_BuffSize;

            version = new StringBuilder(apiVersion);
            return LFX_Result.LFX_Success;
        }

        #region Private
        /// <summary>
        /// Shifted left by a light's ID to give that light's bit in a zone mask; ID 3 gives 0x08.
        /// </summary>
        private const byte ZONEBASE = 0x01;
        private const double minDuration = 0.2;
        private const double maxDuration = 3.0;
        private const string apiVersion = "2.2.0.0";

        /// <summary>
        /// This is captured into each queued command and picks between one all-lights packet and
        /// packets grouped by matching settings.
        /// </summary>
        private bool allLedsCommandUsed = false;
        /// <summary>
        /// Set only by LFX_Initialize and checked on every API call.
        /// </summary>
        private bool connected = false;

        private Thread _threadSendCommand;

        private readonly bool affectControlerStatus;
        private readonly bool shouldReadEnableAPIAccess;

        /// <summary>
        /// This is null until LFX_Initialize runs and is replaced whenever the repository reports a
        /// change.
        /// </summary>
        private List<AlienFXCapableDevice> connectedDevices;
        /// <summary>
        /// Keyed by product id. The dictionary also serves as the lock object while the layout is
        /// reloaded and while the consumer re-flags dropped commands.
        /// </summary>
        private Dictionary<string, List<PhysicalLed>> deviceLeds = new Dictionary<string, List<PhysicalLed>>();
        /// <summary>
        /// Holds the same keys as deviceLeds; true means the device changed since the last
        /// snapshot.
        /// </summary>
        private Dictionary<string, bool> modifiedDevice = new Dictionary<string, bool>();
        /// <summary>
        /// The queue doubles as its own monitor; LFX_Update enqueues and only the consumer thread
        /// dequeues.
        /// </summary>
        private readonly Queue<CommandParameter> commandQueue = new Queue<CommandParameter>();
        /// <summary>
        /// A Set made while the consumer is busy is remembered once, so its next WaitOne returns at
        /// once. This way an update is not missed between the consumer's Count check and its wait.
        /// </summary>
        private readonly AutoResetEvent threadSendCommandWait = new AutoResetEvent(false);
        /// <summary>
        /// Cleared by LFX_Release to end the consumer loop.
        /// </summary>
        private bool continueRunning = true;

        private readonly AlienFXDeviceRepository deviceRepository = ObjectFactory.NewAlienFXDeviceRepository();
        private readonly CommunicationService communicationService = ObjectFactory.NewCommunicationService();
        private readonly ControllerStatusEventManager controllerStatusManager = new ControllerStatusEventManager();

        /// <summary>
        /// The tempo limits stay at 200 unless model data changes them, which pins LFX_SetTiming to
        /// 200.
        /// </summary>
        private int timing = 200;
        private double shortActionDuration = 3.0;
        private bool supportTempo = true;
        private int minTiming = 200;
        private int maxTiming = 200;
        /// <summary>
        /// Reloading the layout clears the modified flags and rebuilds every light. Changes made to
        /// the model but not yet sent by LFX_Update are discarded.
        /// </summary>
        private void deviceRepositoryDevicesChanged()
        {
            this.connectedDevices = this.getAllConnectedDevices();
            this.readDevicesLeds();
        }

        private LFX_Result checkBasicConditions()
        {
            // The initialization check comes first. An empty layout means LFX_Initialize has not
            // succeeded, LFX_Release has run, or no layout loaded.
            if (this.deviceLeds.Count == 0)
                return LFX_Result.LFX_Error_NoInit;

            if (!this.connected)
                return LFX_Result.LFX_Error_NoDevs;

            return LFX_Result.LFX_Success;
        }

        private LFX_Result checkDeviceConditions(uint devIndex)
        {
            LFX_Result resultCode = this.checkBasicConditions();
            if (resultCode != LFX_Result.LFX_Success)
                return resultCode;

            // With two devices, index 2 fails; only indices 0 and 1 pass.
            if (devIndex < 0 || (connectedDevices.Count <= devIndex))
                return LFX_Result.LFX_Failure;

            return resultCode;
        }

        private LFX_Result checkLightConditions(uint devIndex, uint lightIndex, out PhysicalLed light)
        {
            light = null;
            LFX_Result resultCode = this.checkDeviceConditions(devIndex);
            if (resultCode != LFX_Result.LFX_Success)
                return resultCode;

            String _productId = connectedDevices[(int)devIndex].ProductId;
            // With a list of four lights, index 4 fails because 3 < 4, so valid indices are 0 to
            // 3.
            if ((deviceLeds.ContainsKey(_productId) == false) || deviceLeds[_productId].Count == 0 || (deviceLeds[_productId].Count - 1) < lightIndex)
                return LFX_Result.LFX_Error_NoLights;

            light = deviceLeds[_productId][(int)lightIndex];
            if (light == null)
                return LFX_Result.LFX_Failure;

            return LFX_Result.LFX_Success;
        }

        private LFX_Result checkLightConditionsByID(uint devIndex, uint lightID, out PhysicalLed led)
        {
            led = null;
            LFX_Result resultCode = this.checkDeviceConditions(devIndex);
            if (resultCode != LFX_Result.LFX_Success)
                return resultCode;

            String _productId = connectedDevices[(int)devIndex].ProductId;
            if ((deviceLeds.ContainsKey(_productId) == false) || deviceLeds[_productId].Count == 0)
                return LFX_Result.LFX_Error_NoLights;

            // When several lights share an ID, Find returns the first one in list order.
            if (deviceLeds[_productId].Exists(item => item.ID == lightID) == false)
                return LFX_Result.LFX_Failure;

            led = deviceLeds[_productId].Find(item => item.ID == lightID);
            return LFX_Result.LFX_Success;
        }

        /// <summary>
        /// Devices with no layout or no pending change are left out of the snapshot. Taking the
        /// snapshot clears their flags.
        /// </summary>
        private Dictionary<string, List<PhysicalLed>> getDeviceLedsCopy()
        {
            Dictionary<string, List<PhysicalLed>> _devicesLeds = new Dictionary<string, List<PhysicalLed>>();
            this.connectedDevices.ForEach(device =>
                {
                    this.copyDeviceLedsForDeviceAndClearModifiedFlag(device, _devicesLeds);
                });

            return _devicesLeds;
        }

        private void copyDeviceLedsForDeviceAndClearModifiedFlag(AlienFXCapableDevice device, Dictionary<string, List<PhysicalLed>> copy)
        {
            // Indexing modifiedDevice directly relies on fillLedsForDevice adding a key to both
            // dictionaries together. When two devices share a product id, the first copy clears
            // the flag, so the second returns here and the key is added only once.
            if (this.deviceLeds.ContainsKey(device.ProductId) == false ||
                this.modifiedDevice[device.ProductId] == false)
                return;

            List<PhysicalLed> _ledsCopy = new List<PhysicalLed>();
            this.deviceLeds[device.ProductId].ForEach(led =>
                {
                    // Each light is copied, so setter calls made after LFX_Update do not change
                    // what the queued command sends.
                    _ledsCopy.Add(led.Copy());
                });

            copy.Add(device.ProductId, _ledsCopy);
            this.modifiedDevice[device.ProductId] = false;
        }

        private bool setLFXActionColorExData(AlienFXCapableDevice device, LFX_Position mask, LFX_ActionEnum type, LFX_ColorStruct primaryCol, LFX_ColorStruct secondaryCol)
        {
            if (this.deviceLeds.ContainsKey(device.ProductId) == false)
                return false;

            // A light matches when its Position shares any bit with the mask. A light at 0x3
            // matches a mask of 0x1 or 0x2.
            List<PhysicalLed> _ledsList = this.deviceLeds[device.ProductId].FindAll(light => (light.Position & (uint)mask) != 0);
            if (_ledsList.Count == 0)
                return false;

            _ledsList.ForEach(light => this.setData(light, type, primaryCol, secondaryCol));

            this.modifiedDevice[device.ProductId] = true;
            return true;
        }

        /// <summary>
        /// Only the model object changes; packets are built from it later, on the consumer thread.
        /// </summary>
        private void setData(PhysicalLed light, LFX_ActionEnum type, LFX_ColorStruct primaryCol, LFX_ColorStruct secondaryCol)
        {
            light.PrimaryColor = primaryCol;
            light.SecondaryColor = secondaryCol;
            light.ActionType = type;
        }

        private bool readDevicesLeds()
        {
            try
            {
                bool result = false;

                // If the lock is not free within five seconds, the method returns false and leaves
                // the existing layout untouched.
                if (Monitor.TryEnter(this.deviceLeds, 5000))
                {
                    this.deviceLeds.Clear();
                    this.modifiedDevice.Clear();
                    this.connectedDevices.ForEach(device =>
                    {
                        // The non-short-circuit |= loads every device and reports true if any one
                        // of them loaded.
                        result |= this.fillLedsForDevice(device);
                    });

                    Monitor.Exit(this.deviceLeds);
                }

                return result;
            }
            catch
            {
            }

            return false;
        }

        private bool fillLedsForDevice(AlienFXCapableDevice device)
        {
            // A device whose product id is already present reuses that entry rather than getting a
            // new one.
            if (this.deviceLeds.ContainsKey(device.ProductId) == false)
            {
                this.deviceLeds.Add(device.ProductId, new List<PhysicalLed>());
                this.modifiedDevice.Add(device.ProductId, false);
            }

            return this.loadLeds(device, this.deviceLeds[device.ProductId]);
        }

        private bool loadLeds(AlienFXCapableDevice device, List<PhysicalLed> leds)
        {
            if (device == null)
                return false;

            try
            {
                // Custom devices describe their own lights; every other type gets its layout from
                // its model's resource assembly.
                return (device.DeviceType != DeviceType.Custom) ? this.readAWDevicesLEDs(device, leds) : this.readCustomDevicesLEDs(device, leds);
            }
            catch
            {
            }

            return false;
        }

        private bool readAWDevicesLEDs(AlienFXCapableDevice device, List<PhysicalLed> leds)
        {
            bool _result = false;

            try
            {
                Assembly _assembly = ModelResourcesAssemblyRepository.GetModelResourceAssembly(device.Model);
                if (_assembly == null)
                    return false;

                // Takes the first manifest resource whose name ends in ".Leds.xml", compared
                // without regard to case.
                string _xmlFileUnderResourceStream = _assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith(".Leds.xml", true, System.Globalization.CultureInfo.InvariantCulture));
                if (string.IsNullOrEmpty(_xmlFileUnderResourceStream))
                    return false;

                Stream _strm = _assembly.GetManifestResourceStream(_xmlFileUnderResourceStream);
                if (_strm == null)
                    return false;
                XmlTextReader _textReader = new XmlTextReader(_strm);
                // With no resolver, the reader fetches no external entities or DTDs.
                _textReader.XmlResolver = null;
                while (_textReader.Read())
                {
                    if (_textReader.NodeType == XmlNodeType.Element &&
                        _textReader.Name == "Led" && _textReader.HasAttributes)
                    {
                        // Attributes missing from an element keep these defaults: index 0, ID 0,
                        // an empty description and position 0.
                        int _index = 0, _id = 0;
                        uint _location = 0;
                        string _description = "";

                        while (_textReader.MoveToNextAttribute())
                        {
                            switch (_textReader.Name)
                            {
                                case "LedIndex":
                                    _index = Convert.ToInt32(_textReader.Value);
                                    break;
                                case "LedID":
                                    _id = Convert.ToInt32(_textReader.Value);
                                    break;
                                case "Description":
                                    _description = _textReader.Value;
                                    break;
                                case "Position":
                                    // The text is parsed as hex after any "0x" is removed, so
                                    // "0x10" and "10" both give 16.
                                    _location = uint.Parse(_textReader.Value.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);
                                    break;
                            }
                        }
                        // Insert needs an index no larger than the current count, so entries have
                        // to arrive in an order that allows this. If the first Led element has
                        // index 1, Insert throws, the catch runs and the method returns false.
                        leds.Insert(_index, new PhysicalLed(_id, _description, _location));
                    }
                }
                _strm.Close();
                _result = true;
            }
            catch
            {
            }

            return _result;
        }

        private bool readCustomDevicesLEDs(AlienFXCapableDevice device, List<PhysicalLed> leds)
        {
            bool _result = false;

            try
            {
                GenericDevice _device = device as GenericDevice;
                if (_device == null)
                    return false;

                // Each light's ID is its position in Lights, so light i sets bit i of a zone mask.
                for (int _i = 0; _i < _device.Lights.Count; ++_i)
                {
                    LightData _light = _device.Lights[_i];
                    leds.Insert(_i, new PhysicalLed(_i, _light.Description, (uint)_light.Location));
                }

                _result = true;
            }
            catch
            {
            }

            return _result;
        }

        private LFX_DeviceType getDeviceType(uint devIndex)
        {
            DeviceType _type = connectedDevices[(int)devIndex].DeviceType;

            // Any type not listed here maps to LFX_DevType_Unknown.
            switch (_type)
            {
                case DeviceType.Chassis:
                    return this.detectChassisType();
                case DeviceType.Mouse:
                    return LFX_DeviceType.LFX_DevType_Mouse;
                case DeviceType.Keyboard:
                    return LFX_DeviceType.LFX_DevType_Keyboard;
                case DeviceType.Custom:
                    return LFX_DeviceType.LFX_DevType_Custom;
            }

            return LFX_DeviceType.LFX_DevType_Unknown;
        }

        private LFX_DeviceType detectChassisType()
        {
            PCSystemTypeReader _sysTypeReader = ObjectFactory.NewPCSystemTypeReader();
            ushort _sysType = _sysTypeReader.PCSystemType;

            LFX_DeviceType _type = LFX_DeviceType.LFX_DevType_Unknown;

            // The system type reading decides the chassis kind: 1 gives desktop, 2 gives notebook
            // and any other value gives unknown.
            switch (_sysType)
            {
                case 1:
                    _type = LFX_DeviceType.LFX_DevType_Desktop;
                    break;

                case 2:
                    _type = LFX_DeviceType.LFX_DevType_Notebook;
                    break;
            }

            return _type;
        }

        private void consumeQueue()
        {
            while (continueRunning)
            {
                // Count is read without the lock. Because only this thread dequeues, a count above
                // zero cannot drop to zero before the Dequeue below. A lock timeout just repeats
                // the loop.
                if (this.commandQueue.Count > 0)
                {
                    CommandParameter _command;
                    if (!Monitor.TryEnter(commandQueue, 1000))
                        continue;
                    _command = commandQueue.Dequeue();
                    Monitor.Exit(commandQueue);

                    // Updates that waited in the queue for 250 ms or more are dropped rather than
                    // sent, so a backlog never plays stale colours out of order; their devices are
                    // marked modified again so the next update sends their current lights.
                    if (Environment.TickCount - _command.Time < 250)	// force ORDER!
                        this.processSendCommand(_command);
                    else
                        lock (this.deviceLeds)
                            foreach (string _productId in _command.DevicesLeds.Keys)
                                if (this.modifiedDevice.ContainsKey(_productId))
                                    this.modifiedDevice[_productId] = true;
                }
                else
                    this.threadSendCommandWait.WaitOne();
            }
        }

        /// <summary>
        /// Every present device is visited. Devices missing from the snapshot produce no packets,
        /// and pseudo devices are reached only through their enablers.
        /// </summary>
        private void processSendCommand(CommandParameter command)
        {
            this.connectedDevices.ForEach(device =>
                {
                    this.sendLightFXCommand(device, command);
                });
        }

        private void sendLightFXCommand(AlienFXCapableDevice device, CommandParameter command)
        {
            if ((device is AlienFXPseudoDevice) || (device == null))
                return;

            string _deviceId = device.ProductId;
            List<byte[]> _commands = new List<byte[]>();
            // An enabler's own packets come first and its pseudo device's packets are added to the
            // same list, so both go out in one call under the enabler's product id.
            this.getCommandList(device, command, _commands);

            if (device is AlienFXPseudoDeviceEnabler)
            {
                AlienFXPseudoDeviceEnabler _enabler = device as AlienFXPseudoDeviceEnabler;
                this.getCommandList(_enabler.PseudoDevice, command, _commands);
            }

            if (_commands.Count > 0)
            {
                communicationService.SetVisualization(_deviceId, this.createVisualizationData(ResetModifiers.Skip, command.Timing, command.ShortActionDuration, false, _commands));
            }
        }

        /// <summary>
        /// The snapshot's list is emptied as packets are built, so a command can be processed only
        /// once.
        /// </summary>
        private void getCommandList(AlienFXCapableDevice device, CommandParameter command, List<byte[]> commandList)
        {
            if (device == null || command == null || commandList == null)
                return;

            if (!command.DevicesLeds.ContainsKey(device.ProductId))
                return;

            List<PhysicalLed> _leds = command.DevicesLeds[device.ProductId];
            PacketConverter _converter = new PacketConverter();
            // Numbering continues from packets already in the list. If the enabler produced three
            // byte arrays, the pseudo device's packets start at 4.
            byte _packetIndex = (byte)(commandList.Count + 1);

            while (_leds.Count > 0)
            {
                PhysicalLed _led = _leds[0];
                // On devices that are neither chassis nor pseudo devices, only the Color action is
                // sent; a light with any other action is dropped from the snapshot without a
                // packet.
                if (device.DeviceType != DeviceType.Chassis && (device is AlienFXPseudoDevice) == false && _led.ActionType != LFX_ActionEnum.Color)
                {
                    _leds.RemoveAt(0);
                    continue;
                }

                uint _zoneLedMask = 0;
                if (!command.AllLedsCommandUsed)
                {
                    // Lights are grouped by the first remaining light. Lights with IDs 0, 2 and 5
                    // that match it give a mask of 0x25 and one packet.
                    _zoneLedMask = (uint)(ZONEBASE << _leds[0].ID);
                    _leds.RemoveAt(0);

                    int _index = 0;
                    while (_index < _leds.Count)
                    {
                        // PhysicalLed's == compares colours and action, so lights set alike
                        // share one packet's mask.
                        if (_leds[_index] == _led)
                        {
                            _zoneLedMask |= (uint)(ZONEBASE << _leds[_index].ID);
                            _leds.RemoveAt(_index);
                        }
                        else
                            ++_index;
                    }
                }
                else
                {
                    // In all-lights mode, every remaining light joins a single packet that uses
                    // the first light's action and colours.
                    for (int _index = 0; _index < _leds.Count; ++_index)
                    {
                        _zoneLedMask |= (uint)(ZONEBASE << _leds[_index].ID);
                    }
                    _leds.Clear();
                }

                // The converter may return several byte arrays for one mask, and all of them are
                // appended in order.
                if (_zoneLedMask != 0)
                    commandList.AddRange(_converter.ConvertToByteArray((AlienLabs.AlienFX.Tools.ActionEnum)_led.ActionType, _packetIndex++, 0, _zoneLedMask, _led.PrimaryColor.ToRealColor().ToString("X"), _led.SecondaryColor.ToRealColor().ToString("X"), true));
            }
        }

        private VisualizationData createVisualizationData(ResetModifiers modifiers, int tempo, double shortActionDuration, bool overridePowerState, List<byte[]> packets)
        {
            return this.communicationService.NewVisualizationData(modifiers, tempo, shortActionDuration, overridePowerState, packets);
        }

        private List<AlienFXCapableDevice> getAllConnectedDevices()
        {
            // Devices the repository knows but that are not present are left out, so device
            // indices count only present devices.
            return this.deviceRepository.AllDevices.FindAll(device => device.IsPresent);
        }

        private void readTempoRelatedData()
        {
            // Without a chassis device, only timing is reset; the tempo limits keep their current
            // values.
            if (this.deviceRepository.ChassisDevice == null)
            {
                this.timing = 200;
                return;
            }

            try
            {
                Assembly _assembly = ModelResourcesAssemblyRepository.GetModelResourceAssembly(this.deviceRepository.ChassisDevice.Model);
                if (_assembly == null)
                    return;

                // Takes the first manifest resource whose name ends in "ModelData.xml", compared
                // without regard to case.
                string _xmlFileUnderResourceStream = _assembly.GetManifestResourceNames().FirstOrDefault(x => x.EndsWith("ModelData.xml", true, System.Globalization.CultureInfo.InvariantCulture));
                if (string.IsNullOrEmpty(_xmlFileUnderResourceStream))
                    return;

                Stream _strm = _assembly.GetManifestResourceStream(_xmlFileUnderResourceStream);
                if (_strm == null)
                    this.timing = 200;
                else
                {
                    XmlTextReader _textReader = new XmlTextReader(_strm);
                    _textReader.XmlResolver = null;
                    while (_textReader.Read())
                    {
                        if (_textReader.NodeType == XmlNodeType.Element)
                        {
                            // Element names are compared in lower case. The Read call moves to the
                            // text inside the element, so <MaximumTempo>1000</MaximumTempo> sets
                            // maxTiming to 1000.
                            switch (_textReader.Name.ToLower())
                            {
                                case "supporttempo":
                                    _textReader.Read();
                                    this.supportTempo = Convert.ToBoolean(_textReader.Value);
                                    break;

                                case "minimumtempo":
                                    _textReader.Read();
                                    this.minTiming = Convert.ToInt32(_textReader.Value);
                                    break;

                                case "maximumtempo":
                                    _textReader.Read();
                                    this.maxTiming = Convert.ToInt32(_textReader.Value);
                                    break;

                                case "defaulttempo":
                                    _textReader.Read();
                                    this.timing = Convert.ToInt32(_textReader.Value);
                                    break;
                            }
                        }
                    }
                    _strm.Close();
                }
            }
            catch
            {
                // Any parse or read failure turns tempo off and resets timing and both limits to
                // 200, which discards values already read from the file.
                this.supportTempo = false;
                this.timing = this.minTiming = this.maxTiming = 200;
            }
        }
        #endregion
    }
}
