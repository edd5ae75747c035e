using System;

namespace GarvaRel.StreamerLifeSimulator2 {
    /// <summary>
    /// A refusal with a short code ("loading", "source_drift", "feature_type", ...). The code is the
    /// message, so the bridge's reply carries it as its Error.
    /// </summary>
    internal sealed class AdmissionDenied : InvalidOperationException {
        internal readonly string Code;
        internal AdmissionDenied(string code) : base(code) { Code = code; }
    }
}
