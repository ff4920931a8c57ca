/*
 * Carries a DnaEvent, plus its source XML for parsed messages only.
 */
using System;
using PrilaRio.DNAFusion;

namespace Jalvaro.LiveReporting
{
    public class LiveEventArgs : EventArgs
    {
        public string Xml { get; set; }
        public DnaEvent dnaEvent { get; set; }
    }
}
