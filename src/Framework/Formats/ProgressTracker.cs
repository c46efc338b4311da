namespace Selmevex.Core.Framework.Formats
{
    /// <summary>
    /// Lets outside code follow the progress of a save; a format may be handed null.
    /// </summary>
    public class ProgressTracker
    {
    }
}
