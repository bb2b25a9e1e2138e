/*
 * Plain data holders for one chemistry sample record and for symbol-to-column-name mappings; no
 * type here holds logic or shared state, so reading, checking and storing them is left to whatever
 * code fills them.
 */
using System;

namespace ChemistryService
{
    public class ChemistrySampleModel
    {
        /// <summary>
        /// Strings here have no initializer, so they stay null until assigned.
        /// </summary>
        public string HeatName { get; set; }

        public string SampleCode { get; set; }

        public string Grade { get; set; }

        public string Operator { get; set; }

        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Nullable, so null can mark a reading that was not supplied, as distinct from zero.
        /// </summary>
        public float? C { get; set; }

        public float? Mn { get; set; }

        public float? S { get; set; }

        public float? P { get; set; }

        public float? Si { get; set; }

        public float? Cr { get; set; }

        public float? Ni { get; set; }

        public float? Mo { get; set; }

        public float? Cu { get; set; }

        public float? V { get; set; }

        public float? Sn { get; set; }

        public float? Nb { get; set; }

        public float? N { get; set; }

        public float? Al { get; set; }

        public float? B { get; set; }

        public float? Ti { get; set; }

        public float? Zr { get; set; }

        public float? Pb { get; set; }

        public float? FEPercentage { get; set; }

        public float? CE { get; set; }

        public float? Corr { get; set; }

        public float? CEA6 { get; set; }

        public float? CE55 { get; set; }

        public float? CE31 { get; set; }
    }

    public class Element
    {
        /// <summary>
        /// Defaults to an empty string, so a new instance reads as non-null until a caller assigns
        /// null.
        /// </summary>
        public string ARLSymbol { get; set; } = string.Empty;

        public string ColumnName { get; set; } = string.Empty;
    }

    public class XRayElement 
    {
        public string XRaySymbol { get; set; } = string.Empty;

        public string ColumnName { get; set; } = string.Empty;
    }
}
