namespace TuningLibrary.BL.Entities.Security
{
    /// <summary>
    /// The portal's answer to a request.
    /// </summary>
    public class ResponseDTO
    {
        public bool Success { get; set; }

        public string Message { get; set; }
    }
}
