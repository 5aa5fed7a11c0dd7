// Stand-in for the maker's library (TuningLibrary): the items of the lists it holds.
using System.Collections.Generic;

namespace TuningLibrary.BL.Entities.ComboBoxBindItem
{
    public class ComboBoxBindItem
    {
        public int ID { get; set; }
        public string Description { get; set; }
    }
}

namespace TuningLibrary.BL.Entities.Base
{
    public class HardwareReleaseTypeList : List<ComboBoxBindItem.ComboBoxBindItem>
    {
    }
}
