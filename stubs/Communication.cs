// Stand-in for the vendor's link to the lighting hardware. There is no hardware here: every
// visualization handed to SetVisualization is recorded in one list that the example and the tests
// read.
namespace AlienLabs.MasterIOBoard.Communication {
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public enum ResetModifiers {
        Skip
    }

    public class VisualizationData {
        public ResetModifiers Modifiers { get; set; }

        public int Tempo { get; set; }

        public double ShortActionDuration { get; set; }

        public bool OverridePowerState { get; set; }

        public List<byte[]> Packets { get; set; }
    }

    public class CommunicationService : IDisposable {
        private static readonly List<(string ProductId, VisualizationData Data)> sent = new List<(string ProductId, VisualizationData Data)>();
        private bool open;

        /// <summary>
        /// What was sent so far, in order; the sending thread writes it, so this is a copy.
        /// </summary>
        public static List<(string ProductId, VisualizationData Data)> Sent {
            get {
                lock (sent) {
                    return new List<(string ProductId, VisualizationData Data)>(sent);
                }
            }
        }

        /// <summary>
        /// How long one send takes, as a slow link would; 0 until set.
        /// </summary>
        public static int SendMilliseconds { get; set; }

        public static void ClearSent() {
            lock (sent) {
                sent.Clear();
            }
        }

        public bool ConnectIfNeeded() {
            open = true;
            return open;
        }

        public void Dispose() {
            open = false;
        }

        public VisualizationData NewVisualizationData(ResetModifiers modifiers, int tempo, double shortActionDuration, bool overridePowerState, List<byte[]> packets) {
            return new VisualizationData { Modifiers = modifiers, Tempo = tempo, ShortActionDuration = shortActionDuration, OverridePowerState = overridePowerState, Packets = packets };
        }

        /// <summary>
        /// A link closed by the time the send is done sends nothing.
        /// </summary>
        public void SetVisualization(string productId, VisualizationData data) {
            Thread.Sleep(SendMilliseconds);
            if (!open) {
                return;
            }
            lock (sent) {
                sent.Add((productId, data));
            }
        }
    }
}
