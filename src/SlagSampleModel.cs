/*
 * Holds one slag sample record: string identifiers, a timestamp and nullable float readings, with
 * no behaviour of its own.
 */
using System;

namespace ChemistryService
{
    public class SlagSampleModel
    {
        public DateTime Timestamp { get; set; }

        public string Method { get; set; }

        public string HeatName { get; set; }

        public string SampleCode { get; set; }

        /// <summary>
        /// Nullable, so null can mark a reading that was not supplied, as distinct from zero.
        /// </summary>
        public float? FeO { get; set; }

        public float? MnO { get; set; }

        public float? CaO { get; set; }

        public float? MgO { get; set; }

        public float? SiO2 { get; set; }

        public float? Al2O3 { get; set; }

        public float? Cr2O3 { get; set; }

        public float? TiO2 { get; set; }

        public float? P2O5 { get; set; }

        public float? SO3 { get; set; }

        public float? B3 { get; set; }

        public float? F { get; set; }
    }
}
