// Stand-in for the vendor's device library: the lighting devices attached to the machine. No
// hardware is read; the example and the tests plug and unplug the devices themselves.
namespace AlienLabs.AlienFX.Communication {
    using System;
    using System.Collections.Generic;

    public enum DeviceType {
        Chassis,
        Mouse,
        Keyboard,
        Custom
    }

    public class AlienFXCapableDevice {
        public string Description { get; set; }

        public string ProductId { get; set; }

        public DeviceType DeviceType { get; set; }

        /// <summary>
        /// Names the model resource assembly that describes the device's lights and tempo.
        /// </summary>
        public string Model { get; set; }

        public bool IsPresent { get; set; }
    }

    /// <summary>
    /// A custom device, whose lights are listed by the device itself rather than by a model.
    /// </summary>
    public class GenericDevice : AlienFXCapableDevice {
        public GenericDevice() {
            DeviceType = DeviceType.Custom;
        }

        public List<LightData> Lights { get; } = new List<LightData>();
    }

    public class LightData {
        public string Description { get; set; }

        /// <summary>
        /// Position bits as in LFX_Position.
        /// </summary>
        public uint Location { get; set; }
    }

    public class AlienFXPseudoDevice : AlienFXCapableDevice {
    }

    public class AlienFXPseudoDeviceEnabler : AlienFXCapableDevice {
        public AlienFXPseudoDevice PseudoDevice { get; set; }
    }

    public delegate void DevicesChangedEventHandler();

    /// <summary>
    /// Every repository sees one list of attached devices. Plugging or unplugging a device raises
    /// DevicesAddedRemoved on each repository not yet disposed.
    /// </summary>
    public class AlienFXDeviceRepository : IDisposable {
        private static readonly List<AlienFXCapableDevice> attachedDevices = new List<AlienFXCapableDevice>();
        private static readonly List<AlienFXDeviceRepository> openRepositories = new List<AlienFXDeviceRepository>();

        public AlienFXDeviceRepository() {
            lock (openRepositories) {
                openRepositories.Add(this);
            }
        }

        /// <summary>
        /// Nothing here changes a device in place, so nothing raises this event.
        /// </summary>
        public event DevicesChangedEventHandler DevicesChanged { add { } remove { } }

        public event DevicesChangedEventHandler DevicesAddedRemoved;

        public List<AlienFXCapableDevice> AllDevices {
            get {
                lock (attachedDevices) {
                    return new List<AlienFXCapableDevice>(attachedDevices);
                }
            }
        }

        public AlienFXCapableDevice ChassisDevice {
            get { return AllDevices.Find(device => device.DeviceType == DeviceType.Chassis); }
        }

        public static void Plug(AlienFXCapableDevice device) {
            lock (attachedDevices) {
                attachedDevices.Add(device);
            }
            RaiseDevicesAddedRemoved();
        }

        public static void Unplug(AlienFXCapableDevice device) {
            lock (attachedDevices) {
                attachedDevices.Remove(device);
            }
            RaiseDevicesAddedRemoved();
        }

        public void Dispose() {
            lock (openRepositories) {
                openRepositories.Remove(this);
            }
        }

        private static void RaiseDevicesAddedRemoved() {
            AlienFXDeviceRepository[] repositories;
            lock (openRepositories) {
                repositories = openRepositories.ToArray();
            }
            foreach (AlienFXDeviceRepository repository in repositories) {
                repository.DevicesAddedRemoved?.Invoke();
            }
        }
    }
}
