namespace TuningLibrary.BL.Entities.ComboBoxBindItem
{
    /// <summary>
    /// An id and its description, as lists for lookups and combo boxes hold them.
    /// </summary>
    public class ComboBoxBindItem
    {
        public ComboBoxBindItem(int id, string description)
        {
            ID = id;
            Description = description;
        }

        public int ID { get; set; }

        public string Description { get; set; }
    }
}
