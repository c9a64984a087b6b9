// Stand-ins for the vendor's tools that speak to the rest of the machine. Each holds one shared
// value that the example and the tests set or read.
namespace AlienLabs.AlienFX.Tools.Classes {
    /// <summary>
    /// Stands in for the signal that tells the program that normally drives the lights to let go
    /// of them (Disable) and to take them back (Enable).
    /// </summary>
    public class ControllerStatusEventManager {
        public static bool ControllerDisabled { get; private set; }

        public void Disable() {
            ControllerDisabled = true;
        }

        public void Enable() {
            ControllerDisabled = false;
        }
    }

    /// <summary>
    /// Stands in for an online refresh of partner data that nothing in the project reads: it does
    /// nothing.
    /// </summary>
    public static class ThirdPartyPartnersHelper {
        public static void RefreshThirdPartyPartners(bool force) {
        }
    }
}

namespace AlienLabs.Tools.Classes {
    /// <summary>
    /// Stands in for the operating system's answer to "what kind of machine is this": 1 desktop,
    /// 2 notebook, 0 until set.
    /// </summary>
    public class PCSystemTypeReader {
        public static ushort SystemType { get; set; }

        public ushort PCSystemType {
            get { return SystemType; }
        }
    }
}

namespace AlienLabs.Tools {
    using AlienLabs.AlienFX.Communication;
    using AlienLabs.MasterIOBoard.Communication;
    using AlienLabs.Tools.Classes;

    /// <summary>
    /// Stands in for the user's settings: API access is allowed until a caller turns it off.
    /// </summary>
    public static class ApplicationSettings {
        public static bool EnableAPIAccess { get; set; } = true;
    }

    public static class ObjectFactory {
        public static AlienFXDeviceRepository NewAlienFXDeviceRepository() {
            return new AlienFXDeviceRepository();
        }

        public static CommunicationService NewCommunicationService() {
            return new CommunicationService();
        }

        public static PCSystemTypeReader NewPCSystemTypeReader() {
            return new PCSystemTypeReader();
        }
    }
}
