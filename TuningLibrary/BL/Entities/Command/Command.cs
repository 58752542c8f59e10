using TuningLibrary.BL.Enum.Shared;

namespace TuningLibrary.BL.Entities.Command
{
    /// <summary>
    /// One write to the device: its kind and the data bytes, the first of which the device echoes.
    /// </summary>
    public class Command
    {
        public Command(CommandType type, byte[] commandData)
        {
            Type = type;
            CommandData = commandData;
        }

        public CommandType Type { get; }

        public byte[] CommandData { get; }

        public int Tries { get; set; }
    }
}
