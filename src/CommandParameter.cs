/*
 * Bundles the per-device light lists and timing values that a command needs. The constructor sets
 * every value once, and callers only read them afterwards.
 */
namespace LightFX {
    using System.Collections.Generic;

    public class CommandParameter {
        private readonly Dictionary<string, List<PhysicalLed>> devicesLeds;

        public Dictionary<string, List<PhysicalLed>> DevicesLeds {
            get { return devicesLeds; }
        }

        public int Time { get; private set; }

        public bool AllLedsCommandUsed { get; private set; }

        public int Timing { get; private set; }

        public double ShortActionDuration { get; private set; }

        public CommandParameter(Dictionary<string, List<PhysicalLed>> deviceLedsList, int time, bool allLedsCommandUsed, int timing, double shortActionDuration) {
            // The dictionary is stored by reference, so later changes the caller makes to it or
            // its lists show through DevicesLeds.
            devicesLeds = deviceLedsList;
            Time = time;
            AllLedsCommandUsed = allLedsCommandUsed;
            Timing = timing;
            ShortActionDuration = shortActionDuration;
        }
    }
}
