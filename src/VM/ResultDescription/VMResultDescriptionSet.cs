using System.Collections.Generic;

namespace VM.ResultDescription
{
    /// <summary>
    /// The reasons gathered while checking something.
    /// </summary>
    public class VMResultDescriptionSet : List<VMResultDescription>
    {
        /// <summary>
        /// The gathered reasons.
        /// </summary>
        public List<VMResultDescription> Set => this;
    }
}
