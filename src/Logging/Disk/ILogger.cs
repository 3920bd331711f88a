namespace LANRIVO.Logging.Disk
{
    /// <summary>
    /// One message sink; Lanrivo sends every message to each registered logger.
    /// </summary>
    public interface ILogger
    {
        void Log(string msg);
    }
}
